/*
 * Runs the automatic object update rules end to end against a TestVault. Each test saves rules
 * through Configure, steers them with vault commands, and processes them by calling
 * TaskManager.RunDueTasks. It then reads back the stored RuleExecutionState and the recalculated
 * totals. Every configuration carries the same calculation group, so a rule that re-saves a sales
 * order makes the vault fill in quantity times unit price. Orders are created before Configure, so
 * they start without a total, and only a rule pass gives them one. The last theories call
 * CronScheduler directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MFiles.VAF.AdminConfigurations;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Common;
using MFilesAPI;
using Xunit;

namespace ConsultingPropertyCalculator.Tests
{
    /// <summary>Automatic object update rules: registration, commands, the scheduled pass and its schedule.</summary>
    public class ScheduledTests
    {
        /// <summary>
        /// Calculation group shared by every test. For CL.SalesOrder it sets PD.Total to
        /// PD.Quantity times PD.UnitPrice. With the unit price of 2.0 that Order uses, a quantity
        /// of 7 gives 14.0.
        /// </summary>
        private static readonly object TotalGroup = new
        {
            Name = "Order totals",
            Class = "CL.SalesOrder",
            EventHandlerForPropertyCalculation = "BeforeCheckInChangesFinalize",
            // The rule runs when the quantity has changed (on a first version always), so the save that a background run makes does not calculate it again.
            Properties = new[] { new { Name = "Total", SetValueTo = "PD.Total", DataType = "Calculate Expression", Expression = "%PROPERTY_{PD.Quantity}% * %PROPERTY_{PD.UnitPrice}%", Condition = new[] { new { ConditionType = "Changed Propertyvalues", PropertyValues = new[] { "PD.Quantity" } } } } }
        };

        /// <summary>
        /// Each call replaces the whole configuration. A rule left out of a later call therefore
        /// counts as removed, as the first test shows.
        /// </summary>
        private static object Config(params object[] rules) => new { Classes = new[] { TotalGroup }, BgOperations = new { AutomaticObjectUpdates = rules } };

        /// <summary>
        /// Every order gets unit price 2.0, so its expected total is always twice its quantity.
        /// </summary>
        private static ObjVerEx Order(TestVault vault, string cls, int quantity) =>
            vault.Create("OT.Order", cls, new Dictionary<string, object> { ["0"] = "O" + quantity, ["PD.Quantity"] = quantity, ["PD.UnitPrice"] = 2.0 });

        /// <summary>
        /// Builds a new manager for each read, so every assertion sees the state as stored at that
        /// moment.
        /// </summary>
        private static RuleExecutionState State(TestVault vault, string key) => new RuleExecutionManager(vault.Vault).GetState(key);

        /// <summary>
        /// Reopens the latest version and reads property 1003, returning null when it is unset. The
        /// assertions expect the calculated total there.
        /// </summary>
        private static object Total(TestVault vault, ObjVerEx obj) => new ObjVerEx(vault.Vault, obj.Type, obj.ID).GetProperty(1003)?.TypedValue.Value;

        [Fact]
        public void SavingRulesRegistersThemStoppedAndFlagsARemovedRule()
        {
            var vault = new TestVault();
            // Neither rule has a Key, so keys are derived from the names: "Recalc orders" becomes
            // "Recalc_orders" and "Nightly - 2nd!" becomes "Nightly_2nd". Both start in the
            // Stopped state until a command starts them.
            vault.Configure(Config(new { Name = "Recalc orders", ObjectType = "OT.Order" }, new { Name = "Nightly - 2nd!", ObjectType = "OT.Order" }));
            Assert.Equal(new[] { "Recalc_orders", "Nightly_2nd" }, vault.App.CurrentConfiguration.BgOperations.AutomaticObjectUpdates.Select(r => r.Key));
            Assert.Equal(RuleExecutionStatus.Stopped, State(vault, "Recalc_orders").Status);
            Assert.Equal(RuleExecutionStatus.Stopped, State(vault, "Nightly_2nd").Status);

            // The second save lists only the second rule, now with its key. The first rule's state
            // is kept but flagged PendingDeletion rather than deleted.
            vault.Configure(Config(new { Name = "Nightly - 2nd!", Key = "Nightly_2nd", ObjectType = "OT.Order" }));
            Assert.True(State(vault, "Recalc_orders").PendingDeletion);
            Assert.False(State(vault, "Nightly_2nd").PendingDeletion);

            // A state stored under the decoded form of its key ("Floor_5F" decodes to "Floor_") is saved there again, not a second time.
            var floor = RuleExecutionState.CreateStopped(new AutomaticObjectUpdate_Confs { Key = "Floor_5F", Name = "Floor 5F" });
            // Writes the state straight into named value storage under the plain key, so the next
            // Configure finds an existing entry.
            vault.Vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFConfigurationValues, "MFiles.ConsultingPropertyCalculator.RuleExecution", new NamedValues { ["Floor_"] = floor.ToJson() });
            vault.Configure(Config(new { Name = "Nightly - 2nd!", Key = "Nightly_2nd", ObjectType = "OT.Order" }, new { Name = "Floor 5F", ObjectType = "OT.Order" }));
            Assert.Single(new RuleExecutionManager(vault.Vault).GetAllStates(), s => s.Key == "Floor_5F");
        }

        [Fact]
        public void AStartedRuleUpdatesTheMatchingObjectsAndCompletes()
        {
            var vault = new TestVault();
            // Quantities 3, 10 and 7 as sales orders and 9 as a return order, all with no total
            // yet.
            var small = Order(vault, "CL.SalesOrder", 3);
            var big = Order(vault, "CL.SalesOrder", 10);
            var bigger = Order(vault, "CL.SalesOrder", 7);
            var otherClass = Order(vault, "CL.ReturnOrder", 9);
            // Both conditions must hold: property 100 equal to 11, which StartTests shows
            // CL.SalesOrder resolves to, and a quantity above 5. Only the orders of 10 and 7
            // qualify, which gives the estimate of 2.
            vault.Configure(Config(new
            {
                Name = "Big sales orders",
                ObjectType = "OT.Order",
                Conditions = new object[] { new { Property = "100", Condition = "Equal", Value = 11 }, new { Property = "PD.Quantity", Condition = "GreaterThan", Value = 5 } }
            }));

            // Commands name a rule by its key with each underscore written as "_5F". The state
            // itself is read back under the plain key "Big_sales_orders".
            var preview = vault.Command("__UpdatePreview|Big_5Fsales_5Forders");
            Assert.Contains("Estimated objects: 2", preview.Messages.Single());

            vault.Command("__StartRule|Big_5Fsales_5Forders");
            // A second start while the first is still pending is refused instead of restarting the
            // rule.
            Assert.Contains("already running", vault.Command("__StartRule|Big_5Fsales_5Forders").Messages.Single());
            var outcomes = vault.App.TaskManager.RunDueTasks(vault.Vault);
            Assert.Contains(outcomes, o => o.TaskType == VaultApplication.ProcessAutomaticUpdatesOperation && o.Details == "2 rule-updated");

            // 10 times 2.0 is 20.0 and 7 times 2.0 is 14.0. The small order and the return order
            // were not matched, so they still have no total.
            Assert.Equal(20.0, Total(vault, big));
            Assert.Equal(14.0, Total(vault, bigger));
            Assert.Null(Total(vault, small));
            Assert.Null(Total(vault, otherClass));
            var state = State(vault, "Big_sales_orders");
            Assert.Equal(RuleExecutionStatus.Completed, state.Status);
            // The counts cover only the two matching objects, not every order in the vault.
            Assert.Equal((2, 2), (state.TotalSearched, state.TotalProcessed));

            // __GetRuleStatus answers with a single directive whose Content is JSON text listing
            // the rule states.
            var status = vault.Command("__GetRuleStatus").Directives.Single();
            Assert.Contains("\"status\":\"Completed\"", (string)((dynamic)status).Content);
        }

        [Fact]
        public void TheDashboardShowsEachRuleWithItsStateAndProgress()
        {
            var vault = new TestVault();
            Order(vault, "CL.SalesOrder", 3);
            Order(vault, "CL.SalesOrder", 4);
            // One rule is run to completion and one recurring cron rule is never started, so the
            // dashboard has to show both a finished rule and an idle one.
            vault.Configure(Config(new { Name = "Done rule", ObjectType = "OT.Order" }, new { Name = "Idle rule", ObjectType = "OT.Order", RecurringUpdate = true, ScheduleType = "Cron", CronExpression = "30 6 * * *" }));
            vault.Command("__StartRule|Done_5Frule");
            vault.App.TaskManager.RunDueTasks(vault.Vault);

            // Sent before rendering so the dashboard reflects the pass just made.
            vault.Command(VaultApplication.RefreshQueueCacheCommandId);
            string html = vault.App.GetDashboardContent(vault.Context());
            Assert.Contains("Automatic Object Update Rules", html);
            // The finished rule appears as Completed with its counts. The cron rule shows a
            // readable daily time, and the idle rule offers a start button whose command uses the
            // encoded key.
            Assert.Contains("Completed</td>", html);
            Assert.Contains("(2 searched, 2 updated,", html);
            Assert.Contains("daily at 06:30", html);
            Assert.Contains("data-command=\"__StartRule|Idle_5Frule\"", html);
        }

        [Fact]
        public void AnInvalidCronExpressionIsAFinding()
        {
            var vault = new TestVault();
            var findings = vault.Configure(Config(
                new { Name = "Bad", ObjectType = "OT.Order", RecurringUpdate = true, ScheduleType = "Cron", CronExpression = "61 * * * *" },
                new { Name = "Good", ObjectType = "OT.Order", RecurringUpdate = true, ScheduleType = "Cron", CronExpression = "*/15 8-17 * * 1-5" }));
            Assert.Single(findings, f => f.Description.Contains("CRON"));
            Assert.Contains(findings, f => f.Description == "Rule 'Bad': Invalid CRON expression '61 * * * *'.");
        }

        [Fact]
        public void CommandsMoveARuleThroughPauseResumeAndStop()
        {
            var vault = new TestVault();
            Order(vault, "CL.SalesOrder", 3);
            vault.Configure(Config(new { Name = "R", ObjectType = "OT.Order" }));

            // Resuming a rule that was never paused is refused, and the message reports its
            // current status.
            Assert.Contains("not paused (status: Stopped)", vault.Command("__ResumeRule|R").Messages.Single());
            vault.Command("__StartRule|R");
            // The third command field is the pause length in hours. PausedUntilUtc must fall
            // between 23.9 and 24 hours from now, which leaves room for the time the test takes.
            vault.Command("__PauseRule|R|24");
            var paused = State(vault, "R");
            Assert.Equal(RuleExecutionStatus.Paused, paused.Status);
            Assert.InRange(paused.PausedUntilUtc.Value, DateTime.UtcNow.AddHours(23.9), DateTime.UtcNow.AddHours(24));
            vault.App.TaskManager.RunDueTasks(vault.Vault);
            Assert.Equal(RuleExecutionStatus.Paused, State(vault, "R").Status);

            vault.Command("__ResumeRule|R");
            Assert.Equal(RuleExecutionStatus.InProgress, State(vault, "R").Status);
            vault.Command("__StopRule|R");
            Assert.Equal(RuleExecutionStatus.Stopped, State(vault, "R").Status);
            Assert.Contains("already stopped", vault.Command("__StopRule|R").Messages.Single());
            // Running the tasks as if ten minutes later confirms that a stopped rule is not picked
            // up by a later pass either.
            vault.App.TaskManager.RunDueTasks(vault.Vault, DateTime.UtcNow.AddMinutes(10));
            Assert.Equal(RuleExecutionStatus.Stopped, State(vault, "R").Status);

            // A pause that has run out lets the next pass resume the rule.
            vault.Command("__StartRule|R");
            var manager = new RuleExecutionManager(vault.Vault);
            var expired = manager.GetState("R");
            // A negative duration puts the pause end a minute in the past. The next pass treats
            // the pause as over, resumes the rule and runs it to completion.
            expired.Pause(TimeSpan.FromMinutes(-1));
            manager.SaveState(expired);
            vault.App.TaskManager.RunDueTasks(vault.Vault);
            Assert.Equal(RuleExecutionStatus.Completed, State(vault, "R").Status);
        }

        [Fact]
        public void StoppingARuleThatWasRemovedDeletesItsState()
        {
            var vault = new TestVault();
            // "Gone" is started and then dropped from the configuration, which leaves its state
            // pending deletion. Stopping it then removes the state entirely instead of setting it
            // to Stopped.
            vault.Configure(Config(new { Name = "Gone", ObjectType = "OT.Order" }, new { Name = "Kept", ObjectType = "OT.Order" }));
            vault.Command("__StartRule|Gone");
            vault.Configure(Config(new { Name = "Kept", Key = "Kept", ObjectType = "OT.Order" }));
            Assert.Contains("removed (was pending deletion)", vault.Command("__StopRule|Gone").Messages.Single());
            Assert.Null(State(vault, "Gone"));
        }

        [Fact]
        public void CancellingARuleRemovesItsState()
        {
            var vault = new TestVault();
            vault.Configure(Config(new { Name = "R", ObjectType = "OT.Order" }, new { Name = "Kept", ObjectType = "OT.Order" }));
            vault.Command("__StartRule|R");
            // __CancelRule takes a JSON object holding the key, unlike the pipe-separated
            // commands. Cancelling deletes the state and drops the rule from the status JSON, and
            // a second cancel reports it as not found.
            Assert.Contains("cancelled", vault.Command("__CancelRule", "{\"key\":\"R\"}").Messages.Single());
            Assert.Null(State(vault, "R"));
            Assert.DoesNotContain("\"key\":\"R\"", (string)((dynamic)vault.Command("__GetRuleStatus").Directives.Single()).Content);
            Assert.Equal("Rule 'R' not found or already cancelled.", vault.Command("__CancelRule", "{\"key\":\"R\"}").Messages.Single());
        }

        [Fact]
        public void ARuleWorksThroughMoreObjectsThanOneBatchInSeveralPasses()
        {
            var vault = new TestVault();
            var first = Order(vault, "CL.SalesOrder", 1);
            // The 500 return orders between the two sales orders make the search span more than
            // one batch. They get no total and are counted as skipped.
            for (int i = 0; i < 500; i++) Order(vault, "CL.ReturnOrder", 1);
            var last = Order(vault, "CL.SalesOrder", 2);
            vault.Configure(Config(new { Name = "All", ObjectType = "OT.Order" }));
            vault.Command("__StartRule|All");

            // A single RunDueTasks call yields both passes. The first reports remaining work and
            // re-triggers itself, and the second finishes the rule.
            var passes = vault.App.TaskManager.RunDueTasks(vault.Vault).Where(o => o.TaskType == VaultApplication.ProcessAutomaticUpdatesOperation).ToList();
            Assert.Equal("1 rule-updated [1 rule(s) still in progress] (re-triggered: more work remains)", passes[0].Details);
            Assert.Equal("1 rule-updated", passes[1].Details);
            Assert.Equal(2.0, Total(vault, first));
            Assert.Equal(4.0, Total(vault, last));
            var state = State(vault, "All");
            // 502 searched is the 2 updated sales orders plus the 500 skipped return orders.
            Assert.Equal((RuleExecutionStatus.Completed, 502, 2, 500), (state.Status, state.TotalSearched, state.TotalProcessed, state.TotalSkipped));
        }

        [Fact]
        public void FilteringConditionsSkipObjectsAndTriggerModeSavesUnchangedOnes()
        {
            var vault = new TestVault();
            // The filter keeps quantities below 5, so the order of 3 passes and the order of 8 is
            // skipped.
            var kept = Order(vault, "CL.SalesOrder", 3);
            var filtered = Order(vault, "CL.SalesOrder", 8);
            vault.Configure(Config(new
            {
                Name = "Touch",
                ObjectType = "OT.Order",
                TriggerMode = true,
                FilteringConditions = new[] { new { ConditionType = "Basic Conditions", BasicConditions = new[] { new { Property = "PD.Quantity", Condition = "LessThan", Value = 5 } } } }
            }));
            vault.Command("__StartRule|Touch");
            vault.App.TaskManager.RunDueTasks(vault.Vault);

            // Trigger mode saves the kept order even though its quantity is unchanged and the
            // group calculates nothing, so its version goes from 1 to 2. The filtered order stays
            // at version 1.
            Assert.Equal(2, new ObjVerEx(vault.Vault, kept.Type, kept.ID).Version);
            Assert.Equal(1, new ObjVerEx(vault.Vault, filtered.Type, filtered.ID).Version);
            var state = State(vault, "Touch");
            Assert.Equal((2, 1, 1), (state.TotalSearched, state.TotalProcessed, state.TotalSkipped));
        }

        [Theory]
        [InlineData(false, "EveryXHours", 2, "", 3.0, false)]
        [InlineData(true, "EveryXHours", 2, "", 1.5, false)]
        [InlineData(true, "EveryXHours", 2, "", 2.5, true)]
        [InlineData(true, "Cron", 1, "0 * * * *", 1.5, true)]
        [InlineData(true, "Cron", 1, "61 * * * *", 1.5, false)]
        public void ACompletedRuleStartsANewCycleOnlyWhenItsScheduleIsDue(bool recurring, string scheduleType, int hours, string cron, double completedHoursAgo, bool runs)
        {
            // Each case marks the rule completed some hours ago and checks whether one pass starts
            // a new cycle. A non-recurring rule never does. Every 2 hours runs after 2.5 hours but
            // not after 1.5. The hourly cron has passed a matching minute within 1.5 hours. "61 *
            // * * *" never runs.
            var vault = new TestVault();
            var order = Order(vault, "CL.SalesOrder", 3);
            vault.Configure(Config(new { Name = "R", ObjectType = "OT.Order", RecurringUpdate = recurring, ScheduleType = scheduleType, RepeatEveryHours = hours, CronExpression = cron }));
            var manager = new RuleExecutionManager(vault.Vault);
            var state = manager.GetState("R");
            state.MarkCompleted();
            state.LastCompletedUtc = DateTime.UtcNow.AddHours(-completedHoursAgo);
            manager.SaveState(state);

            vault.App.TaskManager.RunDueTasks(vault.Vault);
            // A new cycle re-saves the order, giving 3 times 2.0 = 6.0, and moves LastCompletedUtc
            // into the last minute. Otherwise both stay as they were.
            Assert.Equal(runs ? (object)6.0 : null, Total(vault, order));
            Assert.Equal(runs, State(vault, "R").LastCompletedUtc > DateTime.UtcNow.AddMinutes(-1));
        }

        [Theory]
        [InlineData("0 8 * * 1", true)]
        [InlineData("*/15 0,12 1-15 * *", true)]
        [InlineData("5-20/3 * * * *", true)]
        [InlineData("0 0 * * 7", false)]
        [InlineData("0 24 * * *", false)]
        [InlineData("0 0 * *", false)]
        [InlineData("*/0 * * * *", false)]
        [InlineData("20-5 * * * *", false)]
        [InlineData("a * * * *", false)]
        public void CronExpressionsAreParsed(string cron, bool valid)
        {
            // Fields are minute, hour, day, month and weekday. Weekday 7, hour 24, only four
            // fields, a step of 0, a range whose start exceeds its end, and a letter are all
            // rejected.
            Assert.Equal(valid, CronScheduler.IsValid(cron));
        }

        [Theory]
        [InlineData("0 8 * * 1", "2026-12-14T08:00:40", "2026-12-21T08:00:00")]
        [InlineData("0 */6 * * *", "2026-12-14T07:10:00", "2026-12-14T12:00:00")]
        [InlineData("30 2 1 * *", "2026-12-14T00:00:00", "2027-01-01T02:30:00")]
        [InlineData("5-20/3 9 * * *", "2026-12-14T09:09:00", "2026-12-14T09:11:00")]
        [InlineData("0 0 13 * 5", "2026-12-14T00:00:00", "2026-12-18T00:00:00")]
        [InlineData("0 0 31 2 *", "2026-12-14T00:00:00", null)]
        public void CronNextOccurrenceIsTheFirstMatchingMinuteAfterTheGivenTime(string cron, string after, string expected)
        {
            // The result is strictly after the given time. At 08:00:40 on a Monday that day's
            // 08:00 has passed, so the next match is a week later. "5-20/3" matches minutes 5, 8,
            // 11 and so on, so 09:11 follows 09:09. When day and weekday are both set, either one
            // matches, so "0 0 13 * 5" hits the coming Friday. The 31st of February never occurs
            // and yields null.
            var next = CronScheduler.GetNextOccurrence(cron, DateTime.Parse(after));
            Assert.Equal(expected == null ? null : DateTime.Parse(expected), next);
        }

        [Theory]
        [InlineData("0 * * * *", null, "2026-12-14T10:30:00", true)]
        [InlineData("0 * * * *", "2026-12-14T10:00:00", "2026-12-14T10:59:00", false)]
        [InlineData("0 * * * *", "2026-12-14T10:00:00", "2026-12-14T11:00:00", true)]
        [InlineData("61 * * * *", null, "2026-12-14T10:30:00", false)]
        public void CronShouldRunNowOncePerMatchingMinute(string cron, string lastRun, string now, bool expected)
        {
            // With no last run, a valid hourly cron is due. After a run at 10:00 it is not due
            // again until the next matching minute, 11:00. An invalid expression is never due.
            Assert.Equal(expected, CronScheduler.ShouldRunNow(cron, lastRun == null ? null : DateTime.Parse(lastRun), DateTime.Parse(now)));
        }
    }
}
