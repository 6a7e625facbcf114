/*
 * Holds a lookup target identified by an external ID string, and gives it a labelled text form for
 * display and logging.
 */
namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Lookup by ExternalID.
    /// May contain placeholders.
    /// </summary>
    public class LookupByExternalId
    {
        public string ExternalId { get; }

        public LookupByExternalId(string externalId)
        {
            ExternalId = externalId;
        }

        public override string ToString()
        {
            return $"LookupByExternalId({ExternalId})";
        }
    }
}
