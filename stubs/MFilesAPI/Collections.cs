// Stand-in for the vault server's API (MFilesAPI): its 1-based collections and name/value sets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MFilesAPI
{
    /// <summary>A 1-based collection as the server's API hands them out; Add(-1, x) appends.</summary>
    public class ApiCollection<T> : IEnumerable<T>
    {
        internal readonly List<T> Items = new List<T>();
        public int Count => Items.Count;
        public T this[int index] { get => Items[index - 1]; set => Items[index - 1] = value; }
        public void Add(int index, T item)
        {
            if (index < 0 || index > Items.Count) Items.Add(item); else Items.Insert(index, item);
        }
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public class Strings : ApiCollection<string> { }
    public class StringsClass : Strings { }
    public class ObjVers : ApiCollection<ObjVer> { }
    public class ObjectVersions : ApiCollection<ObjectVersion> { }
    public class ObjectSearchResults : ApiCollection<ObjectVersion> { }
    public class ObjectFiles : ApiCollection<ObjectFile> { }
    public class ObjectClasses : ApiCollection<ObjectClass> { }
    public class PropertyDefs : ApiCollection<PropertyDef> { }
    public class AssociatedPropertyDefs : ApiCollection<AssociatedPropertyDef> { }
    public class ValueListItemSearchResults : ApiCollection<ValueListItem> { }
    public class UserOrUserGroupIDs : ApiCollection<int> { }

    public class Lookups : ApiCollection<Lookup>
    {
        public int GetLookupIndexByItem(int item) => Items.FindIndex(l => l.Item == item) + 1 is var i && i > 0 ? i : -1;
        public void AddRange(IEnumerable<Lookup> lookups) { foreach (var l in lookups.ToList()) Add(-1, l); }
        public Lookups Clone()
        {
            var copy = new Lookups();
            foreach (var l in Items) copy.Add(-1, l.Clone());
            return copy;
        }
    }
    public class LookupsClass : Lookups { }

    public class PropertyValues : ApiCollection<PropertyValue>
    {
        public int IndexOf(int propertyDef) => Items.FindIndex(p => p.PropertyDef == propertyDef) + 1 is var i && i > 0 ? i : -1;
        public PropertyValues Clone()
        {
            var copy = new PropertyValues();
            foreach (var p in Items) copy.Add(-1, p.Clone());
            return copy;
        }
        public void RemoveProperty(int propertyDef) => Items.RemoveAll(p => p.PropertyDef == propertyDef);

        /// <summary>True when both sets hold the same properties with the same values.</summary>
        public bool EqualTo(PropertyValues other) =>
            other != null && Count == other.Count && Items.All(p => other.IndexOf(p.PropertyDef) is var i && i > 0 && p.TypedValue.SameAs(other[i].TypedValue));
    }

    public class SearchConditions : ApiCollection<SearchCondition> { }
    public class SearchConditionsClass : SearchConditions { }

    /// <summary>Named values as the storage keeps them: names are compared without regard to case.</summary>
    public class NamedValues
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public Strings Names
        {
            get
            {
                var names = new Strings();
                foreach (var name in Values.Keys) names.Add(-1, name);
                return names;
            }
        }
        public object this[string name]
        {
            get => Values.TryGetValue(name, out var value) ? value : null;
            set => Values[name] = value;
        }
        public object get_Value(string name) => this[name];
        public void set_Value(string name, object value) => this[name] = value;
        public bool Contains(string name) => Values.ContainsKey(name);
        public NamedValues Clone()
        {
            var copy = new NamedValues();
            foreach (var kv in Values) copy.Values[kv.Key] = kv.Value;
            return copy;
        }
    }
    public class NamedValuesClass : NamedValues { }
}
