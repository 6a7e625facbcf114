/*
 * Defines an admin command that shows an HTML page, read from an embedded assembly resource, in a
 * modal dashboard. Before showing it, the handler serializes command method sources for the
 * expression-evaluation and property-definition commands to JSON. It then puts that JSON into two
 * placeholders in the page, which gives the page references to those commands. If the resource is
 * missing, InvalidOperationException is thrown out of the handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Domain;
using MFiles.VAF.Configuration.Domain.ClientDirective;
using MFiles.VAF.Configuration.Logging;
using Newtonsoft.Json;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Admin command to show the Expression Builder tool
    /// </summary>
    public class ShowExpressionBuilderCommand
    {
        public const string CommandId = "__ShowExpressionBuilder";
        /// <summary>
        /// Manifest resource name, built from the default namespace, folder path and file name of
        /// the embedded HTML; if it drifts from these, the handler throws.
        /// </summary>
        private const string DashboardResourceId = "ConsultingPropertyCalculator.Resources.ExpressionBuilder.html";

        /// <summary>
        /// Create the admin command to show Expression Builder
        /// </summary>
        public static CustomDomainCommand Create()
        {
            // Takes no application and keeps no static state; the handler works only from the
            // request's client operations.
            return new CustomDomainCommand
            {
                ID = CommandId,
                DisplayName = "Expression Builder",
                HelpText = "Opens the Expression Builder tool in a separate window",
                Locations = new List<MFiles.VAF.Configuration.Interfaces.Domain.ICommandLocation>(),
                Execute = ShowExpressionBuilderDashboard
            };
        }

        /// <summary>
        /// Runs on every invocation, so the resource is read and the placeholders are filled again
        /// each time.
        /// </summary>
        private static void ShowExpressionBuilderDashboard(IConfigurationRequestContext context, ClientOperations clientOps)
        {
            // Load HTML template from embedded resource
            string htmlContent;
            using (var stream = typeof(ShowExpressionBuilderCommand).Assembly.GetManifestResourceStream(DashboardResourceId))
            {
                // GetManifestResourceStream returns null rather than throwing for an unknown name,
                // so this check turns that into a clear error.
                if (stream == null)
                    throw new InvalidOperationException($"Could not find embedded resource: {DashboardResourceId}");

                using (var reader = new StreamReader(stream))
                {
                    htmlContent = reader.ReadToEnd();
                }
            }

            // Prepare method references
            string evaluateExpressionMethodJson = JsonConvert.SerializeObject(
                clientOps.Manager.CreateCommandMethodSource(clientOps.DefaultNodeLocation, EvaluateExpressionCommand.CommandId)
            );

            // Each method source is tied to the client's default node location and one command ID,
            // and is serialized to JSON so it can be embedded directly in the page text.
            string getPropertyDefsMethodJson = JsonConvert.SerializeObject(
                clientOps.Manager.CreateCommandMethodSource(clientOps.DefaultNodeLocation, GetPropertyDefsCommand.CommandId)
            );

            // Replace all placeholders
            string finalHtml = htmlContent
                .Replace("%EVALUATE_EXPRESSION_METHOD%", evaluateExpressionMethodJson)
                .Replace("%GET_PROPERTY_DEFS_METHOD%", getPropertyDefsMethodJson);

            // Show the dashboard
            clientOps.Directives.Add(new MFiles.VAF.Configuration.Domain.ClientDirective.ShowModalDashboard
            {
                Content = finalHtml
            });
        }
    }
}
