using System;
using System.Collections.Generic;
using MFiles.VAF.AppTasks;
using MFilesAPI;

namespace ConsultingPropertyCalculator
{
	/// <summary>
	/// Reads the hot update task queue and deserialises the waiting tasks.
	/// </summary>
	public static class HotQueueReader
	{
		private static readonly MFiles.VAF.Configuration.Logging.ILogger Logger = PcLog.GetLogger(typeof(HotQueueReader));

		/// <summary>
		/// A single task in the queue.
		///
		/// Carries the raw, serialised <see cref="ApplicationTaskInfo"/> always, and a strongly-typed
		/// <see cref="TaskInfo{UpdateObjectTaskDirective}"/> whenever the payload could be
		/// deserialised. A task whose payload cannot be deserialised still appears here with
		/// <see cref="Parsed"/> set to null, so callers can account for it.
		/// </summary>
		public readonly struct HotTask
		{
			public HotTask(ApplicationTaskInfo raw, TaskInfo<UpdateObjectTaskDirective> parsed)
			{
				Raw = raw;
				Parsed = parsed;
			}

			/// <summary>
			/// The task as the app-tasks API reported it.
			/// </summary>
			public ApplicationTaskInfo Raw { get; }

			/// <summary>
			/// The task with its payload deserialised into <see cref="UpdateObjectTaskDirective"/>,
			/// or null when the payload could not be deserialised.
			/// </summary>
			public TaskInfo<UpdateObjectTaskDirective> Parsed { get; }

			/// <summary>
			/// True when the directive could be read, i.e. this task may be acted on.
			/// </summary>
			public bool IsParsed => Parsed != null;
		}

		/// <summary>
		/// The full set of waiting tasks from the hot queue.
		/// </summary>
		public sealed class HotQueueTasks
		{
			public int WaitingCount { get; set; }

			public List<HotTask> Tasks { get; } = new List<HotTask>();
		}

		/// <summary>
		/// Reads every task in the hot queue.
		/// </summary>
		/// <param name="minWaitingToFetch">Skip fetching when the queue is at or below this size. Default 0 fetches whenever the queue is not empty.</param>
		public static HotQueueTasks Fetch(Vault vault, string queueId, int minWaitingToFetch = 0)
		{
			var result = new HotQueueTasks();
			try
			{
				// Only tasks in the waiting state are listed and counted as waiting.
				var taskIds = TaskHelper.GetTaskIDs(vault, queueId, new[] { MFTaskState.MFTaskStateWaiting });
				result.WaitingCount = taskIds == null ? 0 : taskIds.Count;
				// With the default threshold of 0 this fetches whenever at least one task waits;
				// with a threshold of 5, a queue of 5 returns only the count and no tasks.
				if (taskIds == null || result.WaitingCount == 0 || result.WaitingCount <= minWaitingToFetch)
					return result;

				// The COM string collection is copied into a plain list because the task lookup
				// takes a list of ids.
				var rawIds = new List<string>(taskIds.Count);
				foreach (string taskId in taskIds)
					rawIds.Add(taskId);

				foreach (var raw in TaskHelper.GetTasks(vault, rawIds))
				{
					TaskInfo<UpdateObjectTaskDirective> parsed = null;
					try
					{
						parsed = new TaskInfo<UpdateObjectTaskDirective>(raw);
					}
					catch
					{
						// The payload is not our directive. The task is still recorded, with
						// only its metadata, rather than dropped.
					}

					// Every fetched task is added, parsed or not, so the number of tasks matches
					// what the queue returned.
					result.Tasks.Add(new HotTask(raw, parsed));
				}
			}
			catch (Exception ex)
			{
				// A failure anywhere returns whatever was gathered so far; the count may be set
				// while the task list is empty or partial.
				Logger.Warn($"Failed to read the hot task queue '{queueId}': {ex.Message}");
			}

			return result;
		}
	}
}
