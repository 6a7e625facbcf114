/*
 * Builds an admin command whose handler asks the vault application to cancel its waiting
 * background tasks and shows the returned count to the admin. Create must run before the handler,
 * because it stores the application in a static field that ExecuteCancel reads; while that field
 * is still null the handler only shows a message. The caller's account name and user ID are passed
 * along with the vault, with placeholders when they cannot be read. Any exception is logged and
 * shown instead of being thrown.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Logging;
using System;
using System.Collections.Generic;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Creates an admin utility command that cancels every task currently waiting in the background
    /// update queue. Only the waiting entries are dropped; tasks already being processed are untouched.
    /// Cancelled entries are not re-queued; the objects get the update again when they (or their
    /// sources) are next edited.
    /// </summary>
    public static class CancelWaitingTasksCommand
    {
        /// <summary>
        /// Identifier under which the returned CustomDomainCommand is registered.
        /// </summary>
        public const string CommandId = "__CancelWaitingTasks";

        /// <summary>
        /// Set by Create and read on every execution; a later Create call replaces it for all later
        /// executions.
        /// </summary>
        private static VaultApplication _app;
        private static readonly ILogger logger = PcLog.GetLogger(typeof(CancelWaitingTasksCommand));

        public static CustomDomainCommand Create(VaultApplication app)
        {
            _app = app;
            return new CustomDomainCommand
            {
                ID = CommandId,
                DisplayName = "Cancel All Waiting Tasks",
                HelpText = "Cancels all waiting background tasks in the update queue to regain control after a large run. Tasks already being processed are not affected.",
                ConfirmMessage = "This will cancel ALL waiting tasks in the background update queue, including:\n\n  - pending related-object updates (immediate and deferred),\n  - queued object creations, and\n  - queued state transitions.\n\nTasks that are already being processed will not be affected. Cancelled updates are not re-queued automatically; the objects will be updated again the next time they (or their sources) are edited.\n\nDo you want to continue?",
                Locations = new List<MFiles.VAF.Configuration.Interfaces.Domain.ICommandLocation>(),
                Execute = ExecuteCancel
            };
        }

        private static void ExecuteCancel(IConfigurationRequestContext context, ClientOperations clientOps)
        {
            try
            {
                if (_app == null)
                {
                    clientOps.ShowMessage("Application not available.");
                    return;
                }

                string username;
                int userId;
                // Session details are read in their own try so that failing to read them does not
                // stop the cancellation; the call then goes ahead as "unknown" with ID -1.
                try
                {
                    username = context.CurrentUserSessionInfo.AccountName;
                    userId = context.CurrentUserID;
                }
                catch
                {
                    username = "unknown";
                    userId = -1;
                }

                // The count is shown as returned, so 0 means nothing was waiting; the dashboard
                // refresh comes after the cancellation so it shows the state that follows it.
                int cancelled = _app.CancelAllWaitingTasks(context.Vault, username, userId);
                clientOps.ShowMessage($"Cancelled {cancelled} waiting task(s) in the update queue.");
                clientOps.RefreshDashboardWithFreshData(context.Vault);
            }
            catch (Exception ex)
            {
                // Failures from the cancel call and from the refresh both end up here: the log
                // keeps the full exception, but the admin sees only ex.Message.
                logger.Error(ex, $"Failed to cancel waiting tasks: {ex.Message}");
                clientOps.ShowMessage("Error: " + ex.Message);
            }
        }
    }
}
