/*
 * Handles the admin command that takes a JSON list of selected dead-letter keys and hands them to
 * the application's RequeueDeadLetterObjects, reporting the count it returns. Create must run
 * first, because it stores the VaultApplication in a static field that the handler reads on every
 * call. Every outcome, including bad parameters, an empty selection or an exception, is sent back
 * as one serialized result through an UpdateDashboardContent directive.
 */
using System;
using System.Collections.Generic;
using ConsultingPropertyCalculator;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.AdminConfigurations;
using MFiles.VAF.Configuration.Domain;
using MFiles.VAF.Configuration.Domain.Dashboards;
using MFiles.VAF.Configuration.Logging;
using Newtonsoft.Json;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Admin command that re-queues the dead-letter entries selected by the admin,
    /// so their objects are updated again.
    /// </summary>
    public static class RetryDeadLetterCommand
    {
        private static readonly ILogger logger = PcLog.GetLogger(typeof(RetryDeadLetterCommand));
        public const string CommandId = "__RetryDeadLetter";

        /// <summary>
        /// Static and set by the latest Create call; every invocation of the handler uses it.
        /// </summary>
        private static VaultApplication _app;

        public static CustomDomainCommand Create(VaultApplication app)
        {
            _app = app;
            return new CustomDomainCommand
            {
                ID = CommandId,
                DisplayName = "Retry Dead-Letter Entries",
                Locations = new List<MFiles.VAF.Configuration.Interfaces.Domain.ICommandLocation>(),
                Execute = RetryDeadLetter
            };
        }

        private static void RetryDeadLetter(IConfigurationRequestContext context, MFiles.VAF.Configuration.AdminConfigurations.ClientOperations clientOps)
        {
            var result = new RetryDeadLetterResult();

            try
            {
                // If the context is of another type the cast throws, and the exception message
                // ends up in result.Error.
                var eventHandlerContext = (EventHandlerRequestContext)context;

                // Input params hold the command ID followed by its JSON payload, so an ID at index
                // 0 means the payload is read from index 1; an ID with nothing after it fails the
                // bounds check.
                var paramIndex = eventHandlerContext.Environment.InputParams.FindIndex(x => x == CommandId);
                if (paramIndex < 0 || paramIndex + 1 >= eventHandlerContext.Environment.InputParams.Count)
                {
                    result.Error = "Invalid command parameters";
                }
                else
                {
                    // A null payload becomes "{}", which gives a request with null Keys and so the
                    // "No entries selected" error below.
                    var request = JsonConvert.DeserializeObject<RetryDeadLetterRequest>(eventHandlerContext.Environment.InputParams[paramIndex + 1] ?? "{}");

                    if (request?.Keys == null || request.Keys.Count == 0)
                    {
                        result.Error = "No entries selected";
                    }
                    else
                    {
                        // Re-queue the selected objects for update.
                        result.RetriedCount = _app.RequeueDeadLetterObjects(context.Vault, request.Keys);

                        result.Success = true;
                        result.RefreshDashboard = true;

                        logger.Info($"NVS Browser: re-queued {result.RetriedCount} dead-letter object(s) for update.");
                    }
                }
            }
            catch (Exception e)
            {
                result.Error = e.Message;
            }

            // Runs after the try/catch, so the client gets a result even on error, with Success
            // left false.
            clientOps.Directives.Add(new ClientDirective.UpdateDashboardContent
            {
                Content = JsonConvert.SerializeObject(result)
            });
        }

        private class RetryDeadLetterRequest
        {
            [JsonProperty("keys")]
            public List<string> Keys { get; set; }
        }

        private class RetryDeadLetterResult
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("retriedCount")]
            public int RetriedCount { get; set; }

            [JsonProperty("error")]
            public string Error { get; set; }

            [JsonProperty("refreshDashboard")]
            public bool RefreshDashboard { get; set; }
        }
    }
}
