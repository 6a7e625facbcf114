// Stand-in for the application framework's configuration types (MFiles.VAF.Configuration and its
// sub-namespaces): the configuration attributes (data only), MFIdentifier, validation findings,
// typed value setters and the JSON adaptor for search conditions.
using System;
using System.Collections.Generic;
using System.Linq;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MFiles.VAF.Configuration
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public class JsonConfEditorAttribute : Attribute
    {
        public string NameMember { get; set; }
        public string Label { get; set; }
        public string HelpText { get; set; }
        public bool IsRequired { get; set; }
        public object DefaultValue { get; set; }
        public string HideWhen { get; set; }
        public string ShowWhen { get; set; }
        public string TypeEditor { get; set; }
        public string Options { get; set; }
        public bool Hidden { get; set; }
        public bool ClearOnCopy { get; set; }
        public string ChildName { get; set; }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public class SecurityAttribute : Attribute
    {
        public enum UserLevel { Supervisor = 0, ValueAdmin = 1, PowerUser = 2, VaultAdmin = 3, Admin = 3, SysAdmin = 4, SystemAdmin = 4, System = 5, FullyTrustedAdmin = 6 }

        public UserLevel ChangeBy { get; set; }

        /// <summary>The level of the user behind a request, read from the account the vault holds for them.</summary>
        public static UserLevel ResolveUserLevel(IConfigurationRequestContext context) => context.UserLevel;
    }

    /// <summary>Marks a member that names a metadata item; what kind it is comes from the subclass.</summary>
    public abstract class MFMetadataAttribute : Attribute
    {
        internal abstract string Kind { get; }
        public bool Required { get; set; }
        public bool AllowEmpty { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class MFPropertyDefAttribute : MFMetadataAttribute
    {
        internal override string Kind => "propertydef";
        public MFDataType[] Datatypes { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class MFObjTypeAttribute : MFMetadataAttribute { internal override string Kind => "objtype"; }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class MFValueListAttribute : MFMetadataAttribute { internal override string Kind => "objtype"; }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class MFClassAttribute : MFMetadataAttribute { internal override string Kind => "class"; }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field)]
    public class MFWorkflowAttribute : MFMetadataAttribute
    {
        internal override string Kind => "workflow";
        public string RefMember { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class MFStateAttribute : MFMetadataAttribute { internal override string Kind => "state"; }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ValueSetterAttribute : Attribute
    {
        public object DefaultValue { get; set; }
        public bool IsRequired { get; set; }
        public string PropertyDefReferencePath { get; set; }
        public TypedValueSettingMode[] AllowedModes { get; set; }
        public bool Hidden { get; set; }
        public string ShowWhen { get; set; }
    }

    /// <summary>
    /// Names a metadata item by ID, alias, GUID or name. In the configuration JSON it is a string
    /// or a number; it is resolved against the vault into its ID.
    /// </summary>
    [JsonConverter(typeof(MFIdentifierJsonConverter))]
    public class MFIdentifier
    {
        internal readonly string Text;
        internal readonly bool WrittenAsNumber;
        private int id = -1;

        public MFIdentifier(int id) { this.id = id; Text = id.ToString(); WrittenAsNumber = true; IsResolved = true; }
        public MFIdentifier(string text) { Text = text ?? ""; if (int.TryParse(Text, out var n)) id = n; }
        internal MFIdentifier(string text, bool number) : this(text) { WrittenAsNumber = number; }

        public int ID => id;
        public bool IsIDAvailable => id >= 0;
        public bool IsResolved { get; private set; }
        public string Alias => int.TryParse(Text, out _) ? "" : Text;

        /// <summary>Resolves the identifier against the vault's items of the given kind (PropertyDef, ObjType, ObjectClass, ...).</summary>
        public void Resolve(Vault vault, Type type) => Resolve(vault, KindOf(type));

        internal bool Resolve(Vault vault, string kind)
        {
            int found = vault.ResolveName(kind, Text);
            IsResolved = found >= 0;
            id = found >= 0 ? found : (int.TryParse(Text, out var n) ? n : -1);
            return IsResolved;
        }

        internal static string KindOf(Type type) =>
            type == typeof(PropertyDef) ? "propertydef" : type == typeof(ObjectClass) ? "class" : "objtype";

        public static bool IsNullOrEmpty(MFIdentifier identifier) => identifier == null || identifier.Text.Trim().Length == 0;

        public static implicit operator int(MFIdentifier identifier) => identifier.ID;
        public static implicit operator int?(MFIdentifier identifier) => identifier?.ID;
        public static implicit operator MFIdentifier(int id) => new MFIdentifier(id);
        public static implicit operator MFIdentifier(int? id) => id.HasValue ? new MFIdentifier(id.Value) : null;

        public override bool Equals(object obj) => obj is MFIdentifier other && (IsIDAvailable && ID == other.ID || string.Equals(Text, other.Text, StringComparison.OrdinalIgnoreCase));
        public override int GetHashCode() => IsIDAvailable ? ID : StringComparer.OrdinalIgnoreCase.GetHashCode(Text);
        public override string ToString() => Text.Length > 0 ? Text : ID.ToString();
    }

    public class MFIdentifierJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(MFIdentifier);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            if (token.Type == JTokenType.Null) return null;
            if (token.Type == JTokenType.Integer) return new MFIdentifier((string)token, true);
            return new MFIdentifier((string)token);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var identifier = (MFIdentifier)value;
            if (identifier.WrittenAsNumber) writer.WriteValue(identifier.ID);
            else writer.WriteValue(identifier.Text);
        }
    }

    public enum ValidationFindingType { Hint = 0, Warning = 1, Warn = 1, Error = 2 }

    public class ValidationFinding
    {
        public ValidationFinding(ValidationFindingType type, string reference, string description)
        {
            Type = type;
            Reference = reference;
            Description = description;
        }
        public ValidationFindingType Type { get; }
        public string Reference { get; }
        public string Description { get; }
        public override string ToString() => $"{Type}: {Reference}: {Description}";
    }

    public class ValidationResultForValidation
    {
        internal readonly List<ValidationFinding> Findings = new List<ValidationFinding>();
        public IEnumerable<ValidationFinding> GetAsValidationFindings(bool includeHints) =>
            Findings.Where(f => includeHints || f.Type != ValidationFindingType.Hint).ToList();
    }

    /// <summary>The constant mode is spelt four ways by its users; all four are one mode.</summary>
    public enum TypedValueSettingMode { ConstantValue = 0, SpecificValue = 0, TypedValue = 0, IntrinsicValue = 0, CalculationScript = 1 }

    /// <summary>A configured constant: in JSON { "Mode": "ConstantValue", "TypedValue": { "Value": ..., "DataType": "MFDatatypeText" } }.</summary>
    public class TypedValueSetter
    {
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public TypedValueSettingMode Mode { get; set; }
        public TypedValueJA TypedValue { get; set; }
    }

    public class TypedValueJA
    {
        public object Value { get; set; }
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public MFDataType DataType { get; set; } = MFDataType.MFDatatypeText;

        [JsonIgnore]
        public string DisplayValue => Value is JValue v ? v.ToString() : Value?.ToString() ?? "";

        public MFilesAPI.TypedValue ToApiObject(Vault vault)
        {
            var typedValue = new MFilesAPI.TypedValue();
            typedValue.SetValue(DataType, Value is JToken token ? token.ToObject<object>() : Value);
            return typedValue;
        }
    }

    public abstract class ConfigurationBase { }
}

namespace MFiles.VAF.Configuration.Validation
{
    public interface IConditionalRequirement
    {
        string Description { get; }
        string JsPath { get; }
        bool IsRequired(object conf);
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class RequireWhenAttribute : Attribute
    {
        public RequireWhenAttribute(Type requirement) { Requirement = requirement; }
        public Type Requirement { get; }
    }
}

namespace MFiles.VAF.Configuration.JsonAdaptor
{
    /// <summary>A list of configured items that turns into the server API's collection.</summary>
    public abstract class MFJsonCollectionAdaptor<TApi, TJA, TItem> : List<TJA>
    {
        public abstract TApi ToApiObject(Vault vault);
    }

    /// <summary>
    /// One configured search condition, in the stand-in's JSON:
    /// { "Property": "ID or alias", "Condition": "Equal", "Value": ... } or { "Status": "ObjectType|ObjectID|Deleted|CheckedOut", ... }.
    /// </summary>
    public class SearchConditionJA
    {
        public MFIdentifier Property { get; set; }
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public MFStatusType? Status { get; set; }
        public string Condition { get; set; } = "Equal";
        public JToken Value { get; set; }

        public SearchCondition ToApiObject(Vault vault)
        {
            var condition = new SearchCondition { ConditionType = (MFConditionType)Enum.Parse(typeof(MFConditionType), "MFConditionType" + Condition, true) };
            object value = Value == null || Value.Type == JTokenType.Null ? null : Value.Type == JTokenType.Array ? Value.ToObject<int[]>() : ((JValue)Value).Value;
            if (Status.HasValue)
            {
                condition.Expression.SetStatusValueExpression(Status.Value);
                condition.TypedValue.SetValue(Status == MFStatusType.MFStatusTypeDeleted || Status == MFStatusType.MFStatusTypeCheckedOut ? MFDataType.MFDatatypeBoolean
                    : Status == MFStatusType.MFStatusTypeObjectType ? MFDataType.MFDatatypeLookup : MFDataType.MFDatatypeInteger, value);
                return condition;
            }
            if (!Property.Resolve(vault, "propertydef")) throw Vault.NotFound($"property definition '{Property}'");
            condition.Expression.SetPropertyValueExpression(Property.ID, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            condition.TypedValue.SetValue(vault.PropertyDefOperations.GetPropertyDef(Property.ID).DataType, value);
            return condition;
        }
    }

    public class SearchConditionsJA : MFJsonCollectionAdaptor<SearchConditions, SearchConditionJA, SearchCondition>
    {
        public override SearchConditions ToApiObject(Vault vault)
        {
            var conditions = new SearchConditions();
            foreach (var c in this) conditions.Add(-1, c.ToApiObject(vault));
            return conditions;
        }

        /// <summary>True when the object meets every condition.</summary>
        public bool IsMatch(ObjVerEx obj, bool evaluateAll = true, int timeout = -1) =>
            Search.Matches(obj.Vault, ToApiObject(obj.Vault), obj.Type, obj.ID, obj.Properties);
    }
}
