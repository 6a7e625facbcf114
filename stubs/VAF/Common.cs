// Stand-in for the application framework's object helpers (MFiles.VAF.Common): ObjVerEx over the
// stand-in vault, the search builder, the event handler environment and small helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MFiles.VAF.Configuration;
using MFiles.VAF.Placeholders;
using MFilesAPI;

namespace MFiles.VAF.Common
{
    /// <summary>
    /// One version of an object with its properties. SetProperty changes the properties held here;
    /// SaveProperties writes them: into the version when it is checked out, otherwise through a
    /// check-out and check-in (so the server's check-in events run).
    /// </summary>
    public class ObjVerEx
    {
        private PropertyValues properties;

        public ObjVerEx(Vault vault, int type, int id) : this(vault, type, id, -1) { }
        public ObjVerEx(Vault vault, ObjVer objVer) : this(vault, objVer.Type, objVer.ID, objVer.Version) { }
        public ObjVerEx(Vault vault, int type, int id, int version)
        {
            Vault = vault;
            var o = vault.Find(type, id);
            ObjVer = new ObjVer { Type = type, ID = id, Version = version < 0 ? o.Latest.Version : vault.FindVersion(new ObjVer { Type = type, ID = id, Version = version }).Version };
        }

        public Vault Vault { get; }
        public ObjVer ObjVer { get; private set; }
        public ObjID ObjID => ObjVer.ObjID;
        public int ID => ObjVer.ID;
        public int Type => ObjVer.Type;
        public int Version => ObjVer.Version;
        public ObjectVersion Info => Vault.InfoOf(Vault.Find(Type, ID), Vault.FindVersion(ObjVer));
        public PropertyValues Properties => properties ??= Vault.Present(Vault.FindVersion(ObjVer).Properties);
        public string Title => GetPropertyText((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle);
        public int Class => GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass)?.TypedValue.GetLookupID() ?? -1;
        public int State => GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState)?.TypedValue.GetLookupID() ?? -1;

        public string VersionComment
        {
            get => GetPropertyText((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefComment);
            set => SetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefComment, MFDataType.MFDatatypeMultiLineText, value);
        }

        /// <summary>The version before this one, or null for a first version.</summary>
        public ObjVerEx PreviousVersion
        {
            get
            {
                var earlier = Vault.Find(Type, ID).Versions.Where(v => v.Version < Version).Select(v => v.Version).DefaultIfEmpty(0).Max();
                return earlier > 0 ? new ObjVerEx(Vault, Type, ID, earlier) : null;
            }
        }

        public PropertyValue GetProperty(MFIdentifier property)
        {
            int i = Properties.IndexOf(property.ID);
            return i > 0 ? Properties[i] : null;
        }
        public bool HasProperty(MFIdentifier property) => Properties.IndexOf(property.ID) > 0;
        public bool HasValue(MFIdentifier property) => GetProperty(property) is PropertyValue pv && !pv.TypedValue.IsNULL();
        public string GetPropertyText(MFIdentifier property) => GetProperty(property)?.TypedValue.DisplayValue ?? "";
        public DateTime? GetPropertyAsDateTime(MFIdentifier property) => GetProperty(property)?.TypedValue.Value as DateTime?;
        public Lookups GetLookups(MFIdentifier property) => GetProperty(property)?.TypedValue.GetValueAsLookups() ?? new Lookups();
        public IEnumerable<Lookup> GetLookupsFromProperty(MFIdentifier property) => GetLookups(property).ToList();
        public bool HasLookup(MFIdentifier property, int item) => GetLookups(property).Any(l => l.Item == item);

        public void SetProperty(PropertyValue propertyValue)
        {
            // The copy kept is presented by the vault, as a stored value is: a lookup gets its item's name.
            var set = new PropertyValues();
            set.Add(-1, propertyValue);
            var presented = Vault.Present(set)[1];
            int i = Properties.IndexOf(propertyValue.PropertyDef);
            if (i > 0) Properties[i] = presented; else Properties.Add(-1, presented);
        }
        public void SetProperty(MFIdentifier property, MFDataType dataType, object value)
        {
            var pv = new PropertyValue { PropertyDef = property.ID };
            pv.TypedValue.SetValue(dataType, value);
            SetProperty(pv);
        }
        public void SetProperty(MFBuiltInPropertyDef property, MFDataType dataType, object value) => SetProperty((int)property, dataType, value);

        public void AddLookup(MFIdentifier property, MFIdentifier item) => AddLookup(property, new Lookup { Item = item.ID });
        public void AddLookup(MFIdentifier property, ObjVer objVer, bool versionSpecific = false) =>
            AddLookup(property, new Lookup { Item = objVer.ID, ObjectType = objVer.Type, Version = versionSpecific ? objVer.Version : -1 });
        private void AddLookup(MFIdentifier property, Lookup lookup)
        {
            var lookups = GetLookups(property).Clone();
            if (lookups.Any(l => l.Item == lookup.Item)) return;
            lookups.Add(-1, lookup);
            var dataType = Vault.PropertyDefOperations.GetPropertyDef(property.ID).DataType;
            SetProperty(property, dataType, lookups);
        }

        public void RemoveProperty(MFIdentifier property) => Properties.RemoveProperty(property.ID);
        public void RemoveProperty(MFBuiltInPropertyDef property) => RemoveProperty((int)property);

        public void SaveProperty(MFBuiltInPropertyDef property, MFDataType dataType, object value)
        {
            SetProperty(property, dataType, value);
            SaveProperties();
        }

        /// <summary>Writes the given properties (or those held here) as the object's properties.</summary>
        public void SaveProperties(PropertyValues values = null)
        {
            values ??= Properties;
            if (Vault.FindVersion(ObjVer).CheckedOut)
            {
                Vault.SetAll(Vault.FindVersion(ObjVer), values);
                properties = null;
                return;
            }
            ObjVer = Vault.CheckOut(ObjID);
            Vault.SetAll(Vault.FindVersion(ObjVer), values);
            ObjVer = Vault.CheckIn(ObjVer);
            properties = null;
        }

        public void SetModifiedBy(int userId)
        {
            var pv = new PropertyValue { PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy };
            pv.TypedValue.SetValue(MFDataType.MFDatatypeLookup, userId);
            SetProperty(pv);
            if (Vault.FindVersion(ObjVer).CheckedOut) Vault.SetStored(Vault.FindVersion(ObjVer), pv);
        }

        public void CheckOut()
        {
            ObjVer = Vault.CheckOut(ObjID);
            properties = null;
        }

        /// <summary>Checks in, with the properties held here and the comment when one is given.</summary>
        public void CheckIn(string comment = null, int userId = -1)
        {
            // The userId argument is ignored in this stub, so the check-in carries no user; the
            // framework checks the version in under that user when one is given.
            if (!string.IsNullOrEmpty(comment)) VersionComment = comment;
            if (properties != null) Vault.SetAll(Vault.FindVersion(ObjVer), properties);
            ObjVer = Vault.CheckIn(ObjVer);
            properties = null;
        }

        public void ForceUndoCheckout()
        {
            Vault.UndoCheckOut(ObjID);
            ObjVer = Vault.ObjectOperations.GetLatestObjVer(ObjID, true, false);
            properties = null;
        }

        public void Refresh()
        {
            ObjVer = Vault.ObjectOperations.GetLatestObjVer(ObjID, true, false);
            properties = null;
        }

        /// <summary>Replaces the content of the object's only file.</summary>
        public void ReplaceFileContent(Stream content)
        {
            var file = Info.Files.FirstOrDefault() ?? throw Vault.NotFound($"file of ({Type}, {ID})");
            Vault.ObjectFileOperations.UploadFileContent(ObjVer, file.FileVer, content);
        }

        public void SetWorkflowState(MFIdentifier workflow, MFIdentifier state)
        {
            if (workflow != null) SetProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow, MFDataType.MFDatatypeLookup, workflow.ID);
            SetProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefState, MFDataType.MFDatatypeLookup, state?.ID);
        }

        /// <summary>A new object with this object's properties and files, left checked out unless the options say otherwise.</summary>
        public ObjVerEx CreateCopy(MFiles.VAF.Extensions.ObjectCopyOptions options)
        {
            var source = Vault.FindVersion(ObjVer);
            var copy = Vault.AddObject(Type, Vault.NextObjectID(Type), source.Properties, source.Files.Select(f => f.Clone()), DateTime.UtcNow);
            var result = new ObjVerEx(Vault, Type, copy.ID);
            if (options.SetSingleFileDocumentIfAppropriate)
                result.SetProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFile, MFDataType.MFDatatypeBoolean, copy.Latest.Files.Count == 1);
            if (options.CheckInObject) result.CheckIn();
            return result;
        }

        /// <summary>The objects this object's lookup property points to (their latest versions, or the version pointed to).</summary>
        public List<ObjVerEx> GetDirectReferences(MFIdentifier property, bool throwIfDanglingFound = false, bool includeGrandChildData = false)
        {
            var result = new List<ObjVerEx>();
            foreach (var lookup in GetLookups(property))
            {
                if (!Vault.Objects.ContainsKey((lookup.ObjectType, lookup.Item)))
                {
                    if (throwIfDanglingFound) throw Vault.NotFound($"object ({lookup.ObjectType}, {lookup.Item})");
                    continue;
                }
                result.Add(new ObjVerEx(Vault, lookup.ObjectType, lookup.Item, lookup.Version));
            }
            return result;
        }

        /// <summary>The objects (of a type and class, when given) whose property points to this object.</summary>
        public List<ObjVerEx> GetIndirectReferences(MFIdentifier property, MFIdentifier objectType = null, MFIdentifier objectClass = null)
        {
            lock (Vault.Sync)
            {
                return Vault.Objects.Values
                    .Where(o => !o.Deleted && (objectType == null || o.Type == objectType.ID))
                    .OrderBy(o => o.Type).ThenBy(o => o.ID)
                    .Select(o => new ObjVerEx(Vault, o.Type, o.ID))
                    .Where(x => (objectClass == null || x.Class == objectClass.ID) && x.GetLookups(property).Any(l => l.Item == ID && l.ObjectType == Type))
                    .ToList();
            }
        }

        public string ExpandPlaceholderText(string text, bool hideMissingValues = false, bool useNumericDigitGrouping = false) =>
            ExpandPlaceholders(text, new PlaceholderTemplateSettings { HideMissingValues = hideMissingValues, UseNumericDigitGrouping = useNumericDigitGrouping }).Text;

        public PlaceholderExpansionResult ExpandPlaceholders(string text, PlaceholderTemplateSettings settings = null) =>
            PlaceholderExpander.Expand(this, text, settings ?? new PlaceholderTemplateSettings());

        public override string ToString() => $"({Type}-{ID}-{Version}) {Title}";
    }

    public static class ObjVerExExtensions
    {
        public static ObjVerEx ToObjVerEx(this Lookup lookup, Vault vault) => new ObjVerEx(vault, lookup.ObjectType, lookup.Item, lookup.Version);

        /// <summary>True when both hold the same value.</summary>
        public static bool IsEqual(this PropertyValue value, PropertyValue other, EqualityCompareOptions options = EqualityCompareOptions.Default) =>
            other != null && value.PropertyDef == other.PropertyDef && value.TypedValue.SameAs(other.TypedValue);
    }

    public enum EqualityCompareOptions { Default = 0, OnlyNonUserSpecificProps = 1 }

    /// <summary>An object's change between its previous version and this one.</summary>
    public class ObjVerChanges
    {
        public ObjVerChanges(ObjVerEx obj)
        {
            NewVersion = obj;
            OldVersion = obj.PreviousVersion;
        }
        public ObjVerEx OldVersion { get; }
        public ObjVerEx NewVersion { get; }
    }

    public static class UrlHelper
    {
        public static string GetMFilesLink(ObjVerEx obj, bool specificVersion) =>
            $"vault://show/{obj.Vault.GetGUID().Trim('{', '}')}/{obj.Type}-{obj.ID}" + (specificVersion ? $"-{obj.Version}" : "");
    }

    /// <summary>What the server tells an event handler: the event, the object or value-list item, the user and the transaction.</summary>
    public class EventHandlerEnvironment
    {
        public MFEventHandlerType EventType { get; set; }
        public ObjVerEx ObjVerEx { get; set; }
        public ValueListItem ValueListItem { get; set; }
        public int CurrentUserID { get; set; }
        public TypedValue CurrentTransactionID { get; set; } = new TypedValue();
        public TypedValue MasterTransactionID { get; set; } = new TypedValue();
        public List<string> InputParams { get; set; } = new List<string>();
    }

    /// <summary>Builds a search from conditions and runs it against the vault.</summary>
    public class MFSearchBuilder
    {
        public MFSearchBuilder(Vault vault, SearchConditions conditions = null)
        {
            Vault = vault;
            Conditions = conditions ?? new SearchConditions();
        }
        public Vault Vault { get; }
        public SearchConditions Conditions { get; }

        private MFSearchBuilder Status(MFStatusType type, MFDataType dataType, object value)
        {
            var condition = new SearchCondition();
            condition.Expression.SetStatusValueExpression(type);
            condition.TypedValue.SetValue(dataType, value);
            Conditions.Add(-1, condition);
            return this;
        }
        public MFSearchBuilder Deleted(bool deleted) => Status(MFStatusType.MFStatusTypeDeleted, MFDataType.MFDatatypeBoolean, deleted);
        public MFSearchBuilder IsCheckedOut(bool checkedOut) => Status(MFStatusType.MFStatusTypeCheckedOut, MFDataType.MFDatatypeBoolean, checkedOut);
        public MFSearchBuilder ObjType(MFIdentifier objectType) => Status(MFStatusType.MFStatusTypeObjectType, MFDataType.MFDatatypeLookup, objectType.ID);
        public MFSearchBuilder Property(MFIdentifier property, MFDataType dataType, object value)
        {
            var condition = new SearchCondition();
            condition.Expression.SetPropertyValueExpression(property.ID, MFParentChildBehavior.MFParentChildBehaviorNone);
            condition.TypedValue.SetValue(dataType, value);
            Conditions.Add(-1, condition);
            return this;
        }

        /// <summary>
        /// The flags, sortResults and searchTimeoutInSeconds arguments are ignored in this stub,
        /// and only maxResults reaches the search; the framework passes all of them with the
        /// conditions to the server's search.
        /// </summary>
        public ObjectSearchResults Find(MFSearchFlags flags = MFSearchFlags.MFSearchFlagNone, bool sortResults = true, int maxResults = 0, int searchTimeoutInSeconds = 0)
        {
            var results = new ObjectSearchResults();
            foreach (var (o, v) in Search.Find(Vault, Conditions, maxResults)) results.Add(-1, Vault.InfoOf(o, v));
            return results;
        }

        /// <summary>
        /// The flags, cacheProperties and timeout arguments are ignored in this stub, and only
        /// limit is used; the framework hands the flags and timeout to the server's search.
        /// </summary>
        public List<ObjVerEx> FindEx(MFSearchFlags flags = MFSearchFlags.MFSearchFlagNone, bool cacheProperties = true, int limit = 0, int timeout = 0) =>
            Search.Find(Vault, Conditions, limit).Select(h => new ObjVerEx(Vault, h.Object.Type, h.Object.ID)).ToList();
    }

    /// <summary>Pages through search results.</summary>
    public class SearchResultsPager
    {
        private readonly Vault vault;
        private readonly ObjectSearchResults results;
        private readonly int pageSize;
        public SearchResultsPager(Vault vault, ObjectSearchResults results, int pageSize)
        {
            this.vault = vault;
            this.results = results;
            this.pageSize = Math.Max(1, pageSize);
        }
        public IEnumerable<IEnumerable<ObjVerEx>> GetPages()
        {
            for (int i = 0; i < results.Count; i += pageSize)
                yield return results.Skip(i).Take(pageSize).Select(v => new ObjVerEx(vault, v.ObjVer)).ToList();
        }
    }

    /// <summary>Collects property values for a new object.</summary>
    public class MFPropertyValuesBuilder
    {
        public MFPropertyValuesBuilder(Vault vault) { }
        public PropertyValues Values { get; } = new PropertyValues();
        public MFPropertyValuesBuilder Add(int propertyDef, MFDataType dataType, object value)
        {
            var pv = new PropertyValue { PropertyDef = propertyDef };
            pv.TypedValue.SetValue(dataType, value);
            Values.RemoveProperty(propertyDef);
            Values.Add(-1, pv);
            return this;
        }
    }
}
