// Stand-in for the application framework's admin-console types: custom commands, the request
// context of an administrator's action, the client operations a command answers with, and the
// dashboard and directive types.
using System;
using System.Collections.Generic;
using System.Linq;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration.Interfaces.Domain;
using MFilesAPI;

namespace MFiles.VAF.Configuration.Interfaces.Domain
{
    public interface ICommandLocation { }
}

namespace MFiles.VAF.Configuration.Domain.ClientDirective
{
    public class UpdateDashboardContent { public string Content { get; set; } }
    public class ShowModalDashboard { public string Content { get; set; } }
}

namespace MFiles.VAF.Configuration.Domain
{
    public enum DefaultNodeLocation { Dashboard }
}

namespace MFiles.VAF.Configuration.Domain.Dashboards
{
    /// <summary>The directive types as the dashboard code names them (ClientDirective.X).</summary>
    public static class ClientDirective
    {
        public class UpdateDashboardContent : MFiles.VAF.Configuration.Domain.ClientDirective.UpdateDashboardContent { }
    }

    /// <summary>A button on the dashboard that runs a console command.</summary>
    public class DashboardDomainCommandEx
    {
        public string DomainCommandID { get; set; }
        public string Title { get; set; }
        public string Icon { get; set; }
        public Dictionary<string, string> Styles { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();
    }

    public static class DashboardHelper
    {
        public static string ToXmlString(DashboardDomainCommandEx command, bool includeIcon)
        {
            string Enc(string s) => System.Net.WebUtility.HtmlEncode(s ?? "");
            var attributes = string.Concat(command.Attributes.Select(kv => $" {Enc(kv.Key)}=\"{Enc(kv.Value)}\""));
            var style = string.Join(";", command.Styles.Select(kv => $"{kv.Key}:{kv.Value}"));
            var icon = includeIcon && !string.IsNullOrEmpty(command.Icon) ? $"<img src=\"{Enc(command.Icon)}\" alt=\"\" />" : "";
            return $"<button class=\"mf-command\" data-command=\"{Enc(command.DomainCommandID)}\" style=\"{Enc(style)}\"{attributes}>{icon}{Enc(command.Title)}</button>";
        }
    }
}

namespace MFiles.VAF.Configuration.AdminConfigurations
{
    public interface IConfigurationRequestContext
    {
        Vault Vault { get; }
        int CurrentUserID { get; }
        SessionInfo CurrentUserSessionInfo { get; }
        SecurityAttribute.UserLevel UserLevel { get; }
    }

    public class CustomDomainCommand
    {
        public string ID { get; set; }
        public string DisplayName { get; set; }
        public string HelpText { get; set; }
        public string ConfirmMessage { get; set; }
        public List<ICommandLocation> Locations { get; set; } = new List<ICommandLocation>();
        public Action<IConfigurationRequestContext, ClientOperations> Execute { get; set; }
    }

    /// <summary>What a command hands back to the console: messages, directives and requests to reload.</summary>
    public class ClientOperations
    {
        public List<string> Messages { get; } = new List<string>();
        public List<object> Directives { get; } = new List<object>();
        public string LoadedConfiguration { get; private set; }
        public int DashboardRefreshes { get; private set; }
        public CommandManager Manager { get; } = new CommandManager();
        public MFiles.VAF.Configuration.Domain.DefaultNodeLocation DefaultNodeLocation => MFiles.VAF.Configuration.Domain.DefaultNodeLocation.Dashboard;

        /// <summary>
        /// These three only record the message, count the refresh or keep the configuration text so
        /// that the results can be inspected; the framework sends them to the admin console as
        /// client operations.
        /// </summary>
        public void ShowMessage(string message) => Messages.Add(message);
        public void RefreshDashboard(object options = null) => DashboardRefreshes++;
        public void LoadConfiguration(string configuration, object options) => LoadedConfiguration = configuration;
    }

    public class CommandManager
    {
        /// <summary>The reference a page uses to run a console command.</summary>
        public object CreateCommandMethodSource(MFiles.VAF.Configuration.Domain.DefaultNodeLocation location, string commandId) =>
            new { location = location.ToString(), commandId };
    }
}

namespace MFiles.VAF.AdminConfigurations
{
    using MFiles.VAF.Configuration;
    using MFiles.VAF.Configuration.AdminConfigurations;

    /// <summary>The context of a command run from a page, carrying the page's input parameters.</summary>
    public class EventHandlerRequestContext : IConfigurationRequestContext
    {
        public EventHandlerRequestContext(Vault vault, int userId, SecurityAttribute.UserLevel level, IEnumerable<string> inputParams)
        {
            Vault = vault;
            CurrentUserID = userId;
            UserLevel = level;
            var account = vault.Users.TryGetValue(userId, out var user) ? user.LoginName : userId.ToString();
            CurrentUserSessionInfo = new SessionInfo { UserID = userId, AccountName = account, VaultGUID = vault.SessionInfo.VaultGUID };
            Environment = new EventHandlerEnvironment { CurrentUserID = userId, InputParams = new List<string>(inputParams ?? new string[0]) };
        }
        public Vault Vault { get; }
        public int CurrentUserID { get; }
        public SessionInfo CurrentUserSessionInfo { get; }
        public SecurityAttribute.UserLevel UserLevel { get; }
        public EventHandlerEnvironment Environment { get; }
    }
}
