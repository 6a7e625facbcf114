/*
 * Runs automatic workflow state transitions against a TestVault with two workflows. Orders start
 * in workflow 101, and NewHost adds workflow 102 with state 301. Transitions are set through
 * Configure and executed by TaskManager.RunDueTasks, either as scheduled passes or as per-object
 * realtime tasks queued on check-in, and commands can preview or force them. Each transition's
 * schedule entry is kept in named value storage under its array element GUID, and the tests read
 * it back. The last theories call the scan classifier, StateTransitionScheduleStore and the
 * next-run calculation directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
        /// <summary>
        /// These GUIDs identify each transition in commands and in its stored schedule entry.
        /// </summary>
        private const string NewToApproved = "aaaaaaaa-0000-0000-0000-000000000001";
        private const string ShippedToArchive = "aaaaaaaa-0000-0000-0000-000000000002";
        private const string UrgentToShipped = "aaaaaaaa-0000-0000-0000-000000000003";
        private const int New = 201, Approved = 202, Shipped = 203, Archived = 301;

        /// <summary>The sample vault with a second workflow (Archive) and the plug-in started in it.</summary>
        private static TestVault NewHost()
        {
            var json = TestVault.SampleJson();
            ((JArray)json["workflows"]).Add(JObject.FromObject(new { id = 102, name = "Archive", alias = "WF.Archive", states = new[] { new { id = Archived, name = "Archived", alias = "WFS.Archive.Done" } } }));
            return new TestVault(Vault.FromJson(json));
        }

        /// <summary>
        /// Replaces the whole configuration with no calculation groups and one activated transition
        /// set for orders in WF.Order.
        /// </summary>
        private static List<ValidationFinding> Configure(TestVault host, params object[] transitions) => host.Configure(new
        {
            Classes = new object[0],
            BgOperations = new { StateTransitions = new { Activated = true, Workflows = new[] { new { ObjectTypes = new[] { "OT.Order" }, Workflow = "WF.Order", AutomaticStateTransitions = transitions } } } }
        });

        private static ObjVerEx Order(TestVault host, int state, int quantity, bool urgent = false) =>
            host.Create("OT.Order", "CL.SalesOrder", new Dictionary<string, object> { ["0"] = "O" + quantity, ["PD.Quantity"] = quantity, ["PD.Urgent"] = urgent, ["38"] = 101, ["39"] = state });

        private static (int Workflow, int State) StateOf(TestVault host, ObjVerEx order)
        {
            // Reopens the latest version so moves made after creation are seen.
            var obj = new ObjVerEx(host.Vault, order.Type, order.ID);
            return (obj.GetProperty(38).TypedValue.GetLookupID(), obj.State);
        }

        /// <summary>
        /// A positive minutesAhead runs the tasks as if that many minutes later; otherwise the time
        /// passed is null.
        /// </summary>
        private static List<TaskOutcome> Tasks(TestVault host, double minutesAhead = 0) => host.App.TaskManager.RunDueTasks(host.Vault, minutesAhead > 0 ? DateTime.UtcNow.AddMinutes(minutesAhead) : null);

        /// <summary>
        /// Returns the raw schedule entry for one transition. The tests split it on ';', and its
        /// second field holds the number moved in the last pass.
        /// </summary>
        private static string Schedule(TestVault host, string guid) => host.Vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValue, "MFiles.ConsultingPropertyCalculator.StateTransition")[guid] as string;

        /// <summary>
        /// New to Approved for quantities above 5, repeated every everyHours hours.
        /// </summary>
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

        /// <summary>
        /// Queues a task on check-in for an urgent Approved order, moving it to Shipped.
        /// </summary>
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
            var host = NewHost();
            var small = Order(host, New, 3);
            var big = Order(host, New, 10);
            var bigger = Order(host, New, 8);
            var deleted = Order(host, New, 9);
            var checkedOut = Order(host, New, 9);
            var shipped = Order(host, Shipped, 1);
            var shipped2 = Order(host, Shipped, 2);
            // The deleted and the checked-out order both have quantity 9 and would otherwise
            // match, but the pass has to leave them in New.
            host.Vault.DeleteObject(deleted.ObjID);
            host.Vault.CheckOut(checkedOut.ObjID);
            Configure(host, NewToApprovedIfBig(), ShippedToArchiveDaily);

            // Neither transition has run yet, so both are due in the first pass. The orders of 10
            // and 8 go to Approved and both shipped orders to Archived, 4 in all, and each
            // schedule entry records 2 moved.
            var pass = Tasks(host).Single(o => o.TaskType == VaultApplication.ProcessStateTransitionsOperation);
            Assert.Equal("4 state transition(s)", pass.Details);
            Assert.Equal((101, Approved), StateOf(host, big));
            Assert.Equal((101, Approved), StateOf(host, bigger));
            Assert.Equal((101, New), StateOf(host, small));
            Assert.Equal((101, New), StateOf(host, deleted));
            Assert.Equal((102, Archived), StateOf(host, shipped));
            Assert.Equal((102, Archived), StateOf(host, shipped2));
            Assert.EndsWith(";2", Schedule(host, NewToApproved));
            Assert.EndsWith(";2", Schedule(host, ShippedToArchive));
        }

        [Fact]
        public void ARealtimeTransitionIsQueuedOnCheckInAndAStaleTaskIsSkipped()
        {
            var host = NewHost();
            var first = Order(host, Approved, 10);
            var second = Order(host, Approved, 8);
            Configure(host, UrgentApprovedToShippedInRealtime);
            // This pass takes the initial scheduled run while no order is urgent yet.
            Tasks(host);

            host.Edit(first, new Dictionary<string, object> { ["PD.Urgent"] = true });
            host.Edit(second, new Dictionary<string, object> { ["PD.Urgent"] = true });
            // A further check-in after the urgent edit leaves the second order's first queued task
            // pointing at an older version.
            host.Edit(second, new Dictionary<string, object> { ["PD.Notes"] = "changed" });
            var outcomes = Tasks(host).Where(o => o.TaskType == VaultApplication.StateTransitionTask).Select(o => o.Details).ToList();

            // Tasks run in queue order. The first order moves, the second order's stale task is
            // skipped, and its newer task moves it.
            Assert.Equal(new[] { "State transition completed.", "Skipped: superseded by a newer object version.", "State transition completed." }, outcomes);
            Assert.Equal((101, Shipped), StateOf(host, first));
            Assert.Equal((101, Shipped), StateOf(host, second));
        }

        [Fact]
        public void ARealtimeTransitionMovesACheckedInObjectIntoAnotherWorkflow()
        {
            var host = NewHost();
            var archive = JObject.FromObject(ShippedToArchiveDaily);
            // The daily archive transition, copied and switched to realtime. The orders are
            // created afterwards so that their check-ins queue the tasks.
            archive["RunInRealtime"] = true;
            Configure(host, archive);
            Tasks(host);

            var first = Order(host, Shipped, 1);
            var second = Order(host, Shipped, 2);
            Assert.Equal(2, Tasks(host).Count(o => o.TaskType == VaultApplication.StateTransitionTask && o.Details == "State transition completed."));
            Assert.Equal((102, Archived), StateOf(host, first));
            Assert.Equal((102, Archived), StateOf(host, second));
        }

        [Fact]
        public void PreviewCountsTheMatchesAndRunForcesATransitionThatIsNotDue()
        {
            var host = NewHost();
            Order(host, New, 10);
            Order(host, New, 8);
            Configure(host, NewToApprovedIfBig(24), UrgentApprovedToShippedInRealtime);
            // Preview only counts the objects that match now; it moves nothing.
            Assert.Contains("'New -> Approved':\n\n2 object(s) currently match", host.Command("__PreviewStateTransition|" + NewToApproved).Messages.Single());
            Tasks(host);
            Assert.Contains("0 object(s) currently match", host.Command("__PreviewStateTransition|" + NewToApproved).Messages.Single());

            var late = Order(host, New, 7);
            Order(host, New, 9);
            Assert.Contains("2 object(s) currently match", host.Command("__PreviewStateTransition|" + NewToApproved).Messages.Single());
            // Ten minutes later the 24-hour interval has not passed, so the new orders stay in
            // New.
            Tasks(host, 10);
            Assert.Equal((101, New), StateOf(host, late));

            // Run stores a force request. The next pass moves both orders regardless of the
            // schedule and clears the request, which leaves the force store empty.
            host.Command("__RunStateTransition|" + NewToApproved);
            var pass = Tasks(host).Single(o => o.TaskType == VaultApplication.ProcessStateTransitionsOperation);
            Assert.Equal("2 state transition(s)", pass.Details);
            Assert.Equal((101, Approved), StateOf(host, late));
            Assert.Equal(0, host.Vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValue, "MFiles.ConsultingPropertyCalculator.StateTransitionForce").Names.Count);
        }

        [Theory]
        [InlineData("__PreviewStateTransition|" + NewToApproved, "__PreviewStateTransition|" + NewToApproved, "0 object(s) currently match")]
        [InlineData("__PreviewStateTransition|" + NewToApproved, "__PreviewStateTransition|bbbbbbbb-0000-0000-0000-000000000009", "Transition not found. The configuration may have changed.")]
        [InlineData("__RunStateTransition|" + NewToApproved, "__RunStateTransition", "Error: transition id is required.")]
        public void CommandsReportWhatTheyCannotDo(string command, string input, string message)
        {
            // Only Shipped and Approved orders exist, so the known transition matches 0. An
            // unknown GUID and a run with no ID come back as messages.
            var host = NewHost();
            Order(host, Shipped, 10);
            Order(host, Approved, 8);
            Configure(host, NewToApprovedIfBig());
            var ops = new ClientOperations();
            // Finds the command by ID and executes it with the given input as context, collecting
            // its messages in ops.
            host.App.GetCommands(host.Context()).Single(c => c.ID == command).Execute(host.Context(input), ops);
            Assert.Contains(message, ops.Messages.Single());
        }

        [Fact]
        public void TheDashboardShowsEachTransitionsScheduleAndLastRun()
        {
            var host = NewHost();
            Order(host, New, 10);
            Order(host, New, 8);
            Configure(host, NewToApprovedIfBig(), ShippedToArchiveDaily);
            Tasks(host);

            host.Command(VaultApplication.RefreshQueueCacheCommandId);
            // "-&gt;" shows that transition names are HTML-encoded. New to Approved moved 2
            // orders, and the archive transition found none.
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
            var host = NewHost();
            // 501 matching New orders exceed the 500 per pass. The second transition has no
            // ToState or conditions and covers 500 Approved orders.
            for (int i = 0; i < 501; i++) Order(host, New, 9);
            for (int i = 0; i < 500; i++) Order(host, Approved, 9);
            var stalled = new { arrayElementGuid = UrgentToShipped, FromState = "WFS.Order.Approved", RepeatEveryHours = 1 };
            Configure(host, NewToApprovedIfBig(), stalled);

            // The first pass moves 500 and re-triggers itself, and the second moves the last 1,
            // which its entry records.
            var passes = Tasks(host).Where(o => o.TaskType == VaultApplication.ProcessStateTransitionsOperation).Select(o => o.Details).ToList();
            Assert.Equal(new[] { "500 state transition(s) (re-triggered: more objects remain)", "1 state transition(s)" }, passes);
            Assert.EndsWith(";1", Schedule(host, NewToApproved));

            // The transition that moved 0 is stalled. Its entry stores 0 moved and a back-off time
            // about 24 hours ahead, even though it repeats hourly.
            var entry = Schedule(host, UrgentToShipped).Split(';');
            Assert.Equal("0", entry[1]);
            var backoffUntil = DateTime.ParseExact(entry[2], "yyyy.MM.dd-HH.mm.ss.ffff", System.Globalization.CultureInfo.InvariantCulture);
            Assert.InRange(backoffUntil, DateTime.UtcNow.AddHours(23.9), DateTime.UtcNow.AddHours(24));
        }

        [Theory]
        [InlineData(false, 600, 500, StateTransitionScanOutcome.Complete)]
        [InlineData(true, 0, 500, StateTransitionScanOutcome.Stalled)]
        [InlineData(true, 250, 500, StateTransitionScanOutcome.DrainMore)]
        [InlineData(true, 249, 500, StateTransitionScanOutcome.LowYield)]
        [InlineData(true, 3, 7, StateTransitionScanOutcome.DrainMore)]
        public void ScanOutcomesAreClassifiedByCapAndYield(bool capped, int moved, int cap, StateTransitionScanOutcome expected)
        {
            // Not capped is always Complete, and capped with 0 moved is Stalled. Otherwise moving
            // at least half the cap by integer division drains more: 250 of 500 and 3 of 7 (7/2 =
            // 3) qualify, while 249 of 500 is LowYield.
            Assert.Equal(expected, CoreFunctionality.ClassifyScanOutcome(capped, moved, cap));
        }

        [Theory]
        [InlineData("EveryXHours", 2, "", null, null, false, "2026-12-14T10:00:00", true)]
        [InlineData("EveryXHours", 2, "", "2026-12-14T09:00:00", null, false, "2026-12-14T10:00:00", false)]
        [InlineData("EveryXHours", 2, "", "2026-12-14T08:00:00", null, false, "2026-12-14T10:00:00", true)]
        [InlineData("EveryXHours", 24, "", "2026-12-14T09:00:00", null, true, "2026-12-14T10:00:00", true)]
        [InlineData("EveryXHours", 1, "", "2026-12-14T07:00:00", "2026-12-14T07:00:00", false, "2026-12-15T06:59:00", false)]
        [InlineData("EveryXHours", 1, "", "2026-12-14T07:00:00", "2026-12-14T07:00:00", false, "2026-12-15T07:00:00", true)]
        public void TheStoredScheduleDecidesWhenATransitionRunsAgain(string scheduleType, int hours, string cron, string lastRun, string stalledAt, bool forced, string now, bool expected)
        {
            // Every 2 hours is due with no last run or 2 hours after it, but not after 1 hour. A
            // force request overrides a 24-hour wait. A stall at 07:00 holds an hourly transition
            // for 24 hours: not due at 06:59 the next day, due at 07:00.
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
            // The marks are flushed to storage, and a new store then reads only what was saved.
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
            // A 02:00 run every 6 hours gives 08:00 even though now is 10:00, and with no last run
            // there is no next time. A cron with no last run gives the next 06:00 after now; with
            // one, it gives the next 06:00 after that run.
            var next = StateTransitionScheduleStore.ComputeNextRunUtc(transition, lastRun == null ? null : DateTime.Parse(lastRun), DateTime.Parse("2026-12-14T10:00:00"));
            Assert.Equal(expected == null ? null : DateTime.Parse(expected), next);
        }
    }
}
