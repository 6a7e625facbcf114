/*
 * Tests for queuing, retrying, de-duplicating, spilling and loop-guarding updates of related
 * objects. Each test builds a TestVault from the sample JSON and writes a configuration through
 * Configure. It then saves objects or adds tasks and asserts on three things: the waiting update
 * tasks, the outcome strings that RunTasks returns, and the named-value stores behind the
 * dead-letter list, overflow chains and loop flags. Tests in the second half call the policy
 * classes directly with hand-made inputs. Outcome and command messages are compared as exact
 * strings, so any change to their wording changes these tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ConsultingPropertyCalculator.Tests
{
    public class RelatedTests
    {
        /// <summary>
        /// The task queue all helpers read and write. Waiting and RunTasks only see tasks in this
        /// queue.
        /// </summary>
        private const string Queue = VaultApplication.QueueId;
        /// <summary>
        /// Back-office named-value namespace holding dead-lettered objects. Each entry is named
        /// "type,id", as the assertion on "102,2" shows.
        /// </summary>
        private const string DeadLetterNs = "MFiles.ConsultingPropertyCalculator.DeadLetter";

        // ---- vault, configuration and host helpers ------------------------------------------------

        /// <summary>The sample vault, its customers with a Summary, plus `orders` orders of customer 1.</summary>
        private static TestVault NewVault(int orders = 0, int extraCustomer = 0)
        {
            // Class 21's property list is replaced before any objects are added. Extra objects go
            // into the JSON before Vault.FromJson, so every test starts from a freshly loaded
            // vault.
            var json = TestVault.SampleJson();
            json["classes"].First(c => (int)c["id"] == 21)["properties"] = new JArray(1007, 1009);
            var objects = (JArray)json["objects"];
            // The extra customer is type 102, class 21, with region "1". Tests pass an ID unused
            // by the sample so loop flags on it do not clash with other objects.
            if (extraCustomer > 0)
                objects.Add(JObject.FromObject(new { type = 102, id = extraCustomer, @class = 21, properties = new Dictionary<string, string> { ["0"] = "Loopy", ["PD.Regions"] = "1" } }));
            // Orders are numbered 1 to `orders` and all reference customer 1. A later change to
            // that customer fans out to every one of them.
            for (int i = 1; i <= orders; i++)
                objects.Add(JObject.FromObject(new { type = 101, id = i, @class = 11, properties = new Dictionary<string, string> { ["0"] = "O" + i, ["PD.Customer"] = "1" } }));
            return new TestVault(Vault.FromJson(json));
        }

        /// <summary>
        /// An anonymous rule that Configure serializes. Class and ObjType stay null unless given,
        /// which leaves the related-object filter unset.
        /// </summary>
        private static object Rule(string name, string type, string property, bool trigger, int delay = 0, string cls = null, string objType = null) => new
        {
            Name = name,
            RelatedObject = new { ReferenceType = type, ReferenceProperty = property, Class = cls, ObjType = objType },
            TriggerMode = trigger,
            UpdateDelayMinutes = delay
        };

        /// <summary>
        /// With summary set, the group gets one calculated property whose expression reads through
        /// the order's reference. Without it the group has no properties and only pushes to related
        /// objects.
        /// </summary>
        private static object Group(string name, string cls, object[] related, bool summary = false) => new
        {
            Name = name,
            Class = cls,
            EventHandlerForPropertyCalculation = "BeforeCheckInChangesFinalize",
            Properties = summary
                ? new object[] { new { Name = "Summary", SetValueTo = "PD.Summary", DataType = "Calculate Expression", Expression = "Customer regions: %PROPERTY_1006.PROPERTY_1007%" } }
                : new object[0],
            ObjectsToUpdate = related
        };

        private static Dictionary<string, object> Props(params (string, object)[] values) => values.ToDictionary(v => v.Item1, v => v.Item2);

        /// <summary>
        /// Collects IDs in the waiting state, then loads the tasks. It keeps only
        /// UpdateRelatedObjectNow tasks, so recurring and cleanup operations sharing the queue are
        /// not counted. Each task is paired with its deserialized directive.
        /// </summary>
        private static List<(ApplicationTaskInfo Task, UpdateObjectTaskDirective Directive)> Waiting(TestVault v)
        {
            var ids = new List<string>();
            foreach (string id in TaskHelper.GetTaskIDs(v.Vault, Queue, MFTaskState.MFTaskStateWaiting)) ids.Add(id);
            return TaskHelper.GetTasks(v.Vault, ids).Where(t => t.TaskType == VaultApplication.UpdateRelatedObjectNow)
                .Select(t => (t, JsonConvert.DeserializeObject<UpdateObjectTaskDirective>(t.DirectiveJson))).ToList();
        }

        /// <summary>
        /// Runs due tasks at `now` (null leaves the choice to RunDueTasks), at most `max` of them.
        /// Outcomes come back as "TaskType: Details", the form every assertion matches.
        /// </summary>
        private static List<string> RunTasks(TestVault v, DateTime? now = null, int max = 1000) =>
            v.App.TaskManager.RunDueTasks(v.Vault, now, max).Select(o => $"{o.TaskType}: {o.Details}").ToList();

        /// <summary>
        /// Single() throws unless the command returned exactly one directive.
        /// </summary>
        private static string DirectiveContent(ClientOperations ops) => ((dynamic)ops.Directives.Single()).Content;

        /// <summary>
        /// A new ObjVerEx on each call, so every assertion reads the object as it stands after the
        /// preceding runs.
        /// </summary>
        private static ObjVerEx Latest(TestVault v, int type, int id) => new ObjVerEx(v.Vault, type, id);

        // ---- the jobs -------------------------------------------------------------------------------

        [Fact]
        public void SavingAnObjectQueuesItsRelatedObjectsAndTheQueueRecalculatesThem()
        {
            // Orders push to their customer with a 10-minute delay. Customers push back to orders
            // indirectly, without trigger mode.
            var v = NewVault();
            v.Configure(new
            {
                Classes = new[]
                {
                    Group("Orders", "CL.SalesOrder", new[] { Rule("Customer", "Direct", "PD.Customer", trigger: true, delay: 10) }, summary: true),
                    Group("Customers", "CL.Customer", new[] { Rule("Orders", "Indirect", "PD.Customer", trigger: false, objType: "OT.Order") })
                }
            });

            // Saving the order queues exactly one task, aimed at customer (102, 1) and carrying
            // the order as the triggering object.
            var order = v.Create("OT.Order", "CL.SalesOrder", Props(("0", "A"), ("PD.Customer", 1)));
            var queued = Waiting(v).Single();
            Assert.Equal((102, 1, true, order.ID), (queued.Directive.ObjectTypeID, queued.Directive.ObjectID, queued.Directive.TriggerMode, queued.Directive.TriggeringObjectID));
            // The delay of 10 minutes puts activation between 9 and 11 minutes from now. The
            // one-minute margin absorbs the time spent saving.
            Assert.InRange(queued.Task.ActivationTimeUtc, DateTime.UtcNow.AddMinutes(9), DateTime.UtcNow.AddMinutes(11));

            // Editing the customer starts the indirect rule back to its orders. RunTasks then
            // recalculates the order's expression with the new region.
            v.Edit(Latest(v, 102, 1), Props(("PD.Regions", "2")));
            var ran = RunTasks(v);
            Assert.Contains($"UpdateRelatedObjectNow: Object (101, {order.ID}) updated successfully.", ran);
            Assert.Equal("Customer regions: South", Latest(v, 101, order.ID).GetPropertyText(1009));
            Assert.Equal(-1, Latest(v, 101, order.ID).GetProperty(23).TypedValue.GetLookupID());
        }

        [Fact]
        public void AFailingUpdateIsRetriedThenDeadLetteredAndTheRetryCommandRequeuesIt()
        {
            var v = NewVault();
            object Config(int days) => new
            {
                Classes = new[] { Group("Orders", "CL.SalesOrder", new[] { Rule("Customer", "Direct", "PD.Customer", trigger: true) }) },
                Settings = new { RelobjSettings = new { DeadLetterAfterDays = days } }
            };
            v.Configure(Config(14));
            // Customer 2 stays checked out for the whole test, so every update of it fails.
            v.Vault.CheckOut(new ObjID { Type = 102, ID = 2 });
            v.Create("OT.Order", "CL.SalesOrder", Props(("0", "A"), ("PD.Customer", 2)));

            // The first failure re-queues with a 15-minute back-off. The second run sets now 20
            // minutes ahead so the task is due again, and gets 60 minutes.
            Assert.Contains("UpdateRelatedObjectNow: Object (102, 2) re-queued (attempt 1, retry in 15 min).", RunTasks(v));
            Assert.Contains("UpdateRelatedObjectNow: Object (102, 2) re-queued (attempt 2, retry in 60 min).", RunTasks(v, DateTime.UtcNow.AddMinutes(20)));
            // A window of -1 days has already passed at the third failure. That failure moves the
            // object to the dead-letter namespace instead of re-queuing it.
            v.Configure(Config(-1));
            Assert.Contains("UpdateRelatedObjectNow: Object (102, 2) moved to dead-letter after 3 attempts.", RunTasks(v, DateTime.UtcNow.AddHours(2)));
            var deadLetters = v.Vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFBackOfficeValue, DeadLetterNs);
            Assert.Equal(new[] { "102,2" }, deadLetters.Names.Cast<string>());
            // A dead-lettered object leaves no waiting task behind.
            Assert.Empty(Waiting(v));

            // Only "102,2" is a well-formed key present in the store. The malformed and three-part
            // keys are ignored, so retriedCount is 1 and success stays true.
            var result = JObject.Parse(DirectiveContent(v.Command(RetryDeadLetterCommand.CommandId, "{\"keys\":[\"102,2\",\"not-a-key\",\"1,2,3\"]}")));
            Assert.Equal((true, 1), ((bool)result["success"], (int)result["retriedCount"]));
            Assert.Empty(v.Vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFBackOfficeValue, DeadLetterNs).Names.Cast<string>());
            var requeued = Waiting(v).Single().Directive;
            // The requeued directive starts over at AttemptCount 0, so the object gets the full
            // retry sequence again.
            Assert.Equal((102, 2, 0), (requeued.ObjectTypeID, requeued.ObjectID, requeued.AttemptCount));
        }

        [Theory]
        [InlineData(null, "Invalid command parameters")]
        [InlineData("{\"keys\":[]}", "No entries selected")]
        [InlineData("{not json", null)]
        public void TheRetryCommandRejectsAMissingOrMalformedSelection(string input, string error)
        {
            var v = NewVault();
            // A null case sends the command with no parameters at all, which differs from sending
            // an empty key list.
            var result = JObject.Parse(DirectiveContent(input == null ? v.Command(RetryDeadLetterCommand.CommandId) : v.Command(RetryDeadLetterCommand.CommandId, input)));
            Assert.False((bool)result["success"]);
            // Malformed JSON must fail with some error text, whatever its wording.
            if (error != null) Assert.Equal(error, (string)result["error"]);
            else Assert.False(string.IsNullOrEmpty((string)result["error"]));
        }

        [Fact]
        public void TheCleanupCancelsDuplicatesSpillsPastTheCapAndTheUpdatePassDrainsUnlessPaused()
        {
            // 2100 orders of customer 1; each customer edit below queues one task per order. Two
            // edits make 4200 tasks.
            var v = NewVault(orders: 2100);
            v.Configure(new
            {
                Classes = new[]
                {
                    Group("Customers", "CL.Customer", new[] { Rule("Orders", "Indirect", "PD.Customer", trigger: true, objType: "OT.Order") }),
                    Group("Orders", "CL.SalesOrder", new object[0], summary: true)
                }
            });
            v.Edit(Latest(v, 102, 1), Props(("PD.Regions", "2")));
            v.Edit(Latest(v, 102, 1), Props(("PD.Regions", "3")));
            Assert.Equal(4200, Waiting(v).Count);

            // The recurring operations were queued at start, before the updates: the cleanup is the third.
            var cleanup = RunTasks(v, max: 3).Last();
            // The cleanup keeps one task per order, cancelling 2100 and leaving 2100. That is 100
            // over the cap of 2000, and those 100 go to the fresh overflow chain.
            Assert.Equal("DedupRelatedObjectTasks: Cleanup complete. Cancelled 2100 duplicate update task(s). Spilled 100 task(s) to overflow buffer.", cleanup);
            Assert.Equal(2000, Waiting(v).Count);
            Assert.Equal(100, OverflowStore.Fresh(v.Vault).CountEntries());

            // The cancel command empties the whole update queue. Only the 100 spilled entries are
            // left as pending work.
            Assert.Equal("Cancelled 2000 waiting task(s) in the update queue.", v.Command(CancelWaitingTasksCommand.CommandId).Messages.Single());
            Assert.Empty(Waiting(v));

            // While paused, the drain pass leaves its one segment in place and order 1 stays at
            // version 1.
            v.Command(OverflowCommands.PauseCommandId);
            // The command named by this prefix and the operation's name queues the recurring
            // update operation, so the next RunTasks runs its drain.
            v.Command("__RunNow_" + VaultApplication.ProcessAutomaticUpdatesOperation);
            Assert.Contains("UpdateObjectsRecurringBackgroundOperation: No changes [overflow: paused; 1 segment(s) remaining]", RunTasks(v));
            Assert.Equal(1, Latest(v, 101, 1).Version);

            v.Command(OverflowCommands.ResumeCommandId);
            v.Command("__RunNow_" + VaultApplication.ProcessAutomaticUpdatesOperation);
            // After resuming, one pass drains all 100 entries and the fresh chain ends empty.
            Assert.Contains("UpdateObjectsRecurringBackgroundOperation: No changes [overflow: 100 updated]", RunTasks(v));
            Assert.True(OverflowStore.Fresh(v.Vault).IsEmpty());
            // The oldest tasks (orders 1-100) were spilled and drained; the rest were cancelled.
            Assert.Equal("Customer regions: East", Latest(v, 101, 100).GetPropertyText(1009));
            // Order 101 was cancelled, not spilled, so it never received an update.
            Assert.Equal(1, Latest(v, 101, 101).Version);
        }

        /// <summary>Fills the fresh overflow chain with ten full segments, then queues `waiting` update tasks.</summary>
        private static void FillBufferAndQueue(TestVault v, int waiting)
        {
            // Ten segments of 10000 entries each, with object IDs from 100001 upwards so they
            // never collide with the queued tasks. Every append must succeed.
            var fresh = OverflowStore.Fresh(v.Vault);
            for (int s = 0; s < 10; s++)
                Assert.True(fresh.AppendSegment(Enumerable.Range(1, 10000).Select(i => new OverflowEntry { TypeId = 101, ObjectId = 100000 + s * 10000 + i }).ToList()));
            // The tasks have no triggering object and no activation time argument. 2100 of them
            // put 100 over the cap that the cleanup enforces.
            for (int i = 1; i <= waiting; i++)
                v.App.TaskManager.AddTask(v.Vault, Queue, VaultApplication.UpdateRelatedObjectNow, new UpdateObjectTaskDirective(new ObjID { Type = 101, ID = i }, null));
        }

        [Theory]
        [InlineData("BlockNewUpdates", "Overflow buffer full: new updates blocked until it drains.", 2100, true)]
        [InlineData("DropExcessUpdates", "Overflow buffer full: dropped 100 excess task(s).", 2000, false)]
        public void AFullBufferBlocksOrDropsAsConfigured(string behavior, string note, int stillWaiting, bool fullFlag)
        {
            var v = NewVault();
            // OverflowFullBehavior picks between blocking and dropping when the cleanup has 100
            // tasks to spill but the buffer is full.
            v.Configure(new { Settings = new { RelobjSettings = new { OverflowFullBehavior = behavior } } });
            FillBufferAndQueue(v, 2100);
            // Pausing keeps the drain pass from making room before the cleanup runs.
            v.Command(OverflowCommands.PauseCommandId);

            Assert.EndsWith(note, RunTasks(v, max: 3).Last());
            // Blocking leaves all 2100 tasks waiting and sets the full flag. Dropping cancels the
            // 100 excess ones, leaving 2000, and the flag stays clear.
            Assert.Equal(stillWaiting, Waiting(v).Count);
            Assert.Equal(fullFlag, OverflowStore.IsFull(v.Vault));
            // Dropping keeps the newest tasks.
            Assert.Equal(2100, Waiting(v).Max(w => w.Directive.ObjectID));
        }

        [Fact]
        public void ALoopingObjectIsFlaggedItsPushesStopAndTheCommandsShowAndClearTheFlag()
        {
            var v = NewVault(extraCustomer: 907);
            // Orders push to customers and customers push back to orders, so Configure reports a
            // loop hint. With a check at every third version and at most two server versions a
            // day, the ping-pong gets flagged quickly.
            var findings = v.Configure(new
            {
                Classes = new[]
                {
                    Group("Orders", "CL.SalesOrder", new[] { Rule("Customer", "Direct", "PD.Customer", trigger: true, cls: "CL.Customer") }),
                    Group("Customers", "CL.Customer", new[] { Rule("Orders", "Indirect", "PD.Customer", trigger: true, cls: "CL.SalesOrder") })
                },
                Settings = new
                {
                    RelobjSettings = new { DisableImmediateUpdateIfModifiedIn = -1 },
                    LoopDetection = new { CheckEveryNthVersion = 3, MaxVersionsPerDay = 2 }
                }
            });
            Assert.Contains(findings, f => f.Type == ValidationFindingType.Hint && f.Description.StartsWith("Potential update loop:"));
            string key = null;
            try
            {
                v.Create("OT.Order", "CL.SalesOrder", Props(("0", "A"), ("PD.Customer", 907)));
                // The run must yield 4 to 30 outcomes. That is enough server-made versions to pass
                // the limit at a checked version. The upper bound holds only because flagging
                // stops further pushes.
                Assert.InRange(RunTasks(v).Count, 4, 30);
                var flag = LoopRegistry.GetAll(v.Vault).Single();
                key = flag.Key;
                // VersionHistory is the source the test expects for an automatic flag;
                // ServerVersionsIn24h must exceed MaxVersionsPerDay of 2.
                Assert.Equal("VersionHistory", flag.Source);
                Assert.True(flag.ServerVersionsIn24h > 2);

                // While flagged, a user's save of the object pushes nothing.
                v.Edit(Latest(v, flag.ObjectTypeId, flag.ObjectId), Props(("0", "Edited")));
                Assert.Empty(Waiting(v));

                // The queue cache is refreshed before asking for loop details, so the details
                // reflect the current flags.
                v.Command(VaultApplication.RefreshQueueCacheCommandId);
                var details = ((dynamic)v.Command(ShowLoopDetailsCommand.CommandId).Directives.Single()).Content as string;
                Assert.Contains($"({flag.ObjectTypeId}, {flag.ObjectId})", details);

                // The command ID carries the flag key after "|". Once the flag is cleared, the
                // next save queues tasks again.
                Assert.Equal($"Loop flag '{key}' cleared.", v.Command(LoopCommands.ClearLoopFlagCommandId + "|" + key).Messages.Single());
                Assert.Empty(LoopRegistry.GetAll(v.Vault));
                v.Edit(Latest(v, flag.ObjectTypeId, flag.ObjectId), Props(("0", "Again")));
                Assert.NotEmpty(Waiting(v));

                // Sets a flag by hand with source "Manual", so ClearAll has exactly one flag to
                // remove.
                LoopRegistry.Flag(v.Vault, 102, 907, "manual", "Manual", 0);
                Assert.Equal("Cleared 1 loop flag(s).", v.Command(LoopCommands.ClearAllLoopFlagsCommandId).Messages.Single());
                Assert.False(LoopRegistry.IsFlagged(v.Vault, 102, 907));
            }
            finally
            {
                // Flags are cleared even when an assertion fails. "102_907" is the key the test
                // expects for the manual flag on (102, 907).
                if (key != null) LoopRegistry.Clear(v.Vault, key);
                LoopRegistry.Clear(v.Vault, "102_907");
            }
        }

        // ---- the rules the jobs rest on -----------------------------------------------------------

        [Fact]
        public void TwoRulesForOneObjectQueueOneTaskWithTheShortestDelayAndTriggerMode()
        {
            // Two rules target the same customer from one order. The test expects them to merge
            // into a single task.
            var v = NewVault();
            v.Configure(new
            {
                Classes = new[]
                {
                    Group("Orders", "CL.SalesOrder", new[]
                    {
                        Rule("Late", "Direct", "PD.Customer", trigger: false, delay: 30),
                        Rule("Soon", "Direct", "PD.Customer", trigger: true, delay: 5)
                    })
                }
            });
            v.Create("OT.Order", "CL.SalesOrder", Props(("0", "A"), ("PD.Customer", 1)));
            var queued = Waiting(v).Single();
            // The merged task takes trigger mode from either rule and the 5-minute delay, not the
            // 30-minute one.
            Assert.True(queued.Directive.TriggerMode);
            Assert.InRange(queued.Task.ActivationTimeUtc, DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(6));
        }

        [Theory]
        // attempts before, days failing, back-off, decision, delay in minutes
        [InlineData(3, 2, null, RetryDecision.Retry, 1440)]
        [InlineData(9, 13, null, RetryDecision.Retry, 1440)]
        [InlineData(1, 14, null, RetryDecision.DeadLetter, 0)]
        [InlineData(1, 0, "5,x,0,30", RetryDecision.Retry, 30)]
        [InlineData(0, 0, "x,0", RetryDecision.Retry, 15)]
        public void RetryEscalatesByAttemptAndDeadLettersAfterTheWindow(int attempts, int days, string backoff, RetryDecision decision, int delayMinutes)
        {
            // A fixed clock keeps the day arithmetic exact.
            var now = new DateTime(2026, 1, 20, 12, 0, 0, DateTimeKind.Utc);
            // With no earlier attempt the first-failure time is default. The outcome must then
            // record now as the first failure; otherwise the earlier time is kept.
            var first = attempts == 0 ? default : now.AddDays(-days);
            // Rows 1 and 2 show the delay holding at 1440 minutes from the fourth attempt on while
            // under 14 days. Row 3 dead-letters at 14 days. Row 4's custom list gives 30 on the
            // second attempt, so 'x' and '0' take no slot. Row 5's list leaves nothing usable and
            // falls back to 15.
            var outcome = RetryPolicy.RegisterFailure(attempts, first, now, new BackgroundUpdateSettings { RetryBackoffMinutes = backoff });
            Assert.Equal((decision, attempts + 1), (outcome.Decision, outcome.AttemptCount));
            Assert.Equal(TimeSpan.FromMinutes(delayMinutes), outcome.Delay);
            Assert.Equal(attempts == 0 ? now : first, outcome.FirstFailureUtc);
        }

        [Theory]
        // makers newest first as "user:secondsAgo", window, tolerance, defer
        [InlineData("-1:10", 300, 1, true)]
        [InlineData("-1:10", 0, 1, false)]
        [InlineData("-1:400", 300, 1, false)]
        [InlineData("5:10,-1:20", 300, 1, false)]
        [InlineData("-1:10,5:20", 300, 2, false)]
        [InlineData("-1:10,-1:20,5:30", 300, 2, true)]
        [InlineData("-1:10,-1:20", 300, 0, true)]
        public void TheThrottleDefersOnlyOnARunOfRecentServerVersions(string makers, int window, int tolerance, bool defer)
        {
            var now = DateTime.UtcNow;
            // Each maker is split into a user ID (-1 being the server account, as the other tests
            // use it) and an age in seconds.
            var versions = makers.Split(',').Select(m => m.Split(':')).ToList();
            ModificationThrottle.VersionMaker? Maker(int version)
            {
                // Maps a version number to a list index, newest version first. With two makers,
                // version 2 gives index 0 and version 1 gives index 1. Anything outside the list
                // returns null.
                int i = versions.Count - version;
                if (i < 0 || i >= versions.Count) return null;
                return new ModificationThrottle.VersionMaker { UserId = int.Parse(versions[i][0]), LastModifiedUtc = now.AddSeconds(-int.Parse(versions[i][1])) };
            }
            // The rows show how deferral works. It needs the newest versions, up to the tolerance,
            // to be server-made and inside the window. A user version on top, an age past the
            // window, or a zero window all prevent it.
            Assert.Equal(defer, ModificationThrottle.ShouldDefer(versions.Count, now, window, tolerance, Maker));
        }

        [Fact]
        public void ARecentServerVersionDefersTheUpdateOutsideTheRetryBudget()
        {
            var v = NewVault();
            v.Configure(new { Classes = new[] { Group("Orders", "CL.SalesOrder", new[] { Rule("Customer", "Direct", "PD.Customer", trigger: true) }) } });
            // Acting as user -1 makes the customer's latest version server-made. The order is
            // created as user 1 so the triggering save is not.
            v.Vault.ActingUserID = -1;
            v.Edit(Latest(v, 102, 1), Props(("0", "Server-made")));
            v.Vault.ActingUserID = 1;
            v.Create("OT.Order", "CL.SalesOrder", Props(("0", "A"), ("PD.Customer", 1)));

            Assert.Contains("UpdateRelatedObjectNow: Object (102, 1) re-queued (modified too recently).", RunTasks(v));
            var deferred = Waiting(v).Single();
            // A throttled deferral leaves AttemptCount at 0 and is scheduled about 300 seconds
            // ahead. It does not count against the retry sequence.
            Assert.Equal(0, deferred.Directive.AttemptCount);
            Assert.InRange(deferred.Task.ActivationTimeUtc, DateTime.UtcNow.AddSeconds(290), DateTime.UtcNow.AddSeconds(310));
        }

        [Fact]
        public void AZeroThrottleWindowIsSavedAndTheUpdateIsNotDeferred()
        {
            var v = NewVault();
            v.Configure(new { Settings = new { RelobjSettings = new { DisableImmediateUpdateIfModifiedIn = 0, MaxRealtimeTransitionQueueSize = 0 } }, Classes = new[] { Group("Orders", "CL.SalesOrder", new[] { Rule("Customer", "Direct", "PD.Customer", trigger: true) }) } });
            var saved = JObject.Parse(v.App.ConfManager.LoadText(v.Vault))["Settings"]["RelobjSettings"];
            // Zeros must survive saving as 0 rather than being dropped or replaced by defaults.
            Assert.Equal((0, 0), ((int)saved["DisableImmediateUpdateIfModifiedIn"], (int)saved["MaxRealtimeTransitionQueueSize"]));
            v.Vault.ActingUserID = -1;
            v.Edit(Latest(v, 102, 1), Props(("0", "Server-made")));
            v.Vault.ActingUserID = 1;
            v.Create("OT.Order", "CL.SalesOrder", Props(("0", "A"), ("PD.Customer", 1)));

            // With a zero window the recent server version does not defer the task, which runs at
            // once.
            Assert.Contains("UpdateRelatedObjectNow: Object (102, 1) updated successfully.", RunTasks(v));
            Assert.Empty(Waiting(v));
        }

        [Theory]
        // server-made saves, user saves after them, check every Nth, max per day, flagged
        [InlineData(3, 0, 4, 2, true)]
        [InlineData(3, 0, 4, 3, false)]
        [InlineData(2, 1, 4, 2, false)]
        [InlineData(3, 0, 5, 2, false)]
        [InlineData(4, 0, 0, 2, false)]
        public void AnObjectIsFlaggedOnlyAtTheNthVersionAndOverTheServerVersionLimit(int serverSaves, int userSaves, int everyNth, int maxPerDay, bool flagged)
        {
            // Customer 908 starts at version 1, so three server saves bring it to version 4.
            var v = NewVault(extraCustomer: 908);
            v.Configure(new
            {
                Classes = new[] { Group("Customers", "CL.Customer", new object[0]) },
                Settings = new { LoopDetection = new { CheckEveryNthVersion = everyNth, MaxVersionsPerDay = maxPerDay } }
            });
            try
            {
                v.Vault.ActingUserID = -1;
                for (int i = 0; i < serverSaves; i++) v.Edit(Latest(v, 102, 908), Props(("0", "S" + i)));
                v.Vault.ActingUserID = 1;
                for (int i = 0; i < userSaves; i++) v.Edit(Latest(v, 102, 908), Props(("0", "U" + i)));
                // Row 1 is flagged because 4 is a multiple of 4 and three server versions exceed
                // 2. The other rows fail one condition each: a limit of 3 is not exceeded, only
                // two server versions exist, 4 is not a multiple of 5, and every-Nth 0 never
                // checks.
                Assert.Equal(flagged, LoopRegistry.GetAll(v.Vault).Any(f => f.ObjectId == 908));
            }
            finally
            {
                // Clears the flag even after a failed assertion, so other tests using 908 start
                // unflagged.
                LoopRegistry.Clear(v.Vault, "102_908");
            }
        }

        [Theory]
        [InlineData(false, false, false, false)]
        [InlineData(true, false, false, true)]
        [InlineData(false, true, false, true)]
        [InlineData(false, true, true, false)]
        public void AnUpdateIsSuppressedWhenItsTargetOrItsTriggerIsFlagged(bool targetFlagged, bool triggerFlagged, bool noTrigger, bool skipped)
        {
            // The target is (102, 1) and the trigger is (101, 5). Without a trigger both parts are
            // 0.
            var info = new LoopSuppression.UpdateTaskInfo(102, 1, noTrigger ? 0 : 101, noTrigger ? 0 : 5);
            // The stub also answers true for type 0 when triggerFlagged. The last row therefore
            // shows that a task with no trigger is not skipped because of it.
            bool IsFlagged(int type, int id) => (type == 102 && targetFlagged) || (type == 101 && triggerFlagged) || (type == 0 && triggerFlagged);
            Assert.Equal(skipped, LoopSuppression.ShouldSkipUpdate(info, IsFlagged));
        }

        [Theory]
        // waiting tasks, of which the oldest retrying, spilled fresh, spilled retrying
        [InlineData(2000, 0, 0, 0)]
        [InlineData(2001, 0, 1, 0)]
        [InlineData(2050, 20, 30, 20)]
        public void OnlyTheOldestTasksPastTheCapSpillAndRetryingOnesKeepTheirOwnChain(int waiting, int retrying, int fresh, int retried)
        {
            var v = NewVault();
            for (int i = 1; i <= waiting; i++)
            {
                // The first `retrying` tasks carry AttemptCount 2 to mark them as retries.
                var directive = new UpdateObjectTaskDirective(new ObjID { Type = 101, ID = i }, null) { AttemptCount = i <= retrying ? 2 : 0 };
                // Activation starts a minute ahead and is staggered by i seconds, so ID order
                // matches queue order and the tasks are not yet due.
                v.App.TaskManager.AddTask(v.Vault, Queue, VaultApplication.UpdateRelatedObjectNow, directive, DateTime.UtcNow.AddMinutes(1).AddSeconds(i));
            }
            // Runs the three recurring operations queued at start, the cleanup among them.
            RunTasks(v, max: 3);
            Assert.Equal(fresh, OverflowStore.Fresh(v.Vault).CountEntries());
            var retryEntries = OverflowStore.Retry(v.Vault).ReadAllEntries();
            Assert.Equal(retried, retryEntries.Count);
            Assert.All(retryEntries, e => Assert.Equal(2, e.AttemptCount));
            Assert.Equal(Math.Min(waiting, 2000), Waiting(v).Count);
            // Spilling takes the oldest tasks past the cap of 2000. For 2050 tasks with 20
            // retrying, IDs 1-20 go to the retry chain with their AttemptCount, IDs 21-50 go to
            // the fresh chain, and 51 is the lowest left.
            Assert.Equal(fresh + retried + 1, Waiting(v).Min(w => w.Directive.ObjectID));
        }

        [Theory]
        // trigger mode of three tasks for one object, queued one minute apart; the one kept
        [InlineData(false, true, true, 1)]
        [InlineData(false, false, false, 0)]
        [InlineData(true, false, true, 0)]
        public void TheCleanupKeepsOneTaskPerObjectPreferringTriggerModeThenTheEarliest(bool first, bool second, bool third, int kept)
        {
            var v = NewVault();
            // All three tasks target customer (102, 1), activating 10, 11 and 12 minutes ahead.
            var modes = new[] { first, second, third };
            for (int i = 0; i < modes.Length; i++)
                v.App.TaskManager.AddTask(v.Vault, Queue, VaultApplication.UpdateRelatedObjectNow,
                    new UpdateObjectTaskDirective(new ObjID { Type = 102, ID = 1 }, null, modes[i]), DateTime.UtcNow.AddMinutes(10 + i));
            // The expected survivor is read by its position in the waiting list before the cleanup
            // runs.
            var survivor = Waiting(v)[kept].Task.TaskID;
            Assert.EndsWith("Cancelled 2 duplicate update task(s).", RunTasks(v, max: 3).Last());
            // The survivor is the first trigger-mode task or, when none has trigger mode, the
            // earliest one.
            Assert.Equal(survivor, Waiting(v).Single().Task.TaskID);
        }

        [Fact]
        public void ADrainPassStopsAtItsBoundAndReschedulesACheckedOutObject()
        {
            var v = NewVault(orders: 600);
            v.Configure(new { Classes = new[] { Group("Orders", "CL.SalesOrder", new object[0], summary: true) } });
            // Order 7 is checked out so its update fails during the drain.
            v.Vault.CheckOut(new ObjID { Type = 101, ID = 7 });
            // One fresh segment of 600 entries, all in trigger mode.
            Assert.True(OverflowStore.Fresh(v.Vault).AppendSegment(Enumerable.Range(1, 600).Select(i => new OverflowEntry { TypeId = 101, ObjectId = i, TriggerMode = true }).ToList()));

            var ran = RunTasks(v, max: 3).Where(r => r.StartsWith("UpdateObjectsRecurring")).ToList();
            // The first pass stops at its bound: 499 updated plus 1 rescheduled is 500, and it
            // re-triggers itself. A later pass drains the remaining 100.
            ran.AddRange(RunTasks(v, max: 5).Where(r => r.StartsWith("UpdateObjectsRecurring")));
            Assert.Equal("UpdateObjectsRecurringBackgroundOperation: No changes [overflow: 499 updated, 1 rescheduled; 2 segment(s) remaining] (re-triggered: more work remains)", ran[0]);
            Assert.StartsWith("UpdateObjectsRecurringBackgroundOperation: No changes [overflow: 100 updated; 1 segment(s) remaining]", ran[1]);
            Assert.True(OverflowStore.Fresh(v.Vault).IsEmpty());
            // The failed entry waits on the retry chain until its back-off has passed.
            var retry = OverflowStore.Retry(v.Vault).ReadAllEntries().Single();
            Assert.Equal((7, 1), (retry.ObjectId, retry.AttemptCount));
            // Order 600 was in the second pass and got exactly one new version.
            Assert.Equal(2, Latest(v, 101, 600).Version);
        }

        [Fact]
        public void AStartMovesALegacyChainLongerThanTheRingIntoTheRingWithEveryEntry()
        {
            // The legacy scheme left segments 3 to 29 live, one namespace each, segment i holding object i.
            const string ControlNs = "MFiles.ConsultingPropertyCalculator.OverflowControl";
            var vault = Vault.FromJson(TestVault.SampleJson());
            var control = new NamedValues();
            // The control entry spans segments 3 to 29 (Tail is one past the last), 27 segments in
            // all.
            control["fresh"] = new OverflowControl { Head = 3, Tail = 30 }.ToJson();
            vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFSystemAdminConfiguration, ControlNs, control);
            for (int i = 3; i < 30; i++)
            {
                var segment = new NamedValues();
                segment["batch"] = JsonConvert.SerializeObject(new[] { new OverflowEntry { TypeId = 101, ObjectId = i } });
                vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFSystemAdminConfiguration, "MFiles.ConsultingPropertyCalculator.Overflow.Fresh." + i, segment);
            }

            // Constructing the TestVault starts the application, which performs the move.
            var v = new TestVault(vault);
            // All 27 entries must come back in their original order with none lost.
            Assert.Equal(Enumerable.Range(3, 27), OverflowStore.Fresh(v.Vault).ReadAllEntries().Select(e => e.ObjectId));
            // The "ringv1" marker in the control namespace records that the move has been done.
            Assert.Equal("1", v.Vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFSystemAdminConfiguration, ControlNs)["ringv1"]);
        }
    }
}
