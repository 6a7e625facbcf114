using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFilesAPI;
using MFiles.VAF.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ConsultingPropertyCalculator
{
	public class AutomaticObjectUpdater
	{
		private readonly ILogger logger;
		private readonly Vault vault;
		private readonly Configuration configuration;
		private readonly TaskLauncher taskLauncher;

		/// <summary>
		/// Number of objects processed per batch in cursor-based processing.
		/// This limits memory usage and allows the processor to pause/resume
		/// between batches without losing position.
		/// </summary>
		private const int BatchSize = 500;

		public AutomaticObjectUpdater(
			Vault vault,
			Configuration configuration = null,
			TaskLauncher taskLauncher = null)
		{
			logger = PcLog.GetLogger(typeof(AutomaticObjectUpdater));
			this.vault = vault;
			this.configuration = configuration;
			this.taskLauncher = taskLauncher;
		}

		private bool RunInCurrentVault(List<MFVault> vaults)
		{
			if (vaults == null || vaults.Count < 1) { return true; }
			foreach (var mfVault in vaults)
			{
				if (mfVault.VaultGuid == this.vault.SessionInfo.VaultGUID)
				{
					return true;
				}
			}
			return false;
		}

		// ============================================================
		// CURSOR-BASED PROCESSING METHODS
		// Object approach using RuleExecutionState.
		// ============================================================

		/// <summary>
		/// Process a rule using cursor-based batching with resumable state.
		/// Searches the next batch after the cursor ID, applies updates,
		/// and advances the cursor. Returns the updated state for persistence.
		/// </summary>
		/// <param name="config">The rule configuration</param>
		/// <param name="state">Previous execution state (null for first run)</param>
		/// <param name="manager">Rule execution manager for NVS persistence</param>
		/// <returns>Result containing updated state and processing summary</returns>
		public CursorProcessingResult ProcessRuleWithCursor(
			AutomaticObjectUpdate_Confs config,
			RuleExecutionState state,
			RuleExecutionManager manager,
			Action<int, string> reportProgress = null,
			int rulePct = 10)
		{
			var result = new CursorProcessingResult();

			// Validate rule
			if (!ValidateRuleConfig(config, result)) return result;

			// Resolve execution state (resume, restart, or new cycle)
			if (!ResolveExecutionState(config, ref state, manager, result)) return result;

			// Build search conditions
			var searchConditions = BuildCursorSearchConditions(config, state.LastProcessedId);

			try
			{
				// Search batch of objects — object version so we can evaluate
				// each object's filtering conditions afterwards.
				var searchBuilder = new MFSearchBuilder(this.vault, searchConditions);
				int fetchSize = BatchSize;
				// Fetches one object more than the batch size so the extra result proves further
				// matches exist without a second search; e.g. 501 results mean HasMore, and only
				// the first 500 are processed.
				var batchObjVers = searchBuilder.FindEx(MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false, fetchSize + 1);

				result.HasMore = batchObjVers.Count > fetchSize;

				if (result.HasMore)
				{
					// The extra probe object is dropped here, so it is picked up as the first
					// object of the next batch once the cursor has moved past the other 500. The
					// results are put in ID order first, as the search does not promise that
					// order, so the object dropped is the one with the highest ID.
					batchObjVers = batchObjVers.OrderBy(o => o.ID).Take(fetchSize).ToList();
				}

				// An empty batch is the only path that marks the rule completed; a batch that was
				// fully filtered out still advances the cursor and returns without completing.
				if (batchObjVers.Count == 0)
				{
					// No more objects to process — rule is complete (unless recurring)
					state.MarkCompleted();
					if (!manager.SaveState(state))
					{
						logger.Error($"Rule '{config.Key}': Failed to save completion state to NVS.");
					}
					logger.Info($"Rule '{config.Key}' completed. Searched: {state.TotalSearched}, Updated: {state.TotalProcessed}, Skipped: {state.TotalSkipped}.");
					result.State = state;
					result.IsComplete = true;
					result.ObjectsProcessed = 0;
					return result;
				}

				// Filter & assemble the batch (updates run as one bulk save below).
				int skipped = 0;
				int updated = 0;
				int failed = 0;
				int lastId = state.LastProcessedId;
				bool hasFilters = config.FilteringConditions != null && config.FilteringConditions.Count > 0;
				var updateGroup = new List<ObjVerEx>();

				foreach (var objVer in batchObjVers)
				{
					// The cursor takes the highest ID seen, whatever the order of the results, so
					// objects skipped by filters are also passed over and are not searched again
					// in this cycle.
					if (objVer.ID > lastId) lastId = objVer.ID;

					// A filter check that errors counts as a skip, not a failure, and the cursor
					// still moves past that object.
					if (hasFilters && !ConditionFunctionality.CheckConditions(out var condFailedOnError, objVer, config.FilteringConditions))
					{
						if (condFailedOnError) logger.Warn($"Object {objVer.ID} filtering condition check failed with error.");
						skipped++;
						continue; // don't queue; advancing lastId below avoids re-picking it
					}

					// With PreviewOnly set, nothing is queued, so the batch only advances the
					// cursor and the Searched and Skipped totals.
					if (!config.PreviewOnly)
					{
						updateGroup.Add(objVer);
					}
				}

				// Apply the updates with one bulk save per batch.
				if (updateGroup.Count > 0)
				{
					var objectUpdater = new ObjectUpdater(this.vault, this.configuration);
					int processedBefore = state.TotalProcessed;
					int batchTotal = updateGroup.Count;
					var estimate = state.EstimatedObjectCount;
					// The callback is built only when a progress reporter exists. It shows "~N"
					// when an estimate is known; otherwise it shows the running total expected at
					// the end of this batch, e.g. 1000 done before plus 500 queued gives "of
					// 1500".
					Action<int> onSaved = reportProgress == null ? (Action<int>)null : done =>
					{
						var of = estimate.HasValue && estimate.Value > 0 ? "~" + estimate.Value : (processedBefore + batchTotal).ToString();
						reportProgress(rulePct, $"Rule '{config.Key}': object {processedBefore + done} of {of}");
					};
					var batchResult = objectUpdater.ApplyAndSaveBatch(updateGroup, config.TriggerMode, this.taskLauncher, onSaved);
					updated = batchResult.Updated;
					skipped += batchResult.Skipped;
					failed = batchResult.TotalFailed;

					// Objects whose delivery failed must not disappear silently: keep
					// the batch for a later run.
					if (batchResult.RequeueFailed)
					{
						result.ErrorMessage = "Re-queueing failed objects failed, will retry.";
						result.State = state;
						return result;
					}
				}

				// Update cursor state
				state.LastProcessedId = lastId;
				state.TotalSearched += batchObjVers.Count;
				state.TotalProcessed += updated;
				state.TotalSkipped += skipped;

				// Check for pause or stop request between batches.
				// Paused: resume later where we left off.
				// Stopped: end the processing cycle.
				var currentState = manager.GetState(config.Key);
				if (currentState != null)
				{
					if (currentState.Status == RuleExecutionStatus.Paused || currentState.Status == RuleExecutionStatus.Stopped)
					{
						// Progress is copied onto the stored state, not the other way round, so
						// the Paused or Stopped status written outside is kept while the new
						// cursor is saved.
						currentState.LastProcessedId = lastId;
						currentState.TotalSearched = state.TotalSearched;
						currentState.TotalProcessed = state.TotalProcessed;
						currentState.TotalSkipped = state.TotalSkipped;
						manager.SaveState(currentState);
						logger.Info($"Rule '{config.Key}' was {currentState.Status} during batch processing. Progress saved, stopping.");
						result.State = currentState;
						result.ErrorMessage = "Rule was " + currentState.Status.ToString().ToLower() + " during processing.";
						return result;
					}
				}

				// Persist state to NVS.
				result.State = state;
				result.ObjectsProcessed = batchObjVers.Count;
				result.ObjectsUpdated = updated;

				if (!manager.SaveState(state))
				{
					// State never landed: processing this batch again would
					// double-apply the objects (a [TRIGGER] property bump
					// compounds), so stop this rule for this run and let it
					// resume from the last saved cursor later.
					logger.Error($"Rule '{config.Key}': failed to persist cursor state to NVS after retries. Stopping this rule for this run to avoid re-applying the same batch; it will resume from the last saved cursor on a later run.");
					result.ErrorMessage = "Failed to persist cursor state; stopping to avoid replay.";
					return result;
				}

				logger.Debug($"Rule '{config.Key}': Batch of {batchObjVers.Count} objects (updated: {updated}, skipped: {skipped}, failed: {failed}, cursor: {lastId}). Totals: searched={state.TotalSearched}, updated={state.TotalProcessed}, skipped={state.TotalSkipped}.");
				return result;
			}
			catch (Exception ex)
			{
				result.ErrorMessage = $"Search failed: {ex.Message}";
				logger.Error(ex, $"Rule '{config.Key}': Search failed.");
				result.State = state;
				return result;
			}
		}

		/// <summary>
		/// Validates rule config (key, vault, object type). Sets error on result if invalid.
		/// </summary>
		private bool ValidateRuleConfig(AutomaticObjectUpdate_Confs config, CursorProcessingResult result)
		{
			if (config == null || string.IsNullOrWhiteSpace(config.Key))
			{
				result.ErrorMessage = "Invalid config or missing Key.";
				return false;
			}

			if (!RunInCurrentVault(config.Vaults))
			{
				result.ErrorMessage = "Rule not applicable to current vault.";
				return false;
			}

			if (config.ObjectType == null)
			{
				result.ErrorMessage = "ObjectType is not configured.";
				return false;
			}

			if (!config.ObjectType.IsResolved)
			{
				try
				{
					config.ObjectType.Resolve(this.vault, typeof(ObjType));
				}
				catch (Exception ex)
				{
					result.ErrorMessage = $"Failed to resolve ObjectType: {ex.Message}";
					return false;
				}
			}

			// An ID of zero or below cannot be used in the object-type search condition built
			// later.
			if (config.ObjectType.ID <= 0)
			{
				result.ErrorMessage = $"ObjectType has invalid ID: {config.ObjectType.ID}";
				return false;
			}

			return true;
		}

		/// <summary>
		/// Resolves effective state: validates, resumes paused, restarts completed recurring, or creates new.
		/// Returns false if processing should stop (error, paused, stopped, or complete).
		/// </summary>
		private bool ResolveExecutionState(AutomaticObjectUpdate_Confs config, ref RuleExecutionState state, RuleExecutionManager manager, CursorProcessingResult result)
		{
			// A null state means the rule has never run, or its stored state has been removed.
			if (state == null)
			{
				state = RuleExecutionState.FromConfig(config);
				logger.Info($"Starting new cursor-based processing for rule '{config.Key}'.");
			}
			else if (state.Status == RuleExecutionStatus.Paused)
			{
				state.Resume();
				manager.SaveState(state);
				logger.Info($"Resuming paused rule '{config.Key}' from ID {state.LastProcessedId}.");
			}
			else if (state.Status == RuleExecutionStatus.Completed && !config.RecurringUpdate)
			{
				result.State = state;
				result.IsComplete = true;
				return false;
			}
			else if (state.Status == RuleExecutionStatus.Completed && config.RecurringUpdate)
			{
				// A new cycle takes a fresh copy of the config, object type and trigger mode, so
				// config edits made since the last cycle take effect.
				state.StartNewCycle();
				state.RunningConfigJson = JsonConvert.SerializeObject(config);
				state.ObjectTypeId = config.ObjectType?.ID ?? 0;
				state.TriggerMode = config.TriggerMode;
				logger.Info($"Starting new cycle for recurring rule '{config.Key}'.");
			}

			// Re-check external state changes between batches
			var currentState = manager.GetState(config.Key);
			if (currentState != null && currentState.Status == RuleExecutionStatus.Paused)
			{
				logger.Info($"Rule '{config.Key}' was paused during processing. Stopping.");
				result.State = currentState;
				result.ErrorMessage = "Rule was paused.";
				return false;
			}
			if (currentState != null && currentState.Status == RuleExecutionStatus.Stopped)
			{
				logger.Info($"Rule '{config.Key}' was stopped during processing.");
				result.State = currentState;
				// Stopped is reported as complete, not as an error, so the caller ends the rule
				// without recording a failure.
				result.IsComplete = true;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Builds search conditions for finding objects matching the rule.
		/// </summary>
		private SearchConditions BuildCursorSearchConditions(AutomaticObjectUpdate_Confs config, int lastProcessedId)
		{
			var searchConditions = new SearchConditionsClass();

			if (config.Conditions != null)
			{
				// Rule conditions are added first, then the object-type and not-deleted
				// conditions; all conditions in the collection are combined, so the order does not
				// change the result.
				var searchConditionsSource = ((MFJsonCollectionAdaptor<SearchConditions, SearchConditionJA, SearchCondition>)config.Conditions).ToApiObject(vault);
				// The API collection is 1-based, so the loop runs from 1 to Count inclusive.
				for (int i = 1; i <= searchConditionsSource.Count; i++)
				{
					searchConditions.Add(-1, searchConditionsSource[i]);
				}
			}

			// Base search conditions
			SearchCondition sconObjType = new SearchConditionClass();
			sconObjType.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectTypeID, null);
			sconObjType.ConditionType = MFConditionType.MFConditionTypeEqual;
			sconObjType.TypedValue.SetValue(MFDataType.MFDatatypeLookup, config.ObjectType.ID);
			searchConditions.Add(-1, sconObjType);

			SearchCondition sconDel = new SearchConditionClass();
			sconDel.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeDeleted, null);
			sconDel.ConditionType = MFConditionType.MFConditionTypeEqual;
			sconDel.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, false);
			searchConditions.Add(-1, sconDel);

			// Cursor condition: skip already processed objects
			if (lastProcessedId > 0)
			{
				SearchCondition condition = new SearchConditionClass();
				condition.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectID, null);
				condition.ConditionType = MFConditionType.MFConditionTypeGreaterThan;
				condition.TypedValue.SetValue(MFDataType.MFDatatypeInteger, lastProcessedId);
				searchConditions.Add(-1, condition);
			}

			return searchConditions;
		}

		/// <summary>
		/// Counts matching objects without processing them.
		/// This is a lightweight operation for dashboard "Update Preview"
		/// that doesn't affect cursor state.
		/// </summary>
		/// <param name="config">The rule configuration</param>
		/// <returns>Number of objects matching the rule's conditions, or -1 on error</returns>
		public int CountMatchingObjects(AutomaticObjectUpdate_Confs config)
			=> CountMatchingObjects(config, out _);

		public int CountMatchingObjects(AutomaticObjectUpdate_Confs config, out string error)
			=> CountMatchingObjects(config, Constants.MaxSearchResults, out error, out _);

		/// <summary>
		/// Count matching objects, stopping once more than <paramref name="maxCount"/> is found.
		/// When capped is true the returned count equals maxCount and the real number is "maxCount or more".
		/// </summary>
		public int CountMatchingObjects(AutomaticObjectUpdate_Confs config, int maxCount, out string error, out bool capped)
		{
			error = null;
			capped = false;
			if (config == null)
			{
				return 0;
			}

			// A maxCount of zero or below counts without a cap, and fetchLimit 0 is passed to the
			// search for that case.
			bool limited = maxCount > 0;
			int cap = limited ? maxCount : Constants.MaxSearchResults;

			try
			{
				// Use the same search conditions but without cursor
				var searchConditions = BuildCursorSearchConditions(config, 0);
				var searchBuilder = new MFSearchBuilder(this.vault, searchConditions);

				int fetchLimit = limited ? cap + 1 : 0; // For limited counts, one beyond the cap proves there are more
				var objectSearchResults = searchBuilder.Find(MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false, fetchLimit);

				if (!(config.FilteringConditions?.Count > 0))
				{
					int roughCount = objectSearchResults.Count;
					// A raw count above the cap is clamped and flagged, so callers see "cap or
					// more"; e.g. 100001 results with cap 100000 return 100000 with capped true.
					if (limited && roughCount > cap) { capped = true; roughCount = cap; }
					logger.Debug($"Rule '{config.Key}' has {roughCount} matching objects.");
					return roughCount;
				}

				int matchingCount = 0;
				var searchPagesFiltered = new SearchResultsPager(this.vault, objectSearchResults, BatchSize);
				foreach (var objVersPage in searchPagesFiltered.GetPages())
				{
					foreach (var objVer in objVersPage)
					{
						if (ConditionFunctionality.CheckConditions(out _, objVer, config.FilteringConditions)) matchingCount++;
						// Stops as soon as the count passes the cap, so the number of objects
						// loaded and checked stays bounded.
						if (limited && matchingCount > cap) { capped = true; break; }
					}
					if (capped) break;
				}

				// Clamps the one-over count from the early exit back down to the cap.
				int clampedCount = limited ? Math.Min(matchingCount, cap) : matchingCount;
				logger.Debug($"Rule '{config.Key}' has {clampedCount} matching objects (after filtering from {objectSearchResults.Count} search results).");
				return clampedCount;
			}
			catch (Exception ex)
			{
				error = ex.Message;
				logger.Error(ex, $"Error counting matching objects for rule '{config.Key}'.");
				return -1;
			}
		}

		/// <summary>
		/// Process all configured rules using cursor-based batching.
		/// Called with the configs from a single ListJSONConfigurations call
		/// (no NVS config reads in the continuation loop). Each rule
		/// advances through its batches until completion or until more
		/// objects remain for a later run.
		/// </summary>
		/// <param name="configs">Rule configurations from the dashboard</param>
		/// <returns>Summary of all rule processing</returns>
		public CursorProcessingSummary ProcessAllRulesWithCursor(List<AutomaticObjectUpdate_Confs> configs, Action<int, string> reportProgress = null)
		{
			var summary = new CursorProcessingSummary();
			var manager = new RuleExecutionManager(this.vault);
			var allStates = manager.GetAllStates();
			var rulesToRun = manager.GetRulesToRun(configs, allStates);
			// Max(1, …) keeps the division below from dividing by zero when no rules are due.
			int totalRules = Math.Max(1, rulesToRun.Count);
			int idx = 0;

			foreach (var (rule, currentState) in rulesToRun)
			{
				idx++;
				// Each rule gets a progress start point inside the 10–80 range; e.g. with 4 rules
				// the starts are 10, 27, 45 and 62.
				int rulePct = 10 + (int)(70.0 * (idx - 1) / totalRules);
				try
				{
					ProcessSingleRulePage(rule, currentState, manager, summary, reportProgress, rulePct);
				}
				catch (Exception ex)
				{
					logger.Error(ex, $"Unexpected error processing rule '{rule.Key}'.");
					summary.Errors.Add($"{rule.Key}: {ex.Message}");
				}
			}

			// Cleanup orphaned states (skip if errors present — safer to keep states)
			if (summary.Errors.Count == 0)
			{
				try
				{
					int cleaned = manager.CleanupOldStates(configs, allStates);
					if (cleaned > 0)
					{
						logger.Info($"Cleaned up {cleaned} old rule execution states.");
					}
				}
				catch (Exception ex)
				{
					logger.Warn($"Failed to cleanup old states: {ex.Message}");
				}
			}

			return summary;
		}

		/// <summary>
		/// Processes a single batch for one rule and updates summary.
		/// </summary>
		private void ProcessSingleRulePage(AutomaticObjectUpdate_Confs config, RuleExecutionState currentState, RuleExecutionManager manager, CursorProcessingSummary summary, Action<int, string> reportProgress = null, int rulePct = 10)
		{
			if (reportProgress != null) reportProgress(rulePct, $"Starting rule '{config.Key}'.");

			while (true)
			{
				var pageResult = ProcessRuleWithCursor(config, currentState, manager, reportProgress, rulePct);

				if (!string.IsNullOrEmpty(pageResult.ErrorMessage))
				{
					summary.Errors.Add($"{config.Key}: {pageResult.ErrorMessage}");
					return;
				}

				summary.TotalObjectsProcessed += pageResult.ObjectsProcessed;
				summary.TotalObjectsUpdated += pageResult.ObjectsUpdated;

				if (pageResult.ObjectsProcessed > 0)
				{
					// Per-batch heartbeat: how far in + the live updated/scanned counters,
					// so the job stays self-explanatory while a big rule grinds through
					// one continuation (instead of a flat percentage).
					if (reportProgress != null) reportProgress(rulePct, $"Rule '{config.Key}': {summary.TotalObjectsUpdated} updated / {summary.TotalObjectsProcessed} scanned");
				}
				else if (pageResult.IsComplete)
				{
					// Nothing to do — don't claim updates the rule never made.
					if (reportProgress != null) reportProgress(rulePct, $"Rule '{config.Key}': no matching objects.");
				}

				if (pageResult.IsComplete)
					return;

				// With more objects left, the rule gives up its turn after a single batch and is
				// counted as in progress, so the remaining batches run in later runs.
				if (pageResult.HasMore)
				{
					summary.RulesInProgress++;
					return;
				}

				// Pass the state returned from processing forward to the next
				// page. Any write after this in ProcessRuleWithCursor calls
				// SaveState(), which bumps NVS version; the next
				// GetState(config.Key) would then fetch the new version and
				// overwrite our cursor with LastProcessedId=0, putting the
				// rule in an infinite first-page loop.
				currentState = pageResult.State;
			}
		}
	}

	// ============================================================
	// SUPPORTING DATA STRUCTURES FOR CURSOR-BASED PROCESSING
	// ============================================================

	public class CursorProcessingResult
	{
		public RuleExecutionState State { get; set; }
		public int ObjectsProcessed { get; set; }
		public int ObjectsUpdated { get; set; }
		public bool HasMore { get; set; }
		public bool IsComplete { get; set; }
		public string ErrorMessage { get; set; }
	}

	public class CursorProcessingSummary
	{
		public List<string> Errors { get; set; } = new List<string>();
		public int RulesInProgress { get; set; }
		public int TotalObjectsProcessed { get; set; }
		public int TotalObjectsUpdated { get; set; }
	}
}
