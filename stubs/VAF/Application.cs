// Stand-in for the application framework's application base (MFiles.VAF.Extensions and friends):
// ConfigurableVaultApplicationBase starts the application in a vault, keeps its configuration
// (JSON in named-value storage), validates it, hands the server's events to [EventHandler]
// methods (with the object on the session that raised the event) and runs [TaskProcessor] methods
// from the task queues. PermanentVault is a session of its own on the vault, as the server's.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Validation;
using MFilesAPI;
using Newtonsoft.Json;

namespace MFiles.VAF
{
    public interface IMetadataStructureCacheEventSink { }
}

namespace MFiles.VAF.MetadataCache
{
    public interface IMetadataStructureCacheUpdate { }

    /// <summary>The stand-in reads metadata from the vault directly, so its cache is always ready.</summary>
    public class MetadataStructureCache : IMetadataStructureCacheUpdate
    {
        public bool IsReady => true;
        public void WaitReady() { }
    }
}

namespace MFiles.VAF.Common
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class EventHandlerAttribute : Attribute
    {
        public EventHandlerAttribute(MFEventHandlerType eventType) { EventType = eventType; }
        public MFEventHandlerType EventType { get; }
    }
}

namespace MFiles.VAF.Extensions.Dashboards
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ShowOnDashboardAttribute : Attribute
    {
        public ShowOnDashboardAttribute(string title) { Title = title; }
        public string Title { get; }
        public bool ShowRunCommand { get; set; }
    }
}

namespace MFiles.VAF.Extensions.Configuration
{
    /// <summary>The logging section of a configuration, as data.</summary>
    public class NLogLoggingConfiguration
    {
        public bool Enabled { get; set; }
        public string MinimumLogLevel { get; set; }
    }
}

namespace MFiles.VAF.Extensions
{
    /// <summary>How often a recurring operation runs; written in JSON as { "Interval": "hh:mm:ss" }.</summary>
    public class Frequency
    {
        public TimeSpan Interval { get; set; }
        public static implicit operator Frequency(TimeSpan interval) => new Frequency { Interval = interval };
    }

    /// <summary>Marks the configuration member that sets how often a queue's task type recurs.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class RecurringOperationConfigurationAttribute : Attribute
    {
        public RecurringOperationConfigurationAttribute(string queueId, string taskType) { QueueId = queueId; TaskType = taskType; }
        public string QueueId { get; }
        public string TaskType { get; }
        public string Label { get; set; }
    }

    public class ObjectCopyOptions
    {
        public bool CheckInObject { get; set; } = true;
        public bool SetSingleFileDocumentIfAppropriate { get; set; }
    }

    public class NewtonsoftJsonConvert
    {
        public string Serialize(object value) => JsonConvert.SerializeObject(value, Formatting.Indented);
    }

    public static class AssemblyExtensions
    {
        public static IEnumerable<Type> GetLoadableTypes(this Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
        }
    }

    /// <summary>Reads and writes the application's configuration text in named-value storage.</summary>
    public class ConfigurationManager<TConfig> where TConfig : class, new()
    {
        private readonly string ns;
        internal ConfigurationManager(string ns) { this.ns = ns; }
        internal const string Key = "configuration";

        public string LoadText(Vault vault) =>
            vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValue, ns)[Key] as string;

        internal void SaveText(Vault vault, string text)
        {
            var values = new NamedValues();
            values[Key] = text;
            vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFConfigurationValue, ns, values);
        }

        public TConfig Parse(string text) => string.IsNullOrWhiteSpace(text) ? new TConfig() : JsonConvert.DeserializeObject<TConfig>(text) ?? new TConfig();

        /// <summary>The configuration an administrator submitted (the stand-in holds no secrets to redact), its metadata identifiers resolved.</summary>
        public TConfig SaveRedactedText(IConfigurationRequestContext context, string text)
        {
            var config = Parse(text);
            new MetadataStructureValidator().ValidateItem(context.Vault, ns, config, new ValidationResultForValidation(), null, 32);
            return config;
        }
    }

    /// <summary>Walks a configuration: resolves each metadata identifier by its member's attribute and reports what is missing.</summary>
    public class MetadataStructureValidator
    {
        public bool ValidateItem(Vault vault, string reference, object item, ValidationResultForValidation result, object parent, int recursionLimit)
        {
            if (item == null || item is Type) return true;
            int before = result.Findings.Count(f => f.Type == ValidationFindingType.Error);
            Walk(vault, reference, item, result, recursionLimit, new HashSet<object>(ReferenceEqualityComparer.Instance));
            return result.Findings.Count(f => f.Type == ValidationFindingType.Error) == before;
        }

        private static bool IsOwn(Type type) => type.Assembly != typeof(object).Assembly && !type.Namespace.StartsWith("System") && !type.Namespace.StartsWith("Newtonsoft") && !type.Namespace.StartsWith("MFiles");

        private void Walk(Vault vault, string path, object item, ValidationResultForValidation result, int depth, HashSet<object> seen)
        {
            if (item == null || depth <= 0 || !seen.Add(item)) return;
            if (item is IEnumerable list && !(item is string))
            {
                int i = 0;
                foreach (var element in list) Walk(vault, $"{path}[{i++}]", element, result, depth - 1, seen);
                return;
            }
            if (!IsOwn(item.GetType())) return;
            foreach (var member in item.GetType().GetMembers(BindingFlags.Instance | BindingFlags.Public)
                         .Where(m => m is FieldInfo || m is PropertyInfo p && p.CanRead && p.GetIndexParameters().Length == 0))
            {
                object value = member is FieldInfo f ? f.GetValue(item) : ((PropertyInfo)member).GetValue(item);
                string memberPath = $"{path}.{member.Name}";
                var metadata = member.GetCustomAttribute<MFMetadataAttribute>();
                var identifiers = value is MFIdentifier one ? new[] { one } : (value as IEnumerable<MFIdentifier>)?.ToArray();
                if (metadata != null && (value == null || identifiers != null))
                {
                    if ((identifiers == null || identifiers.All(MFIdentifier.IsNullOrEmpty)) && metadata.Required && !metadata.AllowEmpty)
                        result.Findings.Add(new ValidationFinding(ValidationFindingType.Error, memberPath, $"A {metadata.Kind} is required."));
                    foreach (var identifier in identifiers ?? new MFIdentifier[0])
                        if (!MFIdentifier.IsNullOrEmpty(identifier) && !identifier.Resolve(vault, metadata.Kind))
                            result.Findings.Add(new ValidationFinding(ValidationFindingType.Error, memberPath, $"'{identifier}' is not a {metadata.Kind} in this vault."));
                }
                var requireWhen = member.GetCustomAttribute<RequireWhenAttribute>();
                var requirement = requireWhen == null ? null : (IConditionalRequirement)Activator.CreateInstance(requireWhen.Requirement, true);
                if (requirement != null && (value == null || value is string s && s.Length == 0 || value is MFIdentifier id && MFIdentifier.IsNullOrEmpty(id))
                    && requirement.IsRequired(item))
                    result.Findings.Add(new ValidationFinding(ValidationFindingType.Error, memberPath, $"A value is required when {requirement.Description}."));
                if (value != null && !(value is MFIdentifier) && !(value is string)) Walk(vault, memberPath, value, result, depth - 1, seen);
            }
        }
    }

    public abstract class ConfigurableVaultApplicationBase<TConfig> where TConfig : class, new()
    {
        protected ConfigurableVaultApplicationBase()
        {
            ConfManager = new ConfigurationManager<TConfig>(GetID());
        }

        public Vault PermanentVault { get; private set; }
        public TConfig Configuration { get; set; }
        public ConfigurationManager<TConfig> ConfManager { get; }
        public TaskManagerEx<TConfig> TaskManager { get; private set; }
        protected MetadataStructureValidator MetadataStructureValidator { get; } = new MetadataStructureValidator();
        protected int ValidationRecursionLimit => 32;

        /// <summary>The application's ID; its configuration lives in the named-value namespace of that name.</summary>
        public string GetID() => GetType().FullName;

        /// <summary>What the server does when it loads the application into a vault.</summary>
        public void StartOperations(Vault vault)
        {
            PermanentVault = new Vault(vault);
            CreateMetadataStructureCacheEventSink(vault, new MetadataCache.MetadataStructureCache());
            TaskManager = new TaskManagerEx<TConfig>(this);
            LoadConfiguration(vault, ConfManager.LoadText(vault));
            foreach (var method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                foreach (var attribute in method.GetCustomAttributes<EventHandlerAttribute>())
                    vault.RegisterEventHandler(attribute.EventType, args => Dispatch(method, args));
            foreach (var (queueId, taskType, read) in RecurringOperations())
            {
                TaskManager.Recurring[(queueId, taskType)] = () => read(Configuration)?.Interval;
                TaskManager.ScheduleRecurring(vault, queueId, taskType, DateTime.UtcNow);
            }
            StartApplication();
        }

        private void LoadConfiguration(Vault vault, string text)
        {
            Configuration = ConfManager.Parse(text);
            PopulateConfigurationObjects(vault);
        }

        private void Dispatch(MethodInfo method, VaultEventArgs args)
        {
            var env = new EventHandlerEnvironment
            {
                EventType = args.EventType,
                ValueListItem = args.ValueListItem,
                CurrentUserID = args.CurrentUserID,
                ObjVerEx = args.ObjVer != null && args.Vault.Objects.ContainsKey((args.ObjVer.Type, args.ObjVer.ID)) ? new ObjVerEx(args.Vault, args.ObjVer) : null
            };
            env.CurrentTransactionID.SetValue(MFDataType.MFDatatypeText, args.TransactionID.ToString());
            env.MasterTransactionID.SetValue(MFDataType.MFDatatypeText, args.MasterTransactionID.ToString());
            try { method.Invoke(this, new object[] { env }); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
        }

        /// <summary>The configuration members marked [RecurringOperationConfiguration], with a reader of their frequency.</summary>
        private static IEnumerable<(string, string, Func<object, Frequency>)> RecurringOperations()
        {
            var found = new List<(string, string, Func<object, Frequency>)>();
            void Scan(Type type, Func<object, object> get, int depth)
            {
                if (depth > 6 || type.Namespace == null || type.Namespace.StartsWith("System") || type.IsEnum || type.IsPrimitive) return;
                foreach (var p in type.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.GetIndexParameters().Length == 0))
                {
                    Func<object, object> read = o => get(o) is object owner ? p.GetValue(owner) : null;
                    var attribute = p.GetCustomAttribute<RecurringOperationConfigurationAttribute>();
                    if (attribute != null && p.PropertyType == typeof(Frequency)) found.Add((attribute.QueueId, attribute.TaskType, o => read(o) as Frequency));
                    else if (p.PropertyType.IsClass && p.PropertyType != typeof(string)) Scan(p.PropertyType, read, depth + 1);
                }
            }
            Scan(typeof(TConfig), o => o, 0);
            return found;
        }

        protected virtual void StartApplication() { }

        protected virtual void PopulateConfigurationObjects(Vault vault) =>
            MetadataStructureValidator.ValidateItem(vault, GetID(), Configuration, new ValidationResultForValidation(), null, ValidationRecursionLimit);

        protected virtual IMetadataStructureCacheEventSink CreateMetadataStructureCacheEventSink(Vault vault, MetadataCache.IMetadataStructureCacheUpdate cache) => null;
        /// <summary>
        /// An empty body in this stub, which keeps no cache to rebuild; the framework's method
        /// reinitializes the application's metadata structure cache.
        /// </summary>
        protected void ReinitializeMetadataStructureCache(Vault vault) { }
        protected object GetMetadataStructureCache(Vault vault, bool wait) => new MetadataCache.MetadataStructureCache();

        protected virtual IEnumerable<ValidationFinding> CustomValidation(Vault vault, TConfig config) => Enumerable.Empty<ValidationFinding>();

        protected virtual bool ValidateConfigurationAttributes(Vault vault, TConfig config, out ValidationResultForValidation result)
        {
            result = new ValidationResultForValidation();
            return MetadataStructureValidator.ValidateItem(vault, GetID(), config, result, null, ValidationRecursionLimit);
        }

        /// <summary>The findings of the current configuration: its attributes' checks, then the application's own.</summary>
        public List<ValidationFinding> Validate(Vault vault)
        {
            ValidateConfigurationAttributes(vault, Configuration, out var result);
            return result.GetAsValidationFindings(true).Concat(CustomValidation(vault, Configuration)).ToList();
        }

        public virtual bool IsValid(Vault vault) => Validate(vault).All(f => f.Type != ValidationFindingType.Error);

        /// <summary>Stores the configuration text and makes it the current configuration.</summary>
        public virtual void SaveConfiguration(IConfigurationRequestContext context, string configuration, ClientOperations clientOps)
        {
            ConfManager.SaveText(context.Vault, configuration);
            LoadConfiguration(context.Vault, configuration);
        }

        public virtual IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context) => RunNowCommands();

        /// <summary>The task processors shown on the dashboard.</summary>
        private IEnumerable<(Dashboards.ShowOnDashboardAttribute Show, TaskProcessorAttribute Processor)> DashboardOperations() =>
            GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(m => (Show: m.GetCustomAttribute<Dashboards.ShowOnDashboardAttribute>(), Processor: m.GetCustomAttribute<TaskProcessorAttribute>()))
                .Where(x => x.Show != null && x.Processor != null);

        /// <summary>A "Run now" command (ID __RunNow_TASKTYPE) for each operation shown on the dashboard with ShowRunCommand: it queues the task at once.</summary>
        private IEnumerable<CustomDomainCommand> RunNowCommands() =>
            DashboardOperations().Where(x => x.Show.ShowRunCommand)
                .Select(x => new CustomDomainCommand
                {
                    ID = "__RunNow_" + x.Processor.TaskType,
                    DisplayName = "Run now",
                    Execute = (context, clientOps) => TaskManager.AddTask(context.Vault, x.Processor.QueueId, x.Processor.TaskType, new TaskDirective())
                }).ToList();

        /// <summary>A table of the application's background operations and their queues.</summary>
        public virtual string GetDashboardContent(IConfigurationRequestContext context)
        {
            var rows = DashboardOperations().Select(x => $"<tr><td>{System.Net.WebUtility.HtmlEncode(x.Show.Title)}</td><td>{x.Processor.QueueId}</td><td>{TaskHelper.GetTaskIDs(context.Vault, x.Processor.QueueId, MFTaskState.MFTaskStateWaiting).Count}</td></tr>");
            return "<section class=\"mf-section\"><h2>Background operations</h2><table class=\"mf-table\"><tr><th>Operation</th><th>Queue</th><th>Waiting</th></tr>"
                + string.Concat(rows) + "</table></section>";
        }
    }
}

namespace MFiles.VAF.Core { internal static class Namespace { } }
namespace MFiles.VAF.MultiserverMode { internal static class Namespace { } }
namespace MFiles.VAF.Extensions.MultiserverMode { internal static class Namespace { } }
namespace MFiles.VAF.Configuration.NonSerializableDomain { internal static class Namespace { } }
namespace MFiles.VAF.Configuration.JsonEditor { internal static class Namespace { } }
namespace MFiles.VAF.Configuration.JsonAdaptersModelBinding { internal static class Namespace { } }
