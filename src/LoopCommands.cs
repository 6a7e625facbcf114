/*
 * Builds and runs admin-panel commands that remove loop flags kept by LoopRegistry.
 * CreateAllCommands yields one command per flag, with the flag's key placed in the command ID
 * after a '|', plus one command that clears every flag. All per-flag commands share the ClearFlag
 * handler, which gets its key back by scanning the request's input parameters for that prefix
 * through ExtractKey. Both handlers report the outcome as a message and then refresh the
 * dashboard; failures are logged and shown rather than thrown.
 */
using System;
using System.Collections.Generic;
using MFiles.VAF.AdminConfigurations;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Domain;
using MFiles.VAF.Configuration.Interfaces.Domain;
using MFilesAPI;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Admin-panel commands for inspecting and clearing loop flags.
    /// </summary>
    public static class LoopCommands
    {
        // Keys are embedded after a '|' separator in the command ID so a single
        // input parameter carries both the command verb and its operand.
        public const string ClearLoopFlagCommandId = "__ClearLoopFlag";
        /// <summary>
        /// This ID does not start with "__ClearLoopFlag|", so ExtractKey never takes it for a
        /// per-flag command.
        /// </summary>
        public const string ClearAllLoopFlagsCommandId = "__ClearAllLoopFlags";

        /// <summary>
        /// Builds one clear-command per existing loop flag, plus a single
        /// clear-all command.
        /// </summary>
        public static IEnumerable<CustomDomainCommand> CreateAllCommands(Vault vault)
        {
            // Because this method is an iterator, the registry is read only when the caller starts
            // enumerating, not when the method is called.
            var flags = LoopRegistry.GetAll(vault);

            foreach (var flag in flags)
            {
                // Null flags and blank keys are skipped. A command ID ending in a bare '|' would
                // give ClearFlag an empty key, which it rejects with an error message.
                if (flag == null || string.IsNullOrWhiteSpace(flag.Key))
                    continue;

                yield return CreateCommand(
                    $"{ClearLoopFlagCommandId}|{flag.Key}",
                    $"Clear loop flag ({flag.ObjectTypeId}, {flag.ObjectId})",
                    $"Clears this object's loop flag - re-enables related-object cascades for it.",
                    ClearFlag);
            }

            // The clear-all command is yielded after the loop, so it is offered even when there
            // are no flags.
            yield return CreateCommand(
                ClearAllLoopFlagsCommandId,
                "Clear all loop flags",
                $"Clears every flagged object - re-enables related-object cascades for all of them.",
                ClearAllFlags);
        }

        private static CustomDomainCommand CreateCommand(
            string id,
            string displayName,
            string helpText,
            Action<IConfigurationRequestContext, ClientOperations> execute)
        {
            return new CustomDomainCommand
            {
                ID = id,
                DisplayName = displayName,
                HelpText = helpText,
                Locations = new List<ICommandLocation>(),
                Execute = execute
            };
        }

        private static void ClearFlag(IConfigurationRequestContext context, ClientOperations clientOps)
        {
            try
            {
                var key = ExtractKey(context, ClearLoopFlagCommandId);

                if (string.IsNullOrWhiteSpace(key))
                {
                    clientOps.ShowMessage("Error: loop flag key is required.");
                    return;
                }

                // Clear reports whether a flag was removed. A false result, such as for a key that
                // was already cleared, is shown as a message and not treated as an error.
                var removed = LoopRegistry.Clear(context.Vault, key);
                clientOps.ShowMessage(removed
                    ? $"Loop flag '{key}' cleared."
                    : $"Loop flag '{key}' was not found (it may already have been cleared).");

                // This runs after either outcome of Clear, so the dashboard is reloaded even when
                // the key was not found.
                ClientOperationsExtensions.RefreshDashboardWithFreshData(clientOps, context.Vault);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Failed to clear loop flag.");
                clientOps.ShowMessage($"Error clearing loop flag: {ex.Message}");
            }
        }

        private static void ClearAllFlags(IConfigurationRequestContext context, ClientOperations clientOps)
        {
            try
            {
                var count = LoopRegistry.ClearAll(context.Vault);
                clientOps.ShowMessage($"Cleared {count} loop flag(s).");
                ClientOperationsExtensions.RefreshDashboardWithFreshData(clientOps, context.Vault);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Failed to clear all loop flags.");
                clientOps.ShowMessage($"Error clearing loop flags: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the text after "commandId|" in the first input parameter that starts with it.
        /// For example, "__ClearLoopFlag|abc" has a 16-character prefix and gives "abc"; any later
        /// '|' stays part of the key. Returns null when no parameter matches, or when the context
        /// is not an EventHandlerRequestContext, in which case the failed cast is logged as a
        /// warning.
        /// </summary>
        private static string ExtractKey(IConfigurationRequestContext context, string commandId)
        {
            try
            {
                var eventContext = (EventHandlerRequestContext)context;
                var inputParams = eventContext.Environment.InputParams;
                var prefix = commandId + "|";

                foreach (var param in inputParams)
                {
                    if (!string.IsNullOrEmpty(param) && param.StartsWith(prefix))
                        return param.Substring(prefix.Length);
                }
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to parse loop command input: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Although declared after the methods, this static field is initialized before it is first
        /// used by them.
        /// </summary>
        private static readonly MFiles.VAF.Configuration.Logging.ILogger logger =
            PcLog.GetLogger(typeof(LoopCommands));
    }
}
