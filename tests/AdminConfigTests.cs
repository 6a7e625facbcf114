/*
 * Tests what a configuration save sets off in the vault application. It covers validation
 * findings, rebuilt names, the Logging section by user level, configuration-history writes,
 * status-object reporting and the dashboard. NewVault extends the sample vault with two Boolean
 * properties (1101, 1102), an admin document class, history documents 1 and 3 with one file each,
 * and a file-less status object 2. History and status writes happen in the background, so tests
 * poll with WaitForVersion. The status reporter keeps process-wide static fields, and its tests
 * reset them through reflection before they start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ConsultingPropertyCalculator.Tests
{
    public class AdminConfigTests
    {
        /// <summary>
        /// These GUIDs tie the settings to the objects NewVault creates: history document 1, status
        /// object 2 and history document 3.
        /// </summary>
        private const string HistoryGuid = "{11111111-1111-1111-1111-111111111111}";
        private const string StatusGuid = "{22222222-2222-2222-2222-222222222222}";
        private const string OtherHistoryGuid = "{33333333-3333-3333-3333-333333333333}";

        /// <summary>The sample vault with a configuration-history document and a status object.</summary>
        private static TestVault NewVault()
        {
            // SampleJson returns a JObject that is extended here before Vault.FromJson builds the
            // vault from it.
            var json = TestVault.SampleJson();
            ((JArray)json["propertyDefs"]).Add(JObject.FromObject(new { id = 1101, name = "Has stuck", alias = "PD.HasStuck", dataType = "Boolean" }));
            ((JArray)json["propertyDefs"]).Add(JObject.FromObject(new { id = 1102, name = "Has errors", alias = "PD.HasErrors", dataType = "Boolean" }));
            ((JArray)json["classes"]).Add(JObject.FromObject(new { id = 1, name = "Admin document", alias = "CL.AdminDoc", objectType = 0, properties = new[] { 1101, 1102 } }));
            ((JArray)json["objects"]).Add(JObject.FromObject(new { type = 0, id = 1, guid = HistoryGuid, @class = 1, properties = new Dictionary<string, object> { ["0"] = "Config history" }, files = new[] { new { title = "conf", extension = "txt", content = "-" } } }));
            ((JArray)json["objects"]).Add(JObject.FromObject(new { type = 0, id = 3, guid = OtherHistoryGuid, @class = 1, properties = new Dictionary<string, object> { ["0"] = "Other history" }, files = new[] { new { title = "conf", extension = "txt", content = "-" } } }));
            ((JArray)json["objects"]).Add(JObject.FromObject(new { type = 0, id = 2, guid = StatusGuid, @class = 1, properties = new Dictionary<string, object> { ["0"] = "Status" } }));
            return new TestVault(Vault.FromJson(json));
        }

        private static string Saved(TestVault vault) => vault.App.ConfManager.LoadText(vault.Vault);

        private static ObjVerEx Doc(TestVault vault, int id) => new ObjVerEx(vault.Vault, 0, id);

        /// <summary>Waits for a background write to give the document a version of at least the one given.</summary>
        private static ObjVerEx WaitForVersion(TestVault vault, int id, int version)
        {
            // Polls up to 200 times at 20 ms (about 4 s) until the version is reached and the
            // object is no longer checked out, meaning a write has finished. It then returns the
            // current state either way, so a timeout shows up as a wrong version in the caller's
            // assertion.
            for (int i = 0; i < 200 && (Doc(vault, id).Version < version || Doc(vault, id).Info.ObjectCheckedOut); i++) Thread.Sleep(20);
            return Doc(vault, id);
        }

        /// <summary>
        /// Points the status reporter at object 2 and at the two Boolean properties NewVault adds:
        /// PD.HasStuck (1101) and PD.HasErrors (1102).
        /// </summary>
        private static object StatusSettings => new { Activated = true, StatusObjectGUID = StatusGuid, HasStuckObjectsProperty = "PD.HasStuck", HasErrorsProperty = "PD.HasErrors" };

        /// <summary>The status reporter keeps its throttle in process-wide fields; each test starts from a fresh process's state.</summary>
        private static void ResetStatusReporter()
        {
            // Fields are found by name, so a renamed field makes GetField return null and SetValue
            // throw, failing every test that resets.
            var type = typeof(VaultApplication).Assembly.GetType("ConsultingPropertyCalculator.StatusReporter");
            void Set(string name, object value) => type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
            Set("_lastCheck", DateTime.MinValue);
            Set("_lastErrorTime", DateTime.MinValue);
            Set("_hasErrorsReported", false);
            Set("_lastOverflowReport", DateTime.MinValue);
            var level = type.GetNestedType("OverflowAlertLevel", BindingFlags.NonPublic);
            // Enum.ToObject(level, 0) gives the enum's zero value, whatever member that is.
            Set("_lastOverflowLevel", Enum.ToObject(level, 0));
            Set("_currentOverflowLevel", Enum.ToObject(level, 0));
        }

        /// <summary>
        /// Two groups that update each other: sales orders update their customer through
        /// PD.Customer, and customers update the orders that refer to them through the same
        /// property. triggered sets TriggerMode on both rules.
        /// </summary>
        private static object LoopGroups(bool triggered) => new[]
        {
            new { Class = "CL.SalesOrder", ObjectsToUpdate = new[] { new { Name = "to customer", TriggerMode = triggered, RelatedObject = new { ReferenceType = "Direct", ReferenceProperty = "PD.Customer", Class = "CL.Customer" } } } },
            new { Class = "CL.Customer", ObjectsToUpdate = new[] { new { Name = "to orders", TriggerMode = triggered, RelatedObject = new { ReferenceType = "Indirect", ReferenceProperty = "PD.Customer", Class = "CL.SalesOrder" } } } }
        };

        /// <summary>
        /// The given names "x" and "y" are ignored. The save rebuilds names from the class,
        /// Description, target property, condition property and workflow states, and defaults an
        /// update rule's Key to its Name.
        /// </summary>
        [Fact]
        public void SavingRebuildsNamesCarriesLoggingAndIsWhatTheNextStartLoads()
        {
            var vault = NewVault();
            var findings = vault.Configure(new
            {
                Classes = new[]
                {
                    new
                    {
                        Name = "x", Class = "CL.SalesOrder", Description = "totals",
                        Properties = new[] { new { Name = "y", SetValueTo = "PD.Total", DataType = "Calculate Expression", Expression = "1", Condition = new[] { new { ConditionType = "ChangedPropertyValues", PropertyValues = new[] { "PD.Quantity" } } } } }
                    }
                },
                BgOperations = new
                {
                    AutomaticObjectUpdates = new[] { new { Name = "Nightly", ObjectType = "OT.Order" } },
                    StateTransitions = new { Activated = true, Workflows = new[] { new { Workflow = "WF.Order", ObjectTypes = new[] { "OT.Order" }, AutomaticStateTransitions = new[] { new { FromState = "WFS.Order.New", ToState = "WFS.Order.Approved", RepeatEveryHours = 2 } } } } }
                },
                Logging = new { Enabled = true, MinimumLogLevel = "Debug" }
            });

            Assert.DoesNotContain(findings, f => f.Type == ValidationFindingType.Error);
            var group = vault.App.CurrentConfiguration.Classes.Single();
            Assert.Equal("BCIC: Sales order (totals)", group.Name);
            Assert.Equal("Total: Calculation", group.Properties.Single().Name);
            Assert.Equal("Changed PropValue: Quantity", group.Properties.Single().Condition.Single().Name);
            Assert.Equal("New -> Approved", vault.App.CurrentConfiguration.BgOperations.StateTransitions.Workflows.Single().AutomaticStateTransitions.Single().Name);
            Assert.Equal("Nightly", vault.App.CurrentConfiguration.BgOperations.AutomaticObjectUpdates.Single().Key);
            Assert.Equal("Debug", (string)JObject.Parse(Saved(vault))["Logging"]["MinimumLogLevel"]);

            // A new application instance started on the same vault must load the saved
            // configuration, with the names rebuilt and the class alias resolved to ID 11.
            var restarted = new VaultApplication();
            restarted.StartOperations(vault.Vault);
            Assert.Equal("BCIC: Sales order (totals)", restarted.CurrentConfiguration.Classes.Single().Name);
            Assert.Equal(11, restarted.CurrentConfiguration.Classes.Single().Class.ID);
        }

        /// <summary>
        /// A SysAdmin's save keeps the Logging section, while a Supervisor's save stores none.
        /// </summary>
        [Theory]
        [InlineData(SecurityAttribute.UserLevel.SysAdmin, "Debug")]
        [InlineData(SecurityAttribute.UserLevel.Supervisor, null)]
        public void TheLoggingSectionIsCarriedOverForAdministratorsAndStrippedForSupervisors(SecurityAttribute.UserLevel level, string expected)
        {
            var vault = NewVault();
            vault.Configure(new { Logging = new { Enabled = true, MinimumLogLevel = "Debug" } }, level);
            // The ?[ is needed because for a Supervisor the Logging object is absent, not just its
            // level.
            Assert.Equal(expected, (string)JObject.Parse(Saved(vault))["Logging"]?["MinimumLogLevel"]);
        }

        /// <summary>
        /// Each row must produce at least one finding of the type and text given, and other
        /// findings may appear too. Rule keys clash regardless of case (k1 and K1), and '|' is
        /// refused in a key. In the StatusReport row only the GUID error is asserted, although
        /// StuckThresholdHours is also negative.
        /// </summary>
        [Theory]
        [InlineData("{ 'BgOperations': { 'AutomaticObjectUpdates': [ { 'Name': 'A', 'Key': 'k1' }, { 'Name': 'B', 'Key': 'K1' } ] } }", "Error", "Duplicate Rule Key 'k1' found in rules: A, B")]
        [InlineData("{ 'BgOperations': { 'AutomaticObjectUpdates': [ { 'Name': 'A', 'Key': 'a|b' } ] } }", "Error", "contains '|'")]
        [InlineData("{ 'BgOperations': { 'AutomaticObjectUpdates': [ { 'Name': 'A', 'RecurringUpdate': true, 'RepeatEveryHours': -1 } ] } }", "Warning", "RepeatEveryHours must be at least 1")]
        [InlineData("{ 'BgOperations': { 'StateTransitions': { 'Workflows': [ { 'Workflow': 'WF.Order', 'AutomaticStateTransitions': [ { 'FromState': 'WFS.Order.New', 'ToState': 'WFS.Order.Shipped', 'ScheduleType': 'Cron' } ] } ] } } }", "Warning", "State transition 'New -> Shipped': CRON expression is required")]
        [InlineData("{ 'Settings': { 'StatusReport': { 'Activated': true, 'StatusObjectGUID': 'nope', 'StuckThresholdHours': -2 } } }", "Error", "Invalid GUID format: 'nope'")]
        [InlineData("{ 'Settings': { 'StatusReport': { 'Activated': true, 'MaxObjectsPerType': -1 } } }", "Warning", "Max objects per type must be at least 1")]
        [InlineData("{ 'Settings': { 'RelobjSettings': { 'VersionOffsetForModificationCheck': -1 } } }", "Warning", "Version offset for modification check must be at least 1")]
        [InlineData("{ 'Settings': { 'ConfHistory': { 'Activated': true, 'UseVaultSpesificSettings': true, 'ObjGUIDsbyVault': [ { 'VaultGuid': 'x', 'ObjGUID': '{11111111-1111-1111-1111-111111111111}' } ] } } }", "Error", "Invalid Vault GUID format: 'x'")]
        [InlineData("{ 'Classes': [ { 'Class': 'CL.SalesOrder', 'ErrorCases': [ { 'ErrorName': 'E' } ], 'Properties': [ { 'SetValueTo': 'PD.Total', 'DataType': 'Calculate Expression', 'KeepPreviousContent': true } ] } ] }", "Warning", "Please set Block delete")]
        [InlineData("{ 'Classes': [ { 'Class': 'CL.SalesOrder', 'Properties': [ { 'SetValueTo': 'PD.Total', 'DataType': 'Calculate Expression', 'KeepPreviousContent': true } ] } ] }", "Warning", "only affects with multiselect lookup")]
        [InlineData("{ 'Classes': [ { 'Class': 'CL.SalesOrder', 'Properties': [ { 'SetValueTo': 'PD.Total', 'DataType': 'Calculate Expression', 'Condition': [ { 'ConditionType': 'ComparingToMainObject' } ] } ] } ] }", "Warning", "Comparing to Main Object mode can only be used")]
        public void ValidationReportsWhatItsRulesCheck(string configuration, string type, string description)
        {
            var vault = NewVault();
            var findings = vault.Configure(JObject.Parse(configuration));
            Assert.Contains(findings, f => f.Type.ToString() == type && f.Description.Contains(description));
        }

        /// <summary>
        /// When both rules of the loop are triggered, a Hint names the cycle starting from the
        /// customer group and mentions "deterministic". Without triggers no hint appears at all.
        /// </summary>
        [Theory]
        [InlineData(true, "deterministic")]
        [InlineData(false, null)]
        public void AnUnconditionalLoopBetweenGroupsIsHintedAndAConvergingOneIsNot(bool triggered, string expected)
        {
            var vault = NewVault();
            var hints = vault.Configure(new { Classes = LoopGroups(triggered) }).Where(f => f.Type == ValidationFindingType.Hint).ToList();
            if (expected == null) Assert.Empty(hints);
            else Assert.Contains(hints, f => f.Reference == "BCIC: Customer → BCIC: Sales order → BCIC: Customer" && f.Description.Contains(expected));
        }

        [Fact]
        public void EachSaveWritesTheConfigurationIntoTheHistoryObjectWithTheUser()
        {
            var vault = NewVault();
            vault.Configure(new { Settings = new { ConfHistory = new { Activated = true, ObjGUID = HistoryGuid } } });
            // NewVault creates the document at version 1, so version 2 is the single write from
            // this save.
            var doc = WaitForVersion(vault, 1, 2);
            Assert.Equal(2, doc.Version);
            Assert.Equal("Configuration updated by: admin", doc.VersionComment);
            var content = Encoding.UTF8.GetString(vault.Vault.ObjectFileOperations.GetFileContent(doc.Info.Files.Single().FileVer));
            // The file must hold exactly the saved configuration text.
            Assert.Equal(Saved(vault), content);
        }

        /// <summary>
        /// Only the entry whose VaultGuid matches this vault is used. Document 3, named by the
        /// second entry, gets version 2 while document 1 stays at 1, so the test vault carries the
        /// second GUID.
        /// </summary>
        [Fact]
        public void VaultSpecificHistoryWritesOnlyTheEntriesOfThisVault()
        {
            var vault = NewVault();
            vault.Configure(new
            {
                Settings = new
                {
                    ConfHistory = new
                    {
                        Activated = true, UseVaultSpesificSettings = true,
                        ObjGUIDsbyVault = new[]
                        {
                            new { VaultGuid = "{00000000-0000-0000-0000-000000000001}", ObjGUID = HistoryGuid },
                            new { VaultGuid = "{6B1A4C11-0D3E-4F4B-9C36-2E7C1A9B8D01}", ObjGUID = OtherHistoryGuid }
                        }
                    }
                }
            });
            Assert.Equal(2, WaitForVersion(vault, 3, 2).Version);
            Assert.Equal(1, Doc(vault, 1).Version);
        }

        /// <summary>
        /// Covers the daily throttle of the error marker: first write, no repeat, keeping the
        /// marker while the error is recent, and clearing it after a day.
        /// </summary>
        [Fact]
        public void AnErrorIsReportedOnTheStatusObjectOnceADay()
        {
            ResetStatusReporter();
            var vault = NewVault();
            // The configuration-history document is checked out beforehand so that the history
            // write fails and logs the error.
            vault.Vault.CheckOut(Doc(vault, 1).ObjID);
            // The history object is checked out, so the history write logs an error.
            vault.Configure(new { Settings = new { ConfHistory = new { Activated = true, ObjGUID = HistoryGuid }, StatusReport = StatusSettings } });
            // The first error writes the status object at once: HasErrors becomes true and
            // HasStuck false.
            var status = WaitForVersion(vault, 2, 2);
            Assert.Contains("ERRORS: New errors detected", status.VersionComment);
            Assert.Equal(true, status.GetProperty(1102).TypedValue.Value);
            Assert.Equal(false, status.GetProperty(1101).TypedValue.Value);

            // A second failing save inside the throttle must not add a version, and the 300 ms
            // sleep gives a background write time to appear.
            vault.Configure(new { Settings = new { ConfHistory = new { Activated = true, ObjGUID = HistoryGuid }, StatusReport = StatusSettings } });
            Thread.Sleep(300);
            Assert.Equal(2, Doc(vault, 2).Version);

            // The daily check keeps the marker while the last error is under a day old, also as the first check after a restart.
            void Set(string name, DateTime value) => typeof(StatusReporter).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
            // Moving _lastCheck 25 hours back makes the daily check due on the next RunDueTasks.
            Set("_lastCheck", DateTime.UtcNow.AddHours(-25));
            vault.App.TaskManager.RunDueTasks(vault.Vault);
            Assert.Contains("ERRORS: New errors detected", Doc(vault, 2).VersionComment);
            // After a reset, which stands for a fresh start, the check run with a clock one hour
            // ahead must still keep the marker.
            ResetStatusReporter();
            vault.App.TaskManager.RunDueTasks(vault.Vault, DateTime.UtcNow.AddHours(1));
            Assert.Contains("ERRORS: New errors detected", Doc(vault, 2).VersionComment);
            Assert.True(StatusReporter.HasRecentErrors);

            // Once the last error is a day old the check clears the marker, and the next error is written at once.
            Set("_lastCheck", DateTime.UtcNow.AddHours(-25));
            Set("_lastErrorTime", DateTime.UtcNow.AddHours(-25));
            vault.App.TaskManager.RunDueTasks(vault.Vault, DateTime.UtcNow.AddHours(2));
            Assert.Contains("STATUS: OK", Doc(vault, 2).VersionComment);
            int cleared = Doc(vault, 2).Version;
            vault.Configure(new { Settings = new { ConfHistory = new { Activated = true, ObjGUID = HistoryGuid }, StatusReport = StatusSettings } });
            // The next error must be written as the very next version, without waiting a day.
            Assert.Contains("ERRORS: New errors detected", WaitForVersion(vault, 2, cleared + 1).VersionComment);
        }

        /// <summary>
        /// An error logged during a save that another group then refuses must still reach the
        /// status object, and a failed status write must not count as reported.
        /// </summary>
        [Fact]
        public void AnErrorLoggedInASaveThatIsRefusedStillFlagsTheStatusObject()
        {
            ResetStatusReporter();
            var vault = NewVault();
            // The second rule has no property for its value, so it logs an error; the error case then refuses the save.
            var orders = JArray.Parse(@"[ { Class: 'CL.SalesOrder', Properties: [
                    { SetValueTo: 'PD.Total', DataType: 'Calculate Expression', Expression: '%PROPERTY_{PD.Quantity}% * 10' },
                    { DataType: 'Calculate Expression', Expression: '1' } ],
                  ErrorCases: [ { ErrorName: 'E', BlockModification: true, ErrorMessage: 'Too big', Condition: [ { ConditionType: 'BasicConditions', BasicConditions: [ { Property: 'PD.Total', Condition: 'GreaterThan', Value: 1000 } ] } ] } ] } ]");
            // Quantity 300 × 10 gives Total 3000, which is over the limit of 1000, so the error
            // case refuses the create with "Too big". The same save also runs the rule without a
            // target, which logs the error.
            void CreateRefused() => Assert.Contains("Too big", Assert.ThrowsAny<Exception>(() => vault.Create("OT.Order", "CL.SalesOrder", new Dictionary<string, object> { ["0"] = "Big", ["PD.Quantity"] = 300 })).Message);

            // While another group refuses every save of the status object, the status write fails; that is not taken as done.
            vault.Configure(new { Settings = new { StatusReport = StatusSettings }, Classes = new JArray(orders[0], JObject.Parse("{ Class: 'CL.AdminDoc', ErrorCases: [ { ErrorName: 'Locked', BlockModification: true, ErrorMessage: 'Locked' } ] }")) });
            CreateRefused();
            Assert.Equal(1, Doc(vault, 2).Version);

            // With the lock removed, the next refused create must produce the status write,
            // proving the earlier failure left the error unreported.
            vault.Configure(new { Settings = new { StatusReport = StatusSettings }, Classes = orders });
            CreateRefused();
            var status = WaitForVersion(vault, 2, 2);
            Assert.Equal(true, status.GetProperty(1102).TypedValue.Value);
        }

        /// <summary>
        /// A dead-letter entry keyed "101,7" is reported as Order: 7 under the stuck heading and
        /// sets HasStuck to true.
        /// </summary>
        [Fact]
        public void TheQueuePassReportsDeadLetteredObjectsAsStuck()
        {
            ResetStatusReporter();
            var vault = NewVault();
            vault.Configure(new { Settings = new { StatusReport = StatusSettings } });
            var deadLetters = new NamedValues();
            deadLetters["101,7"] = "{}";
            vault.Vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFBackOfficeValue, "MFiles.ConsultingPropertyCalculator.DeadLetter", deadLetters);

            vault.App.TaskManager.RunDueTasks(vault.Vault);

            var status = Doc(vault, 2);
            // Line endings are normalized to \r\n on both sides, so either form in the comment
            // matches.
            Assert.Contains("STUCK IN QUEUE (>24h):\r\n- Order: 7 (1)", status.VersionComment.Replace("\r\n", "\n").Replace("\n", "\r\n"));
            Assert.Equal(true, status.GetProperty(1101).TypedValue.Value);
        }

        /// <summary>
        /// A write happens only when the overflow level changes. 5 of 100,000 rounds to 0% and
        /// writes version 2. A second full report at 6 is the same level and writes nothing.
        /// Reporting 0 and not full writes version 3 with STATUS: OK.
        /// </summary>
        [Fact]
        public void AFullOverflowBufferIsReportedWhenItsLevelChanges()
        {
            ResetStatusReporter();
            var vault = NewVault();
            vault.Configure(new { Settings = new { StatusReport = StatusSettings } });

            StatusReporter.ReportOverflowStatus(5, true, OverflowFullBehavior.DropExcessUpdates);
            Assert.Contains("OVERFLOW BUFFER FULL: 5 / 100,000 (0%) — excess property-calculation updates are being dropped", Doc(vault, 2).VersionComment);
            StatusReporter.ReportOverflowStatus(6, true, OverflowFullBehavior.DropExcessUpdates);
            Assert.Equal(2, Doc(vault, 2).Version);
            StatusReporter.ReportOverflowStatus(0, false, OverflowFullBehavior.DropExcessUpdates);
            Assert.Equal(3, Doc(vault, 2).Version);
            Assert.Contains("STATUS: OK", Doc(vault, 2).VersionComment);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheDashboardWarnsWhenNoLoggingTargetIsActive(bool active)
        {
            // NLog's configuration is process-wide, so it is restored in finally for the tests
            // that follow.
            var previous = NLog.LogManager.Configuration;
            try
            {
                var logging = new NLog.Config.LoggingConfiguration();
                // A MemoryTarget counts as active logging, while a NullTarget named BlackHole does
                // not.
                logging.AddTarget(active ? new NLog.Targets.MemoryTarget("memory") : new NLog.Targets.NullTarget("BlackHole"));
                NLog.LogManager.Configuration = logging;
                var vault = NewVault();
                Assert.Equal(!active, vault.App.GetDashboardContent(vault.Context()).Contains("Logging is not enabled"));
            }
            finally
            {
                NLog.LogManager.Configuration = previous;
            }
        }

        /// <summary>
        /// The dashboard must show the triggered loop as one HIGH loop and a Resume button after
        /// __PauseOverflow. It must also show buttons for the storage browser and the queue-cache
        /// refresh, and reflect a newly queued object after that refresh.
        /// </summary>
        [Fact]
        public void TheDashboardRendersEverySectionFromLiveDataAndRefreshes()
        {
            var vault = NewVault();
            vault.Configure(new { Classes = LoopGroups(true) });
            vault.Command("__PauseOverflow");
            var html = vault.App.GetDashboardContent(vault.Context());
            Assert.Contains("possible update loop(s) (1 HIGH)", html);
            Assert.Contains("data-command=\"__ResumeOverflow\"", html);
            Assert.Contains("data-command=\"__ShowNvsBrowser\"", html);
            Assert.Contains("data-command=\"__RefreshQueueCache\"", html);

            // Creating an object of type 101 that refers to customer 1 gives the queue one entry.
            vault.Vault.CreateObject(101, vault.Vault.ParseProperties(JObject.FromObject(new Dictionary<string, object> { ["0"] = "A", ["100"] = 11, ["PD.Customer"] = 1 })));
            // The refresh command answers with one dashboard refresh, after which the dashboard
            // shows 1 queued.
            Assert.Equal(1, vault.Command(VaultApplication.RefreshQueueCacheCommandId).DashboardRefreshes);
            Assert.Matches(new Regex(@">1</strong> <span[^>]*>queued"), vault.App.GetDashboardContent(vault.Context()));
        }
    }
}
