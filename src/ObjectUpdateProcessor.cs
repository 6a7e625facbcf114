using MFiles.VAF.Common;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI.Extensions;


namespace ConsultingPropertyCalculator
{
	/// <summary>
	/// Applies the configured property calculations to a single object version and saves the
	/// result back to the vault. Per-object work in the background update funnels through here,
	/// both for tasks from the queue and for overflow work.
	/// </summary>
	public class ObjectUpdater
	{
		/// <summary>
		/// M-Files error codes that mean the object no longer exists.
		/// </summary>
		private const uint MFilesErrorNotFound = 11;
		/// <summary>
		/// Codes 11 and 109 are compared against the low 16 bits recovered by
		/// TryGetMFilesErrorCode.
		/// </summary>
		private const uint MFilesErrorDocumentRemoved = 109;

		readonly MFiles.VAF.Configuration.Logging.ILogger logger;
		readonly MFilesAPI.Vault vault;
		readonly Configuration configuration;

		// Lazily created and reused across the objects processed by this updater, rather than
		// building one per object.
		CoreFunctionality backgroundApplier;

		public ObjectUpdater(MFilesAPI.Vault vault, Configuration configuration)
		{
			this.logger = PcLog.GetLogger(typeof(ObjectUpdater));
			this.vault = vault;
			this.configuration = configuration;
		}

		/// <summary>
		/// Built on first use and kept for the updater's lifetime, so every object in a batch
		/// shares one applier and one property definition cache.
		/// </summary>
		CoreFunctionality BackgroundApplier =>
			backgroundApplier ?? (backgroundApplier = new CoreFunctionality(
				this.vault,
				this.configuration,
				new TaskLauncher(this.vault, null, null),
				new ConditionFunctionality(PropertyDefCache.GetCache(this.vault, false))));

		/// <summary>
		/// Decides whether an exception means the object is gone from the vault.
		///
		/// M-Files error codes are read from COM exceptions anywhere in the chain of inner
		/// exceptions. Strings are last on purpose: message text differs by server version and
		/// locale, so it is the least dependable source and is consulted only when no known
		/// error code was found.
		/// </summary>
		public static bool IsObjectGone(Exception ex)
		{
			if (ex == null)
				return false;

			for (Exception current = ex; current != null; current = current.InnerException)
			{
				// The whole inner-exception chain is searched, since a vault error is often
				// wrapped by the layers above it.
				if (current is System.Runtime.InteropServices.COMException comException &&
					TryGetMFilesErrorCode(comException.ErrorCode, out uint mfCode))
				{
					if (mfCode == MFilesErrorNotFound || mfCode == MFilesErrorDocumentRemoved)
						return true;
				}
			}

			// The text fallback reads only the outermost message, not the inner exceptions'
			// messages.
			string message = ex.Message;
			return !string.IsNullOrEmpty(message) &&
				message.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// Recovers the M-Files error code from an HRESULT of the form 0x8004xxxx, where the code
		/// occupies the low 16 bits.
		/// </summary>
		static bool TryGetMFilesErrorCode(int hresult, out uint mfCode)
		{
			uint value = (uint)hresult;
			// Example: HRESULT 0x8004000B gives code 11; 0x80070002 does not match the 0x8004
			// prefix and yields no code.
			if ((value & 0xFFFF0000U) == 0x80040000U)
			{
				mfCode = value & 0xFFFF;
				return true;
			}

			mfCode = 0;
			return false;
		}

		/// <summary>
		/// Applies the property calculations to a single object version and saves the result.
		/// </summary>
		/// <param name="obj">The object version, with the ObjectVersion and ObjectProperties structures already populated.</param>
		/// <param name="triggerMode">When true, save without the diff check (i.e. the task was launched from a property trigger).</param>
		public ObjectUpdateResult ApplyAndSave(ObjVerEx obj, bool triggerMode)
		{
			// Check whether the object is already checked out. If it is checked out
			// notify the callee.
			if (obj.Info.ObjectCheckedOut)
				return ObjectUpdateResult.CheckedOut;

			// Trigger-launched tasks save without the equality check.
			if (triggerMode)
			{
				// A null property set saves the object's current properties without comparing them
				// to the stored version.
				obj.SaveProperties(null);
				return ObjectUpdateResult.Updated;
			}

			// The snapshot is taken before the rules run, so the equality check compares the state
			// before the rules with the state after them.
			var currentProperties = obj.Properties.Clone();

			this.BackgroundApplier.ApplyPropertyRulesForBackgroundUpdate(
				obj,
				out bool recalculateStatus);

			// A save happens only when the rules changed a property or asked for a status
			// recalculation.
			if (!recalculateStatus && currentProperties.EqualTo(obj.Properties))
				return ObjectUpdateResult.Skipped;

			// Property 33 is dropped from the set passed to the save call.
			obj.Properties.RemoveProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefComment);

			// The set passed here holds the properties as the rules recalculated them.
			obj.SaveProperties(obj.Properties);
			return ObjectUpdateResult.Updated;
		}

		/// <summary>
		/// Processes a batch of objects: applies the property rules to each, saves it, and
		/// re-enqueues those that are checked out or produced an error.
		/// </summary>
		/// <param name="objects">The objects to process. The ObjVerEx instances must already have their ObjectVersion and ObjectProperties structures populated.</param>
		/// <param name="triggerMode">Passed through to <see cref="ApplyAndSave"/>.</param>
		/// <param name="taskLauncher">Used to re-enqueue failed objects; when null, failed objects are only counted, not retried.</param>
		/// <param name="reportProcessed">Reports the number of objects processed so far, every 25 objects and after the last one.</param>
		public ObjectUpdateBatchResult ApplyAndSaveBatch(
			List<ObjVerEx> objects,
			bool triggerMode,
			TaskLauncher taskLauncher = null,
			Action<int> reportProcessed = null)
		{
			var result = new ObjectUpdateBatchResult();
			var failed = new List<ObjVerEx>();
			int processed = 0;

			foreach (var obj in objects)
			{
				ObjectUpdateResult outcome;
				try
				{
					// Each object is isolated: an exception marks only this object and the loop
					// continues with the next.
					outcome = this.ApplyAndSave(obj, triggerMode);
				}
				catch (Exception ex) when (IsObjectGone(ex))
				{
					// The object has been removed from the vault since it was enqueued: drop it
					// and move on rather than trying to re-enqueue it.
					outcome = ObjectUpdateResult.Gone;
					this.logger.Debug($"Object ({obj.ObjVer.Type}, {obj.ObjVer.ID}) no longer exists; dropping. {ex.Message}");
				}
				catch (Exception ex)
				{
					outcome = ObjectUpdateResult.Error;

					// A NullReferenceException here, rather than a vault error, usually means
					// something the task referenced no longer matches the configuration.
					string hint = ex is NullReferenceException
						? " Configuration may have changed during processing."
						: "";

					this.logger.Error(ex, $"Failed to update object ({obj.ObjVer.Type}, {obj.ObjVer.ID}).{hint}");
				}

				switch (outcome)
				{
					case ObjectUpdateResult.Updated: result.Updated++; break;
					case ObjectUpdateResult.Skipped: result.Skipped++; break;
					case ObjectUpdateResult.Gone: result.Gone++; break;
					case ObjectUpdateResult.CheckedOut:
						result.CheckedOut++;
						failed.Add(obj);
						this.logger.Info($"Object {obj.ID} is checked out.");
						break;
					case ObjectUpdateResult.Error:
						result.Errors++;
						failed.Add(obj);
						break;
				}

				processed++;
				// Example: with 60 objects, progress is reported at 25, 50 and 60.
				if (reportProcessed != null && (processed % 25 == 0 || processed == objects.Count))
					reportProcessed(processed);
			}

			// Failed objects are exposed even when no launcher is given, so callers can apply
			// their own retry policy.
			result.FailedObjects = failed;

			// Failed objects - checked out or errored - are re-queued for another update.
			if (failed.Count > 0 && taskLauncher != null)
			{
				foreach (var obj in failed)
				{
					try
					{
						// A failed re-queue of one object does not stop the others; it only sets
						// the flag.
						taskLauncher.LaunchTask(
							new UpdateObjectTaskDirective(obj.ObjID, null, triggerMode),
							TaskLauncher.TaskType.UpdateRelatedObject);
					}
					catch (Exception ex)
					{
						result.RequeueFailed = true;
						this.logger.Error(ex, $"Failed to re-queue object ({obj.ObjVer.Type}, {obj.ObjVer.ID}) for retry.");
					}
				}
			}

			return result;
		}
	}

	/// <summary>
	/// Aggregate outcome of <see cref="ObjectUpdater.ApplyAndSaveBatch"/>.
	/// </summary>
	public class ObjectUpdateBatchResult
	{
		public int Updated { get; set; }
		public int Skipped { get; set; }
		/// <summary>
		/// Objects that are checked out and so were not updated. Counted apart from
		/// <see cref="Errors"/>, but like errored objects they are part of the failed objects.
		/// </summary>
		public int CheckedOut { get; set; }
		public int Errors { get; set; }
		/// <summary>
		/// Objects that no longer exist in the vault.
		/// </summary>
		public int Gone { get; set; }
		public bool RequeueFailed { get; set; }

		public List<ObjVerEx> FailedObjects { get; set; } = new List<ObjVerEx>();

		/// <summary>
		/// Gone objects are not counted as failures, because they are never retried.
		/// </summary>
		public int TotalFailed => this.CheckedOut + this.Errors;
	}
}
