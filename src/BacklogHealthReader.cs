using MFilesAPI;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.Logging;
using System;
using System.Collections.Generic;

namespace ConsultingPropertyCalculator
{
	/// <summary>
	/// Read-only accessor for the plugin's backlog counters (the hot task queue, the struggling
	/// updates, the retry chain and the dead-letter archive).
	/// </summary>
	public static class BacklogHealthReader
	{
		/// <summary>
		/// Every read below catches and logs its own failures, so the health probe reports partial
		/// counts instead of throwing.
		/// </summary>
		private static readonly ILogger Logger = PcLog.GetLogger(typeof(BacklogHealthReader));

		/// <summary>
		/// Counts the hot-queue entries by task type, the struggling updates among them and the
		/// entries of the dead-letter archive.
		/// </summary>
		public static HotBacklogCounts CountHotBacklog(Vault vault)
		{
			// One queue pass supplies all per-type counts, so they describe the same snapshot.
			var scan = ScanHotQueue(vault);
			// The dead-letter count comes from a separate read and may not match the queue
			// snapshot exactly.
			return new HotBacklogCounts
			{
				HotWaitingCount = scan.WaitingCount,
				HotStrugglingCount = scan.StrugglingCount,
				UpdateCount = scan.UpdateCount,
				CreateCount = scan.CreateCount,
				TransitionCount = scan.TransitionCount,
				OtherCount = scan.OtherCount,
				DeadLetterCount = CountDeadLetter(vault)
			};
		}

		/// <summary>
		/// Collects the objects whose retries have been failing for at least <paramref name="thresholdHours"/>
		/// (in the hot queue or the retry chain) and the dead-lettered objects, grouped by object type.
		/// Each type's list is capped by <paramref name="maxPerType"/>.
		/// </summary>
		public static Dictionary<int, List<int>> CollectStuckObjects(Vault vault, int thresholdHours, int maxPerType)
		{
			// With thresholdHours 24 and now 12:00 UTC, the cutoff is 12:00 the previous day; only
			// failures that started before it count as stuck.
			var cutoff = DateTime.UtcNow.AddHours(-thresholdHours);
			var retryable = new List<(int TypeId, int ObjectId, DateTime? Since)>();

			var scan = ScanHotQueue(vault);
			foreach (var s in scan.Strugglers)
				retryable.Add((s.TypeId, s.ObjectId, s.FirstFailureUtc));

			// Stuck entries awaiting retry (dead-lettered ones are handled separately below).
			try
			{
				// A failed read here drops only the retry-chain entries; the hot-queue strugglers
				// and dead-lettered objects are still reported.
				foreach (var e in OverflowStore.Retry(vault).ReadAllEntries())
					retryable.Add((e.TypeId, e.ObjectId, e.FirstFailureUtc));
			}
			catch (Exception ex) { Logger.Warn($"Failed to read overflow retry chain: {ex.Message}"); }

			return BuildStuckGroups(retryable, ReadDeadLetterIds(vault), cutoff, maxPerType);
		}

		/// <summary>
		/// Pure grouping step. Retryable items count when their first failure is unknown or older than
		/// the cutoff; dead-lettered items always count. Each type's list is capped at <paramref name="maxPerType"/>.
		/// </summary>
		public static Dictionary<int, List<int>> BuildStuckGroups(
			IEnumerable<(int TypeId, int ObjectId, DateTime? Since)> retryable,
			IEnumerable<(int TypeId, int ObjectId)> deadLettered,
			DateTime cutoffUtc,
			int maxPerType)
		{
			var result = new Dictionary<int, List<int>>();
			// Duplicates are skipped, so an object both in the hot queue and in the retry chain is
			// listed once. Once a type reaches the cap, later ids of that type are dropped,
			// including dead-lettered ones.
			void Add(int objType, int objId)
			{
				if (!result.TryGetValue(objType, out var ids))
				{
					ids = new List<int>();
					result[objType] = ids;
				}
				// A maxPerType of zero or less creates empty lists for every type that is seen.
				if (ids.Count < maxPerType && !ids.Contains(objId))
					ids.Add(objId);
			}

			if (retryable != null)
				foreach (var r in retryable)
				{
					// A failure exactly at the cutoff is not yet stuck. An unknown start time is
					// treated as stuck so it is never hidden.
					if (r.Since.HasValue && r.Since.Value >= cutoffUtc)
						continue;
					Add(r.TypeId, r.ObjectId);
				}

			// Dead-lettered items are added after retryable ones, so under the cap, retryable ids
			// are kept first.
			if (deadLettered != null)
				foreach (var d in deadLettered)
					Add(d.TypeId, d.ObjectId);

			return result;
		}

		/// <summary>
		/// Result of a single pass over the hot queue for the health probe: the queued depth plus a
		/// per-task-type breakdown of the existing entries.
		/// </summary>
		public sealed class HotBacklogCounts
		{
			public int HotWaitingCount { get; set; }
			public int HotStrugglingCount { get; set; }
			public int DeadLetterCount { get; set; }
			public int UpdateCount { get; set; }
			public int CreateCount { get; set; }
			public int TransitionCount { get; set; }
			/// <summary>Entries that could not be parsed or whose task type is none of the
			/// ones the breakdown names.</summary>
			public int OtherCount { get; set; }
		}

		private struct HotQueueScan
		{
			public int WaitingCount;
			public int UpdateCount;
			public int CreateCount;
			public int TransitionCount;
			public int OtherCount;
			public int StrugglingCount;
			public List<Struggler> Strugglers;
		}

		public struct Struggler
		{
			public int TypeId;
			public int ObjectId;
			public DateTime? FirstFailureUtc;
		}

		private static HotQueueScan ScanHotQueue(Vault vault)
		{
			HotQueueScan scan = new HotQueueScan { Strugglers = new List<Struggler>() };
			try
			{
				// The trailing 0 is passed through to HotQueueReader.Fetch as given.
				var tasks = HotQueueReader.Fetch(vault, "PropertyCalculatorV3", 0);
				scan.WaitingCount = tasks.WaitingCount;
				// An empty queue returns early, leaving all breakdown counts at zero.
				if (scan.WaitingCount == 0)
					return scan;
				foreach (var t in tasks.Tasks)
				{
					if (!t.IsParsed)
					{
						scan.OtherCount++;
						continue;
					}
					// A task whose type or directive cannot be read is counted as other.
					try
					{
						var task = t.Parsed;
						switch (task.TaskType)
						{
							case "UpdateRelatedObjectNow":
								scan.UpdateCount++;
								var directive = task.Directive;
								// AttemptCount above zero means the update has failed at least
								// once and is being retried.
								if (directive != null && directive.AttemptCount > 0)
								{
									scan.StrugglingCount++;
									scan.Strugglers.Add(new Struggler
									{
										TypeId = directive.ObjectTypeID,
										ObjectId = directive.ObjectID,
										FirstFailureUtc = directive.FirstFailureUtc == default
											? (DateTime?)null
											: directive.FirstFailureUtc
									});
								}
								break;
							case "CreateObjectsBO":
								scan.CreateCount++;
								break;
							case "StateTransitionTask":
								scan.TransitionCount++;
								break;
							default:
								scan.OtherCount++;
								break;
						}
					}
					catch
					{
						scan.OtherCount++;
					}
				}
			}
			catch (Exception ex) { Logger.Warn($"Failed to scan the hot task queue: {ex.Message}"); }
			return scan;
		}

		private static int CountDeadLetter(Vault vault)
		{
			try
			{
				var existing = vault.NamedValueStorageOperations.GetNamedValues(
					MFNamedValueType.MFBackOfficeValue, "MFiles.ConsultingPropertyCalculator.DeadLetter");
				// Each name in the archive is one object key, so the name count equals the number
				// of archived objects.
				return existing.Names.Count;
			}
			catch (Exception ex) { Logger.Warn($"Failed to count dead-letter archive: {ex.Message}"); return 0; }
		}

		private static IEnumerable<(int TypeId, int ObjectId)> ReadDeadLetterIds(Vault vault)
		{
			var ids = new List<(int, int)>();
			try
			{
				var existing = vault.NamedValueStorageOperations.GetNamedValues(
					MFNamedValueType.MFBackOfficeValue, "MFiles.ConsultingPropertyCalculator.DeadLetter");
				foreach (string name in existing.Names)
				{
					// Keys are written as "typeId,objectId" by DeadLetterStore.Record; names in
					// any other form are skipped.
					var parts = name.Split(',');
					if (parts.Length == 2 && int.TryParse(parts[0], out int t) && int.TryParse(parts[1], out int o))
						ids.Add((t, o));
				}
			}
			catch (Exception ex) { Logger.Warn($"Failed to read dead-letter archive: {ex.Message}"); }
			return ids;
		}
	}
}
