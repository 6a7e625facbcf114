/*
 * Runs rule-driven property calculation and workflow state transitions for one vault. In check-in
 * and other event handlers, ValueUpdateNeeded picks the calculation groups whose timing and class
 * or conditions fit the object. It runs their property calculations and error checks, collects
 * related objects, saves the properties only if they changed, and launches update tasks unless the
 * object is flagged as looping. The background path, LaunchStateTransitions, walks each configured
 * workflow and searches objects in each transition's from-state up to a fixed cap. It moves them,
 * then classifies the outcome to decide how the shared schedule store is updated while one
 * progress tracker reports to the job. CheckRealtimeStateTransitions queues at most one transition
 * task per event, and the remaining public methods rebuild display names for configuration items,
 * validate a group, or dry-run rules for background updates.
 */
using MFiles.VAF;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Extensions;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using ConsultingPropertyCalculator.Common;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Holds only read-only references set by the constructor, so calls on one instance share the
    /// vault, configuration, task launcher and caches but keep no per-call state in fields.
    /// </summary>
    public class CoreFunctionality
    {
        /// <summary>
        /// Property definition lookups used when building display names and passed into the fresh
        /// ConditionFunctionality instances created for each calculation.
        /// </summary>
        private readonly PropertyDefCache propertyDefCache;
        private readonly MFilesAPI.Vault vault;
        private readonly Configuration configuration;
        private readonly TaskLauncher taskLauncher;
        /// <summary>
        /// Used for naming conditions and for validation; runtime calculations receive a new
        /// ConditionFunctionality built from propertyDefCache instead.
        /// </summary>
        private readonly ConditionFunctionality conditionFunctionality;
        private readonly ILogger logger;

        /// <summary>
        /// Classifies the result of one scan of an automatic state transition
        /// </summary>
        public static StateTransitionScanOutcome ClassifyScanOutcome(bool capped, int transitioned, int cap)
        {
            // The checks run in order, so an uncapped scan is Complete whatever it moved. With cap
            // 500: capped and 0 moved gives Stalled, capped and 250 moved gives DrainMore (500 / 2
            // = 250), and capped and 249 moved gives LowYield. The halving is integer division, so
            // a cap of 501 also needs 250.
            if (!capped)
                return StateTransitionScanOutcome.Complete;

            if (transitioned <= 0)
                return StateTransitionScanOutcome.Stalled;

            if (transitioned >= cap / 2)
                return StateTransitionScanOutcome.DrainMore;

            return StateTransitionScanOutcome.LowYield;
        }

        /// <summary>
        /// Launch Automatic State Transition Tasks
        /// </summary>
        /// <param name="stateTransitions"></param>
        /// <returns></returns>
        public (int transitionsPerformed, bool anyWorkflowCapped) LaunchStateTransitions(AutomaticStateTransitions stateTransitions, ITaskProcessingJob<TaskDirective> hourlyBgProcess)
        {
            // Both totals stay 0 and false when any guard below fails, so the caller gets (0,
            // false) for a disabled or out-of-scope configuration.
            int transitionsPerformed = 0;
            bool anyWorkflowCapped = false;
            // The vault scope check comes last, so the vault list is only examined once the
            // configuration is activated and has at least one workflow.
            if (stateTransitions != null
                && stateTransitions.Activated
                && stateTransitions.Workflows != null
                && stateTransitions.Workflows.Count > 0
                && RunStateTransitionsInCurrentVault(stateTransitions.Vaults))
            {
                // One schedule document + one progress counter shared by all workflows in
                // this cycle (progress then tracks all transition units together).
                var schedule = new StateTransitionScheduleStore(vault);
                // The unit total is the number of transitions across all workflows, with null
                // workflows or lists counting 0. Each transition later completes one unit, so the
                // job bar advances evenly per transition and not per workflow.
                var progress = new StateTransitionProgress(
                    stateTransitions.Workflows.Sum(w => w?.AutomaticStateTransitions?.Count ?? 0),
                    hourlyBgProcess);

                // Workflows run one after another on the same schedule and progress objects. Moved
                // counts are summed, and the capped flag is OR-ed so one draining workflow is
                // enough to report true.
                foreach (var wf in stateTransitions.Workflows)
                {
                    var (transitioned, capped) = LaunchStateTransitionInWorkflow(wf, schedule, progress);
                    transitionsPerformed += transitioned;
                    anyWorkflowCapped |= capped;
                }
                // Called once after every workflow has been processed, not after each transition.
                schedule.Flush();
            }

            // Nothing is logged when no object moved, so quiet cycles leave no info entry.
            if (transitionsPerformed > 0)
                logger.Info($"Alternative automatic state transitions checked. Amount of updated states: {transitionsPerformed}");

            // The capped flag is true only when some transition ended in DrainMore, which tells
            // the caller that objects likely remain for another pass.
            return (transitionsPerformed, anyWorkflowCapped);
        }

        private bool RunStateTransitionsInCurrentVault(List<MFVault> vaults)
        {
            // An empty list behaves the same as null: the transitions are not limited to any
            // vault.
            if (vaults == null || vaults.Count < 1)
                return true; // No vaults specified, run everywhere.

            // Returns on the first entry whose GUID equals the current session's vault GUID;
            // duplicates in the list make no difference.
            foreach (var vaultInScope in vaults)
            {
                if (vaultInScope.VaultGuid == vault.SessionInfo.VaultGUID)
                    return true;
            }
            return false;
        }

        private (int transitionsPerformed, bool capped) LaunchStateTransitionInWorkflow(WorkFlowConfs wf, StateTransitionScheduleStore schedule, StateTransitionProgress progress)
        {
            int transitionsPerformed = 0;
            bool capped = false;
            // Counted before the guard so a skipped workflow can still complete its share of
            // progress units; a null workflow counts 0.
            int transitionCount = wf?.AutomaticStateTransitions?.Count ?? 0;

            if (wf == null
                || wf.ObjectTypes == null
                || wf.Workflow == null
                || transitionCount == 0)
            {
                // Completes all of this workflow's units at once, so progress still moves past a
                // workflow that has no object types or workflow set.
                progress.CompleteUnit(transitionCount);
                return (transitionsPerformed, capped);
            }

            int stIndex = 0;
            foreach (var transition in wf.AutomaticStateTransitions)
            {
                // The index is 1-based, so an unnamed third transition is labelled "Transition 3"
                // in progress messages.
                stIndex++;
                var transitionName = string.IsNullOrEmpty(transition.Name)
                    ? $"Transition {stIndex}"
                    : transition.Name;
                // One timestamp per transition, so ShouldRun, MarkRan and RegisterStall all see
                // the same time.
                var now = DateTime.UtcNow;

                // Scheduled transitions only run at their configured times; ticks in
                // between are no-ops (no search, no task, no notification).
                if (!schedule.ShouldRun(transition, now))
                {
                    // Forced so the skip message is shown even inside the throttle window; the
                    // unit is completed right after so skipped transitions still advance the bar.
                    progress.Report(0, $"Transition {stIndex}/{transitionCount}: {transitionName} (not scheduled now)", force: true);
                    progress.CompleteUnit(1);
                    continue;
                }

                // Progress inside this unit starts at fraction 0; LaunchStateTransitionForObjType
                // then moves the fraction through each object type's slice.
                progress.Report(0, $"Transition {stIndex}/{transitionCount}: {transitionName}", force: true);

                // moved sums successes over all object types, while capHit is true if any single
                // type reached the cap.
                var (moved, capHit) = LaunchStateTransition(wf.ObjectTypes, wf.Workflow, transition, progress);
                transitionsPerformed += moved;

                // A manual Run always wins immediately over backoff/stall state.
                schedule.ClearForceIfSet(transition);

                // StateTransitionSearchCap applies per object type, but moved is summed across
                // types. With two types, one capped with 0 moved and one with 300 moved, the
                // outcome is DrainMore (300 >= 250). Stalled has no case of its own and lands in
                // default.
                switch (ClassifyScanOutcome(capHit, moved, StateTransitionSearchCap))
                {
                    // Cap NOT reached = every matching object was handled this scan,
                    // so cooldown starts now.
                    case StateTransitionScanOutcome.Complete:
                        // The moved count is recorded with the run time, and any earlier stall
                        // state is cleared.
                        schedule.MarkRan(transition, now, moved);
                        schedule.ClearStall(transition);
                        break;
                    // Cap hit with a good yield = more objects likely remain: the schedule
                    // is not advanced so the next cycle continues.
                    case StateTransitionScanOutcome.DrainMore:
                        // No MarkRan here, so the schedule is not advanced and the transition
                        // stays due for the next cycle; only this outcome sets capped.
                        capped = true;
                        schedule.ClearStall(transition);
                        logger.Info($"State transition '{transitionName}': result cap ({StateTransitionSearchCap}) reached with {moved} moved; more objects likely remain. ",
                            $"Not advancing the schedule so the next cycle continues.");
                        break;
                    // Cap hit with a low yield = most matching objects cannot transition:
                    // retry on the normal schedule.
                    case StateTransitionScanOutcome.LowYield:
                        // Recorded as a normal run so the next attempt waits for the regular
                        // schedule instead of rescanning right away.
                        schedule.MarkRan(transition, now, moved);
                        schedule.ClearStall(transition);
                        logger.Error($"State transition '{transitionName}': low yield ({moved}/{StateTransitionSearchCap} moved). Most matching objects cannot transition (check workflow conditions/permissions). ",
                            $"Not re-triggering; will retry on the normal schedule.");
                        break;
                    // Cap hit, nothing moved = whatever matches cannot transition
                    // (blocked by workflow condition/permission): back off exponentially.
                    default:
                        // Records the run with 0 moved and registers a stall at the same
                        // timestamp.
                        schedule.MarkRan(transition, now, 0);
                        schedule.RegisterStall(transition, now);
                        logger.Error($"State transition '{transitionName}': {StateTransitionSearchCap} object(s) match but none could transition (check workflow conditions/permissions). ",
                            $"Backing off before the next scan; use the dashboard Run button to retry sooner.");
                        break;
                }
                // Every transition that reached the search completes exactly one unit here,
                // matching the single unit completed for not-scheduled ones.
                progress.CompleteUnit(1);
            }

            return (transitionsPerformed, capped);
        }

        private (int transitionsPerformed, bool capped) LaunchStateTransition(List<MFIdentifier> objectTypes, MFIdentifier workflow, AutomaticStateTransition st, StateTransitionProgress progress)
        {
            int transitionsPerformed = 0;
            bool capped = false;
            // FromState is required because the search filters on it; if any guard fails the
            // result is (0, false) and no search runs.
            if (objectTypes != null
                && objectTypes.Count > 0
                && workflow != null
                && st != null
                && st.FromState != null)
            {
                int typeCount = objectTypes.Count;
                int typeIndex = 0;
                // Each object type is searched separately with its own cap, so one transition over
                // three types can move up to 1500 objects in a cycle.
                foreach (var objType in objectTypes)
                {
                    // The type's position and the type count define which slice of this
                    // transition's progress unit the search and processing of that type use.
                    var (moved, capHit) = LaunchStateTransitionForObjType(objType, st, progress, typeIndex, typeCount);
                    transitionsPerformed += moved;
                    capped |= capHit;
                    typeIndex++;
                }
            }
            return (transitionsPerformed, capped);
        }

        private (int transitionsPerformed, bool capped) LaunchStateTransitionForObjType(MFIdentifier objType, AutomaticStateTransition st, StateTransitionProgress progress, int objTypeIndex, int objTypeCount)
        {
            // Counts only objects whose state was set and saved, not every object found.
            int count = 0;
            bool capped = false;
            var searchConditions = new SearchConditions();
            List<ObjVerEx> results = new List<ObjVerEx>();
            // Without a name the label shows the state IDs, for example "State 12 → 15"; a missing
            // ToState leaves the part after the arrow empty.
            var transitionLabel = string.IsNullOrEmpty(st.Name)
                ? $"State {st.FromState?.ID} → {st.ToState?.ID}"
                : st.Name;

            // Phase span for searching/finding (processing completes last)
            double searchStart = (double)objTypeIndex / objTypeCount;
            // Type i of n owns the fraction range from i/n to (i+1)/n. With 3 types, index 1 runs
            // from about 0.333 to about 0.667, and processing ends at the slice's upper bound.
            double processStart = (double)(objTypeIndex + 1) / objTypeCount;

            try
            {
                // Without configured conditions the builder starts from an empty SearchConditions,
                // so only the filters below apply.
                if (st.Conditions != null)
                    searchConditions = st.Conditions.ToApiObject(vault);
                var builder = new MFSearchBuilder(vault, searchConditions);
                // Restricts to non-deleted, checked-in objects of this type whose State property
                // equals the from-state ID.
                builder.Deleted(false);
                builder.ObjType(objType);
                builder.IsCheckedOut(false);
                builder.Property((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState, MFDataType.MFDatatypeLookup, st.FromState.ID);

                progress.Report(searchStart, $"Searching objects for '{transitionLabel}'...", force: true);

                // Capped: a broken transition must not move the whole vault in one cycle.
                results = builder.FindEx(MFSearchFlags.MFSearchFlagDisableRelevancyRanking, cacheProperties: false, limit: StateTransitionSearchCap);

                // A result count equal to the cap counts as capped, even if exactly 500 objects
                // matched and none remain.
                capped = results != null && results.Count >= StateTransitionSearchCap;
            }
            catch (Exception e)
            {
                // After a search error, results is still the empty list and capped is false. The
                // type then reports "No matching objects found", and for a single type the caller
                // classifies the scan as Complete.
                logger.Error(e, $"Automatic state transition \"{transitionLabel}\" failed. Objects cannot be searched. Please check state transition conditions in configurations.");
            }
            // The null check covers a search that returns no list; both null and empty take the
            // "no matching objects" branch.
            if (results != null && results.Count > 0)
            {
                // Fixed before the loop so the per-object fraction is based on the number actually
                // found.
                var totalResults = results.Count;
                var resultIndex = 0;
                progress.Report(searchStart, $"'{transitionLabel}': Found {totalResults} object(s) to process", force: true);

                foreach (var result in results)
                {
                    resultIndex++;
                    // Example: with a slice from 0.333 to 0.667 and 100 results, result 50 gives
                    // 0.333 + 0.333 × 0.5 ≈ 0.5.
                    double processFraction = searchStart + (processStart - searchStart) * ((double)resultIndex / totalResults);
                    // Not forced, so per-object messages are throttled to one every five seconds.
                    progress.Report(processFraction, $"'{transitionLabel}': Processing {resultIndex}/{totalResults} (ID {result.ID})");

                    // Failures are logged inside UpdateState and processing moves on to the next
                    // object.
                    if (UpdateState(result, st))
                        count++;
                }

                // Forced so the final count for this type is always reported and the fraction ends
                // exactly at the slice's upper bound.
                progress.Report(processStart, $"'{transitionLabel}': Completed {count}/{totalResults} transitions", force: true);
            }
            else
            {
                progress.Report(processStart, $"'{transitionLabel}': No matching objects found", force: true);
            }
            return (count, capped);
        }

        private bool UpdateState(ObjVerEx result, AutomaticStateTransition st)
        {
            // Null input is treated as a failed transition and counted as such by the caller.
            if (result == null || st == null)
                return false;

            try
            {
                // A workflow change needs ChangeWorkflow plus a target workflow and a target
                // state. If any is missing, the code falls back to ToState, and only when neither
                // target exists is the configuration reported as invalid.
                if (st.ChangeWorkflow
                    && st.ToAnotherWorkflow != null
                    && st.ToAnotherWorkflow.ToState != null
                    && st.ToAnotherWorkflow.Workflow != null)
                {
                    result.SetWorkflowState(st.ToAnotherWorkflow.Workflow, st.ToAnotherWorkflow.ToState);
                }
                else if (st.ToState != null)
                {
                    // The state is set without naming a workflow, leaving the workflow argument
                    // null.
                    result.SetWorkflowState(null, st.ToState);
                }
                else
                {
                    // Nothing is changed or saved for this object.
                    logger.Error($"Automatic state transition configurations are invalid. Please fix them in Admin tool.");
                    return false;
                }
            }
            catch (Exception e)
            {
                // Setting the state and saving are in separate try blocks, so the log tells which
                // step failed, and saving is attempted only after the state was set.
                logger.Error(e, $"Automatic state transition \"{st.Name}\" failed to set workflow state for object: {result.Info.Title} ({result.ID})");
                return false;
            }

            try
            {
                // Only a successful save returns true, and only that result is counted as a
                // performed transition.
                result.SaveProperties();
                return true;
            }
            catch (Exception e)
            {
                logger.Error(e, $"Automatic state transition {st.Name} failed for object: {result.Info.Title} ({result.ID})");
                return false;
            }
        }

        // Bounded search so a broken transition can't pull the whole vault in one background cycle.
        private const int StateTransitionSearchCap = 500;

        /// <summary>
        /// Check Automatic State Transition for a single object using its properties
        /// </summary>
        /// <param name="stateTransitions"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public bool CheckRealtimeStateTransitions(AutomaticStateTransitions stateTransitions, ObjVerEx obj)
        {
            // Returns false without further work when realtime transitions are not configured or
            // not activated.
            if (stateTransitions == null
                || !stateTransitions.Activated
                || stateTransitions.Workflows == null
                || stateTransitions.Workflows.Count == 0)
                return false;

            // The same vault scope check as the background path: an empty or missing vault list
            // allows every vault.
            if (!RunStateTransitionsInCurrentVault(stateTransitions.Vaults))
                return false;

            // Get current workflow and state from object's properties
            if (!obj.HasProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow)
                || !obj.HasProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState))
                return false;

            // Read only after HasProperty confirmed both properties exist on this version.
            var workflowProperty = obj.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow);
            var stateProperty = obj.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState);

            // An object with an empty workflow or state cannot match any from-state, so it is
            // skipped.
            if (workflowProperty.TypedValue.IsNULL()
                || stateProperty.TypedValue.IsNULL())
                return false;

            int currentWorkflowId = workflowProperty.TypedValue.GetLookupID();
            int currentStateId = stateProperty.TypedValue.GetLookupID();

            // Find matching workflow configuration
            foreach (var workflow in stateTransitions.Workflows)
            {
                // Configurations are tried in list order, and several may target the same
                // workflow. The first eligible transition found in any of them wins.
                if (workflow == null
                    || workflow.Workflow == null
                    || workflow.AutomaticStateTransitions == null
                    || workflow.Workflow.ID != currentWorkflowId
                    || workflow.ObjectTypes == null
                    || workflow.ObjectTypes.Count == 0)
                    continue;

                // Check if object type matches
                if (!workflow.ObjectTypes.Any(ot => ot.ID == obj.Type))
                    continue;

                // Find matching automatic state transition
                foreach (var transition in workflow.AutomaticStateTransitions)
                {
                    // Only transitions flagged for realtime whose from-state equals the object's
                    // current state are considered.
                    if (!transition.RunInRealtime
                        || transition.FromState == null
                        || transition.FromState.ID != currentStateId)
                        continue;

                    // Check conditions if specified
                    if (transition.Conditions != null)
                    {
                        try
                        {
                            // A condition mismatch or an evaluation error skips just this
                            // transition, so a later transition for the same state can still fire.
                            if (!transition.Conditions.IsMatch(obj, true, -100))
                                continue;
                        }
                        catch (Exception e)
                        {
                            logger.Error(e, $"Realtime state transition \"{transition.Name}\" failed to evaluate conditions.");
                            continue;
                        }
                    }

                    // Determine target state and workflow
                    int targetStateId;
                    // Stays -1 when the transition keeps the object in its current workflow; it
                    // takes the target workflow ID only in the change-workflow branch.
                    int targetWorkflowId = -1;

                    if (transition.ChangeWorkflow
                        && transition.ToAnotherWorkflow != null
                        && transition.ToAnotherWorkflow.ToState != null
                        && transition.ToAnotherWorkflow.Workflow != null)
                    {
                        targetStateId = transition.ToAnotherWorkflow.ToState.ID;
                        targetWorkflowId = transition.ToAnotherWorkflow.Workflow.ID;
                    }
                    else if (transition.ToState != null)
                    {
                        targetStateId = transition.ToState.ID;
                    }
                    else
                    {
                        // An invalid transition is logged and skipped, and the search continues
                        // with the next transition.
                        logger.Error($"Realtime state transition \"{transition.Name}\" has invalid configuration.");
                        continue;
                    }

                    // Loop detection: skip this (object, target state) pair if either
                    // already completed within the time window.
                    int resolvedWindow = configuration?.Settings?.LoopDetection?.StateChainWindowSeconds ?? 30;
                    // The window defaults to 30 seconds when no loop detection settings are
                    // configured. A skip moves on to the next transition instead of ending the
                    // call.
                    if (LoopDetector.ShouldSkipStateTransition(vault, obj, targetStateId, resolvedWindow))
                        continue;

                    // Backpressure: drop the task when the transition queue is full. The next event on this object retries.
                    int resolvedMaxQueue = configuration?.Settings?.BackgroundUpdate?.MaxRealtimeTransitionQueueSize ?? 300;
                    // Unlike the loop skip, a full queue ends the whole call with false, so no
                    // other transition is tried for this event. The default limit is 300.
                    if (RealtimeTransitionGate.IsQueueFull(vault, resolvedMaxQueue))
                        return false;

                    // Create task directive and launch task
                    var taskDirective = new StateTransitionTaskDirective(
                        obj.ObjID,
                        transition.Name ?? "",
                        targetStateId,
                        targetWorkflowId,
                        obj.Version
                    );

                    // The directive carries the object version seen now. The method returns after
                    // the first launch, so one event queues at most one transition task.
                    taskLauncher.LaunchTask(taskDirective, TaskLauncher.TaskType.StateTransition);
                    return true;
                }
            }

            // Reached when no configured transition matched, or when every match was skipped.
            return false;
        }

        /// <summary>
        /// Update automatic state transition names for UI display and Force File to Disk
        /// </summary>
        /// <param name="stateTransitions"></param>
        public void UpdateNamesInAutomaticStateTransitionConf(AutomaticStateTransitions stateTransitions)
        {
            // Goes through every transition of every non-empty workflow; null workflows and empty
            // lists are passed over.
            if (stateTransitions != null && stateTransitions.Workflows != null && stateTransitions.Workflows.Count > 0)
            {
                foreach (var wf in stateTransitions.Workflows)
                {
                    if (wf != null && wf.AutomaticStateTransitions != null && wf.AutomaticStateTransitions.Count > 0)
                    {
                        foreach (var st in wf.AutomaticStateTransitions)
                        {
                            // Each transition's name is rebuilt from current state names; a
                            // failing lookup leaves that transition's name as it was.
                            UpdateStateTransitionName(st);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When user modifies exited group, update it's name for UI display and Force File to Disk
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="group"></param>
        public void GroupConfigurationModification(MFilesAPI.Vault vault, ClassWithCalculatedProperties group)
        {
            // The vault parameter is used for group, property, error case and related object
            // names, while transition naming elsewhere uses the field.
            if (group == null)
                return;

            // The group name is set first, then property names (recursing into nested groups),
            // then error case names, then related object names.
            SetGroupName(vault, group);

            if (group.Properties != null && group.Properties.Count > 0)
            {
                foreach (var p in group.Properties)
                {
                    PropertyConfigurationModification(vault, p);
                }
            }

            if (group.ErrorCases != null && group.ErrorCases.Count > 0)
            {
                foreach (var e in group.ErrorCases)
                {
                    RaiseErrorMessage.ErrorCaseConfigurationModification(vault, e);
                }
            }

            if (group.ObjectsToUpdate != null && group.ObjectsToUpdate.Count > 0)
            {
                foreach (var o in group.ObjectsToUpdate)
                {
                    RelatedObjectUpdater.RelatedObjectConfigurationModification(vault, o, this.conditionFunctionality);
                }
            }
        }

        /// <summary>
        /// Builds a name such as "Draft -&gt; Approved" from the names of the state value list
        /// items.
        /// </summary>
        private void UpdateStateTransitionName(AutomaticStateTransition st)
        {
            if (st != null && st.FromState != null)
            {
                try
                {
                    // A missing state item throws, and the empty catch below then keeps the
                    // previous name.
                    var fromStateVl = vault.ValueListItemOperations.GetValueListItemByID((int)MFBuiltInValueList.MFBuiltInValueListStates, st.FromState.ID);
                    string fromStateValue = fromStateVl.Name;
                    string toStateValue;
                    // The target follows the same priority as execution: the other workflow's
                    // state when ChangeWorkflow applies, otherwise ToState.
                    if (st.ChangeWorkflow
                        && st.ToAnotherWorkflow != null
                        && st.ToAnotherWorkflow.ToState != null)
                    {
                        var toStateVl = vault.ValueListItemOperations.GetValueListItemByID((int)MFBuiltInValueList.MFBuiltInValueListStates, st.ToAnotherWorkflow.ToState.ID);
                        toStateValue = toStateVl.Name;
                    }
                    else if (st.ToState != null)
                    {
                        var toStateVl = vault.ValueListItemOperations.GetValueListItemByID((int)MFBuiltInValueList.MFBuiltInValueListStates, st.ToState.ID);
                        toStateValue = toStateVl.Name;
                    }
                    else
                    {
                        // Without any target state the name is left untouched.
                        return;
                    }
                    st.Name = fromStateValue + " -> " + toStateValue;
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Example: a custom group with conditions, BeforeCheckInChangesFinalize timing and
        /// description "EU" becomes "BCIC: Custom (EU)".
        /// </summary>
        private static void SetGroupName(MFilesAPI.Vault vault, ClassWithCalculatedProperties group)
        {
            // Reset first so repeated calls rebuild the name instead of appending to an earlier
            // one.
            group.Name = "";
            if (group.EventHandlerForPropertyCalculation == EventHandlerTiming.BeforeCheckInChangesFinalize)
                group.Name += "BCIC: ";

            // A custom group without conditions is labelled "Common Rules"; one with conditions is
            // labelled "Custom".
            if (group.CustomGroup == true)
            {
                if (group.GroupConditions == null)
                {
                    group.Name += "Common Rules";
                }
                else
                {
                    group.Name += "Custom";
                }
            }
            else
            {
                try
                {
                    // A class that cannot be read, for example a null or removed class ID, falls
                    // back to the label "Custom".
                    var ocl = vault.ClassOperations.GetObjectClass((int)group.Class);
                    group.Name += ocl.Name;
                }
                catch (Exception)
                {
                    group.Name += "Custom";
                }
            }

            // Only a non-empty description is appended, in parentheses.
            if (group.Description != null && group.Description.Length > 0)
            {
                group.Name = group.Name + " (" + group.Description + ")";
            }
        }

        /// <summary>
        /// Renames the property, then names its own condition, then the mode-specific conditions,
        /// recursing into nested properties for grouping levels.
        /// </summary>
        private void PropertyConfigurationModification(MFilesAPI.Vault vault, AutomaticValueProperty prop)
        {
            if (prop == null)
                return;

            SetPropertyName(vault, prop);

            conditionFunctionality.SetConditionNames(vault, prop.Condition);
            switch (prop.DataType)
            {
                case CalculationMode.FilterLookupValues:
                    if (prop.FilteringRules == null)
                        break;
                    conditionFunctionality.SetConditionNames(vault, prop.FilteringRules.Condition);
                    break;
                case CalculationMode.ValuesFromMSLU:
                    if (prop.ValuesFromMSLU == null)
                        break;
                    conditionFunctionality.SetConditionNames(vault, prop.ValuesFromMSLU.ConditionsForListedObject);
                    break;
                case CalculationMode.History:
                    // History conditions are named only when the list has entries; a null History
                    // is handled by the null-conditional chain.
                    if (prop.History?.ConditionsForSourceVersion?.Count > 0)
                        conditionFunctionality.SetConditionNames(vault, prop.History.ConditionsForSourceVersion);
                    break;
                // Each nested property goes through this same method, so groups nested at any
                // depth are renamed.
                case CalculationMode.GroupingLevel:
                    if (prop.Properties != null && prop.Properties.Count > 0)
                    {
                        // We got group inside a group, which means as a group level
                        foreach (var p in prop.Properties)
                        {
                            this.PropertyConfigurationModification(vault, p);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// The usual result is "&lt;target property&gt;: &lt;mode label&gt;" plus an optional
        /// "(description)". The PickSubstring, History, GroupingLevel, CreateObject and
        /// FileOperation modes replace the target-property prefix.
        /// </summary>
        private void SetPropertyName(MFilesAPI.Vault vault, AutomaticValueProperty prop)
        {
            if (prop == null)
            {
                return;
            }
            string name = "";
            if (prop.SetValueTo != null)
            {
                try
                {
                    // A failed property lookup leaves the prefix empty, so the name starts with
                    // the mode label.
                    name = this.propertyDefCache.GetPropertyDef((int)prop.SetValueTo).Name + ": ";
                }
                catch (Exception)
                { }
            }
            switch (prop.DataType)
            {
                case CalculationMode.CalculateExpression:
                    // An empty expression is labelled "Clear" and any other expression
                    // "Calculation".
                    if (prop.Expression == null || prop.Expression == "")
                        name += "Clear";
                    else
                        name += "Calculation";
                    break;
                case CalculationMode.PeriodLength:
                    name += "Period Length";
                    break;
                case CalculationMode.CountDateOrTime:
                    name += "Count Time";
                    break;
                case CalculationMode.FilterLookupValues:
                    name += "Filter Values";
                    break;
                case CalculationMode.PickSubstring:
                    // The prefix is rebuilt from the substring targets, for example "Title, Code:
                    // Substring". If no substring has a target, the name is just "Substring" and
                    // the original prefix is dropped.
                    if (prop.PickSubstring != null && prop.PickSubstring.SubStrings != null && prop.PickSubstring.SubStrings.Count > 0)
                    {
                        name = "";
                        foreach (var s in prop.PickSubstring.SubStrings)
                        {
                            if (s.SaveSubStringTo != null)
                            {
                                if (name != "")
                                    name += ", ";
                                var pd = this.propertyDefCache.GetPropertyDef((int)s.SaveSubStringTo);
                                name += pd.Name;
                            }
                        }
                        if (name != "")
                            name += ": ";
                    }
                    name += "Substring";
                    break;
                case CalculationMode.SearchObjects:
                    name += "Search Objects";
                    break;
                case CalculationMode.RemoveProperty:
                    name += "Remove";
                    break;
                case CalculationMode.ValuesFromMSLU:
                    name += "From MSLU";
                    break;
                case CalculationMode.SetStaticValues:
                    name += "Set Static Value";
                    break;
                case CalculationMode.SendEmail:
                    name += "Send Email";
                    break;
                case CalculationMode.GroupingLevel:
                    // The target prefix is ignored: the name is "Group" or, for example, "Header
                    // Group".
                    name = prop.GroupName == null || prop.GroupName == "" ? "Group" : prop.GroupName + " Group";
                    break;
                case CalculationMode.ConvertDate:
                    name += "Convert Date";
                    break;
                case CalculationMode.OrderLookupValues:
                    name += "Order";
                    break;
                case CalculationMode.History:
                    // Works like PickSubstring: target names from the mappings, for example
                    // "Owner, Date: From History", or just "From History".
                    if (prop.History != null && prop.History.PropertyMappings != null && prop.History.PropertyMappings.Count > 0)
                    {
                        name = "";
                        foreach (var m in prop.History.PropertyMappings)
                        {
                            if (m.TargetProperty != null)
                            {
                                if (name != "")
                                    name += ", ";
                                var pd = this.propertyDefCache.GetPropertyDef(m.TargetProperty.ID);
                                name += pd.Name;
                            }
                        }
                        if (name != "")
                            name += ": ";
                    }
                    name += "From History";
                    break;
                case CalculationMode.CreateObject:
                    // The prefix is replaced with "Create Object: ", followed by either the copy
                    // source or the plural name of the object type.
                    name = "Create Object: ";
                    if (prop.CreateObject != null)
                    {
                        if (prop.CreateObject.CreateAsCopy == true)
                        {
                            // A GUID source is resolved to the object's title, type and display
                            // ID, for example "Copy of "Invoice" [0-123]". If resolving fails, the
                            // raw GUID is shown.
                            if (StringExtensions.IsGUID(prop.CreateObject.SourceObject))
                            {
                                try
                                {
                                    var objId = vault.ObjectOperations.GetObjIDByGUID(prop.CreateObject.SourceObject);
                                    var sourceObject = new MFiles.VAF.Common.ObjVerEx(vault, objId.Type, objId.ID);
                                    name += $"Copy of \"{sourceObject.Title}\" [{sourceObject.Type}-{sourceObject.Info.DisplayID}]";
                                }
                                catch (Exception)
                                {
                                    name += "Copy of Unknown object (GUID: " + prop.CreateObject.SourceObject + ")";
                                }
                            }
                            else
                            {
                                // A non-GUID source is shown with its placeholders replaced by
                                // property definition names.
                                name += "Copy of " + prop.CreateObject.SourceObject.ReplacePlaceholdersWithPropertyDefNames(vault);
                            }
                        }
                        else
                        {
                            // Without an object type the name stays "Create Object: ".
                            if (prop.CreateObject.ObjectType != null)
                            {
                                var t = vault.ObjectTypeOperations.GetObjectType(prop.CreateObject.ObjectType.ID);
                                name += t.NamePlural;
                            }
                        }
                    }
                    break;
                case CalculationMode.FileOperation:
                    name = "File Operation: ";
                    if (prop.FileOperation != null)
                    {
                        // Only PrefixPostfix has a label; other operation types leave the name as
                        // "File Operation: ".
                        switch (prop.FileOperation.OperationType)
                        {
                            case FileOperationType.PrefixPostfix:
                                name += "Prefix / Postfix";
                                break;
                        }
                    }
                    break;
            }
            // The description is appended after every mode, including the ones that replaced the
            // prefix.
            if (prop.Description != null && prop.Description.Length > 0)
            {
                name = name + " (" + prop.Description + ")";
            }

            // The name is assigned even when it is empty, for example for a mode with no case
            // above and no resolvable target.
            prop.Name = name;
        }

        public CoreFunctionality(MFilesAPI.Vault vault, Configuration configuration, TaskLauncher taskLauncher, ConditionFunctionality conditionFunctionality)
        {
            this.vault = vault;
            this.configuration = configuration;
            // The cache comes from PropertyDefCache.GetCache for this vault.
            propertyDefCache = PropertyDefCache.GetCache(vault);
            this.taskLauncher = taskLauncher;
            this.conditionFunctionality = conditionFunctionality;

            logger = PcLog.GetLogger(typeof(CoreFunctionality));
        }

        /// <summary>
        /// Runs the configured rules against an object without carrying out side effects. It
        /// returns as soon as a rule would need one and reports that through skippedSideEffects, so
        /// no later class or property is applied.
        /// </summary>
        public void ApplyPropertyRulesForBackgroundUpdate(ObjVerEx obj, out bool skippedSideEffects)
        {
            skippedSideEffects = false;
            var cfg = this.configuration;
            // With no classes or no object the flag stays false and nothing changes.
            if (cfg?.Classes == null || obj == null)
                return;

            foreach (var cl in cfg.Classes)
            {
                // Class groups match on class ID and custom groups on their conditions; unresolved
                // vault elements make the group not match.
                if (!this.IsMatchForGroup(cl, obj))
                    continue;

                if (cl.Properties == null)
                    continue;

                foreach (var prop in cl.Properties)
                {
                    this.ProcessPropertyForBackgroundUpdate(obj, prop, ref skippedSideEffects);
                    // Stops all further processing, including the remaining classes, as soon as
                    // one rule reports a skipped side effect.
                    if (skippedSideEffects)
                        return;
                }
            }
        }

        private void ProcessPropertyForBackgroundUpdate(ObjVerEx obj, AutomaticValueProperty prop, ref bool skippedSideEffects)
        {
            // Email, object creation and file operations are never run here. They only set the
            // flag when their condition matches the object, and a non-matching one is ignored.
            if (HasSideEffects(prop.DataType))
            {
                bool conditionErrors;
                // Condition errors are not examined; only the boolean match result is used.
                if (ConditionFunctionality.CheckConditions(out conditionErrors, obj, prop.Condition))
                    skippedSideEffects = true;
                return;
            }

            // Grouping levels recurse through their children; every other mode is applied
            // directly.
            if (prop.DataType == CalculationMode.GroupingLevel)
            {
                this.ApplyPropertyRuleRecursive(obj, prop, ref skippedSideEffects);
            }
            else
            {
                this.ApplyPropertyRule(obj, prop, ref skippedSideEffects);
            }
        }

        private bool IsMatchForGroup(ClassWithCalculatedProperties cl, ObjVerEx obj)
        {
            try
            {
                // A non-custom group matches only objects whose class equals the configured class.
                if (!cl.CustomGroup)
                {
                    return cl.Class == obj.Class;
                }
                else
                {
                    // A custom group without conditions matches every object.
                    return cl.GroupConditions == null || cl.GroupConditions.IsMatch(obj, true, -100);
                }
            }
            catch (ApplicationException e) when (e.Message.Contains("is not found"))
            {
                logger.Warn($"Skipping class rule '{cl.Name ?? "(unnamed)"}' - vault element not found. {e.Message}");
                return false;
            }
        }

        private void ApplyPropertyRuleRecursive(ObjVerEx obj, AutomaticValueProperty prop, ref bool skippedSideEffects)
        {
            // A grouping level's own condition gates all of its children: if it fails, none of
            // them are processed.
            if (obj == null || prop == null)
                return;

            bool conditionErrors;
            if (!ConditionFunctionality.CheckConditions(out conditionErrors, obj, prop.Condition))
                return;

            if (prop.DataType == CalculationMode.GroupingLevel && prop.Properties != null)
            {
                foreach (var subProp in prop.Properties)
                {
                    if (subProp == null)
                        continue;
                    // Children pass back through ProcessPropertyForBackgroundUpdate, so
                    // side-effect checks and deeper nesting apply to them as well.
                    this.ProcessPropertyForBackgroundUpdate(obj, subProp, ref skippedSideEffects);
                    if (skippedSideEffects)
                        return;
                }
            }
        }

        private void ApplyPropertyRule(ObjVerEx obj, AutomaticValueProperty prop, ref bool skippedSideEffects)
        {
            if (obj == null || prop == null)
                return;

            // Repeats the side-effect check so this method is safe to reach without going through
            // ProcessPropertyForBackgroundUpdate.
            if (HasSideEffects(prop.DataType))
                return;

            bool conditionErrors;
            if (!ConditionFunctionality.CheckConditions(out conditionErrors, obj, prop.Condition))
                return;

            try
            {
                // A new ConditionFunctionality is built from the cached property definitions for
                // each rule.
                var settings = new CommonCalculationSettings(vault, configuration, taskLauncher, prop,
                    new ConditionFunctionality(propertyDefCache), prop.SetValueTo);
                var calculation = Calculation.GetCalculationFromCalculatedPropertyConfig(settings);
                // For calculations implementing ISideEffectAwareCalculation, DryRun is set before
                // Calculate and SideEffectsPending is read after it. A pending side effect sets
                // the flag, and the caller then stops processing.
                if (calculation is ISideEffectAwareCalculation sideEffectAwareDryRun)
                    sideEffectAwareDryRun.DryRun = true;

                // A mode with no calculation is skipped silently here, unlike UpdateProperty,
                // which logs a warning.
                calculation?.Calculate(obj);

                if (calculation is ISideEffectAwareCalculation sideEffectAwareCalculation
                    && sideEffectAwareCalculation.SideEffectsPending)
                {
                    skippedSideEffects = true;
                }
            }
            catch (Exception e)
            {
                // A failing rule is logged and the remaining rules still run, because the flag is
                // left unchanged.
                logger.Error(e, $"Error applying property rule to object ({obj.Type}, {obj.ID})");
            }
        }

        private static bool HasSideEffects(CalculationMode? dataType)
        {
            // A null mode is not treated as having side effects.
            return dataType == CalculationMode.SendEmail || dataType == CalculationMode.CreateObject || dataType == CalculationMode.FileOperation;
        }

        /// <summary>
        /// called when a value of a object is needed to be changed, or temporary object is needed to be created.
        /// </summary>
        public void ValueUpdateNeeded(EventHandlerEnvironment env)
        {
            // Called from event handlers. Group calculations change env.ObjVerEx in memory, and
            // the result is saved once below only if the properties differ from the snapshot.
            var cfg = this.configuration;

            ObjectsToUpdate objsToUpdate = new ObjectsToUpdate();
            // Without classes the method returns before loop detection, realtime transitions and
            // related-object updates.
            if (cfg.Classes == null)
                return;

            // Version History loop detection — inline so it always fires regardless of EventHandlerTiming
            // for other property calculation groups (defaults to disabled when settings are absent).
            if (env.EventType == MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize)
            {
                var loopConfig = cfg.Settings?.LoopDetection ?? new LoopDetectionConfig();
                if (LoopDetector.CheckForLoop(vault, env.ObjVerEx, loopConfig, out int versionCount))
                {
                    LoopRegistry.Flag(vault, env.ObjVerEx.ObjID.Type, env.ObjVerEx.ObjID.ID,
                        $"{versionCount} server versions in 24h (threshold {loopConfig.MaxVersionsPerDay}).",
                        source: "VersionHistory", serverVersionsIn24h: versionCount);
                }
            }

            // A snapshot taken before any group runs, compared after all groups to decide whether
            // a save is needed.
            var propsCopy = env.ObjVerEx.Properties.Clone();
            foreach (var cl in cfg.Classes)
            {
                // Each class group is handled at most once per event, in configuration order, and
                // only when its timing fits the event and it matches the object.
                if (ShouldHandleGroup(env.ObjVerEx.Version, env.EventType, cl) && IsMatchForGroup(cl, env.ObjVerEx))
                {
                    this.HandleGroup(env, cl, objsToUpdate);
                }
            }

            // Realtime state transitions are checked only after check-in; the launch result is not
            // used.
            if (env.EventType == MFEventHandlerType.MFEventHandlerAfterCheckInChanges)
            {
                // Check for alternative automatic state transitions
                if (cfg.BgOperations?.StateTransitions != null)
                {
                    this.CheckRealtimeStateTransitions(cfg.BgOperations.StateTransitions, env.ObjVerEx);
                }
            }

            // Properties are saved only when some group changed them, so events with no change
            // cause no extra write.
            if (!propsCopy.EqualTo(env.ObjVerEx.Properties))
            {
                env.ObjVerEx.SaveProperties();

                // Modified-by is set back to the acting user only for a real user ID and when the
                // current transaction is the master transaction, compared by display value.
                if (env.CurrentUserID > 0
                    && env.CurrentTransactionID.DisplayValue == env.MasterTransactionID.DisplayValue)
                {
                    env.ObjVerEx.SetModifiedBy(env.CurrentUserID);
                }
            }

            // Update related objects after property saves.
            var objId = env.ObjVerEx.ObjID;

            // Loop breaker: if this object is flagged (by version-history detection or by
            // manual flag), suppress related-object push so the containment storm stops.
            if (LoopRegistry.IsFlagged(vault, objId.Type, objId.ID))
            {
                // The warning is written only if related-object updates were actually collected
                // and are now being dropped.
                if (objsToUpdate.GetAllObjects().Count > 0)
                    logger.Warn($"Related-object updates suppressed: object ({objId.Type}, {objId.ID}) is flagged as looping. Clear the flag from the dashboard to re-enable.");
                // Returns after any property save, so a flagged object still gets its own
                // calculations but queues no related-object tasks.
                return;
            }

            // Read again here because the list from the flagged-object check is used only for its
            // count.
            var allObjects = objsToUpdate.GetAllObjects();
            foreach (var related in allObjects)
            {
                // For example, a delay of 15 gives a start 15 minutes from now in UTC; 0 or less
                // starts the task without a delay.
                var delayUntil = related.DelayMinutes > 0
                    ? (DateTime?)DateTime.UtcNow.AddMinutes(related.DelayMinutes)
                    : null;
                // Each task carries the related object's ID, this object's ID as the source, and
                // the trigger mode.
                taskLauncher.LaunchTask(new UpdateObjectTaskDirective(related.Object.ObjID, objId, related.TriggerMode),
                    TaskLauncher.TaskType.UpdateRelatedObject, delayUntil);
            }
        }

        // Property Calculations
        private void HandleGroup(EventHandlerEnvironment env, ClassWithCalculatedProperties cl, ObjectsToUpdate objsToUpdate)
        {
            // Property rules run only on the three check-in events that ShouldCalculate accepts.
            if (cl.Properties != null && ShouldCalculate(env.EventType))
            {
                foreach (var p in cl.Properties)
                {
                    UpdateProperty(env, p);
                }
            }

            // Errors are collected on every event that reaches this method, including check-out,
            // delete and destroy, where the group was selected for its blocking error cases.
            new RaiseErrorMessage().CollectErrors(env, cl);

            // Related objects are collected only on check-in events and launched by
            // ValueUpdateNeeded after the save.
            if (cl.ObjectsToUpdate != null && ShouldCalculate(env.EventType))
            {
                foreach (var o in cl.ObjectsToUpdate)
                {
                    RelatedObjectUpdater.UpdateRelatedObjects(env, o, objsToUpdate);
                }
            }
        }

        /// <summary>
        /// Chooses which groups take part in each event type; any event type not listed here lets
        /// every group through.
        /// </summary>
        private static bool ShouldHandleGroup(int version, MFEventHandlerType eventType, ClassWithCalculatedProperties CalculationGroup)
        {
            switch (eventType)
            {
                case MFEventHandlerType.MFEventHandlerBeforeCheckInChanges:
                    return CalculationGroup.EventHandlerForPropertyCalculation == EventHandlerTiming.BeforeCheckInChanges;
                case MFEventHandlerType.MFEventHandlerAfterCheckInChanges:
                    // After check-in, only groups set to BeforeCheckInChanges run, and only for
                    // versions after the first, so first versions skip this second pass.
                    return version > 1 && CalculationGroup.EventHandlerForPropertyCalculation == EventHandlerTiming.BeforeCheckInChanges;
                case MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize:
                    return CalculationGroup.EventHandlerForPropertyCalculation == EventHandlerTiming.BeforeCheckInChangesFinalize;
                case MFEventHandlerType.MFEventHandlerBeforeCheckOut:
                    // The comparison with true makes a group with no error cases count as not
                    // handled.
                    return CalculationGroup.ErrorCases?.Exists(x => x.BlockCheckOut) == true;
                case MFEventHandlerType.MFEventHandlerBeforeDeleteObject:
                    return CalculationGroup.ErrorCases?.Exists(x => x.BlockDelete) == true;
                case MFEventHandlerType.MFEventHandlerBeforeDestroyObject:
                    return CalculationGroup.ErrorCases?.Exists(x => x.BlockDestroy) == true;
                default:
                    return true;
            }
        }
        /// <summary>
        /// Only check-in events calculate properties or collect related objects; other events only
        /// collect errors.
        /// </summary>
        private static bool ShouldCalculate(MFEventHandlerType eventType)
        {
            switch (eventType)
            {
                case MFEventHandlerType.MFEventHandlerAfterCheckInChanges:
                case MFEventHandlerType.MFEventHandlerBeforeCheckInChanges:
                case MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Updates the property using an automatic value property as a guide
        /// </summary>
        /// <param name="env"></param>
        /// <param name="prop"></param>
        private void UpdateProperty(EventHandlerEnvironment env, AutomaticValueProperty prop)
        {
            // Null input does nothing.
            if (env == null || prop == null)
            {
                return;
            }

            var obj = env.ObjVerEx;

            bool conditionErrors;
            // If condition is set and the object doesn't meet this condition, then don't do anything
            if (!ConditionFunctionality.CheckConditions(out conditionErrors, obj, prop.Condition))
            {
                return;
            }

            // The calculation writes to the property named by SetValueTo, using a fresh
            // ConditionFunctionality built from the cache.
            var calcSettings = new CommonCalculationSettings(vault, this.configuration, this.taskLauncher, prop, new ConditionFunctionality(this.propertyDefCache), (int?)prop.SetValueTo);
            var calculation = Calculation.GetCalculationFromCalculatedPropertyConfig(calcSettings);

            // A mode that produces no calculation is logged as unknown and skipped, so one bad
            // rule does not stop the rest of the group.
            if (calculation == null)
            {
                logger.Warn($"Unknown DataType '{prop.DataType}' for property '{prop.Name}'. Skipping.");
                return;
            }

            // Changes land on env.ObjVerEx in memory; ValueUpdateNeeded saves them later.
            calculation.Calculate(obj);
        }

        /// <summary>
        /// An iterator, so nothing runs until the result is enumerated. Each yield return sits
        /// outside its try/catch because C# forbids yield return inside a try block that has a
        /// catch, so exceptions are turned into findings first.
        /// </summary>
        public IEnumerable<ValidationFinding> ValidateGroup(MFilesAPI.Vault vault, ClassWithCalculatedProperties group)
        {
            if (group == null)
            {
                yield return new ValidationFinding(ValidationFindingType.Warning, "Group", "Calculation group is null.");
                yield break;
            }

            // Only non-custom groups need a class; custom groups select objects by conditions.
            if (!group.CustomGroup && group.Class is null)
            {
                yield return new ValidationFinding(ValidationFindingType.Warning, "Class", "Class cannot be empty.");
            }

            List<ObjectClass> possibleClasses = null;
            ValidationFinding groupConditionsFinding = null;
            try
            {
                // The possible classes let each calculation validate against the classes the group
                // can apply to; if resolving fails this stays null and an error finding is
                // produced.
                possibleClasses = SearchFunctionality.FindPossibleClasses(vault, group);
            }
            catch (Exception ex)
            {
                groupConditionsFinding = new ValidationFinding(ValidationFindingType.Error,
                    "GroupConditions",
                    "Could not resolve group conditions: " + ex.Message);
            }

            if (groupConditionsFinding != null)
            {
                yield return groupConditionsFinding;
            }

            var calculations = new List<ICalculation>();

            if (group.Properties != null && group.Properties.Count > 0)
            {
                foreach (var calculatedProperty in group.Properties)
                {
                    if (calculatedProperty == null)
                        continue;

                    // Validation uses the shared conditionFunctionality and the possible classes,
                    // unlike runtime calculation, which builds a fresh ConditionFunctionality.
                    var calculation = Calculation.GetCalculationFromCalculatedPropertyConfig(
                        new CommonCalculationSettings(vault, this.configuration, this.taskLauncher, calculatedProperty, this.conditionFunctionality, (int?)calculatedProperty.SetValueTo), possibleClasses);

                    if (calculation != null)
                    {
                        calculations.Add(calculation);
                        IEnumerable<ValidationFinding> findings;
                        try
                        {
                            // ToList forces the lazy validation to run inside the try, so
                            // exceptions raised during enumeration become a finding instead of
                            // ending ValidateGroup.
                            findings = ValidatePropertyCalculation(calculation, calculatedProperty).ToList();
                        }
                        catch (Exception ex)
                        {
                            findings = new[]
                            {
                                new ValidationFinding(ValidationFindingType.Error,
                                    "Validation",
                                    $"Validation failed for property '{calculatedProperty.Name}': " + ex.Message)
                            };
                        }

                        foreach (var f in findings)
                        {
                            // References are prefixed with the property name, so a finding
                            // "Expression" on property "Total" becomes "Total.Expression".
                            yield return new ValidationFinding(f.Type,
                                calculatedProperty.Name + "." + f.Reference,
                                f.Description);
                        }
                    }
                    else if (calculatedProperty.DataType.HasValue)
                    {
                        yield return new ValidationFinding(ValidationFindingType.Error,
                            calculatedProperty.Name + ".Mode",
                            $"Unknown calculation mode '{calculatedProperty.DataType}'.");
                    }
                }
            }

            if (group.ErrorCases != null && group.ErrorCases.Count > 0)
            {
                foreach (var errorCase in group.ErrorCases)
                {
                    if (errorCase == null)
                        continue;

                    IEnumerable<ValidationFinding> findings;
                    try
                    {
                        // Error case findings are prefixed with the error name, and a thrown
                        // exception is captured the same way as for properties.
                        findings = RaiseErrorMessage.ValidateErrorCase(errorCase).ToList();
                    }
                    catch (Exception ex)
                    {
                        findings = new[]
                        {
                            new ValidationFinding(ValidationFindingType.Error,
                                "Validation",
                                $"Validation failed for error case '{errorCase.ErrorName}': " + ex.Message)
                        };
                    }

                    foreach (var f in findings)
                    {
                        yield return new ValidationFinding(f.Type,
                            errorCase.ErrorName + "." + f.Reference,
                            f.Description);
                    }
                }
            }

            if (group.ObjectsToUpdate != null && group.ObjectsToUpdate.Count > 0)
            {
                foreach (var objectToUpdate in group.ObjectsToUpdate)
                {
                    if (objectToUpdate == null)
                        continue;

                    IEnumerable<ValidationFinding> findings;
                    try
                    {
                        // Related object findings are prefixed with the configuration's name; null
                        // entries are skipped.
                        findings = RelatedObjectUpdater.ValidateRelatedObjectsToUpdate(objectToUpdate).ToList();
                    }
                    catch (Exception ex)
                    {
                        findings = new[]
                        {
                            new ValidationFinding(ValidationFindingType.Error,
                                "Validation",
                                $"Validation failed for related object config '{objectToUpdate.Name}': " + ex.Message)
                        };
                    }

                    foreach (var f in findings)
                    {
                        yield return new ValidationFinding(f.Type,
                            objectToUpdate.Name + "." + f.Reference,
                            f.Description);
                    }
                }
            }

        }

        private static IEnumerable<ValidationFinding> ValidatePropertyCalculation(ICalculation calculation, AutomaticValueProperty calculatedProperty)
        {
            // The calculation's own findings come first, then the findings for the property's
            // condition.
            return calculation.Validate().Concat(ConditionFunctionality.ValidateConditions(calculatedProperty.Condition));
        }

        // Maps per-workflow transition progress to PJS 5-95%, throttled for one background task.
        private sealed class StateTransitionProgress
        {
            /// <summary>
            /// Per-transition progress is kept between 5% and 95% of the job bar.
            /// </summary>
            private const int BandStartPct = 5;
            private const int BandEndPct = 95;
            /// <summary>
            /// Non-forced reports closer than five seconds to the previous one are dropped, not
            /// queued.
            /// </summary>
            private const int ThrottleMs = 5000;

            private readonly int totalUnits;
            private readonly ITaskProcessingJob<TaskDirective> job;
            /// <summary>
            /// Only grows, and only through CompleteUnit, which caps it at totalUnits.
            /// </summary>
            private int unitsDone;
            /// <summary>
            /// MinValue makes the first report pass the throttle.
            /// </summary>
            private DateTime lastReportUtc = DateTime.MinValue;

            public StateTransitionProgress(int totalUnits, ITaskProcessingJob<TaskDirective> job)
            {
                // At least one unit, so the band width division never divides by zero when no
                // transitions are configured.
                this.totalUnits = Math.Max(1, totalUnits);
                this.job = job;
            }

            public void Report(double fraction, string detail, bool force = false)
            {
                // Without a job every report is a no-op, but units are still counted.
                if (job == null)
                    return;

                // The fraction within the current unit is clamped to 0..1.
                if (fraction < 0)
                    fraction = 0;
                else if (fraction > 1)
                    fraction = 1;

                var now = DateTime.UtcNow;
                // Forced reports bypass the throttle but still reset its timer.
                if (!force && (now - lastReportUtc).TotalMilliseconds < ThrottleMs)
                    return;
                lastReportUtc = now;

                // Example: 4 units give a width of 22.5. With 1 unit done and fraction 0.5 the
                // result is 5 + (int)33.75 = 38%.
                double bandWidth = (double)(BandEndPct - BandStartPct) / totalUnits;
                int pct = BandStartPct + (int)(bandWidth * (unitsDone + fraction));
                // Keeps the value at 95% even once all units are done.
                if (pct > BandEndPct)
                    pct = BandEndPct; // Finalize() sets 100 on success
                job.Update(pct, detail);
            }

            public void CompleteUnit(int count = 1)
            {
                // Negative counts are ignored and the total is capped at totalUnits, so extra
                // completions cannot push the bar past the band.
                unitsDone = Math.Min(totalUnits, unitsDone + Math.Max(0, count));
            }
        }
    }
}
