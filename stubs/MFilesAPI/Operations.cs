// Stand-in for the vault server's API (MFilesAPI): the operation objects that a Vault hands out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace MFilesAPI
{
    public abstract class VaultPart
    {
        internal readonly Vault Vault;
        internal VaultPart(Vault vault) { Vault = vault; }
    }

    public class VaultObjectOperations : VaultPart
    {
        internal VaultObjectOperations(Vault vault) : base(vault) { }

        /// <summary>
        /// updateFromServer is ignored here. In the library it asks for the object's data to be
        /// refreshed from the server.
        /// </summary>
        public ObjVer GetLatestObjVer(ObjID objID, bool allowCheckedOut, bool updateFromServer)
        {
            var o = Vault.Find(objID.Type, objID.ID);
            var v = allowCheckedOut || !o.Latest.CheckedOut || o.Versions.Count == 1 ? o.Latest : o.Versions[o.Versions.Count - 2];
            return new ObjVer { Type = o.Type, ID = o.ID, Version = v.Version };
        }

        /// <summary>The object's versions, newest first.</summary>
        public ObjectVersions GetHistory(ObjID objID)
        {
            lock (Vault.Sync)
            {
                var o = Vault.Find(objID.Type, objID.ID);
                var history = new ObjectVersions();
                foreach (var v in Enumerable.Reverse(o.Versions)) history.Add(-1, Vault.InfoOf(o, v));
                return history;
            }
        }

        public string GetObjectGUID(ObjID objID) => Vault.Find(objID.Type, objID.ID).Guid;

        public ObjID GetObjIDByGUID(string guid)
        {
            lock (Vault.Sync)
            {
                var o = Vault.Objects.Values.FirstOrDefault(x => string.Equals(x.Guid.Trim('{', '}'), (guid ?? "").Trim().Trim('{', '}'), StringComparison.OrdinalIgnoreCase))
                    ?? throw Vault.NotFound($"object {guid}");
                return new ObjID { Type = o.Type, ID = o.ID };
            }
        }

        /// <summary>Creates and checks in an object; the creation and check-in events run.</summary>
        public int CreateNewObjectExQuick(int objectType, PropertyValues properties) => Vault.CreateObject(objectType, properties).ID;
    }

    public class VaultObjectPropertyOperations : VaultPart
    {
        internal VaultObjectPropertyOperations(Vault vault) : base(vault) { }

        public PropertyValues GetProperties(ObjVer objVer) => Vault.Present(Vault.FindVersion(objVer).Properties);

        /// <summary>
        /// batchSize is ignored and every version is read in one pass, while the library fetches
        /// them in batches of that size.
        /// </summary>
        public PropertyValues[] GetPropertiesOfMultipleObjectsInBatches(ObjVers objVers, int batchSize) =>
            objVers.Select(GetProperties).ToArray();
    }

    public class VaultObjectFileOperations : VaultPart
    {
        internal VaultObjectFileOperations(Vault vault) : base(vault) { }

        private StoredVersion Writable(ObjVer objVer)
        {
            var v = Vault.FindVersion(objVer);
            if (!v.CheckedOut) throw new COMException($"The object ({objVer.Type}, {objVer.ID}) is not checked out.", unchecked((int)0x8004002A));
            return v;
        }

        public ObjectFiles GetFiles(ObjVer objVer)
        {
            lock (Vault.Sync)
            {
                var files = new ObjectFiles();
                foreach (var f in Vault.FindVersion(objVer).Files) files.Add(-1, f.Clone());
                return files;
            }
        }

        public ObjectFiles GetFilesForModificationInEventHandler(ObjVer objVer) => GetFiles(objVer);

        /// <summary>
        /// changeOriginalName is ignored here. The library uses it to decide whether the file's
        /// original name changes as well.
        /// </summary>
        public void RenameFile(ObjVer objVer, FileVer fileVer, string title, string extension, bool changeOriginalName)
        {
            lock (Vault.Sync)
            {
                var file = Writable(objVer).Files.FirstOrDefault(f => f.ID == fileVer.ID) ?? throw Vault.NotFound($"file {fileVer.ID}");
                file.Title = title;
                file.Extension = extension;
                file.ChangeTimeUtc = DateTime.UtcNow;
            }
        }

        public void RemoveFile(ObjVer objVer, FileVer fileVer)
        {
            lock (Vault.Sync) Writable(objVer).Files.RemoveAll(f => f.ID == fileVer.ID);
        }

        public ObjectFile AddFile(ObjVer objVer, string title, string extension, Stream content)
        {
            lock (Vault.Sync)
            {
                var v = Writable(objVer);
                var bytes = new MemoryStream();
                content.CopyTo(bytes);
                int id = Vault.Objects.Values.SelectMany(o => o.Versions).SelectMany(x => x.Files).Select(f => f.ID).DefaultIfEmpty(0).Max() + 1;
                var file = new ObjectFile { ID = id, Title = title, Extension = extension, Content = bytes.ToArray(), FileGUID = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}", ChangeTimeUtc = DateTime.UtcNow };
                v.Files.Add(file);
                return file;
            }
        }

        public void UploadFileContent(ObjVer objVer, FileVer fileVer, Stream content)
        {
            lock (Vault.Sync)
            {
                var file = Writable(objVer).Files.FirstOrDefault(f => f.ID == fileVer.ID) ?? throw Vault.NotFound($"file {fileVer.ID}");
                var bytes = new MemoryStream();
                content.CopyTo(bytes);
                file.Content = bytes.ToArray();
                file.ChangeTimeUtc = DateTime.UtcNow;
            }
        }

        public byte[] GetFileContent(FileVer fileVer)
        {
            // Only the file ID is used: the content of the last stored file with that ID comes
            // back whatever version fileVer names. The library reads the version it is given.
            lock (Vault.Sync) return Vault.Objects.Values.SelectMany(o => o.Versions).SelectMany(v => v.Files).LastOrDefault(f => f.ID == fileVer.ID)?.Content
            ?? throw Vault.NotFound($"file {fileVer.ID}");
        }
    }

    public class VaultClassOperations : VaultPart
    {
        internal VaultClassOperations(Vault vault) : base(vault) { }
        public ObjectClass GetObjectClass(int id) => Vault.Classes.TryGetValue(id, out var c) ? c : throw Vault.NotFound($"class {id}");
        public ObjectClasses GetAllObjectClasses()
        {
            var all = new ObjectClasses();
            foreach (var c in Vault.Classes.Values.OrderBy(c => c.ID)) all.Add(-1, c);
            return all;
        }
    }

    public class VaultPropertyDefOperations : VaultPart
    {
        internal VaultPropertyDefOperations(Vault vault) : base(vault) { }
        public PropertyDef GetPropertyDef(int id) => Vault.PropertyDefs.TryGetValue(id, out var p) ? p : throw Vault.NotFound($"property definition {id}");
        public PropertyDefs GetPropertyDefs()
        {
            var all = new PropertyDefs();
            foreach (var p in Vault.PropertyDefs.Values.OrderBy(p => p.ID)) all.Add(-1, p);
            return all;
        }
        /// <summary>
        /// Only PropertyDef and SemanticAliases are filled here. The library's PropertyDefAdmin
        /// also carries the definition's other administrative settings.
        /// </summary>
        public PropertyDefAdmin GetPropertyDefAdmin(int id) =>
            new PropertyDefAdmin { PropertyDef = GetPropertyDef(id), SemanticAliases = new SemanticAliases { Value = Vault.AliasOf("propertydef", id) } };
        public int GetPropertyDefIDByAlias(string alias) =>
            Vault.Names.FirstOrDefault(n => n.Kind == "propertydef" && string.Equals(n.Alias, alias, StringComparison.OrdinalIgnoreCase))?.ID ?? -1;
        public int GetPropertyDefIDByGUID(string guid) =>
            Vault.Names.FirstOrDefault(n => n.Kind == "propertydef" && n.Guid != null && string.Equals(n.Guid.Trim('{', '}'), (guid ?? "").Trim('{', '}'), StringComparison.OrdinalIgnoreCase))?.ID
            ?? throw Vault.NotFound($"property definition {guid}");
    }

    public class VaultObjectTypeOperations : VaultPart
    {
        internal VaultObjectTypeOperations(Vault vault) : base(vault) { }
        public ObjType GetObjectType(int id) => Vault.ObjTypes.TryGetValue(id, out var t) ? t : throw Vault.NotFound($"object type {id}");
    }

    public class VaultValueListOperations : VaultPart
    {
        internal VaultValueListOperations(Vault vault) : base(vault) { }
        public ObjType GetValueList(int id) => Vault.ObjTypes.TryGetValue(id, out var t) ? t : throw Vault.NotFound($"value list {id}");
    }

    public class VaultValueListItemOperations : VaultPart
    {
        internal VaultValueListItemOperations(Vault vault) : base(vault) { }

        public ValueListItem GetValueListItemByID(int valueList, int id) =>
            Vault.ItemsOf(valueList).FirstOrDefault(i => i.ID == id) ?? throw Vault.NotFound($"value list item {id} in list {valueList}");

        public ValueListItem GetValueListItemByDisplayID(int valueList, string displayId) =>
            Vault.ItemsOf(valueList).FirstOrDefault(i => i.DisplayID == displayId) ?? throw Vault.NotFound($"value list item '{displayId}' in list {valueList}");

        /// <summary>
        /// The administrative flag is ignored and only Name and DisplayID are copied. The library
        /// honors the flag and takes the item's other fields.
        /// </summary>
        public ValueListItem AddValueListItem(int valueList, ValueListItem item, bool administrative = false) =>
            Vault.CheckInValueListItem(valueList, new ValueListItem { Name = item.Name, DisplayID = item.DisplayID });

        public ValueListItemSearchResults SearchForValueListItemsEx(int valueList, SearchConditions conditions)
        {
            lock (Vault.Sync)
            {
                var results = new ValueListItemSearchResults();
                foreach (var item in Vault.ItemsOf(valueList).Where(i => !i.Deleted && conditions.All(c => Search.MatchesItem(c, i))))
                    results.Add(-1, item);
                return results;
            }
        }
    }

    public class VaultUserOperations : VaultPart
    {
        internal VaultUserOperations(Vault vault) : base(vault) { }
        public UserAccount GetUserAccount(int id) => Vault.Users.TryGetValue(id, out var u) ? u : throw Vault.NotFound($"user {id}");
    }

    public class VaultNotificationOperations : VaultPart
    {
        internal VaultNotificationOperations(Vault vault) : base(vault) { }

        /// <summary>Keeps the notification in the vault's outbox, in place of sending it.</summary>
        public void SendCustomNotification(UserOrUserGroupIDs recipients, bool sendToExternalUsers, Strings emailAddresses, bool sendAsHtml, string subject, string body)
        {
            Vault.Outbox.Add(new SentNotification
            {
                Addresses = emailAddresses?.ToList() ?? new List<string>(),
                Subject = subject,
                Body = body
            });
        }
    }

    /// <summary>Named values by storage type and namespace; the values are kept as text.</summary>
    public class VaultNamedValueStorageOperations : VaultPart
    {
        internal VaultNamedValueStorageOperations(Vault vault) : base(vault) { }

        private Dictionary<string, string> Space(MFNamedValueType type, string ns)
        {
            if (!Vault.NamedValueStore.TryGetValue((type, ns), out var space))
                Vault.NamedValueStore[(type, ns)] = space = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return space;
        }

        public NamedValues GetNamedValues(MFNamedValueType type, string ns)
        {
            lock (Vault.Sync)
            {
                var values = new NamedValues();
                foreach (var kv in Space(type, ns)) values[kv.Key] = kv.Value;
                return values;
            }
        }

        public void SetNamedValues(MFNamedValueType type, string ns, NamedValues values)
        {
            lock (Vault.Sync)
            {
                var space = Space(type, ns);
                foreach (var kv in values.Values) space[kv.Key] = kv.Value?.ToString();
            }
        }

        /// <summary>Sets the values only while every original value is still what is stored; otherwise throws.</summary>
        public void SetNamedValuesIfUnmodified(MFNamedValueType type, string ns, NamedValues values, NamedValues originals)
        {
            lock (Vault.Sync)
            {
                var space = Space(type, ns);
                foreach (var kv in (originals ?? new NamedValues()).Values)
                {
                    space.TryGetValue(kv.Key, out var stored);
                    if (!string.Equals(stored ?? "", kv.Value?.ToString() ?? "", StringComparison.Ordinal))
                        throw new COMException($"The named value '{kv.Key}' in '{ns}' was modified by someone else.", unchecked((int)0x80040138));
                }
                SetNamedValues(type, ns, values);
            }
        }

        public void RemoveNamedValues(MFNamedValueType type, string ns, Strings names)
        {
            lock (Vault.Sync)
            {
                var space = Space(type, ns);
                foreach (var name in names) space.Remove(name);
            }
        }
    }
}
