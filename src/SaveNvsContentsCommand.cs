using System;
using System.Collections.Generic;
using System.Linq;
using ConsultingPropertyCalculator;
using MFiles.VAF;
using MFiles.VAF.AdminConfigurations;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;
using Newtonsoft.Json;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Domain;
using MFiles.VAF.Configuration.Domain.Dashboards;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Admin command that writes edited named values back, using the original entries the client
    /// read to detect concurrent changes.
    /// </summary>
    public static class SaveNvsContentsCommand
    {
        private static readonly ILogger logger = PcLog.GetLogger(typeof(SaveNvsContentsCommand));
        public const string CommandId = "__SaveNvsContents";
        private const string AppConfigNamespace = "ConsultingPropertyCalculator.VaultApplication";

        // Kept so the save handler can route the application's configuration entry through
        // the application's own SaveConfiguration(context, json, clientOps).
        private static VaultApplication _app;

        /// <summary>
        /// Creates the admin command (button) for saving edited named values back to the
        /// vault's named values storage.
        /// </summary>
        public static CustomDomainCommand Create(VaultApplication app)
        {
            // The last application passed in is the one used by every later save of the
            // configuration namespace.
            _app = app;
            return new CustomDomainCommand
            {
                ID = CommandId,
                DisplayName = "Save NVS Contents",
                Locations = new List<MFiles.VAF.Configuration.Interfaces.Domain.ICommandLocation>(),
                Execute = SaveNvsContents
            };
        }

        private static void SaveNvsContents(IConfigurationRequestContext context, MFiles.VAF.Configuration.AdminConfigurations.ClientOperations clientOps)
        {
            // indicate the result to the user
            var result = new SaveNvsResult();

            try
            {
                var eventHandlerContext = (EventHandlerRequestContext)context;

                // the input parameter should follow after the command identifier in the request context input params
                var paramIndex = eventHandlerContext.Environment.InputParams.FindIndex(x => x == CommandId);
                // The same parameter rule as in the read command: the JSON request sits right
                // after the command ID.
                if (paramIndex < 0 || paramIndex + 1 >= eventHandlerContext.Environment.InputParams.Count)
                {
                    result.Error = "Invalid command parameters";
                }
                else
                {
                    // Read the request: which namespace to save and which entries to write.
                    var request = JsonConvert.DeserializeObject<SaveNvsRequest>(eventHandlerContext.Environment.InputParams[paramIndex + 1] ?? "{}");

                    // These checks run in order, so only the first missing field is reported.
                    if (string.IsNullOrWhiteSpace(request?.Namespace))
                    {
                        result.Error = "Namespace is required";
                    }
                    else if (request.Entries == null)
                    {
                        result.Error = "Entries list is required";
                    }
                    else if (request.OriginalEntries == null)
                    {
                        result.Error = "Original entries are required for conflict detection";
                    }
                    else if (request.Namespace == AppConfigNamespace)
                    {
                        // Route application configuration saves through the application's own
                        // (validated) path instead of writing directly to NVS. The JSON is
                        // passed as-is.

                        // Look up the specific 'configuration' entry in the provided entries
                        var configEntry = request.Entries.Find(e => e.Key == "configuration");
                        if (configEntry == null)
                        {
                            result.Error = "Application configuration entry ('configuration' key) not found";
                        }
                        else
                        {
                            // Only the 'configuration' entry is used; other entries and
                            // OriginalEntries are ignored here, so this path has no conflict check
                            // and deletes nothing.
                            _app.SaveConfiguration(context, configEntry.Value, clientOps);

                            result.Success = true;
                            result.SavedCount = 1;
                            // Only this path asks the client to refresh the dashboard.
                            result.RefreshDashboard = true;
                        }
                    }
                    else
                    {
                        // Map requested type string onto the SDK enum
                        MFNamedValueType type = GetNvsContentsCommand.ParseNvsType(request.Type);

                        // Build the new entries NamedValues.
                        var entriesToSave = new NamedValues();
                        foreach (var entry in request.Entries)
                        {
                            // Entries with an empty key are skipped; if the same key appears
                            // twice, the later value wins.
                            if (!string.IsNullOrEmpty(entry.Key))
                            {
                                entriesToSave[entry.Key] = entry.Value ?? "";
                            }
                        }

                        // Build the original entries NamedValues for conflict detection (optimistic locking).
                        var originalEntries = new NamedValues();
                        // The same key rules apply to the originals, so they match the shape of
                        // entriesToSave for comparison.
                        foreach (var origEntry in request.OriginalEntries)
                        {
                            if (!string.IsNullOrEmpty(origEntry.Key))
                            {
                                originalEntries[origEntry.Key] = origEntry.Value ?? "";
                            }
                        }

                        // Conditional save: only succeeds when the stored entries still match the originals.
                        context.Vault.NamedValueStorageOperations
                            .SetNamedValuesIfUnmodified(type, request.Namespace, entriesToSave, originalEntries);

                        // Remove keys that were deleted by the user
                        var keysToRemove = new Strings();
                        // Deletions are computed after the conditional write; if that write throws
                        // on a conflict, no keys are removed.
                        foreach (var origEntry in request.OriginalEntries)
                        {
                            // The existence check compares against all submitted entries,
                            // empty-keyed ones included.
                            if (!string.IsNullOrEmpty(origEntry.Key) && !request.Entries.Exists(e => e.Key == origEntry.Key))
                            {
                                keysToRemove.Add(-1, origEntry.Key);
                            }
                        }

                        if (keysToRemove.Count > 0)
                        {
                            context.Vault.NamedValueStorageOperations
                                .RemoveNamedValues(type, request.Namespace, keysToRemove);
                        }

                        result.Success = true;
                        // SavedCount counts distinct non-empty keys written, not the submitted
                        // list length; for example, entries [a, a, ""] give 1.
                        result.SavedCount = entriesToSave.Names.Count;
                    }

                    if (result.Success)
                    {
                        // The audit line is written only after a successful save, on either path.
                        LogNvsModification(context, request);
                    }
                }
            }
            catch (Exception e)
            {
                result.Error = e.Message;
            }

            // Tell the client the outcome; on success it is expected to reload the namespace contents.
            clientOps.Directives.Add(new ClientDirective.UpdateDashboardContent
            {
                Content = JsonConvert.SerializeObject(result)
            });
        }

        /// <summary>
        /// Audit log line for a named values storage edit. This is best-effort and never throws - it uses
        /// the current user session info exposed on the request context and falls back to "unknown".
        /// </summary>
        private static void LogNvsModification(IConfigurationRequestContext context, SaveNvsRequest request)
        {
            // The outer catch keeps logging failures from turning a completed save into an error
            // result.
            try
            {
                string user;
                int userId;
                try
                {
                    user = context.CurrentUserSessionInfo.AccountName;
                    userId = context.CurrentUserID;
                }
                catch
                {
                    user = "unknown";
                    userId = -1;
                }

                // These counts are raw list lengths, including empty or duplicate keys, so they
                // can differ from SavedCount.
                var originalCount = request.OriginalEntries?.Count ?? 0;
                var newCount = request.Entries?.Count ?? 0;
                logger.Info($"NVS Browser: namespace '{request.Namespace}' modified by {user} ({userId}). {newCount} entries saved (was {originalCount}).");
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"Failed to log NVS modification.");
            }
        }

        // Request carrying the namespace to save into, the new entry contents, and the
        // original contents used for optimistic conflict detection. The type is optional - when
        // absent or unrecognised the write targets the default scope.
        private class SaveNvsRequest
        {
            [JsonProperty("namespace")]
            public string Namespace { get; set; }

            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("entries")]
            public List<SaveNvsEntry> Entries { get; set; }

            [JsonProperty("originalEntries")]
            public List<SaveNvsEntry> OriginalEntries { get; set; }
        }

        private class SaveNvsEntry
        {
            [JsonProperty("key")]
            public string Key { get; set; }

            [JsonProperty("value")]
            public string Value { get; set; }
        }

        private class SaveNvsResult
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("savedCount")]
            public int SavedCount { get; set; }

            [JsonProperty("error")]
            public string Error { get; set; }

            [JsonProperty("refreshDashboard")]
            public bool RefreshDashboard { get; set; }
        }
    }
}
