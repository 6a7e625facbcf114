// Stand-in for the vault server: reads a vault from the stand-in's own JSON file format.
// {
//   "name", "guid", "serverUser": user ID the loaded session acts as (PermanentVault, the application's, acts as -1),
//   "users": [{ "id", "login", "alias" }],
//   "objectTypes": [{ "id", "name", "plural", "alias", "guid" }],
//   "valueLists": [{ "id", "name", "alias", "items": [{ "id", "name", "displayId" }] }],
//   "propertyDefs": [{ "id", "name", "alias", "guid", "dataType": "Text|MultiLineText|Integer|Integer64|Floating|Date|Time|Timestamp|Boolean|Lookup|MultiSelectLookup", "valueList" }],
//   "workflows": [{ "id", "name", "alias", "states": [{ "id", "name", "alias" }] }],
//   "classes": [{ "id", "name", "alias", "objectType", "properties": [ID, or { "id", "required" }] }],
//   "objects": [{ "type", "id", "guid", "class", "properties": { "ID or alias": value }, "files": [{ "title", "extension", "content" }] }]
// }
// Built-in property definitions, the class, user, workflow and state lists are added by the loader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace MFilesAPI
{
    public partial class Vault
    {
        /// <summary>Loads a vault from a JSON file.</summary>
        public static Vault Load(string path) => FromJson(JObject.Parse(File.ReadAllText(path)));

        public static Vault FromJson(JObject json)
        {
            var vault = new Vault((string)json["name"] ?? "Vault", (string)json["guid"] ?? "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}", (int?)json["serverUser"] ?? 1);
            vault.AddBuiltIns();
            foreach (var u in Each(json, "users"))
            {
                int id = (int)u["id"];
                vault.Users[id] = new UserAccount { LoginName = (string)u["login"] };
                vault.AddName(u, "user", id, (string)u["login"]);
                vault.ItemsOf((int)MFBuiltInValueList.MFBuiltInValueListUsers).Add(new ValueListItem { ID = id, Name = (string)u["login"], ValueListID = (int)MFBuiltInValueList.MFBuiltInValueListUsers });
            }
            foreach (var t in Each(json, "objectTypes"))
            {
                int id = (int)t["id"];
                vault.ObjTypes[id] = new ObjType { NameSingular = (string)t["name"], NamePlural = (string)t["plural"] ?? (string)t["name"], RealObjectType = true, HasOwnerType = t["ownerType"] != null };
                vault.AddName(t, "objtype", id, (string)t["name"]);
            }
            foreach (var l in Each(json, "valueLists"))
            {
                int id = (int)l["id"];
                vault.ObjTypes[id] = new ObjType { NameSingular = (string)l["name"], NamePlural = (string)l["name"], RealObjectType = false };
                vault.AddName(l, "objtype", id, (string)l["name"]);
                vault.ValueListItems[id] = Each(l, "items").Select(i => new ValueListItem { ID = (int)i["id"], Name = (string)i["name"], ValueListID = id, DisplayID = (string)i["displayId"] ?? ((int)i["id"]).ToString() }).ToList();
            }
            foreach (var p in Each(json, "propertyDefs"))
            {
                int id = (int)p["id"];
                vault.PropertyDefs[id] = new PropertyDef
                {
                    ID = id, Name = (string)p["name"], GUID = (string)p["guid"] ?? "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}",
                    DataType = (MFDataType)Enum.Parse(typeof(MFDataType), "MFDatatype" + (string)p["dataType"]),
                    ValueList = (int?)p["valueList"] ?? 0
                };
                vault.AddName(p, "propertydef", id, (string)p["name"], vault.PropertyDefs[id].GUID);
            }
            foreach (var w in Each(json, "workflows"))
            {
                int id = (int)w["id"];
                vault.ItemsOf((int)MFBuiltInValueList.MFBuiltInValueListWorkflows).Add(new ValueListItem { ID = id, Name = (string)w["name"], ValueListID = (int)MFBuiltInValueList.MFBuiltInValueListWorkflows, DisplayID = id.ToString() });
                vault.AddName(w, "workflow", id, (string)w["name"]);
                foreach (var s in Each(w, "states"))
                {
                    int sid = (int)s["id"];
                    vault.ItemsOf((int)MFBuiltInValueList.MFBuiltInValueListStates).Add(new ValueListItem { ID = sid, Name = (string)s["name"], ValueListID = (int)MFBuiltInValueList.MFBuiltInValueListStates, DisplayID = sid.ToString() });
                    vault.AddName(s, "state", sid, (string)s["name"]);
                }
            }
            foreach (var c in Each(json, "classes"))
            {
                int id = (int)c["id"];
                var cls = new ObjectClass { ID = id, Name = (string)c["name"], ObjectType = (int?)c["objectType"] ?? 0 };
                cls.AssociatedPropertyDefs.Add(-1, new AssociatedPropertyDef { PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle, Required = true });
                foreach (var p in Each(c, "properties"))
                    cls.AssociatedPropertyDefs.Add(-1, p.Type == JTokenType.Object
                        ? new AssociatedPropertyDef { PropertyDef = (int)p["id"], Required = (bool?)p["required"] ?? false }
                        : new AssociatedPropertyDef { PropertyDef = (int)p });
                vault.Classes[id] = cls;
                vault.AddName(c, "class", id, cls.Name);
                vault.ItemsOf((int)MFBuiltInValueList.MFBuiltInValueListClasses).Add(new ValueListItem { ID = id, Name = cls.Name, ValueListID = (int)MFBuiltInValueList.MFBuiltInValueListClasses, DisplayID = id.ToString() });
            }
            foreach (var o in Each(json, "objects"))
            {
                int type = (int)o["type"];
                var properties = vault.ParseProperties((JObject)o["properties"] ?? new JObject());
                if (o["class"] != null) properties.Add(-1, vault.ClassValue((int)o["class"]));
                var files = Each(o, "files").Select((f, i) => new ObjectFile
                {
                    Title = (string)f["title"], Extension = (string)f["extension"],
                    Content = Encoding.UTF8.GetBytes((string)f["content"] ?? ""), FileGUID = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}", ChangeTimeUtc = DateTime.UtcNow
                }).ToList();
                var stored = vault.AddObject(type, (int?)o["id"] ?? vault.NextObjectID(type), properties, files, DateTime.UtcNow);
                stored.Latest.CheckedOut = false;
                if (o["guid"] != null) stored.Guid = (string)o["guid"];
            }
            int fileId = 0;
            foreach (var file in vault.Objects.Values.SelectMany(x => x.Versions).SelectMany(v => v.Files)) file.ID = ++fileId;
            return vault;
        }

        private static IEnumerable<JToken> Each(JToken parent, string name) => (parent[name] as JArray) ?? new JArray();

        private void AddName(JToken item, string kind, int id, string name, string itemGuid = null) =>
            Names.Add(new MetadataName { Kind = kind, ID = id, Name = name, Alias = (string)item["alias"], Guid = itemGuid ?? (string)item["guid"] });

        private void AddBuiltIns()
        {
            ObjTypes[0] = new ObjType { NameSingular = "Document", NamePlural = "Documents", RealObjectType = true };
            Names.Add(new MetadataName { Kind = "objtype", ID = 0, Name = "Document" });
            foreach (var list in new[] { MFBuiltInValueList.MFBuiltInValueListClasses, MFBuiltInValueList.MFBuiltInValueListUsers, MFBuiltInValueList.MFBuiltInValueListWorkflows, MFBuiltInValueList.MFBuiltInValueListStates })
            {
                ObjTypes[(int)list] = new ObjType { NameSingular = list.ToString().Substring("MFBuiltInValueList".Length), NamePlural = list.ToString().Substring("MFBuiltInValueList".Length), RealObjectType = false };
                ValueListItems[(int)list] = new List<ValueListItem>();
            }
            // A loaded vault has only these built-in property definitions; an M-Files vault
            // defines many more built-in ones.
            var builtIns = new (MFBuiltInPropertyDef, string, MFDataType, MFBuiltInValueList?)[]
            {
                (MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle, "Name or title", MFDataType.MFDatatypeText, null),
                (MFBuiltInPropertyDef.MFBuiltInPropertyDefCreated, "Created", MFDataType.MFDatatypeTimestamp, null),
                (MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified, "Last modified", MFDataType.MFDatatypeTimestamp, null),
                (MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFile, "Single file", MFDataType.MFDatatypeBoolean, null),
                (MFBuiltInPropertyDef.MFBuiltInPropertyDefCreatedBy, "Created by", MFDataType.MFDatatypeLookup, MFBuiltInValueList.MFBuiltInValueListUsers),
                (MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy, "Last modified by", MFDataType.MFDatatypeLookup, MFBuiltInValueList.MFBuiltInValueListUsers),
                (MFBuiltInPropertyDef.MFBuiltInPropertyDefComment, "Comment", MFDataType.MFDatatypeMultiLineText, null),
                (MFBuiltInPropertyDef.MFBuiltInPropertyDefIsTemplate, "Is template", MFDataType.MFDatatypeBoolean, null),
                (MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow, "Workflow", MFDataType.MFDatatypeLookup, MFBuiltInValueList.MFBuiltInValueListWorkflows),
                (MFBuiltInPropertyDef.MFBuiltInPropertyDefState, "State", MFDataType.MFDatatypeLookup, MFBuiltInValueList.MFBuiltInValueListStates),
                (MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, "Class", MFDataType.MFDatatypeLookup, MFBuiltInValueList.MFBuiltInValueListClasses),
            };
            foreach (var (def, name, type, list) in builtIns)
            {
                PropertyDefs[(int)def] = new PropertyDef { ID = (int)def, Name = name, DataType = type, ValueList = (int?)list ?? 0, Predefined = true, GUID = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}" };
                Names.Add(new MetadataName { Kind = "propertydef", ID = (int)def, Name = name, Guid = PropertyDefs[(int)def].GUID });
            }
        }

        internal PropertyValue ClassValue(int classId)
        {
            var pv = new PropertyValue { PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass };
            pv.TypedValue.SetValue(MFDataType.MFDatatypeLookup, classId);
            return pv;
        }

        /// <summary>Properties from { "ID, alias or name": value }; a lookup value is item IDs joined with commas.</summary>
        public PropertyValues ParseProperties(JObject values)
        {
            var properties = new PropertyValues();
            foreach (var kv in values)
            {
                int id = ResolveName("propertydef", kv.Key);
                if (id < 0) throw NotFound($"property definition '{kv.Key}'");
                var pv = new PropertyValue { PropertyDef = id };
                pv.TypedValue.SetValue(PropertyDefs[id].DataType, kv.Value.Type == JTokenType.Null ? null : kv.Value.Type == JTokenType.String ? (object)(string)kv.Value : ((JValue)kv.Value).Value);
                properties.Add(-1, pv);
            }
            return properties;
        }
    }
}
