/*
 * Opens the loop-detection report in a modal window. ShowDetails takes the queue status data from
 * QueueStatusCache, has DashboardRenderer turn it into HTML, and passes that HTML to a
 * ShowModalDashboard directive. Any failure is logged and shown to the user as a message instead.
 */
using System;
using System.Collections.Generic;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Domain;
using MFiles.VAF.Configuration.Domain.ClientDirective;
using MFiles.VAF.Configuration.Interfaces.Domain;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// On-demand loop-detection report. Opens a separate modal window (via the
    /// ShowModalDashboard client directive) with the full detail: flagged
    /// objects and configuration analysis.
    /// </summary>
    public static class ShowLoopDetailsCommand
    {
        public const string CommandId = "__ShowLoopDetails";

        public static CustomDomainCommand Create()
        {
            return new CustomDomainCommand
            {
                ID = CommandId,
                DisplayName = "Show loop detection details",
                HelpText = "Opens the full loop detection report (flagged objects + configuration analysis) in a separate window.",
                Locations = new List<ICommandLocation>(),
                Execute = ShowDetails
            };
        }

        private static void ShowDetails(IConfigurationRequestContext context, ClientOperations clientOps)
        {
            try
            {
                // Because forceRefresh is false, the report may show data the cache already holds
                // rather than a fresh read from the vault.
                var data = QueueStatusCache.GetData(context.Vault, forceRefresh: false);
                var html = DashboardRenderer.GetLoopDetailsPopupHtml(data);

                clientOps.Directives.Add(new ShowModalDashboard { Content = html });
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Failed to show loop detection details.");
                // The exception message is shown so the admin sees why no window opened, while the
                // full exception goes to the log.
                clientOps.ShowMessage($"Error opening loop detection details: {ex.Message}");
            }
        }

        /// <summary>
        /// ShowDetails uses this logger to record the exception when the report cannot be built or
        /// shown.
        /// </summary>
        private static readonly MFiles.VAF.Configuration.Logging.ILogger logger =
            PcLog.GetLogger(typeof(ShowLoopDetailsCommand));
    }
}
