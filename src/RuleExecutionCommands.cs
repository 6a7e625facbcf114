using System;
using System.Collections.Generic;
using System.Linq;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Domain;
using MFilesAPI;
using Newtonsoft.Json;

namespace ConsultingPropertyCalculator
{
	/// <summary>
	/// Creates dynamic domain commands for rule execution lifecycle management.
	/// Commands are namespaced with rule keys for dynamic action handling.
	/// </summary>
	public static class RuleExecutionCommands
	{
		/// <summary>
		/// Held in a static field, so every command built by CreateAllCommands shares the app
		/// passed by the most recent call; it may be null, which is why callers use _app?.
		/// </summary>
		private static VaultApplication _app;

		/// <summary>
		/// Command IDs built from these prefixes take the form "prefix|key" (Pause adds "|hours"),
		/// and ParseInput matches on "prefix|". A '|' inside a key would split it, so keys must not
		/// contain one.
		/// </summary>
		public const string StartRuleCommandId = "__StartRule";
		public const string PauseRuleCommandId = "__PauseRule";
		public const string ResumeRuleCommandId = "__ResumeRule";
		public const string StopRuleCommandId = "__StopRule";
		public const string CancelRuleCommandId = "__CancelRule";
		public const string UpdatePreviewCommandId = "__UpdatePreview";
		public const string GetRuleStatusCommandId = "__GetRuleStatus";

		#region Private Helper Types

		private class RuleStatusResult
		{
			[JsonProperty("rules")]
			public List<RuleStatusEntry> Rules { get; set; } = new List<RuleStatusEntry>();

			[JsonProperty("error")]
			public string Error { get; set; }
		}

		private class RuleStatusEntry
		{
			[JsonProperty("key")]
			public string Key { get; set; }

			[JsonProperty("name")]
			public string Name { get; set; }

			[JsonProperty("status")]
			public string Status { get; set; }

			[JsonProperty("lastProcessedId")]
			public int LastProcessedId { get; set; }

			[JsonProperty("totalProcessed")]
			public int TotalProcessed { get; set; }

			[JsonProperty("startedUtc")]
			public string StartedUtc { get; set; }

			[JsonProperty("lastCompletedUtc")]
			public string LastCompletedUtc { get; set; }

			[JsonProperty("pausedUntilUtc")]
			public string PausedUntilUtc { get; set; }

			[JsonProperty("isRecurring")]
			public bool IsRecurring { get; set; }
		}

		private class RuleKeyInput
		{
			[JsonProperty("key")]
			public string Key { get; set; }
		}

		private class PauseRuleInput
		{
			[JsonProperty("key")]
			public string Key { get; set; }

			[JsonProperty("hours")]
			public int Hours { get; set; }
		}

		#endregion

		/// <summary>
		/// Creates all rule execution commands for the dashboard.
		/// </summary>
		public static IEnumerable<CustomDomainCommand> CreateAllCommands(MFilesAPI.Vault vault, VaultApplication app = null)
		{
			// Because this is an iterator, this assignment runs only when the caller starts
			// enumerating, not when CreateAllCommands is called.
			_app = app;
			
			var manager = new RuleExecutionManager(vault);
			var states = manager.GetAllStates();

			foreach (var state in states)
			{
				// Blank keys are skipped because they would produce IDs like "__StartRule|", and
				// ParseInput rejects an empty key segment.
				if (string.IsNullOrWhiteSpace(state.Key)) continue;
				// The command ID carries the safe form of the key, and handlers look the rule up
				// by whatever key they parse from the ID. Lookup therefore only succeeds if
				// GetState accepts that same form.
				var safeKey = RuleExecutionManager.ToSafeKey(state.Key);
				var ruleName = state.Name ?? state.Key;

				yield return CreateStartCommandForRule(safeKey, ruleName);
				yield return CreateStopCommandForRule(safeKey, ruleName);
				yield return CreatePauseCommandForRule(safeKey, ruleName);
				yield return CreateResumeCommandForRule(safeKey, ruleName);
				// Cancel is never emitted here, so CancelRule is reachable only through a JSON
				// input parameter and never through an encoded command ID.
				yield return CreateUpdatePreviewCommandForRule(safeKey, ruleName);
			}

			// The GetRuleStatus and CancelRule commands don't need a specific rule key
			yield return CreateGetStatusCommand();
			yield return CreateCommand(CancelRuleCommandId, "Cancel Rule", "Removes a rule's execution state; it starts fresh on its next run", CancelRule);
		}

		/// <summary>
		/// Creates a single custom domain command with common properties set.
		/// </summary>
		private static CustomDomainCommand CreateCommand(string id, string displayName, string helpText,
			Action<IConfigurationRequestContext, ClientOperations> execute)
		{
			// An empty Locations list means the command is not placed anywhere by default, so the
			// dashboard must call it by ID.
			return new CustomDomainCommand
			{
				ID = id,
				DisplayName = displayName,
				HelpText = helpText,
				Locations = new List<MFiles.VAF.Configuration.Interfaces.Domain.ICommandLocation>(),
				Execute = execute
			};
		}

		#region Command Creation Helpers

		/// <summary>
		/// Creates a rule-specific Start command with namespaced ID: __StartRule|key
		/// </summary>
		private static CustomDomainCommand CreateStartCommandForRule(string ruleKey, string ruleName)
		{
			return CreateCommand(
				id: $"{StartRuleCommandId}|{ruleKey}",
				displayName: $"Start {ruleName}",
				helpText: $"Starts rule '{ruleName}'",
				execute: StartRule
			);
		}

		/// <summary>
		/// Creates a rule-specific Update Preview command: __UpdatePreview|key
		/// </summary>
		private static CustomDomainCommand CreateUpdatePreviewCommandForRule(string ruleKey, string ruleName)
		{
			return CreateCommand(
				id: $"{UpdatePreviewCommandId}|{ruleKey}",
				displayName: $"Update Preview for {ruleName}",
				helpText: $"Calculates estimated object count for rule '{ruleName}'",
				execute: UpdatePreview
			);
		}

		/// <summary>
		/// Creates a rule-specific Stop command with namespaced ID: __StopRule|key
		/// </summary>
		private static CustomDomainCommand CreateStopCommandForRule(string ruleKey, string ruleName)
		{
			return CreateCommand(
				id: $"{StopRuleCommandId}|{ruleKey}",
				displayName: $"Stop {ruleName}",
				helpText: $"Stops rule '{ruleName}'",
				execute: StopRule
			);
		}

		/// <summary>
		/// Creates a rule-specific Pause command with namespaced ID: __PauseRule|key|24
		/// Default pause duration is 24 hours.
		/// </summary>
		private static CustomDomainCommand CreatePauseCommandForRule(string ruleKey, string ruleName)
		{
			// The trailing "|24" is parsed by ParseInput as the hours value. Changing it changes
			// the pause length, but the help text still says 24.
			return CreateCommand(
				id: $"{PauseRuleCommandId}|{ruleKey}|24",
				displayName: $"Pause {ruleName}",
				helpText: $"Pauses rule '{ruleName}' for 24 hours",
				execute: PauseRule
			);
		}

		/// <summary>
		/// Creates a rule-specific Resume command with namespaced ID: __ResumeRule|key
		/// </summary>
		private static CustomDomainCommand CreateResumeCommandForRule(string ruleKey, string ruleName)
		{
			return CreateCommand(
				id: $"{ResumeRuleCommandId}|{ruleKey}",
				displayName: $"Resume {ruleName}",
				helpText: $"Resumes rule '{ruleName}'",
				execute: ResumeRule
			);
		}

		/// <summary>
		/// Creates the generic Get Rule Status command (no rule key needed).
		/// </summary>
		public static CustomDomainCommand CreateGetStatusCommand()
		{
			return CreateCommand(
				id: GetRuleStatusCommandId,
				displayName: "Get Rule Status",
				helpText: "Gets the current status of all rule executions",
				execute: GetRuleStatus
			);
		}

		#endregion

		#region Pause/Resume Commands

		/// <summary>
		/// Pauses a rule for a specified duration.
		/// </summary>
		private static void PauseRule(IConfigurationRequestContext context, ClientOperations clientOps)
		{
			try
			{
				var input = ParseInput<PauseRuleInput>(context);
				// debugInfo is built before validation so the error message can show what was
				// parsed, including a null result.
				var debugInfo = input != null ? $"Parsed input: key='{input.Key}', hours={input.Hours}" : "Input is null";
				if (input == null || string.IsNullOrWhiteSpace(input.Key))
				{
					clientOps.ShowMessage("Error: Rule key is required. Debug: " + debugInfo);
					return;
				}

				var manager = new RuleExecutionManager(context.Vault);
				var state = manager.GetState(input.Key);
				
				if (state == null)
				{
					clientOps.ShowMessage($"Rule '{input.Key}' not found in NVS. Check NVS Browser for actual keys.");
					return;
				}

				// Zero or negative hours fall back to 24. Input without a "hours" property
				// deserializes to 0 and so also gets 24.
				var hours = input.Hours > 0 ? input.Hours : 24;
				state.Pause(TimeSpan.FromHours(hours));

				if (manager.SaveState(state))
				{
					clientOps.ShowMessage($"Rule '{input.Key}' paused for {hours} hours.\n\n" +
						"Note: If a batch is currently being processed, it will complete before the pause takes effect (typically within a few minutes).");
					clientOps.RefreshDashboardWithFreshData(context.Vault);
				}
				else
				{
					clientOps.ShowMessage("Failed to save state. Please try again.");
				}
			}
			catch (Exception ex)
			{
				clientOps.ShowMessage($"Error pausing rule: {ex.Message}");
			}
		}

		/// <summary>
		/// Resumes a paused rule.
		/// </summary>
		private static void ResumeRule(IConfigurationRequestContext context, ClientOperations clientOps)
		{
			try
			{
				var input = ParseInput<RuleKeyInput>(context);
				if (input == null || string.IsNullOrWhiteSpace(input.Key))
				{
					clientOps.ShowMessage("Error: Rule key is required.");
					return;
				}

				var manager = new RuleExecutionManager(context.Vault);
				var state = manager.GetState(input.Key);
				
				if (state == null)
				{
					clientOps.ShowMessage($"Rule '{input.Key}' not found.");
					return;
				}

				// Only a Paused rule can be resumed. Every other status is reported back to the
				// user unchanged and nothing is saved.
				if (state.Status != RuleExecutionStatus.Paused)
				{
					clientOps.ShowMessage($"Rule '{input.Key}' is not paused (status: {state.Status}).");
					return;
				}

				state.Resume();

				if (manager.SaveState(state))
				{
					clientOps.ShowMessage($"Rule '{input.Key}' resumed.");
					clientOps.RefreshDashboardWithFreshData(context.Vault);
				}
				else
				{
					clientOps.ShowMessage("Failed to save state. Please try again.");
				}
			}
			catch (Exception ex)
			{
				clientOps.ShowMessage($"Error resuming rule: {ex.Message}");
			}
		}

		#endregion

		#region Cancel Commands

		/// <summary>
		/// Cancels a rule - removes the NVS state.
		/// </summary>
		private static void CancelRule(IConfigurationRequestContext context, ClientOperations clientOps)
		{
			try
			{
				var input = ParseInput<RuleKeyInput>(context);
				if (input == null || string.IsNullOrWhiteSpace(input.Key))
				{
					clientOps.ShowMessage("Error: Rule key is required.");
					return;
				}

				var manager = new RuleExecutionManager(context.Vault);
				var state = manager.GetState(input.Key);
				
				if (state == null)
				{
					clientOps.ShowMessage($"Rule '{input.Key}' not found or already cancelled.");
					return;
				}

				// The key is removed exactly as the user supplied it. The lookup above succeeded
				// with that key, so both calls use the same form.
				if (manager.RemoveState(input.Key))
				{
					clientOps.ShowMessage($"Rule '{input.Key}' cancelled. It will start fresh on next run.");
					clientOps.RefreshDashboardWithFreshData(context.Vault);
				}
				else
				{
					clientOps.ShowMessage("Failed to cancel rule. Please try again.");
				}
			}
			catch (Exception ex)
			{
				clientOps.ShowMessage($"Error cancelling rule: {ex.Message}");
			}
		}

		#endregion

		#region Start Commands

		/// <summary>
		/// Starts a rule - sets status to Running and triggers an update run.
		/// </summary>
		private static void StartRule(IConfigurationRequestContext context, ClientOperations clientOps)
		{
			try
			{
				var input = ParseInput<RuleKeyInput>(context);
				if (input == null || string.IsNullOrWhiteSpace(input.Key))
				{
					clientOps.ShowMessage("Error: Rule key is required.");
					return;
				}

				var manager = new RuleExecutionManager(context.Vault);
				var state = manager.GetState(input.Key);
				
				if (state == null)
				{
					clientOps.ShowMessage($"Rule '{input.Key}' not found.");
					return;
				}

				// A second start of a Running rule is refused, so Start() is never applied twice
				// and any progress already in state is kept.
				if (state.Status == RuleExecutionStatus.InProgress)
				{
					clientOps.ShowMessage($"Rule '{input.Key}' is already running.");
					return;
				}

				state.Start();

				if (manager.SaveState(state))
				{
					// Proactively notify the background service so it picks up the new state without waiting for its next poll
					_app?.TriggerAutomaticUpdateRun(context.Vault);
					clientOps.ShowMessage($"Rule '{input.Key}' started and an update run has been triggered immediately.");
					clientOps.RefreshDashboardWithFreshData(context.Vault);
				}
				else
				{
					clientOps.ShowMessage("Failed to start rule. Please try again.");
				}
			}
			catch (Exception ex)
			{
				clientOps.ShowMessage($"Error starting rule: {ex.Message}");
			}
		}

		#endregion

		#region Stop Commands

		/// <summary>
		/// Stops a rule gracefully - sets status to Stopped, preserving state for potential resume.
		/// </summary>
		private static void StopRule(IConfigurationRequestContext context, ClientOperations clientOps)
		{
			try
			{
				var input = ParseInput<RuleKeyInput>(context);
				if (input == null || string.IsNullOrWhiteSpace(input.Key))
				{
					clientOps.ShowMessage("Error: Rule key is required.");
					return;
				}

				var manager = new RuleExecutionManager(context.Vault);
				var state = manager.GetState(input.Key);
				
				if (state == null)
				{
					clientOps.ShowMessage($"Rule '{input.Key}' not found.");
					return;
				}

				if (state.Status == RuleExecutionStatus.Stopped)
				{
					clientOps.ShowMessage($"Rule '{input.Key}' is already stopped.");
					return;
				}

				// If pending deletion, actually remove it now since user explicitly stopped
				if (state.PendingDeletion)
				{
					if (manager.RemoveState(input.Key))
					{
						clientOps.ShowMessage($"Rule '{input.Key}' stopped and removed (was pending deletion).");
						clientOps.RefreshDashboardWithFreshData(context.Vault);
					}
					else
					{
						clientOps.ShowMessage("Failed to remove rule. Please try again.");
					}
					return;
				}

				state.Stop();

				if (manager.SaveState(state))
				{
					clientOps.ShowMessage($"Rule '{input.Key}' stopped.\n\n" +
						"Note: If a batch is currently being processed, it will complete before the stop takes effect.");
					clientOps.RefreshDashboardWithFreshData(context.Vault);
				}
				else
				{
					clientOps.ShowMessage("Failed to stop rule. Please try again.");
				}
			}
			catch (Exception ex)
			{
				clientOps.ShowMessage($"Error stopping rule: {ex.Message}");
			}
		}

		#endregion

		#region Update Preview Command

		/// <summary>
		/// Calculates the estimated object count and updates the rule execution state.
		/// </summary>
		private static void UpdatePreview(IConfigurationRequestContext context, ClientOperations clientOps)
		{
			try
			{
				var input = ParseInput<RuleKeyInput>(context);
				if (input == null || string.IsNullOrWhiteSpace(input.Key))
				{
					clientOps.ShowMessage("Error: Rule key is required.");
					return;
				}

				var manager = new RuleExecutionManager(context.Vault);
				var state = manager.GetState(input.Key);
				
				if (state == null)
				{
					clientOps.ShowMessage($"Rule '{input.Key}' not found.");
					return;
				}

				// Get configuration
				var config = _app?.CurrentConfiguration?.BgOperations?.AutomaticObjectUpdates?.FirstOrDefault(c => c != null && c.Key == state.Key) 
					?? state.GetRunningConfig();
				if (config == null)
				{
					clientOps.ShowMessage($"Rule '{input.Key}' has no configuration. Please re-save the configuration.");
					return;
				}

				// Ensure ObjectType is resolved
				if (config.ObjectType != null && !config.ObjectType.IsResolved)
				{
					try
					{
						config.ObjectType.Resolve(context.Vault, typeof(ObjType));
					}
					catch (Exception ex)
					{
						clientOps.ShowMessage($"Failed to resolve ObjectType: {ex.Message}");
						return;
					}
				}

				// Use AutomaticObjectUpdater's public CountMatchingObjects method
				var updater = new AutomaticObjectUpdater(context.Vault, null);
				// A negative count signals failure, with the reason in error. Zero is a valid
				// result and is saved as an estimate.
				int count = updater.CountMatchingObjects(config, out string error);

				if (count < 0)
				{
					clientOps.ShowMessage($"Preview failed for rule '{input.Key}': {error ?? "unknown error"}");
					return;
				}

				// Update state
				state.EstimatedObjectCount = count;
				state.EstimatedAtUtc = DateTime.UtcNow;
				
				if (manager.SaveState(state))
				{
					clientOps.ShowMessage($"Preview updated for rule '{input.Key}'.\n\nEstimated objects: {count}");
					clientOps.RefreshDashboardWithFreshData(context.Vault);
				}
				else
				{
					clientOps.ShowMessage("Failed to save preview. Please try again.");
				}
			}
			catch (Exception ex)
			{
				clientOps.ShowMessage($"Error updating preview: {ex.Message}");
			}
		}
		#endregion

		#region Status Command

		/// <summary>
		/// Gets the current status of all rule executions.
		/// </summary>
		private static void GetRuleStatus(IConfigurationRequestContext context, ClientOperations clientOps)
		{
			RuleStatusResult result;
			try
			{
				var manager = new RuleExecutionManager(context.Vault);
				var states = manager.GetAllStates();

				result = new RuleStatusResult();
				foreach (var state in states)
				{
					// A state with no running config reports IsRecurring as false rather than
					// failing.
					var config = state.GetRunningConfig();
					result.Rules.Add(new RuleStatusEntry
					{
						Key = state.Key,
						Name = state.Name,
						Status = state.Status.ToString(),
						LastProcessedId = state.LastProcessedId,
						TotalProcessed = state.TotalProcessed,
						StartedUtc = state.StartedUtc.ToString("o"),
						LastCompletedUtc = state.LastCompletedUtc?.ToString("o"),
						PausedUntilUtc = state.PausedUntilUtc?.ToString("o"),
						IsRecurring = config?.RecurringUpdate ?? false
					});
				}
			}
			catch (Exception ex)
			{
				// Any failure still produces a dashboard update, with an empty rules list and the
				// error text, so the client always receives a well-formed payload.
				result = new RuleStatusResult { Error = ex.Message };
			}

			clientOps.Directives.Add(new MFiles.VAF.Configuration.Domain.ClientDirective.UpdateDashboardContent
			{
				Content = JsonConvert.SerializeObject(result)
			});
		}

		#endregion

		#region Input Parsing

		/// <summary>
		/// Parses rule execution command input from the context.
		/// The input can be:
		/// - Encoded in the command ID itself (e.g., "__StartRule|ruleKey"), checked first
		/// - A JSON object passed as the input parameter following the command ID
		/// - Any input parameter that is a JSON object containing a "key" property
		/// </summary>
		private static T ParseInput<T>(IConfigurationRequestContext context) where T : class
		{
			try
			{
				// The direct cast assumes every caller's context is an EventHandlerRequestContext.
				// Any other context throws, and the handler shows the error.
				var inputParams = ((MFiles.VAF.AdminConfigurations.EventHandlerRequestContext)context).Environment.InputParams;

				// Known command IDs to look for
				var commandIds = new[] { StartRuleCommandId, PauseRuleCommandId, ResumeRuleCommandId, StopRuleCommandId, CancelRuleCommandId, UpdatePreviewCommandId, GetRuleStatusCommandId };

				// First, check for encoded key in command ID (format: "__CommandId|ruleKey")
				foreach (var param in inputParams)
				{
					if (string.IsNullOrEmpty(param)) continue;

					foreach (var commandId in commandIds)
					{
						// Encoded IDs take priority over JSON input. The first parameter carrying
						// any known prefix wins, even if it names a different command.
						if (param.StartsWith(commandId + "|"))
						{
							// Extract the key and optional hours from the command ID suffix
							var parts = param.Substring(commandId.Length + 1).Split('|');
							if (parts.Length > 0 && !string.IsNullOrWhiteSpace(parts[0]))
							{
								var ruleKey = parts[0];
								int hours = 24;
								// A missing or non-numeric hours segment leaves 24.
								if (parts.Length > 1 && int.TryParse(parts[1], out var h))
								{
									hours = h;
								}
								// A JSON round-trip maps key and hours onto any T by property
								// name. T types without Hours simply ignore it; for example
								// "__PauseRule|abc|6" gives key="abc" and hours=6.
								return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(new { key = ruleKey, hours = hours }));
							}
						}
					}
				}

				// Second, look for a JSON argument after the command ID (full JSON object with all properties)
				foreach (var commandId in commandIds)
				{
					// This only matches a parameter equal to the bare command ID, with the JSON
					// object in the next parameter.
					var commandIndex = inputParams.FindIndex(a => a == commandId);
					if (commandIndex >= 0 && commandIndex + 1 < inputParams.Count)
					{
						var nextArg = inputParams[commandIndex + 1];
						if (!string.IsNullOrEmpty(nextArg) && nextArg.StartsWith("{"))
						{
							// Looks like a JSON object (e.g. {"key": "...", "hours": 24})
							return JsonConvert.DeserializeObject<T>(nextArg);
						}
					}
				}

				// Third, fallback: look for any argument that looks like a JSON object containing rule key
				foreach (var arg in inputParams)
				{
					// This is a plain substring test for "\"key\"", so the first such parameter is
					// deserialized even if it belongs to another command.
					if (!string.IsNullOrEmpty(arg) && arg.StartsWith("{") && arg.Contains("\"key\""))
					{
						return JsonConvert.DeserializeObject<T>(arg);
					}
				}
			}
			catch (Exception)
			{
				// A parse failure reaches the handler, which shows its message.
				throw;
			}

			// Every unmatched input returns null. Callers treat null as "key required".
			return null;
		}

		#endregion

	}
}
