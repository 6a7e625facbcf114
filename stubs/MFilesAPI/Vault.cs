// Stand-in for the vault server (MFilesAPI.Vault): one vault held in memory, with its metadata,
// objects and their versions, named-value storage and a notification outbox. The events that the
// server raises when a user (or the application) acts reach the handlers registered with
// RegisterEventHandler; an exception from a handler cancels the action. A Vault is also a session:
// the application's own session (PermanentVault) shares the data and handlers, with transactions of its own.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace MFilesAPI
{
    /// <summary>What the server tells an event handler about the action in progress.</summary>
    public class VaultEventArgs
    {
        public MFEventHandlerType EventType { get; internal set; }
        public ObjVer ObjVer { get; internal set; }
        public ValueListItem ValueListItem { get; internal set; }
        public int CurrentUserID { get; internal set; }
        public long TransactionID { get; internal set; }
        public long MasterTransactionID { get; internal set; }
        /// <summary>The session whose action raised the event.</summary>
        internal Vault Vault { get; set; }
    }

    internal class StoredVersion
    {
        public int Version;
        public PropertyValues Properties = new PropertyValues();
        public List<ObjectFile> Files = new List<ObjectFile>();
        public DateTime LastModifiedUtc;
        public bool CheckedOut;
    }

    internal class StoredObject
    {
        public int Type, ID;
        public string Guid;
        public bool Deleted;
        public List<StoredVersion> Versions = new List<StoredVersion>();
        public StoredVersion Latest => Versions[Versions.Count - 1];
    }

    /// <summary>A metadata item's names: what an ID, alias, GUID or name resolves against.</summary>
    internal class MetadataName
    {
        public string Kind, Name, Alias, Guid;
        public int ID;
    }

    public partial class Vault
    {
        internal const int ErrorNotFound = unchecked((int)0x8004000B);
        internal readonly Dictionary<int, ObjType> ObjTypes = new Dictionary<int, ObjType>();
        internal readonly Dictionary<int, ObjectClass> Classes = new Dictionary<int, ObjectClass>();
        internal readonly Dictionary<int, PropertyDef> PropertyDefs = new Dictionary<int, PropertyDef>();
        internal readonly Dictionary<int, List<ValueListItem>> ValueListItems = new Dictionary<int, List<ValueListItem>>();
        internal readonly Dictionary<int, UserAccount> Users = new Dictionary<int, UserAccount>();
        internal readonly List<MetadataName> Names = new List<MetadataName>();
        internal readonly Dictionary<(int, int), StoredObject> Objects = new Dictionary<(int, int), StoredObject>();
        internal readonly Dictionary<(MFNamedValueType, string), Dictionary<string, string>> NamedValueStore = new Dictionary<(MFNamedValueType, string), Dictionary<string, string>>();
        private readonly Dictionary<MFEventHandlerType, List<Action<VaultEventArgs>>> handlers = new Dictionary<MFEventHandlerType, List<Action<VaultEventArgs>>>();
        /// <summary>Held while the vault is read or changed: the application may act from threads of its own.</summary>
        internal readonly object Sync = new object();
        private const int MaxNesting = 16;
        private long transactionCounter;
        private readonly Stack<long> transactions = new Stack<long>();
        /// <summary>How to undo the nested actions that succeeded inside the actions still running, oldest first.</summary>
        private readonly List<Action> nestedUndo = new List<Action>();
        internal readonly List<ApplicationTaskInfo> Tasks = new List<ApplicationTaskInfo>();
        internal int MetadataVersion = 1;
        private readonly string guid;

        /// <summary>Notifications sent through NotificationOperations, oldest first.</summary>
        public List<SentNotification> Outbox { get; } = new List<SentNotification>();

        /// <summary>The user on whose behalf actions are taken.</summary>
        public int ActingUserID { get; set; }

        /// <summary>The user ID events carry while the application itself acts (in an event handler or a task): the server's, below zero.</summary>
        public const int ServerUserID = -1;
        internal int ApplicationActing;
        /// <summary>Who an event or a save is made by: the server while the application acts, else the acting user.</summary>
        private int EffectiveUserID => ApplicationActing > 0 ? ServerUserID : ActingUserID;

        public string Name { get; }
        public SessionInfo SessionInfo { get; }
        public VaultObjectOperations ObjectOperations { get; }
        public VaultObjectFileOperations ObjectFileOperations { get; }
        public VaultObjectPropertyOperations ObjectPropertyOperations { get; }
        public VaultClassOperations ClassOperations { get; }
        public VaultPropertyDefOperations PropertyDefOperations { get; }
        public VaultValueListOperations ValueListOperations { get; }
        public VaultValueListItemOperations ValueListItemOperations { get; }
        public VaultObjectTypeOperations ObjectTypeOperations { get; }
        public VaultNamedValueStorageOperations NamedValueStorageOperations { get; }
        public VaultUserOperations UserOperations { get; }
        public VaultNotificationOperations NotificationOperations { get; }

        internal Vault(string name, string vaultGuid, int serverUserId)
        {
            Name = name;
            guid = vaultGuid;
            ActingUserID = serverUserId;
            SessionInfo = new SessionInfo { UserID = serverUserId, VaultGUID = vaultGuid };
            ObjectOperations = new VaultObjectOperations(this);
            ObjectFileOperations = new VaultObjectFileOperations(this);
            ObjectPropertyOperations = new VaultObjectPropertyOperations(this);
            ClassOperations = new VaultClassOperations(this);
            PropertyDefOperations = new VaultPropertyDefOperations(this);
            ValueListOperations = new VaultValueListOperations(this);
            ValueListItemOperations = new VaultValueListItemOperations(this);
            ObjectTypeOperations = new VaultObjectTypeOperations(this);
            NamedValueStorageOperations = new VaultNamedValueStorageOperations(this);
            UserOperations = new VaultUserOperations(this);
            NotificationOperations = new VaultNotificationOperations(this);
        }

        /// <summary>A session of its own on the vault given, as the server's: it shares that vault's data, event
        /// handlers and lock, and has its own transactions, so an action it takes is outermost and stands.</summary>
        internal Vault(Vault shared) : this(shared.Name, shared.guid, ServerUserID)
        {
            (ObjTypes, Classes, PropertyDefs, ValueListItems, Users, Names) = (shared.ObjTypes, shared.Classes, shared.PropertyDefs, shared.ValueListItems, shared.Users, shared.Names);
            (Objects, NamedValueStore, handlers, Sync, Tasks, Outbox) = (shared.Objects, shared.NamedValueStore, shared.handlers, shared.Sync, shared.Tasks, shared.Outbox);
        }

        public string GetGUID() => guid;
        public int GetMetadataStructureVersionID() => MetadataVersion;

        internal static COMException NotFound(string what) => new COMException($"Not found: {what}.", ErrorNotFound);

        // ---- metadata -------------------------------------------------------------------------

        /// <summary>Finds a metadata item of one kind by alias, GUID, name or ID; -1 when none fits.</summary>
        internal int ResolveName(string kind, string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return -1;
            text = text.Trim();
            var ofKind = Names.Where(n => n.Kind == kind).ToList();
            var hit = ofKind.FirstOrDefault(n => string.Equals(n.Alias, text, StringComparison.OrdinalIgnoreCase))
                ?? ofKind.FirstOrDefault(n => n.Guid != null && string.Equals(n.Guid.Trim('{', '}'), text.Trim('{', '}'), StringComparison.OrdinalIgnoreCase))
                ?? ofKind.FirstOrDefault(n => string.Equals(n.Name, text, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit.ID;
            return int.TryParse(text, out int id) && ofKind.Any(n => n.ID == id) ? id : -1;
        }

        internal string AliasOf(string kind, int id) => Names.FirstOrDefault(n => n.Kind == kind && n.ID == id)?.Alias ?? "";

        internal List<ValueListItem> ItemsOf(int valueList) =>
            ValueListItems.TryGetValue(valueList, out var items) ? items : throw NotFound($"value list {valueList}");

        internal string DisplayValueOf(Lookup lookup)
        {
            if (ObjTypes.TryGetValue(lookup.ObjectType, out var type) && type.RealObjectType)
                return Objects.TryGetValue((lookup.ObjectType, lookup.Item), out var o) ? TitleOf(o.Latest) : $"({lookup.Item})";
            var item = ValueListItems.TryGetValue(lookup.ObjectType, out var items) ? items.FirstOrDefault(i => i.ID == lookup.Item) : null;
            return item?.Name ?? $"({lookup.Item})";
        }

        internal static string TitleOf(StoredVersion version) =>
            version.Properties.FirstOrDefault(p => p.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle)?.TypedValue.DisplayValue ?? "";

        /// <summary>A copy of stored properties with each lookup's list and display value filled in.</summary>
        internal PropertyValues Present(PropertyValues stored)
        {
            lock (Sync)
            {
                var copy = stored.Clone();
                foreach (var pv in copy)
                {
                    if (!TypedValue.IsLookupType(pv.TypedValue.DataType)) continue;
                    int list = PropertyDefs.TryGetValue(pv.PropertyDef, out var def) ? def.ValueList : 0;
                    foreach (var lookup in pv.TypedValue.GetValueAsLookups())
                    {
                        if (list != 0 || lookup.ObjectType == 0) lookup.ObjectType = list;
                        lookup.DisplayValue = DisplayValueOf(lookup);
                        if (ValueListItems.TryGetValue(lookup.ObjectType, out var listItems) && listItems.FirstOrDefault(i => i.ID == lookup.Item) is ValueListItem listItem) lookup.DisplayID = listItem.DisplayID;
                    }
                }
                return copy;
            }
        }

        // ---- objects --------------------------------------------------------------------------

        internal StoredObject Find(int type, int id)
        {
            lock (Sync) return Objects.TryGetValue((type, id), out var o) ? o : throw NotFound($"object ({type}, {id})");
        }

        internal StoredVersion FindVersion(ObjVer objVer)
        {
            lock (Sync)
            {
                var o = Find(objVer.Type, objVer.ID);
                if (objVer.Version < 0) return o.Latest;
                return o.Versions.FirstOrDefault(v => v.Version == objVer.Version) ?? throw NotFound($"version {objVer.Version} of ({objVer.Type}, {objVer.ID})");
            }
        }

        internal ObjectVersion InfoOf(StoredObject o, StoredVersion v)
        {
            lock (Sync)
            {
                var props = Present(v.Properties);
                var single = props.FirstOrDefault(p => p.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFile);
                var files = new ObjectFiles();
                foreach (var f in v.Files) files.Add(-1, f.Clone());
                return new ObjectVersion
                {
                    ObjVer = new ObjVer { Type = o.Type, ID = o.ID, Version = v.Version },
                    Title = TitleOf(v),
                    LastModifiedUtc = v.LastModifiedUtc,
                    ObjectCheckedOut = v.CheckedOut,
                    Deleted = o.Deleted,
                    Files = files,
                    SingleFile = single?.TypedValue.Value is bool b && b,
                    BaseProperties = props
                };
            }
        }

        internal int NextObjectID(int type)
        {
            lock (Sync) return Objects.Keys.Where(k => k.Item1 == type).Select(k => k.Item2).DefaultIfEmpty(0).Max() + 1;
        }

        internal StoredObject AddObject(int type, int id, PropertyValues properties, IEnumerable<ObjectFile> files, DateTime modifiedUtc)
        {
            lock (Sync)
            {
                var o = new StoredObject { Type = type, ID = id, Guid = "{" + System.Guid.NewGuid().ToString().ToUpperInvariant() + "}" };
                var v = new StoredVersion { Version = 1, LastModifiedUtc = modifiedUtc, CheckedOut = true };
                foreach (var pv in properties) SetStored(v, pv);
                v.Files.AddRange(files ?? Enumerable.Empty<ObjectFile>());
                o.Versions.Add(v);
                Objects[(type, id)] = o;
                return o;
            }
        }

        internal void SetStored(StoredVersion v, PropertyValue pv)
        {
            lock (Sync)
            {
                var copy = pv.Clone();
                if (PropertyDefs.TryGetValue(copy.PropertyDef, out var def) && copy.TypedValue.DataType != def.DataType)
                    copy.TypedValue.SetValue(def.DataType, copy.TypedValue.Value);
                int i = v.Properties.IndexOf(copy.PropertyDef);
                if (i > 0) v.Properties[i] = copy; else v.Properties.Add(-1, copy);
            }
        }

        internal void SetAll(StoredVersion v, PropertyValues properties)
        {
            lock (Sync)
            {
                v.Properties = new PropertyValues();
                foreach (var pv in properties) SetStored(v, pv);
            }
        }

        // ---- events ---------------------------------------------------------------------------

        /// <summary>Registers a handler that the server calls for every event of one type.</summary>
        public void RegisterEventHandler(MFEventHandlerType type, Action<VaultEventArgs> handler)
        {
            if (!handlers.TryGetValue(type, out var list)) handlers[type] = list = new List<Action<VaultEventArgs>>();
            list.Add(handler);
        }

        internal void Raise(MFEventHandlerType type, ObjVer objVer, ValueListItem item = null)
        {
            if (!handlers.TryGetValue(type, out var list)) return;
            var args = new VaultEventArgs
            {
                EventType = type, ObjVer = objVer?.Clone(), ValueListItem = item, CurrentUserID = EffectiveUserID, Vault = this,
                TransactionID = transactions.Count > 0 ? transactions.Peek() : ++transactionCounter,
                MasterTransactionID = transactions.Count > 0 ? transactions.Last() : transactionCounter
            };
            ApplicationActing++;
            try { foreach (var handler in list.ToList()) handler(args); }
            finally { ApplicationActing--; }
        }

        /// <summary>Runs an action in a transaction of its own; when it throws, what was done inside it is undone, newest first, then the undo runs and the exception goes on to the caller.</summary>
        private T Guarded<T>(Func<T> action, Action undo)
        {
            // Like a server, the stand-in refuses an action that nests without end (handlers that keep saving).
            if (transactions.Count >= MaxNesting) throw new COMException($"Too many nested operations ({MaxNesting}).", unchecked((int)0x8004000F));
            transactions.Push(++transactionCounter);
            int mark = nestedUndo.Count;
            try
            {
                var result = action();
                // A nested action stands only if the action around it does; the outermost one keeps all.
                if (transactions.Count > 1) nestedUndo.Add(undo); else nestedUndo.Clear();
                return result;
            }
            catch
            {
                for (int i = nestedUndo.Count - 1; i >= mark; i--) nestedUndo[i]();
                nestedUndo.RemoveRange(mark, nestedUndo.Count - mark);
                undo();
                throw;
            }
            finally { transactions.Pop(); }
        }

        // ---- what users (and the application) do ----------------------------------------------

        /// <summary>Creates an object and checks it in, raising the creation and check-in events.</summary>
        public ObjVer CreateObject(int objectType, PropertyValues properties, IEnumerable<ObjectFile> files = null)
        {
            lock (Sync)
            {
                if (!ObjTypes.TryGetValue(objectType, out var type) || !type.RealObjectType) throw NotFound($"object type {objectType}");
                var o = AddObject(objectType, NextObjectID(objectType), properties, files, DateTime.UtcNow);
                return CheckIn(new ObjVer { Type = o.Type, ID = o.ID, Version = 1 });
            }
        }

        /// <summary>Checks an object out, raising BeforeCheckOut; the new version is a working copy.</summary>
        public ObjVer CheckOut(ObjID objID)
        {
            lock (Sync)
            {
                var o = Find(objID.Type, objID.ID);
                if (o.Latest.CheckedOut) throw new COMException($"The object ({o.Type}, {o.ID}) is already checked out.", unchecked((int)0x80040029));
                if (o.Deleted) throw NotFound($"object ({o.Type}, {o.ID}) (deleted)");
                var copy = new StoredVersion
                {
                    Version = o.Latest.Version + 1,
                    Properties = o.Latest.Properties.Clone(),
                    Files = o.Latest.Files.Select(f => f.Clone()).ToList(),
                    LastModifiedUtc = o.Latest.LastModifiedUtc,
                    CheckedOut = true
                };
                // Only BeforeCheckOut is raised here. The M-Files server also raises AfterCheckOut
                // once the check-out is done, so a handler registered for AfterCheckOut never runs
                // in this stub.
                Guarded(() => { Raise(MFEventHandlerType.MFEventHandlerBeforeCheckOut, new ObjVer { Type = o.Type, ID = o.ID, Version = o.Latest.Version }); o.Versions.Add(copy); return 0; }, () => o.Versions.Remove(copy));
                return new ObjVer { Type = o.Type, ID = o.ID, Version = copy.Version };
            }
        }

        /// <summary>Writes properties into a checked-out version without events.</summary>
        public void SetProperties(ObjVer objVer, PropertyValues properties)
        {
            lock (Sync)
            {
                var v = FindVersion(objVer);
                if (!v.CheckedOut) throw new COMException($"The object ({objVer.Type}, {objVer.ID}) is not checked out.", unchecked((int)0x8004002A));
                // Properties are written without raising any event. The M-Files server raises
                // BeforeSetProperties and AfterSetProperties when properties are set.
                foreach (var pv in properties) SetStored(v, pv);
            }
        }

        /// <summary>Checks in a checked-out object, raising the check-in events; a refusal undoes the check-out.</summary>
        public ObjVer CheckIn(ObjVer objVer)
        {
            lock (Sync)
            {
                var o = Find(objVer.Type, objVer.ID);
                if (!o.Latest.CheckedOut) throw new COMException($"The object ({o.Type}, {o.ID}) is not checked out.", unchecked((int)0x8004002A));
                bool created = o.Versions.Count == 1;
                Stamp(o.Latest, created);
                var working = o.Latest;
                return Guarded(() =>
                {
                    // A new object gets BeforeCreateNewObjectFinalize but never
                    // AfterCreateNewObjectFinalize. The M-Files server raises the latter after the
                    // new object is saved.
                    if (created) Raise(MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize, new ObjVer { Type = o.Type, ID = o.ID, Version = 1 });
                    return CheckInCore(o);
                }, () => { if (created) Objects.Remove((o.Type, o.ID)); else o.Versions.Remove(working); });
            }
        }

        private void Stamp(StoredVersion v, bool created)
        {
            var now = DateTime.UtcNow;
            v.LastModifiedUtc = now;
            var user = new Lookup { Item = EffectiveUserID, ObjectType = (int)MFBuiltInValueList.MFBuiltInValueListUsers };
            var stamps = new List<(MFBuiltInPropertyDef, MFDataType, object)>
            {
                (MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified, MFDataType.MFDatatypeTimestamp, now),
                (MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy, MFDataType.MFDatatypeLookup, user)
            };
            if (created)
            {
                stamps.Add((MFBuiltInPropertyDef.MFBuiltInPropertyDefCreated, MFDataType.MFDatatypeTimestamp, now));
                stamps.Add((MFBuiltInPropertyDef.MFBuiltInPropertyDefCreatedBy, MFDataType.MFDatatypeLookup, user));
            }
            foreach (var (def, type, value) in stamps)
            {
                var pv = new PropertyValue { PropertyDef = (int)def };
                pv.TypedValue.SetValue(type, value);
                SetStored(v, pv);
            }
        }

        private ObjVer CheckInCore(StoredObject o)
        {
            var objVer = new ObjVer { Type = o.Type, ID = o.ID, Version = o.Latest.Version };
            Raise(MFEventHandlerType.MFEventHandlerBeforeCheckInChanges, objVer);
            Raise(MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize, objVer);
            o.Latest.CheckedOut = false;
            try { Raise(MFEventHandlerType.MFEventHandlerAfterCheckInChanges, objVer); }
            catch { o.Latest.CheckedOut = true; throw; }
            return objVer;
        }

        /// <summary>Discards a check-out: the working copy is dropped.</summary>
        public void UndoCheckOut(ObjID objID)
        {
            lock (Sync)
            {
                var o = Find(objID.Type, objID.ID);
                if (!o.Latest.CheckedOut) return;
                if (o.Versions.Count > 1) o.Versions.RemoveAt(o.Versions.Count - 1);
                else o.Latest.CheckedOut = false;
            }
        }

        /// <summary>Marks an object deleted, raising BeforeDeleteObject.</summary>
        public void DeleteObject(ObjID objID)
        {
            lock (Sync)
            {
                var o = Find(objID.Type, objID.ID);
                bool wasDeleted = o.Deleted;
                // Only BeforeDeleteObject is raised. The M-Files server also raises
                // AfterDeleteObject once the object has been marked deleted.
                Guarded(() => { Raise(MFEventHandlerType.MFEventHandlerBeforeDeleteObject, new ObjVer { Type = o.Type, ID = o.ID, Version = o.Latest.Version }); o.Deleted = true; return 0; }, () => o.Deleted = wasDeleted);
            }
        }

        /// <summary>Removes an object and all its versions, raising BeforeDestroyObject and AfterDestroyObject.</summary>
        public void DestroyObject(ObjID objID)
        {
            lock (Sync)
            {
                var o = Find(objID.Type, objID.ID);
                var objVer = new ObjVer { Type = o.Type, ID = o.ID, Version = o.Latest.Version };
                Guarded(() =>
                {
                    Raise(MFEventHandlerType.MFEventHandlerBeforeDestroyObject, objVer);
                    // AfterDestroyObject is raised while the object is still in Objects, so a
                    // handler here can still find it. On the M-Files server this event comes after
                    // the object has been destroyed.
                    Raise(MFEventHandlerType.MFEventHandlerAfterDestroyObject, objVer);
                    Objects.Remove((o.Type, o.ID));
                    return 0;
                }, () => Objects[(o.Type, o.ID)] = o);
            }
        }

        /// <summary>Adds a value-list item, or renames one when the ID exists, raising BeforeCheckInValueListItem.</summary>
        public ValueListItem CheckInValueListItem(int valueList, ValueListItem item)
        {
            lock (Sync)
            {
                var items = ItemsOf(valueList);
                var stored = new ValueListItem
                {
                    ID = item.ID > 0 ? item.ID : items.Select(i => i.ID).DefaultIfEmpty(0).Max() + 1,
                    Name = item.Name,
                    ValueListID = valueList,
                    DisplayID = item.DisplayID
                };
                stored.DisplayID ??= stored.ID.ToString();
                var previous = items.FirstOrDefault(i => i.ID == stored.ID);
                Guarded(() =>
                {
                    Raise(MFEventHandlerType.MFEventHandlerBeforeCheckInValueListItem, null, stored);
                    items.RemoveAll(i => i.ID == stored.ID);
                    items.Add(stored);
                    return 0;
                }, () => { if (items.Remove(stored) && previous != null) items.Add(previous); });
                return stored;
            }
        }
    }
}
