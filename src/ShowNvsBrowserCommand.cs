/*
 * Opens an embedded HTML page in a modal window, wired so that it can call three other admin
 * commands. ShowNvsBrowserDashboard reads the page from the assembly's resources. It replaces the
 * page's placeholder tokens with JSON-serialized command method sources for the contents, save and
 * dead-letter retry commands, and with the overflow ring size. It then sends the result in a
 * ShowModalDashboard directive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MFiles.VAF.AdminConfigurations;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Interfaces.Domain;
using MFilesAPI;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Admin command for opening the NVS Browser dashboard in a separate window.
    /// </summary>
    public static class ShowNvsBrowserCommand
    {
        public const string CommandId = "__ShowNvsBrowser";
        /// <summary>
        /// This manifest resource name must match the embedded file's full resource name, or the
        /// handler throws.
        /// </summary>
        private const string DashboardResourceId = "ConsultingPropertyCalculator.Resources.NvsBrowser.html";

        public static CustomDomainCommand Create()
        {
            return new CustomDomainCommand
            {
                ID = CommandId,
                DisplayName = "Open NVS Browser",
                HelpText = "Opens the Named Value Storage browser in a separate window",
                Locations = new List<ICommandLocation>(),
                Execute = ShowNvsBrowserDashboard
            };
        }

        private static void ShowNvsBrowserDashboard(IConfigurationRequestContext context, ClientOperations clientOps)
        {
            string html;
            using (var stream = typeof(ShowNvsBrowserCommand).Assembly.GetManifestResourceStream(DashboardResourceId))
            {
                // A missing resource throws InvalidOperationException. This handler does not catch
                // it, so no dashboard is shown.
                if (stream == null)
                    throw new InvalidOperationException("Could not find embedded resource: " + DashboardResourceId);

                using (var reader = new StreamReader(stream))
                {
                    html = reader.ReadToEnd();
                }
            }

            // Each method source is created for the default node location from the target
            // command's ID and serialized to JSON before being inserted into the page text.
            var getContentsMethodSource = Newtonsoft.Json.JsonConvert.SerializeObject(
                clientOps.Manager.CreateCommandMethodSource(clientOps.DefaultNodeLocation, GetNvsContentsCommand.CommandId));
            var saveMethodSource = Newtonsoft.Json.JsonConvert.SerializeObject(
                clientOps.Manager.CreateCommandMethodSource(clientOps.DefaultNodeLocation, SaveNvsContentsCommand.CommandId));
            var retryMethodSource = Newtonsoft.Json.JsonConvert.SerializeObject(
                clientOps.Manager.CreateCommandMethodSource(clientOps.DefaultNodeLocation, RetryDeadLetterCommand.CommandId));

            // Replace swaps every occurrence of a token, and a token absent from the page leaves
            // the page unchanged. The ring size is formatted with the invariant culture so its
            // text does not depend on the server's locale.
            html = html
                .Replace("%GETNVSCONTENTS_METHOD%", getContentsMethodSource)
                .Replace("%SAVENVS_METHOD%", saveMethodSource)
                .Replace("%RETRYDEADLETTER_METHOD%", retryMethodSource)
                .Replace("%OVERFLOW_RING_SIZE%",
                    Constants.OverflowRingSize.ToString(CultureInfo.InvariantCulture));

            clientOps.Directives.Add(new MFiles.VAF.Configuration.Domain.ClientDirective.ShowModalDashboard { Content = html });
        }
    }
}
