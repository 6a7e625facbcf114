/*
 * Builds configuration-dashboard commands that let an administrator preview or immediately run an
 * automatic state transition held in the application configuration. Each per-transition command ID
 * joins a fixed prefix, a pipe and the transition's ArrayElementGuid. The executors recover that
 * guid from the request input and look the transition up in the current configuration. Preview
 * counts matching vault objects per workflow object type, while run-now hands the guid to the
 * application and refreshes the dashboard. All executors read the static application reference,
 * which is only set when one of the Create methods runs.
 */
using System;
using System.Collections.Generic;
using MFilesAPI;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Extensions;

namespace ConsultingPropertyCalculator
{
	public static class StateTransitionCommands
	{
		/// <summary>
		/// Besides being standalone IDs, both constants serve as the prefix that ExtractGuid
		/// strips, so changing them changes which inputs are recognised.
		/// </summary>
		public const string PreviewCommandId = "__PreviewStateTransition";
		public const string RunNowCommandId = "__RunStateTransition";

		private const int MaxCountedObjects = 100000;

		private static readonly ILogger logger = PcLog.GetLogger(typeof(StateTransitionCommands));

		/// <summary>
		/// Shared by every command; the Execute handlers see whichever application the most recent
		/// Create call stored, and null until one has run.
		/// </summary>
		private static VaultApplication _app;

		public static CustomDomainCommand CreatePreviewCommand(VaultApplication app)
		{
			_app = app;

			return new CustomDomainCommand
			{
				ID = PreviewCommandId,
				DisplayName = "Preview State Transition",
				HelpText = "Counts how many objects currently match this state transition.",
				Locations = new List<MFiles.VAF.Configuration.Interfaces.Domain.ICommandLocation>(),
				Execute = ExecutePreview
			};
		}

		public static CustomDomainCommand CreateRunNowCommand(VaultApplication app)
		{
			_app = app;

			return new CustomDomainCommand
			{
				ID = RunNowCommandId,
				DisplayName = "Run State Transition Now",
				HelpText = "Runs this state transition immediately, regardless of its schedule.",
				Locations = new List<MFiles.VAF.Configuration.Interfaces.Domain.ICommandLocation>(),
				Execute = ExecuteRunNow
			};
		}

		/// <summary>
		/// Generates per-transition commands, keyed by each transition's ArrayElementGuid
		/// so every configured transition gets its own button.
		/// </summary>
		public static IEnumerable<CustomDomainCommand> CreateAllCommands(VaultApplication app)
		{
			// Being an iterator, this assignment happens only when enumeration starts, not when
			// the method is called.
			_app = app;

			var workflows = app?.CurrentConfiguration?.BgOperations?.StateTransitions?.Workflows;
			if (workflows == null)
				yield break;

			foreach (var workflow in workflows)
			{
				var transitions = workflow?.AutomaticStateTransitions;
				if (transitions == null)
					continue;

				foreach (var st in transitions)
				{
					// Transitions without a guid get no buttons, since their command ID could not
					// be mapped back to a transition.
					if (st == null || string.IsNullOrWhiteSpace(st.ArrayElementGuid))
						continue;

					// Yields two commands per transition, e.g. guid "g" gives IDs
					// "__PreviewStateTransition|g" and "__RunStateTransition|g".
					var guid = st.ArrayElementGuid!;
					var label = string.IsNullOrWhiteSpace(st.Name) ? "(unnamed transition)" : st.Name;

					yield return CreateCommand(
						$"{PreviewCommandId}|{guid}",
						$"Preview {label}",
						"Counts how many objects currently match this state transition.",
						ExecutePreview);

					yield return CreateCommand(
						$"{RunNowCommandId}|{guid}",
						$"Run {label} now",
						"Runs this state transition immediately, regardless of its schedule.",
						ExecuteRunNow);
				}
			}
		}

		private static CustomDomainCommand CreateCommand(
			string id,
			string displayName,
			string helpText,
			Action<IConfigurationRequestContext, ClientOperations> execute)
		{
			return new CustomDomainCommand
			{
				ID = id,
				DisplayName = displayName,
				HelpText = helpText,
				Locations = new List<MFiles.VAF.Configuration.Interfaces.Domain.ICommandLocation>(),
				Execute = execute
			};
		}

		private static void ExecutePreview(IConfigurationRequestContext context, ClientOperations clientOps)
		{
			try
			{
				// A missing or unparseable input yields null and ends with the error message
				// below.
				var guid = ExtractGuid(context, PreviewCommandId);
				if (string.IsNullOrWhiteSpace(guid))
				{
					clientOps.ShowMessage("Error: transition id is required.");
					return;
				}

				var config = _app?.CurrentConfiguration;
				if (config == null)
				{
					clientOps.ShowMessage("Configuration not loaded.");
					return;
				}

				// Looked up by guid on each run, so a transition removed or re-keyed since the
				// buttons were built is reported as not found.
				if (!TryFindTransition(config, guid!, out var st, out var objectTypes))
				{
					clientOps.ShowMessage("Transition not found. The configuration may have changed.");
					return;
				}

				var count = CountMatchingObjects(context.Vault, st, objectTypes, out var capped);
				// A capped result prints with a trailing plus, for example "100000+".
				var countText = capped ? $"{count}+" : count.ToString();
				var name = string.IsNullOrWhiteSpace(st.Name) ? "(unnamed transition)" : st.Name;

				clientOps.ShowMessage($"Preview for '{name}':\n\n{countText} object(s) currently match this transition.");
			}
			catch (Exception ex)
			{
				logger.Error(ex, $"State transition preview failed: {ex.Message}");
				clientOps.ShowMessage($"Error: {ex.Message}");
			}
		}

		private static void ExecuteRunNow(IConfigurationRequestContext context, ClientOperations clientOps)
		{
			try
			{
				var guid = ExtractGuid(context, RunNowCommandId);
				if (string.IsNullOrWhiteSpace(guid))
				{
					clientOps.ShowMessage("Error: transition id is required.");
					return;
				}

				if (_app == null)
				{
					clientOps.ShowMessage("Application not available.");
					return;
				}

				// The guid is not checked against the configuration here; the application receives
				// it as extracted.
				_app.TriggerStateTransitionRun(context.Vault, guid!);

				clientOps.ShowMessage("State transition scheduled to run now. It will be processed on the next background pass (triggered immediately).");
				// Runs only after the trigger call returned without throwing.
				clientOps.RefreshDashboardWithFreshData(context.Vault);
			}
			catch (Exception ex)
			{
				logger.Error(ex, $"State transition run-now failed: {ex.Message}");
				clientOps.ShowMessage($"Error: {ex.Message}");
			}
		}

		private static int CountMatchingObjects(Vault vault, AutomaticStateTransition st, List<MFIdentifier>? objectTypes, out bool capped)
		{
			capped = false;
			var total = 0;

			// Without a source state or a workflow object type list there is nothing to search, so
			// the count is zero and not capped.
			if (st?.FromState == null || objectTypes == null)
				return 0;

			foreach (var objType in objectTypes)
			{
				if (objType == null)
					continue;

				// Rebuilt per object type; with no configured conditions an empty set is used, so
				// only the deleted, checked-out, type and state filters below apply.
				var conditions = st.Conditions == null
					? (SearchConditions)new SearchConditionsClass()
					: st.Conditions.ToApiObject(vault);
				var builder = new MFSearchBuilder(vault, conditions);
				builder.Deleted(false).ObjType(objType).IsCheckedOut(false);
				builder.Property((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState, MFDataType.MFDatatypeLookup, st.FromState.ID);

				// Fetch one more than the cap to detect "more than the cap" without a server-side count option.
				var found = builder.FindEx(MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false, MaxCountedObjects + 1, 60);
				// Totals accumulate across types, so the cap applies to the sum: types returning
				// 60000 then 50000 reach 110000, which returns 100000 with capped set.
				total += found.Count;

				if (total > MaxCountedObjects)
				{
					capped = true;
					return MaxCountedObjects;
				}
			}

			return total;
		}

		/// <summary>
		/// The first transition whose guid matches ordinally wins; its object types come from the
		/// workflow that contains it.
		/// </summary>
		private static bool TryFindTransition(Configuration config, string guid, out AutomaticStateTransition transition, out List<MFIdentifier>? objectTypes)
		{
			transition = null!;
			objectTypes = null;

			var workflows = config?.BgOperations?.StateTransitions?.Workflows;
			if (workflows == null)
				return false;

			foreach (var workflow in workflows)
			{
				var transitions = workflow?.AutomaticStateTransitions;
				if (transitions == null)
					continue;

				foreach (var st in transitions)
				{
					if (st != null && string.Equals(st.ArrayElementGuid, guid, StringComparison.Ordinal))
					{
						transition = st;
						objectTypes = workflow!.ObjectTypes;
						return true;
					}
				}
			}

			return false;
		}

		private static string? ExtractGuid(IConfigurationRequestContext context, string commandId)
		{
			try
			{
				// Assumes the context is an EventHandlerRequestContext; a failed cast is caught
				// below and treated as no guid.
				var inputParams = ((MFiles.VAF.AdminConfigurations.EventHandlerRequestContext)context).Environment.InputParams;
				var prefix = commandId + "|";

				foreach (var input in inputParams)
				{
					// The first non-empty input starting with "prefix|" supplies the guid as
					// everything after the pipe.
					if (!string.IsNullOrEmpty(input) && input.StartsWith(prefix))
						return input.Substring(prefix.Length);
				}
			}
			catch (Exception ex)
			{
				logger.Warn($"Failed to parse state transition command input: {ex.Message}");
			}

			return null;
		}
	}

	internal static class ClientOperationsExtensions
	{
		public static void RefreshDashboardWithFreshData(this ClientOperations clientOps, Vault vault)
		{
			// Forces the queue status cache to reload before the dashboard redraws, so it does not
			// show cached figures.
			QueueStatusCache.GetData(vault, forceRefresh: true);
			clientOps.RefreshDashboard(null);
		}
	}
}
