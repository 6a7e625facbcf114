/*
 * Builds two admin dashboard commands that stop and restart draining of the overflow buffer. Both
 * command delegates call the one SetPaused handler with a fixed flag. That handler writes the flag
 * through OverflowStore, logs the account that made the change, and asks the client to reload the
 * dashboard. Any failure is logged and shown to the admin as a message instead of a refresh.
 */
using System;
using System.Collections.Generic;
using ConsultingPropertyCalculator;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Domain;
using MFiles.VAF.Configuration.Domain.Dashboards;
using MFiles.VAF.Configuration.Logging;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Admin commands (buttons) that pause / resume draining of the cold overflow buffer.
    /// While paused, queued objects stay in the buffer and are not updated until the drain is resumed.
    /// </summary>
    public static class OverflowCommands
    {
        /// <summary>
        /// Shared by both commands for the change line and the failure line.
        /// </summary>
        private static readonly ILogger logger = PcLog.GetLogger(typeof(OverflowCommands));

        public const string PauseCommandId = "__PauseOverflow";
        public const string ResumeCommandId = "__ResumeOverflow";

        public static CustomDomainCommand CreatePauseCommand(VaultApplication app)
        {
            return new CustomDomainCommand
            {
                ID = PauseCommandId,
                DisplayName = "Pause Overflow Drain",
                HelpText = "Pauses draining of the cold overflow buffer. Queued objects stay in the buffer and are not updated until the drain is resumed.",
                Locations = new List<MFiles.VAF.Configuration.Interfaces.Domain.ICommandLocation>(),
                Execute = (context, clientOps) => SetPaused(context, clientOps, true)
            };
        }

        public static CustomDomainCommand CreateResumeCommand(VaultApplication app)
        {
            return new CustomDomainCommand
            {
                ID = ResumeCommandId,
                DisplayName = "Resume Overflow Drain",
                HelpText = "Resumes draining of the cold overflow buffer.",
                Locations = new List<MFiles.VAF.Configuration.Interfaces.Domain.ICommandLocation>(),
                Execute = (context, clientOps) => SetPaused(context, clientOps, false)
            };
        }

        /// <summary>
        /// Writes the flag first, so the info line and the refresh run only after
        /// OverflowStore.SetPaused has returned without throwing.
        /// </summary>
        private static void SetPaused(IConfigurationRequestContext context, MFiles.VAF.Configuration.AdminConfigurations.ClientOperations clientOps, bool paused)
        {
            try
            {
                OverflowStore.SetPaused(context.Vault, paused);

                string user;
                // Reading the account name has its own catch, so a failure there cannot turn an
                // already written flag into a reported failure; the change is then logged under
                // "unknown".
                try
                {
                    user = context.CurrentUserSessionInfo.AccountName;
                }
                catch
                {
                    user = "unknown";
                }
                logger.Info($"Overflow drain {(paused ? "paused" : "resumed")} by {user}.");

                clientOps.RefreshDashboardWithFreshData(context.Vault);
            }
            catch (Exception e)
            {
                // An exception from the dashboard refresh also lands here, after the store write
                // has already happened.
                logger.Error(e, $"Failed to {(paused ? "pause" : "resume")} the overflow drain.");
                clientOps.ShowMessage($"Failed to {(paused ? "pause" : "resume")} the overflow drain: {e.Message}");
            }
        }
    }
}
