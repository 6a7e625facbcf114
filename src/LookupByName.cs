namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Lookup by Name.
    /// May contain placeholders.
    /// </summary>
    public class LookupByName
    {
        public string Name { get; }

        /// <summary>
        /// Holds the name as given, with any placeholders left unresolved; null is accepted.
        /// </summary>
        public LookupByName(string name)
        {
            Name = name;
        }

        public override string ToString()
        {
            return $"LookupByName({Name})";
        }
    }
}
