using System;
using System.Collections.Generic;
using System.Linq;
using ConsultingPropertyCalculator;
using MFiles.VAF;
using MFiles.VAF.AdminConfigurations;
using MFilesAPI;
using Newtonsoft.Json;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Domain;
using MFiles.VAF.Configuration.Domain.Dashboards;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Admin command that returns every entry of one named values storage namespace to the
    /// dashboard as JSON; it only reads and never writes.
    /// </summary>
    public class GetNvsContentsCommand
    {
        public const string CommandId = "__GetNvsContents";

        /// <summary>
        /// Creates the admin command (button) for retrieving the contents of a named values storage namespace.
        /// </summary>
        public static CustomDomainCommand Create()
        {
            return new CustomDomainCommand
            {
                ID = CommandId,
                DisplayName = "Get NVS Contents",
                Locations = new List<MFiles.VAF.Configuration.Interfaces.Domain.ICommandLocation>(),
                Execute = GetNvsContents
            };
        }

        private static void GetNvsContents(IConfigurationRequestContext context, MFiles.VAF.Configuration.AdminConfigurations.ClientOperations clientOps)
        {
            // indicate the result to the user
            var result = new NvsContentResult();

            try
            {
                var eventHandlerContext = (EventHandlerRequestContext)context;

                // the input parameter should follow after the command identifier in the request context input params
                var paramIndex = eventHandlerContext.Environment.InputParams.FindIndex(x => x == CommandId);
                // The JSON request must follow the command ID in the input params; a missing ID or
                // a missing following element yields an error result instead of an index
                // exception.
                if (paramIndex < 0 || paramIndex + 1 >= eventHandlerContext.Environment.InputParams.Count)
                {
                    result.Error = "Invalid command parameters";
                }
                else
                {
                    // Read the request: which namespace to inspect and which type it uses.
                    var request = JsonConvert.DeserializeObject<NvsContentRequest>(eventHandlerContext.Environment.InputParams[paramIndex + 1] ?? "{}");
                    // With no namespace in the request, the application's rule execution namespace
                    // is listed.
                    result.Namespace = request?.Namespace ?? Constants.NVS_namespace_ruleexecution;

                    // Map the requested type string onto the SDK enum. With neither namespace nor type,
                    // the rule execution namespace is read with the type RuleExecutionManager writes it
                    // with; otherwise unknown / missing values fall back to the default scope.
                    MFNamedValueType type = request?.Namespace == null && string.IsNullOrWhiteSpace(request?.Type) ? MFNamedValueType.MFConfigurationValues : ParseNvsType(request?.Type);

                    // The type chooses the storage scope, so the same namespace name can hold
                    // different contents under each type.
                    var namedValues = context.Vault.NamedValueStorageOperations
                        .GetNamedValues(type, result.Namespace);

                    result.Count = namedValues.Names.Count;
                    result.Entries = new List<NvsEntry>();

                    // Collect the contents of the namespace. Values are stored as strings, but may be
                    // of some other kind - so use ToString() when reading them.
                    foreach (string key in namedValues.Names)
                    {
                        // A null value becomes an empty string, so every entry in the result
                        // carries a value.
                        string value = namedValues[key]?.ToString() ?? "";
                        result.Entries.Add(new NvsEntry { Key = key, Value = value });
                    }

                    // order alphabetically by key so the list is deterministic
                    result.Entries = result.Entries.OrderBy(e => e.Key).ToList();
                }
            }
            catch (Exception e)
            {
                // Any failure, including an invalid cast or malformed JSON, is only reported in
                // the result; the dashboard directive below is still always sent.
                result.Error = e.Message;
            }

            // let the client deserialize the results so it can display the contents
            clientOps.Directives.Add(new ClientDirective.UpdateDashboardContent
            {
                Content = JsonConvert.SerializeObject(result)
            });
        }

        /// <summary>
        /// Maps a client supplied NVS type string onto <see cref="MFNamedValueType"/>.
        /// Matching is case-insensitive against the SDK member names; anything missing or unrecognised
        /// resolves to <see cref="MFNamedValueType.MFAdminConfiguration"/>.
        /// </summary>
        internal static MFNamedValueType ParseNvsType(string type)
        {
            // Whitespace-only input is handled here, because Enum.TryParse would reject it anyway.
            if (string.IsNullOrWhiteSpace(type))
                return MFNamedValueType.MFAdminConfiguration;

            // Enum.TryParse also accepts numeric strings, so "5" maps to whatever member has that
            // value, or to an undefined enum value if none does.
            if (Enum.TryParse(type, true, out MFNamedValueType parsed))
                return parsed;

            return MFNamedValueType.MFAdminConfiguration;
        }

        // Request sent by the client: which namespace to list and which scope to read it from.
        // 'type' is optional - when absent or unrecognised the read falls back to the default scope.
        private class NvsContentRequest
        {
            [JsonProperty("namespace")]
            public string Namespace { get; set; }

            [JsonProperty("type")]
            public string Type { get; set; }
        }

        /// <summary>
        /// Count is taken before the loop, so it equals Entries.Count on success; on error Entries
        /// stays an empty list, never null.
        /// </summary>
        private class NvsContentResult
        {
            [JsonProperty("namespace")]
            public string Namespace { get; set; }

            [JsonProperty("count")]
            public int Count { get; set; }

            [JsonProperty("error")]
            public string Error { get; set; }

            [JsonProperty("entries")]
            public List<NvsEntry> Entries { get; set; } = new List<NvsEntry>();
        }

        private class NvsEntry
        {
            [JsonProperty("key")]
            public string Key { get; set; }

            [JsonProperty("value")]
            public string Value { get; set; }
        }
    }
}
