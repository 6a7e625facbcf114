// Stand-in for the vault server's API (MFilesAPI): typed values, lookups, identities and metadata items.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MFilesAPI
{
    public class Lookup
    {
        public int Item { get; set; }
        public int ObjectType { get; set; }
        public int Version { get; set; } = -1;
        public string DisplayValue { get; set; }
        public string DisplayID { get => displayId ?? Item.ToString(CultureInfo.InvariantCulture); set => displayId = value; }
        private string displayId;
        public Lookup Clone() => (Lookup)MemberwiseClone();
    }
    public class LookupClass : Lookup { }

    public class TypedValue
    {
        private object value;
        public MFDataType DataType { get; private set; } = MFDataType.MFDatatypeUninitialized;

        /// <summary>The value: a lookup gives its item ID, a multi-select lookup its Lookups.</summary>
        public object Value
        {
            get
            {
                if (value is Lookups lookups)
                {
                    if (DataType == MFDataType.MFDatatypeLookup) return lookups.Count == 0 ? null : (object)lookups[1].Item;
                    return lookups.Clone();
                }
                return value;
            }
        }

        public string DisplayValue
        {
            get
            {
                switch (value)
                {
                    case null: return "";
                    case Lookups lookups: return string.Join("; ", lookups.Select(l => l.DisplayValue ?? l.Item.ToString(CultureInfo.InvariantCulture)));
                    case bool b: return b ? "Yes" : "No";
                    case DateTime d:
                        return DataType == MFDataType.MFDatatypeDate ? d.ToString("d", CultureInfo.CurrentCulture)
                            : DataType == MFDataType.MFDatatypeTime ? d.ToString("T", CultureInfo.CurrentCulture)
                            : d.ToString("G", CultureInfo.CurrentCulture);
                    case IFormattable f: return f.ToString(null, CultureInfo.CurrentCulture);
                    default: return value.ToString();
                }
            }
        }

        public void SetValue(MFDataType dataType, object newValue)
        {
            DataType = dataType;
            value = Normalize(dataType, newValue is TypedValue tv ? tv.value : newValue);
        }

        public void SetValueToLookup(Lookup lookup) => SetValue(MFDataType.MFDatatypeLookup, lookup);
        public void SetValueToMultiSelectLookup(Lookups lookups) => SetValue(MFDataType.MFDatatypeMultiSelectLookup, lookups);
        public bool IsNULL() => value == null || (value is Lookups l && l.Count == 0) || (value is string s && s.Length == 0);
        public bool IsUninitialized() => DataType == MFDataType.MFDatatypeUninitialized;
        public int GetLookupID() => value is Lookups l && l.Count > 0 ? l[1].Item : -1;
        public Lookup GetValueAsLookup() => value is Lookups l && l.Count > 0 ? l[1] : new Lookup { Item = -1 };
        public Lookups GetValueAsLookups() => value is Lookups l ? l : new Lookups();
        /// <summary>True when both hold the same value (lookups by their items).</summary>
        public bool SameAs(TypedValue other)
        {
            if (IsNULL() || other.IsNULL()) return IsNULL() == other.IsNULL();
            if (value is Lookups a && other.value is Lookups b) return a.Select(l => l.Item).SequenceEqual(b.Select(l => l.Item));
            return Equals(value, other.value);
        }

        public TypedValue Clone()
        {
            var copy = new TypedValue { DataType = DataType };
            copy.value = value is Lookups l ? l.Clone() : value;
            return copy;
        }

        internal static bool IsLookupType(MFDataType t) => t == MFDataType.MFDatatypeLookup || t == MFDataType.MFDatatypeMultiSelectLookup;

        /// <summary>Brings a value into the one form the stand-in keeps for its data type.</summary>
        internal static object Normalize(MFDataType dataType, object input)
        {
            if (input == null || input is DBNull) return null;
            var inv = CultureInfo.InvariantCulture;
            switch (dataType)
            {
                case MFDataType.MFDatatypeText:
                case MFDataType.MFDatatypeMultiLineText:
                    return input is IFormattable f ? f.ToString(null, CultureInfo.CurrentCulture) : input.ToString();
                case MFDataType.MFDatatypeInteger:
                    return input is string si ? (si.Length == 0 ? null : (object)int.Parse(si, NumberStyles.Any, CultureInfo.CurrentCulture)) : Convert.ToInt32(input, inv);
                case MFDataType.MFDatatypeInteger64:
                    return input is string sl ? (sl.Length == 0 ? null : (object)long.Parse(sl, NumberStyles.Any, CultureInfo.CurrentCulture)) : Convert.ToInt64(input, inv);
                case MFDataType.MFDatatypeFloating:
                    return input is string sd ? (sd.Length == 0 ? null : (object)double.Parse(sd, NumberStyles.Any, CultureInfo.CurrentCulture)) : Convert.ToDouble(input, inv);
                case MFDataType.MFDatatypeBoolean:
                    if (input is string sb) return sb.Length == 0 ? null : (object)(bool.TryParse(sb, out var b) ? b : sb != "0");
                    return Convert.ToBoolean(input, inv);
                case MFDataType.MFDatatypeDate:
                case MFDataType.MFDatatypeTime:
                case MFDataType.MFDatatypeTimestamp:
                    DateTime d = input is DateTime dt ? dt
                        : input is DateTimeOffset dto ? dto.DateTime
                        : input is TimeSpan ts ? DateTime.MinValue.Add(ts)
                        : input is string sdt ? (sdt.Length == 0 ? default : DateTime.Parse(sdt, CultureInfo.CurrentCulture))
                        : Convert.ToDateTime(input, inv);
                    if (input is string e && e.Length == 0) return null;
                    return dataType == MFDataType.MFDatatypeDate ? d.Date : d;
                case MFDataType.MFDatatypeLookup:
                case MFDataType.MFDatatypeMultiSelectLookup:
                    var lookups = new Lookups();
                    foreach (var item in Flatten(input))
                    {
                        if (item is Lookup l) lookups.Add(-1, l.Clone());
                        else if (item is string s && s.Length == 0) continue;
                        else lookups.Add(-1, new Lookup { Item = Convert.ToInt32(item, inv) });
                    }
                    if (dataType == MFDataType.MFDatatypeLookup && lookups.Count > 1)
                        throw new ArgumentException("A single-select lookup takes one item.");
                    return lookups;
                default:
                    return input;
            }
        }

        private static IEnumerable<object> Flatten(object input)
        {
            if (input is string s)
            {
                foreach (var part in s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)) yield return part.Trim();
            }
            else if (input is IEnumerable e)
            {
                foreach (var o in e) yield return o;
            }
            else yield return input;
        }
    }

    public class PropertyValue
    {
        public int PropertyDef { get; set; }
        public TypedValue TypedValue { get; set; } = new TypedValue();
        public TypedValue Value { get => TypedValue; set => TypedValue = value; }
        public PropertyValue Clone() => new PropertyValue { PropertyDef = PropertyDef, TypedValue = TypedValue.Clone() };
    }
    public class PropertyValueClass : PropertyValue { }

    public class ObjID
    {
        public int Type { get; set; }
        public int ID { get; set; }
        public void SetIDs(int objType, int id) { Type = objType; ID = id; }
    }
    public class ObjIDClass : ObjID { }

    public class ObjVer
    {
        public int Type { get; set; }
        public int ID { get; set; }
        public int Version { get; set; }
        public ObjID ObjID => new ObjID { Type = Type, ID = ID };
        public ObjVer Clone() => new ObjVer { Type = Type, ID = ID, Version = Version };
    }

    public class FileVer
    {
        public int ID { get; set; }
    }

    public class ObjectFile
    {
        public int ID { get; set; }
        public string Title { get; set; }
        public string Extension { get; set; }
        public string FileGUID { get; set; }
        public DateTime ChangeTimeUtc { get; set; }
        /// <summary>
        /// FileVer here carries only the file ID and is built anew on every read; in MFilesAPI a
        /// FileVer also holds the file's version.
        /// </summary>
        public FileVer FileVer => new FileVer { ID = ID };
        internal byte[] Content { get; set; } = Array.Empty<byte>();
        internal ObjectFile Clone() => (ObjectFile)MemberwiseClone();
    }

    public class ObjectVersion
    {
        public ObjVer ObjVer { get; internal set; }
        public string Title { get; internal set; }
        /// <summary>
        /// DisplayID here is always the object's internal ID as a string; in MFilesAPI an object's
        /// display ID can differ from its internal ID, as for objects that come from an external
        /// source.
        /// </summary>
        public string DisplayID => ObjVer.ID.ToString(CultureInfo.InvariantCulture);
        public DateTime LastModifiedUtc { get; internal set; }
        public bool ObjectCheckedOut { get; internal set; }
        public bool Deleted { get; internal set; }
        public ObjectFiles Files { get; internal set; } = new ObjectFiles();
        public int FilesCount => Files.Count;
        public bool SingleFile { get; internal set; }
        public PropertyValues BaseProperties { get; internal set; } = new PropertyValues();
    }

    public class ValueListItem
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int ValueListID { get; set; }
        public bool Deleted { get; set; }
        public string DisplayID { get; set; }
    }

    public class ObjType
    {
        public string NameSingular { get; internal set; }
        public string NamePlural { get; internal set; }
        public bool RealObjectType { get; internal set; }
        public bool HasOwnerType { get; internal set; }
    }

    public class AssociatedPropertyDef
    {
        public int PropertyDef { get; internal set; }
        public bool Required { get; internal set; }
    }

    public class ObjectClass
    {
        public int ID { get; internal set; }
        public string Name { get; internal set; }
        public int ObjectType { get; internal set; }
        public AssociatedPropertyDefs AssociatedPropertyDefs { get; internal set; } = new AssociatedPropertyDefs();
    }

    public class PropertyDef
    {
        public int ID { get; internal set; }
        public string Name { get; internal set; }
        public MFDataType DataType { get; internal set; }
        public int ValueList { get; internal set; }
        public bool Predefined { get; internal set; }
        public MFAutomaticValueType AutomaticValueType { get; internal set; }
        public string GUID { get; internal set; }
    }

    public class SemanticAliases { public string Value { get; internal set; } }

    public class PropertyDefAdmin
    {
        public PropertyDef PropertyDef { get; internal set; }
        public SemanticAliases SemanticAliases { get; internal set; }
    }

    public class UserAccount
    {
        public string LoginName { get; internal set; }
    }

    public class SessionInfo
    {
        public int UserID { get; internal set; }
        public string AccountName { get; internal set; }
        public string VaultGUID { get; internal set; }
    }

    public class Expression
    {
        public MFExpressionType Type { get; private set; }
        public int DataPropertyValuePropertyDef { get; private set; }
        public MFStatusType DataStatusValueType { get; private set; }
        public MFValueListItemPropertyDef DataValueListItemPropertyDef { get; private set; }
        /// <summary>
        /// The behavior and data function call are ignored in this stub, so only the property
        /// definition is recorded; in MFilesAPI they set how the expression treats parent and child
        /// values and a function applied to the value before comparing.
        /// </summary>
        public void SetPropertyValueExpression(int propertyDef, MFParentChildBehavior behavior, object dataFunctionCall = null)
        {
            Type = MFExpressionType.MFExpressionTypePropertyValue;
            DataPropertyValuePropertyDef = propertyDef;
        }
        public void SetStatusValueExpression(MFStatusType statusType, object dataFunctionCall = null)
        {
            Type = MFExpressionType.MFExpressionTypeDataStatusValue;
            DataStatusValueType = statusType;
        }
        /// <summary>
        /// As above, the behavior and data function call are dropped here, unlike MFilesAPI, where
        /// they shape what the search compares.
        /// </summary>
        public void SetValueListItemExpression(MFValueListItemPropertyDef property, MFParentChildBehavior behavior = MFParentChildBehavior.MFParentChildBehaviorNone, object dataFunctionCall = null)
        {
            Type = MFExpressionType.MFExpressionTypeValueListItem;
            DataValueListItemPropertyDef = property;
        }
    }

    public class SearchCondition
    {
        public MFConditionType ConditionType { get; set; } = MFConditionType.MFConditionTypeEqual;
        public Expression Expression { get; set; } = new Expression();
        public TypedValue TypedValue { get; set; } = new TypedValue();
    }
    public class SearchConditionClass : SearchCondition { }

    /// <summary>A task in one of the server's task queues; its directive is kept as JSON.</summary>
    public class ApplicationTaskInfo
    {
        public string TaskID { get; internal set; }
        public string QueueID { get; internal set; }
        public string TaskType { get; internal set; }
        public MFTaskState State { get; set; }
        public DateTime ActivationTimeUtc { get; internal set; }
        public string DirectiveJson { get; internal set; }
        public string Details { get; set; }
    }

    /// <summary>One notification the server would have sent; the stand-in keeps it in the vault's outbox.</summary>
    public class SentNotification
    {
        public List<string> Addresses { get; internal set; }
        public string Subject { get; internal set; }
        public string Body { get; internal set; }
    }
}
