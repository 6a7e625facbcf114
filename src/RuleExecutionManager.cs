using System;
using MFilesAPI;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI.Extensions;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace ConsultingPropertyCalculator
{
	/// <summary>
	/// Manages rule execution state including storage, retrieval, and lifecycle.
	/// Uses VaultNamedValueStorage for state storage with CAS for concurrency.
	/// </summary>
	public class RuleExecutionManager
	{
		private readonly Vault vault;
		private readonly ILogger logger;
		private const int CleanupAfterDays = 7;
		private const string StateNvsNamespace = "MFiles.ConsultingPropertyCalculator.RuleExecution";
		private const int StateNvsBaseDelayMs = 1000;
		private const int StateNvsJitterMaxMs = 500;

		public RuleExecutionManager(Vault vault)
		{
			this.vault = vault;
			this.logger = PcLog.GetLogger(typeof(RuleExecutionManager));
		}
		/// <summary>
		/// Encodes "_" before "|" so the "_" inside the inserted "_7C" is not encoded again. For
		/// example, "a_b|c" becomes "a_5Fb_7Cc". A null key gives an empty string.
		/// </summary>
		public static string ToSafeKey(string key)
		{
			// Replace chars that break FormattableStringFactory like '_' and often used in getting value from Routing Revision e.g. {{archiveFile_1}}
			return key?.Replace("_", "_5F").Replace("|", "_7C") ?? "";
		}

		/// <summary>
		/// Reverses ToSafeKey. "_7C" is restored before "_5F", so "a_5Fb_7Cc" returns to "a_b|c". A
		/// null key gives an empty string.
		/// </summary>
		public static string DecodeKey(string safeKey)
		{
			// This restores the original key
			return safeKey?.Replace("_7C", "|").Replace("_5F", "_") ?? "";
		}
		/// <summary>
		/// Finds the original (unsafe) NVS key that matches the given safe key.
		/// The NVS stores keys sanitized (e.g. "_" becomes "_5F"), but ruleKey may be unsanitized.
		/// </summary>
		private static string FindOriginalNvsKey(NamedValues namedValues, string safeKey)
		{
			// Returns null when the decoded key is not present. Callers then treat the rule as
			// having no stored entry.
			if (namedValues == null || string.IsNullOrEmpty(safeKey))
				return null;
			// The caller holds the encoded form, but the entry may have been stored under the
			// decoded form. Decoding lets both spellings reach the same entry.
			string originalKey = DecodeKey(safeKey);
			return namedValues.Contains(originalKey) ? originalKey : null;
		}

		/// <summary>
		/// Gets all active rule execution states from NVS.
		/// Always reads fresh from NVS (no caching) to ensure consistency across VAF instances.
		/// </summary>
		public List<RuleExecutionState> GetAllStates()
		{
			// On a read failure this returns whatever was gathered so far, possibly nothing.
			// Callers cannot tell an empty store from a failed read.
			var states = new List<RuleExecutionState>();

			try
			{
				NamedValues namedValues = vault.NamedValueStorageOperations.GetNamedValues(
					MFNamedValueType.MFConfigurationValues,
					StateNvsNamespace);

				foreach (string key in namedValues.Names)
				{
					string jsonValue = namedValues[key]?.ToString();
					// FromJson returns null for blank or malformed JSON, so unreadable entries are
					// skipped rather than failing the whole read.
					RuleExecutionState state = RuleExecutionState.FromJson(jsonValue);
					if (state != null)
					{
						states.Add(state);
					}
				}
			}
			catch (System.Exception ex)
			{
				logger.Warn($"Failed to read rule execution states from NVS: {ex.Message}");
			}
			return states;
		}

		/// <summary>
		/// Gets the execution state for a specific rule (always reads fresh from NVS).
		/// </summary>
		/// <param name="ruleKey">The rule key (sanitized safe key)</param>
		/// <returns>The state or null if not found</returns>
		public RuleExecutionState GetState(string ruleKey)
		{
			if (string.IsNullOrWhiteSpace(ruleKey))
				return null;

			try
			{
				NamedValues allStates = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValues, StateNvsNamespace);

				// The exact key is tried first. Only when it is absent does the decoded form get
				// looked up.
				if (allStates.Contains(ruleKey))
				{
					string jsonValue = allStates[ruleKey]?.ToString();
					return RuleExecutionState.FromJson(jsonValue);
				}

				// Fallback: the NVS stores sanitized keys (e.g. "_" -> "_5F").
				// If the caller passed the unsanitized key, find the matching entry.
				string originalKey = FindOriginalNvsKey(allStates, ruleKey);
				if (originalKey != null)
				{
					string jsonValue = allStates[originalKey]?.ToString();
					return RuleExecutionState.FromJson(jsonValue);
				}
			}
			catch (System.Exception ex)
			{
				logger.Warn($"Failed to read rule execution state for '{ruleKey}': {ex.Message}");
			}

			return null;
		}

		/// <summary>
		/// Saves the execution state for a rule with CAS (optimistic concurrency) support.
		/// </summary>
		/// <param name="state">The state to save</param>
		/// <returns>True if successful, false otherwise</returns>
		public bool SaveState(RuleExecutionState state)
		{
			if (state == null || string.IsNullOrWhiteSpace(state.Key))
				return false;

			int attempts = 10;
			Random rnd = new Random();

			while (attempts > 0)
			{
				try
				{
					NamedValues current = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValues, StateNvsNamespace);
					// The untouched copy is the comparison baseline for
					// SetNamedValuesIfUnmodified. It must be taken before current is modified.
					NamedValues original = current.Clone();

					string nvsKey = state.Key;
					// If the state is already stored under its decoded key, that entry is
					// overwritten. This avoids adding a second entry under the encoded key.
					if (!current.Contains(state.Key))
					{
						string originalKey = FindOriginalNvsKey(current, state.Key);
						if (originalKey != null)
							nvsKey = originalKey;
					}

					current[nvsKey] = state.ToJson();

					// This call throws if another writer changed the namespace since the read. The
					// catch then re-reads and retries with fresh values.
					vault.NamedValueStorageOperations.SetNamedValuesIfUnmodified(MFNamedValueType.MFConfigurationValues, StateNvsNamespace, current, original);
					return true;
				}
				catch (System.Exception ex)
				{
					// Any exception uses up one of the 10 attempts, not just a concurrency
					// conflict. There are at most 9 waits of 1000 to 1499 ms each, so the worst
					// case is about 13.5 s before giving up.
					attempts--;
					if (attempts == 0)
					{
						logger.Error($"Failed to save rule execution state for '{state.Key}' after retries: {ex.Message}");
						return false;
					}
					// Random jitter spreads out writers that collided at the same moment, so they
					// do not retry in lockstep.
					int jitter = rnd.Next(0, StateNvsJitterMaxMs);
					System.Threading.Thread.Sleep(StateNvsBaseDelayMs + jitter);
				}
			}

			return false;
		}

		/// <summary>
		/// Removes the execution state for a rule.
		/// </summary>
		/// <param name="ruleKey">The rule key</param>
		/// <returns>True if removed, false otherwise</returns>
		public bool RemoveState(string ruleKey)
		{
			if (string.IsNullOrWhiteSpace(ruleKey))
				return false;

			try
			{
				// A missing key returns false without raising an error.
				NamedValues allStates = vault.NamedValueStorageOperations.GetNamedValues(
					MFNamedValueType.MFConfigurationValues,
					StateNvsNamespace);

				string actualNvsKey = allStates.Contains(ruleKey)
					? ruleKey
					: FindOriginalNvsKey(allStates, ruleKey);
				if (actualNvsKey != null)
				{
					Strings keysToRemove = new StringsClass();
					// An index of -1 appends the key to the end of the list.
					keysToRemove.Add(-1, actualNvsKey);
					vault.NamedValueStorageOperations.RemoveNamedValues(MFNamedValueType.MFConfigurationValues, StateNvsNamespace, keysToRemove);
					return true;
				}
			}
			catch (System.Exception ex)
			{
				logger.Warn($"Failed to remove rule execution state for '{ruleKey}': {ex.Message}");
			}

			return false;
		}

		/// <summary>
		/// Saves multiple execution states in a single NVS write operation.
		/// More efficient than calling SaveState individually when multiple states need saving.
		/// </summary>
		/// <param name="states">The states to save</param>
		/// <returns>True if successful, false otherwise</returns>
		public bool SaveStates(IEnumerable<RuleExecutionState> states)
		{
			// Null or key-less states are dropped before writing. An empty or null input counts as
			// success, and no write happens.
			var statesList = states?.Where(s => s != null && !string.IsNullOrWhiteSpace(s.Key)).ToList();
			if (statesList == null || statesList.Count == 0)
				return true;

			int attempts = 10;
			Random rnd = new Random();

			while (attempts > 0)
			{
				try
				{
					NamedValues current = vault.NamedValueStorageOperations.GetNamedValues(
						MFNamedValueType.MFConfigurationValues,
						StateNvsNamespace);
					NamedValues original = current.Clone();

					foreach (var state in statesList)
					{
						// As in SaveState, a state already stored under its decoded key overwrites
						// that entry. All states go out in one conditional write, so either all of
						// them are stored or none are.
						string nvsKey = current.Contains(state.Key) ? state.Key : FindOriginalNvsKey(current, state.Key) ?? state.Key;
						current[nvsKey] = state.ToJson();
					}

					vault.NamedValueStorageOperations.SetNamedValuesIfUnmodified(
						MFNamedValueType.MFConfigurationValues,
						StateNvsNamespace,
						current,
						original);

					return true;
				}
				catch (System.Exception ex)
				{
					attempts--;
					if (attempts == 0)
					{
						logger.Error($"Failed to bulk-save {statesList.Count} rule execution state(s) after retries: {ex.Message}");
						return false;
					}
					int jitter = rnd.Next(0, StateNvsJitterMaxMs);
					System.Threading.Thread.Sleep(StateNvsBaseDelayMs + jitter);
				}
			}

			return false;
		}

		/// <summary>
		/// Gets the rules that need to run, reading the current states from NVS.
		/// </summary>
		/// <param name="configs">The current flat list of configurations</param>
		/// <returns>Tuple of (config, state) for rules that need to run</returns>
		public List<(AutomaticObjectUpdate_Confs config, RuleExecutionState state)> GetRulesToRun(
			List<AutomaticObjectUpdate_Confs> configs)
		{
			return GetRulesToRun(configs, GetAllStates());
		}

		/// <summary>
		/// Gets the rules that need to run based on their current state and the configuration.
		/// Takes a pre-loaded states list to avoid redundant NVS reads when online configs are
		/// already available.
		/// States carry their own RunningConfigJson snapshot.
		/// </summary>
		/// <param name="configs">The current flat list of configurations (used to match by key for status/schedule checks)</param>
		/// <param name="states">Pre-loaded execution states</param>
		/// <returns>Tuple of (config, state) for rules that need to run</returns>
		public List<(AutomaticObjectUpdate_Confs config, RuleExecutionState state)> GetRulesToRun(
			List<AutomaticObjectUpdate_Confs> configs,
			List<RuleExecutionState> states)
		{
			var result = new List<(AutomaticObjectUpdate_Confs config, RuleExecutionState state)>();
			states = states ?? new List<RuleExecutionState>();

			// Config keys must be unique, because ToDictionary throws on a duplicate key.
			var configsByKey = (configs ?? new List<AutomaticObjectUpdate_Confs>())
				.Where(c => c != null && !string.IsNullOrWhiteSpace(c.Key))
				.ToDictionary(c => c.Key, c => c);

			foreach (var state in states)
			{
				bool needsToRun = false;

				switch (state.Status)
				{
					case RuleExecutionStatus.InProgress:
						// Already running - continue
						needsToRun = true;
						break;

					case RuleExecutionStatus.Paused:
						// Check if pause has expired
						if (!state.PausedUntilUtc.HasValue || DateTime.UtcNow >= state.PausedUntilUtc.Value)
						{
							needsToRun = true;
						}
						break;

					case RuleExecutionStatus.Completed:
						// Check if recurring rule should start new cycle
						AutomaticObjectUpdate_Confs config;
						// A completed rule whose config is no longer in the list never starts a
						// new cycle.
						if (configsByKey.TryGetValue(state.Key, out config))
						{
							if (config.RecurringUpdate && IsScheduledToRun(config, state.LastCompletedUtc))
							{
								needsToRun = true;
								logger.Debug($"Recurring rule '{state.Key}' is scheduled to start new cycle.");
							}
						}
						break;

					case RuleExecutionStatus.Stopped:
						// Stopped rules must never restart automatically
						needsToRun = false;
						break;
				}

				if (needsToRun)
				{
					AutomaticObjectUpdate_Confs configToRun = null;

					// For rules already started (InProgress/Paused), use the snapshot from NVS.
					// For Completed+recurring, use the current config from the flat list.
					if (state.Status == RuleExecutionStatus.InProgress || state.Status == RuleExecutionStatus.Paused)
					{
						configToRun = state.GetRunningConfig();
						if (configToRun == null)
						{
							// Fallback: find in passed configs
							configsByKey.TryGetValue(state.Key, out configToRun);
						}
					}
					else
					{
						// For Completed+recurring, use the current config
						AutomaticObjectUpdate_Confs currentConfig;
						if (configsByKey.TryGetValue(state.Key, out currentConfig))
						{
							configToRun = currentConfig;
						}
					}

					// A due rule with no usable config is logged and left out of the result. Its
					// state is not changed.
					if (configToRun != null)
					{
						result.Add((configToRun, state));
						logger.Debug($"Rule '{state.Key}' will run (NVS status: {state.Status}).");
					}
					else
					{
						logger.Warn($"Rule '{state.Key}' has NVS state but no matching config found. Skipping.");
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Checks if a rule is scheduled to run based on its schedule settings.
		/// </summary>
		private bool IsScheduledToRun(AutomaticObjectUpdate_Confs config, DateTime? lastCompletedUtc)
		{
			// A rule that has never completed counts as due.
			if (!lastCompletedUtc.HasValue)
				return true;

			switch (config.ScheduleType)
			{
				case ScheduleType.EveryXHours:
					// A non-positive interval counts as always due. For example, with
					// RepeatEveryHours = 6 and a completion at 10:00 UTC, the rule is not due at
					// 15:59 and is due at 16:00.
					if (config.RepeatEveryHours <= 0)
						return true;
					TimeSpan elapsed = DateTime.UtcNow - lastCompletedUtc.Value;
					return elapsed.TotalHours >= config.RepeatEveryHours;

				case ScheduleType.Cron:
					// A blank cron expression counts as always due.
					if (string.IsNullOrWhiteSpace(config.CronExpression))
						return true;
					return CronScheduler.ShouldRunNow(config.CronExpression, lastCompletedUtc, DateTime.UtcNow);

				// Any other schedule type counts as always due.
				default:
					return true;
			}
		}

		/// <summary>
		/// Cleans up old execution states, reading the current states from NVS.
		/// </summary>
		/// <param name="configs">Current configurations (used to identify orphaned states)</param>
		/// <returns>Number of states cleaned up</returns>
		public int CleanupOldStates(List<AutomaticObjectUpdate_Confs> configs)
		{
			return CleanupOldStates(configs, GetAllStates());
		}

		/// <summary>
		/// Cleans up old execution states for rules that no longer exist in the flat list configs
		/// and have been completed/stopped for too long.
		/// </summary>
		/// <param name="configs">Current configurations (used to identify orphaned states)</param>
		/// <param name="states">Pre-loaded execution states</param>
		/// <returns>Number of states cleaned up</returns>
		public int CleanupOldStates(List<AutomaticObjectUpdate_Confs> configs, List<RuleExecutionState> states)
		{
			int cleanedUp = 0;
			var configKeys = new HashSet<string>(
				configs
					.Where(c => c != null && !string.IsNullOrWhiteSpace(c.Key))
					.Select(c => c.Key)
			);

			states = states ?? new List<RuleExecutionState>();
			// States older than 7 days are candidates. For example, if it is now the 10th, a state
			// last touched on the 2nd qualifies, but one touched on the 4th does not.
			DateTime cutoffDate = DateTime.UtcNow.AddDays(-CleanupAfterDays);

			foreach (var state in states)
			{
				bool shouldRemove = false;

				// Check if rule config no longer exists in flat list
				if (!configKeys.Contains(state.Key))
				{
					if (state.Status == RuleExecutionStatus.Completed || state.Status == RuleExecutionStatus.Stopped)
					{
						// A stopped rule that never completed is aged from its start time.
						DateTime lastUpdate = state.LastCompletedUtc ?? state.StartedUtc;
						if (lastUpdate < cutoffDate)
						{
							shouldRemove = true;
						}
					}
				}

				if (shouldRemove)
				{
					// Each removal does its own NVS read and write. A failed removal is not
					// counted.
					if (RemoveState(state.Key))
					{
						cleanedUp++;
						logger.Info($"Cleaned up old rule execution state: '{state.Key}' (status {state.Status}).");
					}
				}
			}

			return cleanedUp;
		}

		/// <summary>
		/// Gets a summary of all rule statuses for the dashboard.
		/// </summary>
		/// <param name="configs">Current configurations</param>
		/// <returns>List of status info</returns>
		public List<RuleStatusInfo> GetStatusSummary(List<AutomaticObjectUpdate_Confs> configs)
		{
			var summary = new List<RuleStatusInfo>();
			var states = GetAllStates();
			// State keys must be unique, because ToDictionary throws on a duplicate key.
			var stateMap = states.ToDictionary(s => s.Key, s => s);

			var configKeyMap = configs
				.Where(c => c != null && !string.IsNullOrWhiteSpace(c.Key))
				.ToDictionary(c => c.Key, c => c);

			// Add info for all existing configs
			foreach (var config in configs.Where(c => c != null && !string.IsNullOrWhiteSpace(c.Key)))
			{
				var info = new RuleStatusInfo
				{
					Key = config.Key,
					Name = config.Name ?? config.Key,
					IsActivated = true, // Simplified: presence in list means activated
					IsRecurring = config.RecurringUpdate,
				};

				RuleExecutionState state;
				if (stateMap.TryGetValue(config.Key, out state))
				{
					info.Status = state.Status;
					info.LastProcessedId = state.LastProcessedId;
					info.TotalProcessed = state.TotalProcessed;
					info.StartedUtc = state.StartedUtc;
					info.LastCompletedUtc = state.LastCompletedUtc;
					info.PausedUntilUtc = state.PausedUntilUtc;
				}
				else
				{
					// A null status is displayed as "Not started".
					info.Status = null;
				}

				summary.Add(info);
			}

			// Add info for orphaned states (configs that no longer exist in the flat list)
			foreach (var state in states.Where(s => s.Status == RuleExecutionStatus.InProgress || s.Status == RuleExecutionStatus.Paused))
			{
				if (!summary.Any(r => r.Key == state.Key))
				{
					summary.Add(new RuleStatusInfo
					{
						Key = state.Key,
						Name = state.Name ?? state.Key,
						IsActivated = false,
						IsRecurring = false,
						Status = state.Status,
						LastProcessedId = state.LastProcessedId,
						TotalProcessed = state.TotalProcessed,
						StartedUtc = state.StartedUtc,
					});
				}
			}

			return summary;
		}
	}

	/// <summary>
	/// Status information for display purposes.
	/// </summary>
	public class RuleStatusInfo
	{
		public string Key { get; set; }
		public string Name { get; set; }
		public bool IsActivated { get; set; }
		public bool IsRecurring { get; set; }
		public RuleExecutionStatus? Status { get; set; }
		public int LastProcessedId { get; set; }
		public int TotalProcessed { get; set; }
		public DateTime? StartedUtc { get; set; }
		public DateTime? LastCompletedUtc { get; set; }
		public DateTime? PausedUntilUtc { get; set; }

		/// <summary>
		/// Gets a human-readable status string.
		/// </summary>
		public string GetStatusText()
		{
			if (!Status.HasValue)
				return "Not started";

			switch (Status.Value)
			{
				case RuleExecutionStatus.InProgress:
					return string.Format("In Progress ({0} processed)", TotalProcessed);
				case RuleExecutionStatus.Completed:
					if (LastCompletedUtc.HasValue)
					{
						var elapsed = DateTime.UtcNow - LastCompletedUtc.Value;
						if (elapsed.TotalMinutes < 60)
							return string.Format("Completed ({0}m ago)", (int)elapsed.TotalMinutes);
						if (elapsed.TotalHours < 24)
							return string.Format("Completed ({0}h ago)", (int)elapsed.TotalHours);
						return string.Format("Completed ({0}d ago)", (int)elapsed.TotalDays);
					}
					return "Completed";
				case RuleExecutionStatus.Paused:
					if (PausedUntilUtc.HasValue)
					{
						var remaining = PausedUntilUtc.Value - DateTime.UtcNow;
						if (remaining.TotalMinutes > 0)
							return string.Format("Paused ({0}h {1}m remaining)", (int)remaining.TotalHours, remaining.Minutes);
					}
					return "Paused";
				case RuleExecutionStatus.Stopped:
					return "Stopped";
				default:
					return "Unknown";
			}
		}
	}

	/// <summary>
	/// Represents the execution state of a rule.
	/// Stored in VaultNamedValueStorage with CAS support.
	/// </summary>
	[System.Runtime.Serialization.DataContract]
	public class RuleExecutionState
	{
		/// <summary>
		/// Timestamp of when the rule was started.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public DateTime StartedUtc { get; set; } = DateTime.UtcNow;

		[System.Runtime.Serialization.DataMember]
		public string Key { get; set; }

		[System.Runtime.Serialization.DataMember]
		public string Name { get; set; }

		[System.Runtime.Serialization.DataMember]
		public RuleExecutionStatus Status { get; set; }

		[System.Runtime.Serialization.DataMember]
		public int LastProcessedId { get; set; }

		[System.Runtime.Serialization.DataMember]
		public int TotalProcessed { get; set; }

		[System.Runtime.Serialization.DataMember]
		public int TotalSkipped { get; set; }

		[System.Runtime.Serialization.DataMember]
		public int TotalSearched { get; set; }

		[System.Runtime.Serialization.DataMember]
		public DateTime? LastCompletedUtc { get; set; }

		[System.Runtime.Serialization.DataMember]
		public DateTime? PausedUntilUtc { get; set; }

		/// <summary>
		/// JSON snapshot of the configuration at the time the rule started.
		/// Used to execute the rule with the exact config it was started with,
		/// preventing config changes from bleeding into running rules.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public string RunningConfigJson { get; set; }

		/// <summary>
		/// The object type ID, used to check live object count from the vault.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public int ObjectTypeId { get; set; }

		[System.Runtime.Serialization.DataMember]
		public bool TriggerMode { get; set; }

		/// <summary>
		/// Estimated matching-object count from the last pre-calculation.
		/// Null if never estimated.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public int? EstimatedObjectCount { get; set; }

		/// <summary>
		/// UTC timestamp of the last object-count estimate.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public DateTime? EstimatedAtUtc { get; set; }

		/// <summary>
		/// True when the rule's state is marked for deletion.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public bool PendingDeletion { get; set; }

		/// <summary>
		/// Serializes this state to a JSON string.
		/// </summary>
		public string ToJson()
		{
			return Newtonsoft.Json.JsonConvert.SerializeObject(this);
		}

		/// <summary>
		/// Parses JSON string to RuleExecutionState.
		/// </summary>
		public static RuleExecutionState FromJson(string json)
		{
			if (string.IsNullOrWhiteSpace(json))
				return null;

			try
			{
				return Newtonsoft.Json.JsonConvert.DeserializeObject<RuleExecutionState>(json);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Creates a new state for a rule from a config (for Start operation).
		/// </summary>
		public static RuleExecutionState FromConfig(AutomaticObjectUpdate_Confs config)
		{
			if (config == null || string.IsNullOrWhiteSpace(config.Key))
				return null;

			// The config is serialized here, so the state carries its own snapshot of the config
			// it started with.
			return new RuleExecutionState
			{
				Key = config.Key,
				Name = config.Name ?? config.Key,
				Status = RuleExecutionStatus.InProgress,
				LastProcessedId = 0,
				TotalProcessed = 0,
				StartedUtc = DateTime.UtcNow,
				ObjectTypeId = config.ObjectType?.ID ?? 0,
				TriggerMode = config.TriggerMode,
				RunningConfigJson = Newtonsoft.Json.JsonConvert.SerializeObject(config),
			};
		}

		/// <summary>
		/// Creates a new state for a rule from config in Stopped status.
		/// </summary>
		public static RuleExecutionState CreateStopped(AutomaticObjectUpdate_Confs config)
		{
			if (config == null || string.IsNullOrWhiteSpace(config.Key))
				return null;

			return new RuleExecutionState
			{
				Key = config.Key,
				Name = config.Name ?? config.Key,
				Status = RuleExecutionStatus.Stopped,
				LastProcessedId = 0,
				TotalProcessed = 0,
				TotalSkipped = 0,
				TotalSearched = 0,
				ObjectTypeId = config.ObjectType?.ID ?? 0,
				TriggerMode = config.TriggerMode,
				RunningConfigJson = Newtonsoft.Json.JsonConvert.SerializeObject(config),
			};
		}

		/// <summary>
		/// Starts the rule, resetting to beginning.
		/// </summary>
		public void Start()
		{
			Status = RuleExecutionStatus.InProgress;
			LastProcessedId = 0;
			TotalProcessed = 0;
			TotalSkipped = 0;
			TotalSearched = 0;
			StartedUtc = DateTime.UtcNow;
			PausedUntilUtc = null;
		}

		/// <summary>
		/// Stops the rule.
		/// Only resets counters if the rule hasn't already completed, so the
		/// completion counts are preserved for status/restart logic.
		/// </summary>
		public void Stop()
		{
			// Counts from a completed run are kept, so status can still show them. Only the resume
			// position is reset in every case.
			bool wasAlreadyCompleted = Status == RuleExecutionStatus.Completed;
			Status = RuleExecutionStatus.Stopped;
			LastProcessedId = 0;
			if (!wasAlreadyCompleted)
			{
				TotalProcessed = 0;
				TotalSkipped = 0;
				TotalSearched = 0;
			}
			PausedUntilUtc = null;
		}

		/// <summary>
		/// Deserializes the config snapshot from RunningConfigJson.
		/// </summary>
		public AutomaticObjectUpdate_Confs GetRunningConfig()
		{
			if (string.IsNullOrWhiteSpace(RunningConfigJson))
				return null;
			try
			{
				return Newtonsoft.Json.JsonConvert.DeserializeObject<AutomaticObjectUpdate_Confs>(RunningConfigJson);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Marks the rule as completed.
		/// </summary>
		public void MarkCompleted()
		{
			Status = RuleExecutionStatus.Completed;
			LastCompletedUtc = DateTime.UtcNow;
			// Counters are left as they are so the completed totals stay visible. Only the resume
			// position is cleared.
			LastProcessedId = 0; // Reset for next run
		}

		/// <summary>
		/// Pauses the rule until the specified duration from now.
		/// </summary>
		public void Pause(TimeSpan duration)
		{
			Status = RuleExecutionStatus.Paused;
			// Passing a negative or zero duration gives an end time that has already passed.
			// GetRulesToRun will then pick the rule up on its next pass.
			PausedUntilUtc = DateTime.UtcNow.Add(duration);
		}

		/// <summary>
		/// Resumes the rule if it was paused.
		/// </summary>
		public void Resume()
		{
			// Resume has no effect unless the status is Paused, so it cannot revive a Stopped or
			// Completed rule.
			if (Status == RuleExecutionStatus.Paused)
			{
				Status = RuleExecutionStatus.InProgress;
				PausedUntilUtc = null;
			}
		}

		/// <summary>
		/// Resets the rule for a new recurring cycle.
		/// </summary>
		public void StartNewCycle()
		{
			// This has the same effect as Start. It is kept separate so recurring restarts can be
			// told apart from manual starts in calling code.
			Status = RuleExecutionStatus.InProgress;
			LastProcessedId = 0;
			TotalProcessed = 0;
			TotalSkipped = 0;
			TotalSearched = 0;
			StartedUtc = DateTime.UtcNow;
			PausedUntilUtc = null;
		}
	}
}
