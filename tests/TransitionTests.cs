using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MFiles.VAF.AdminConfigurations;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Extensions;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ConsultingPropertyCalculator.Tests
{
    /// <summary>Automatic workflow state transitions: the scheduled pass, realtime tasks, commands, schedule and scan outcomes.</summary>
    public class TransitionTests
    {
        private const string NewToApproved = "aaaaaaaa-0000-0000-0000-000000000001";
        private const string ShippedToArchive = "aaaaaaaa-0000-0000-0000-000000000002";
        private const string UrgentToShipped = "aaaaaaaa-0000-0000-0000-000000000003";
        private const int New = 201, Approved = 202, Shipped = 203, Archived = 301;

        /// <summary>The sample vault with a second workflow (Archive) and the plug-in started in it.</summary>
        private sealed class Host
        {
            public readonly Vault Vault;
            public readonly VaultApplication App = new VaultApplication();

            public Host()
            {
                var json = TestVault.SampleJson();
                ((JArray)json["workflows"]).Add(JObject.FromObject(new { id = 102, name = "Archive", alias = "WF.Archive", states = new[] { new { id = Archived, name = "Archived", alias = "WFS.Archive.Done" } } }));
                Vault = Vault.FromJson(json);
                App.StartOperations(Vault);
            }

            public EventHandlerRequestContext Context(params string[] inputs) => new EventHandlerRequestContext(Vault, 1, SecurityAttribute.UserLevel.SysAdmin, inputs);

            public List<ValidationFinding> Configure(params object[] transitions)
            {
                var configuration = new
                {
                    Classes = new object[0],
                    BgOperations = new { StateTransitions = new { Activated = true, Workflows = new[] { new { ObjectTypes = new[] { "OT.Order" }, Workflow = "WF.Order", AutomaticStateTransitions = transitions } } } }
                };
                App.SaveConfiguration(Context(), JObject.FromObject(configuration).ToString(), new ClientOperations());
                return App.Validate(Vault);
            }

            public ObjID Order(int state, int quantity, bool urgent = false)
            {
                var values = Vault.ParseProperties(JObject.FromObject(new Dictionary<string, object> { ["0"] = "O" + quantity, ["PD.Quantity"] = quantity, ["PD.Urgent"] = urgent, ["38"] = 101, ["39"] = state }));
                var cls = new PropertyValue { PropertyDef = 100 };
                cls.TypedValue.SetValue(MFDataType.MFDatatypeLookup, 11);
                values.Add(-1, cls);
                return Vault.CreateObject(101, values).ObjID;
            }

            public void Edit(ObjID id, object properties)
            {
                var working = Vault.CheckOut(id);
                Vault.SetProperties(working, Vault.ParseProperties(JObject.FromObject(properties)));
                Vault.CheckIn(working);
            }

            public (int Workflow, int State) StateOf(ObjID id)
            {
                var obj = new ObjVerEx(Vault, id.Type, id.ID);
                return (obj.GetProperty(38).TypedValue.GetLookupID(), obj.State);
            }

            public List<TaskOutcome> Tasks(double minutesAhead = 0) => App.TaskManager.RunDueTasks(Vault, minutesAhead > 0 ? DateTime.UtcNow.AddMinutes(minutesAhead) : null);

            public string Command(string id, string input = null)
            {
                var command = App.GetCommands(Context(id)).Single(c => c.ID == id);
                var ops = new ClientOperations();
                command.Execute(Context(input ?? id), ops);
                return string.Join("\n", ops.Messages);
            }

            public string Schedule(string guid) => Vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValue, "MFiles.ConsultingPropertyCalculator.StateTransition")[guid] as string;
        }

        private static object NewToApprovedIfBig(int everyHours = 2) => new
        {
            arrayElementGuid = NewToApproved,
            FromState = "WFS.Order.New",
            ToState = "WFS.Order.Approved",
            RepeatEveryHours = everyHours,
            Conditions = new[] { new { Property = "PD.Quantity", Condition = "GreaterThan", Value = 5 } }
        };

        private static readonly object ShippedToArchiveDaily = new
        {
            arrayElementGuid = ShippedToArchive,
            FromState = "WFS.Order.Shipped",
            ChangeWorkflow = true,
            ToAnotherWorkflow = new { Workflow = "WF.Archive", ToState = "WFS.Archive.Done" },
            ScheduleType = "Cron",
            CronExpression = "0 6 * * *"
        };

        private static readonly object UrgentApprovedToShippedInRealtime = new
        {
            arrayElementGuid = UrgentToShipped,
            FromState = "WFS.Order.Approved",
            ToState = "WFS.Order.Shipped",
            RunInRealtime = true,
            RepeatEveryHours = 24,
            Conditions = new[] { new { Property = "PD.Urgent", Condition = "Equal", Value = true } }
        };

        [Fact]
        public void AScheduledPassMovesMatchingObjectsAndSkipsDeletedAndCheckedOutOnes()
        {
            var host = new Host();
            var small = host.Order(New, 3);
            var big = host.Order(New, 10);
            var bigger = host.Order(New, 8);
            var deleted = host.Order(New, 9);
            var checkedOut = host.Order(New, 9);
            var shipped = host.Order(Shipped, 1);
            var shipped2 = host.Order(Shipped, 2);
            host.Vault.DeleteObject(deleted);
            host.Vault.CheckOut(checkedOut);
            host.Configure(NewToApprovedIfBig(), ShippedToArchiveDaily);

            var pass = host.Tasks().Single(o => o.TaskType == VaultApplication.ProcessStateTransitionsOperation);
            Assert.Equal("4 state transition(s)", pass.Details);
            Assert.Equal((101, Approved), host.StateOf(big));
            Assert.Equal((101, Approved), host.StateOf(bigger));
            Assert.Equal((101, New), host.StateOf(small));
            Assert.Equal((101, New), host.StateOf(deleted));
            Assert.Equal((102, Archived), host.StateOf(shipped));
            Assert.Equal((102, Archived), host.StateOf(shipped2));
            Assert.EndsWith(";2", host.Schedule(NewToApproved));
            Assert.EndsWith(";2", host.Schedule(ShippedToArchive));
        }

        [Fact]
        public void ARealtimeTransitionIsQueuedOnCheckInAndAStaleTaskIsSkipped()
        {
            var host = new Host();
            var first = host.Order(Approved, 10);
            var second = host.Order(Approved, 8);
            host.Configure(UrgentApprovedToShippedInRealtime);
            host.Tasks();

            host.Edit(first, new Dictionary<string, object> { ["PD.Urgent"] = true });
            host.Edit(second, new Dictionary<string, object> { ["PD.Urgent"] = true });
            host.Edit(second, new Dictionary<string, object> { ["PD.Notes"] = "changed" });
            var outcomes = host.Tasks().Where(o => o.TaskType == VaultApplication.StateTransitionTask).Select(o => o.Details).ToList();

            Assert.Equal(new[] { "State transition completed.", "Skipped: superseded by a newer object version.", "State transition completed." }, outcomes);
            Assert.Equal((101, Shipped), host.StateOf(first));
            Assert.Equal((101, Shipped), host.StateOf(second));
        }

        [Fact]
        public void ARealtimeTransitionMovesACheckedInObjectIntoAnotherWorkflow()
        {
            var host = new Host();
            var archive = JObject.FromObject(ShippedToArchiveDaily);
            archive["RunInRealtime"] = true;
            host.Configure(archive);
            host.Tasks();

            var first = host.Order(Shipped, 1);
            var second = host.Order(Shipped, 2);
            Assert.Equal(2, host.Tasks().Count(o => o.TaskType == VaultApplication.StateTransitionTask && o.Details == "State transition completed."));
            Assert.Equal((102, Archived), host.StateOf(first));
            Assert.Equal((102, Archived), host.StateOf(second));
        }

        [Fact]
        public void PreviewCountsTheMatchesAndRunForcesATransitionThatIsNotDue()
        {
            var host = new Host();
            host.Order(New, 10);
            host.Order(New, 8);
            host.Configure(NewToApprovedIfBig(24), UrgentApprovedToShippedInRealtime);
            Assert.Contains("'New -> Approved':\n\n2 object(s) currently match", host.Command("__PreviewStateTransition|" + NewToApproved));
            host.Tasks();
            Assert.Contains("0 object(s) currently match", host.Command("__PreviewStateTransition|" + NewToApproved));

            var late = host.Order(New, 7);
            host.Order(New, 9);
            Assert.Contains("2 object(s) currently match", host.Command("__PreviewStateTransition|" + NewToApproved));
            host.Tasks(10);
            Assert.Equal((101, New), host.StateOf(late));

            host.Command("__RunStateTransition|" + NewToApproved);
            var pass = host.Tasks().Single(o => o.TaskType == VaultApplication.ProcessStateTransitionsOperation);
            Assert.Equal("2 state transition(s)", pass.Details);
            Assert.Equal((101, Approved), host.StateOf(late));
            Assert.Equal(0, host.Vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValue, "MFiles.ConsultingPropertyCalculator.StateTransitionForce").Names.Count);
        }

        [Theory]
        [InlineData("__PreviewStateTransition|" + NewToApproved, "__PreviewStateTransition|" + NewToApproved, "0 object(s) currently match")]
        [InlineData("__PreviewStateTransition|" + NewToApproved, "__PreviewStateTransition|bbbbbbbb-0000-0000-0000-000000000009", "Transition not found. The configuration may have changed.")]
        [InlineData("__RunStateTransition|" + NewToApproved, "__RunStateTransition", "Error: transition id is required.")]
        public void CommandsReportWhatTheyCannotDo(string command, string input, string message)
        {
            var host = new Host();
            host.Order(Shipped, 10);
            host.Order(Approved, 8);
            host.Configure(NewToApprovedIfBig());
            Assert.Contains(message, host.Command(command, input));
        }

        [Fact]
        public void TheDashboardShowsEachTransitionsScheduleAndLastRun()
        {
            var host = new Host();
            host.Order(New, 10);
            host.Order(New, 8);
            host.Configure(NewToApprovedIfBig(), ShippedToArchiveDaily);
            host.Tasks();

            host.Command(VaultApplication.RefreshQueueCacheCommandId);
            string html = host.App.GetDashboardContent(host.Context());
            Assert.Contains("Automatic State Transitions</div>", html);
            Assert.Contains("Order processing", html);
            Assert.Contains("New -&gt; Approved", html);
            Assert.Contains("every 2 h", html);
            Assert.Contains("daily at 06:00", html);
            Assert.Contains("(2 moved)", html);
            Assert.Contains("(0 moved)", html);
            Assert.Contains("data-command=\"__RunStateTransition|" + ShippedToArchive + "\"", html);
        }

        [Fact]
        public void ACappedScanDrainsInFurtherPassesAndAStalledScanBacksOff()
        {
            var host = new Host();
            for (int i = 0; i < 501; i++) host.Order(New, 9);
            for (int i = 0; i < 500; i++) host.Order(Approved, 9);
            var stalled = new { arrayElementGuid = UrgentToShipped, FromState = "WFS.Order.Approved", RepeatEveryHours = 1 };
            host.Configure(NewToApprovedIfBig(), stalled);

            var passes = host.Tasks().Where(o => o.TaskType == VaultApplication.ProcessStateTransitionsOperation).Select(o => o.Details).ToList();
            Assert.Equal(new[] { "500 state transition(s) (re-triggered: more objects remain)", "1 state transition(s)" }, passes);
            Assert.EndsWith(";1", host.Schedule(NewToApproved));

            var entry = host.Schedule(UrgentToShipped).Split(';');
            Assert.Equal("0", entry[1]);
            var backoffUntil = DateTime.ParseExact(entry[2], "yyyy.MM.dd-HH.mm.ss.ffff", System.Globalization.CultureInfo.InvariantCulture);
            Assert.InRange(backoffUntil, DateTime.UtcNow.AddHours(23.9), DateTime.UtcNow.AddHours(24));
        }

        [Theory]
        [InlineData(false, 0, 0, StateTransitionScanOutcome.Complete)]
        [InlineData(false, 600, 500, StateTransitionScanOutcome.Complete)]
        [InlineData(true, 0, 500, StateTransitionScanOutcome.Stalled)]
        [InlineData(true, 250, 500, StateTransitionScanOutcome.DrainMore)]
        [InlineData(true, 249, 500, StateTransitionScanOutcome.LowYield)]
        [InlineData(true, 3, 7, StateTransitionScanOutcome.DrainMore)]
        public void ScanOutcomesAreClassifiedByCapAndYield(bool capped, int moved, int cap, StateTransitionScanOutcome expected)
        {
            Assert.Equal(expected, CoreFunctionality.ClassifyScanOutcome(capped, moved, cap));
        }

        [Theory]
        [InlineData("EveryXHours", 2, "", null, null, false, "2026-12-14T10:00:00", true)]
        [InlineData("EveryXHours", 2, "", "2026-12-14T09:00:00", null, false, "2026-12-14T10:00:00", false)]
        [InlineData("EveryXHours", 2, "", "2026-12-14T08:00:00", null, false, "2026-12-14T10:00:00", true)]
        [InlineData("Cron", 1, "0 * * * *", "2026-12-14T10:00:00", null, false, "2026-12-14T10:59:00", false)]
        [InlineData("Cron", 1, "0 * * * *", "2026-12-14T10:00:00", null, false, "2026-12-14T11:00:00", true)]
        [InlineData("EveryXHours", 24, "", "2026-12-14T09:00:00", null, true, "2026-12-14T10:00:00", true)]
        [InlineData("EveryXHours", 1, "", "2026-12-14T07:00:00", "2026-12-14T07:00:00", false, "2026-12-15T06:59:00", false)]
        [InlineData("EveryXHours", 1, "", "2026-12-14T07:00:00", "2026-12-14T07:00:00", false, "2026-12-15T07:00:00", true)]
        public void TheStoredScheduleDecidesWhenATransitionRunsAgain(string scheduleType, int hours, string cron, string lastRun, string stalledAt, bool forced, string now, bool expected)
        {
            var vault = new TestVault().Vault;
            var transition = new AutomaticStateTransition
            {
                ArrayElementGuid = NewToApproved,
                ScheduleType = Enum.Parse<ScheduleType>(scheduleType),
                RepeatEveryHours = hours,
                CronExpression = cron
            };
            var store = new StateTransitionScheduleStore(vault);
            if (lastRun != null) store.MarkRan(transition, DateTime.Parse(lastRun), 0);
            if (stalledAt != null) store.RegisterStall(transition, DateTime.Parse(stalledAt));
            store.Flush();
            if (forced) StateTransitionScheduleStore.RequestForceRun(vault, NewToApproved);

            Assert.Equal(expected, new StateTransitionScheduleStore(vault).ShouldRun(transition, DateTime.Parse(now)));
        }

        [Theory]
        [InlineData("EveryXHours", 6, "", "2026-12-14T02:00:00", "2026-12-14T08:00:00")]
        [InlineData("EveryXHours", 6, "", null, null)]
        [InlineData("Cron", 1, "0 6 * * *", null, "2026-12-15T06:00:00")]
        [InlineData("Cron", 1, "0 6 * * *", "2026-12-13T06:00:00", "2026-12-14T06:00:00")]
        public void TheNextRunShownFollowsTheSchedule(string scheduleType, int hours, string cron, string lastRun, string expected)
        {
            var transition = new AutomaticStateTransition { ScheduleType = Enum.Parse<ScheduleType>(scheduleType), RepeatEveryHours = hours, CronExpression = cron };
            var next = StateTransitionScheduleStore.ComputeNextRunUtc(transition, lastRun == null ? null : DateTime.Parse(lastRun), DateTime.Parse("2026-12-14T10:00:00"));
            Assert.Equal(expected == null ? null : DateTime.Parse(expected), next);
        }
    }
}
