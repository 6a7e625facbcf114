/*
 * Turns a configuration object into JSON that leaves out nulls and writes enums by name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace ConsultingPropertyCalculator
{
    public static class ConfigurationSerializer
    {
        /// <summary>
        /// Builds a new settings instance on each call, so a caller that changes the result does
        /// not affect later calls.
        /// </summary>
        public static JsonSerializerSettings CreateSettings() => new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = DefaultStrippingContractResolver.Instance,
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() }
        };

        public static string Serialize(object configuration)
            => JsonConvert.SerializeObject(configuration, CreateSettings());
    }
}
