using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Extensions;
using MFilesAPI;
using NLog;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Cancels a batch of pending tasks in the ApplicationTasks queue and verifies the result.
    ///
    /// <para>
    /// The SQL <c>CancelTasks</c> proc used underneath is snapshot-isolation based and can
    /// occasionally hit a transient "lock conflict" under concurrent load. On the server the
    /// M-Files DAL wraps that as an ordinary C# exception whose <c>InnerException</c> holds the
    /// real message, so <see cref="IsTransientLockConflict"/> checks the whole exception chain
    /// as well as the native <see cref="COMException"/> when one is present.
    /// </para>
    /// </summary>
    internal sealed class TaskCanceller
    {
        private static readonly MFiles.VAF.Configuration.Logging.ILogger Logger = PcLog.GetLogger(typeof(TaskCanceller));

        private const int RetryChunkSize = 100;
        private const int MaxAttempts = 5;

        /// <summary>
        /// Low 16 bits of an M-Files HRESULT, compared after the facility check in
        /// IsTransientLockConflict.
        /// </summary>
        private const uint MFilesErrorUpdateConflict = 1017;
        private const uint MFilesErrorUpdateConflictAutoRollback = 1108;

        private readonly Vault vault;
        private readonly TaskManagerEx<Configuration> taskManager;
        private readonly Random random = new Random();

        public TaskCanceller(Vault vault, TaskManagerEx<Configuration> taskManager)
        {
            this.vault = vault;
            this.taskManager = taskManager;
        }

        /// <summary>
        /// Cancels the tasks whose ids are supplied in one call; on a transient DB conflict
        /// falls back to smaller chunks, each retried on its own.
        /// </summary>
        public CancelResult Cancel(List<string> ids, string details)
        {
            // A null or empty list returns 0/0 without calling the task manager.
            if (ids == null || ids.Count == 0)
                return new CancelResult(cancelled: 0, remaining: 0);

            try
            {
                // The fast path sends all ids in one call; only a transient lock conflict falls
                // through to chunks, and other errors propagate.
                return new CancelResult(CancelOnce(ids, details), remaining: 0);
            }
            catch (Exception ex) when (IsTransientLockConflict(ex))
            {
                Logger.Warn($"Cancelling {ids.Count} task(s) hit a transient database lock conflict; retrying in chunks of {RetryChunkSize}.");
            }

            // Chunked fallback: each chunk is retried independently,
            // so one bad chunk no longer aborts the whole batch.
            int cancelled = 0;
            int remaining = 0;

            // Chunks are at most 100 ids; for example 250 ids become 100, 100 and 50.
            for (int start = 0; start < ids.Count; start += RetryChunkSize)
            {
                var chunk = ids.GetRange(start, Math.Min(RetryChunkSize, ids.Count - start));

                if (TryCancelChunkWithRetry(chunk, details, out int chunkCancelled))
                {
                    cancelled += chunkCancelled;
                }
                else
                {
                    // A chunk that keeps failing counts all of its ids as remaining, even if some
                    // of them were cancelled during an attempt.
                    remaining += chunk.Count;
                }
            }

            return new CancelResult(cancelled, remaining);
        }

        private bool TryCancelChunkWithRetry(List<string> chunk, string details, out int cancelled)
        {
            // Up to MaxAttempts calls per chunk, with about 1.0 to 1.5s of jittered sleep between
            // them, so a chunk can block this thread for about 6s at most. Errors that are not
            // lock conflicts escape this loop.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    cancelled = CancelOnce(chunk, details);
                    return true;
                }
                catch (Exception ex) when (IsTransientLockConflict(ex) && attempt < MaxAttempts)
                {
                    // The random jitter keeps concurrent cancellers from retrying in lockstep.
                    int delayMs = 1000 + random.Next(0, 500);
                    System.Threading.Thread.Sleep(delayMs);
                }
                catch (Exception ex) when (IsTransientLockConflict(ex))
                {
                    Logger.Warn($"A chunk of {chunk.Count} task(s) still hit a database lock conflict after {MaxAttempts} attempt(s) and were left uncancelled.");
                    cancelled = 0;
                    return false;
                }
            }
        }

        private int CancelOnce(List<string> ids, string details)
        {
            var jobStatus = new TaskProcessingJobStatus
            {
                PercentComplete = 100,
                Details = details
            };

            string[] cancelledIds = taskManager.CancelWaitingTasks(vault, ids, jobStatus);

            // A null result is treated as nothing cancelled.
            if (cancelledIds == null)
                return 0;

            return cancelledIds.Count();
        }

        /// <summary>
        /// True if the exception chain contains a transient lock / snapshot / update conflict.
        /// The M-Files DAL surfaces these two ways depending on context: a native
        /// <see cref="COMException"/> carrying the error code, or a plain C# exception
        /// whose message embeds both the public message and the native SQL error.
        /// </summary>
        public static bool IsTransientLockConflict(Exception ex)
        {
            // The whole InnerException chain is walked, because the wrapping exception's own
            // message may not carry the conflict text.
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                if (current is COMException comEx)
                {
                    uint code = unchecked((uint)comEx.ErrorCode);

                    // Only HRESULTs with high word 0x8004 are checked, so the low-word codes 1017
                    // and 1108 are not mistaken for other facilities' codes.
                    if ((code & 0xFFFF0000u) == 0x80040000u)
                    {
                        uint lowCode = code & 0xFFFFu;

                        if (lowCode == MFilesErrorUpdateConflict ||
                            lowCode == MFilesErrorUpdateConflictAutoRollback)
                        {
                            return true;
                        }
                    }
                }

                string message = current.Message;
                if (string.IsNullOrEmpty(message))
                    continue;

                // Typical M-Files DAL message:
                //   "Failed to cancel tasks in ApplicationTasks table due to lock conflict
                //    (SQLSTATE: 40001, SQL Message: Lock request time out period exceeded...)"
                if (message.IndexOf("lock conflict", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("update conflict", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("SQLSTATE: 40001", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("deadlock", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Result of a <see cref="TaskCanceller.Cancel"/> run.
    /// </summary>
    internal readonly struct CancelResult
    {
        public int Cancelled { get; }

        public int Remaining { get; }

        public CancelResult(int cancelled, int remaining)
        {
            Cancelled = cancelled;
            Remaining = remaining;
        }
    }
}
