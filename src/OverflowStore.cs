using System;
using System.Collections.Generic;
using System.Globalization;
using MFilesAPI;
using Newtonsoft.Json;
using MFiles.VAF.Configuration.Logging;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Durable FIFO spillover buffer backed by NamedValueStorage with a segment/pointer design.
    /// </summary>
    public class OverflowStore
    {
        /// <summary>
        /// The store holds no cached state beyond these fields, so every operation rereads the
        /// shared control record and two instances for the same prefix see the same queue.
        /// </summary>
        private readonly Vault vault;
        private readonly string segmentPrefix;
        private readonly string controlKey;
        private static readonly ILogger Logger = PcLog.GetLogger(typeof(OverflowStore));

        /// <summary>
        /// Fresh and retry chains each keep their own Head/Tail/offset JSON under these keys inside
        /// the single shared control record.
        /// </summary>
        private const string FreshControlKey = "fresh";
        private const string RetryControlKey = "retry";
        private const string PausedKey = "paused";
        private const string FullKey = "full";
        private const string RingMigratedKey = "ringv1";
        /// <summary>
        /// Default-valued entry fields are left out of segment JSON to keep each batch blob small.
        /// </summary>
        private static readonly JsonSerializerSettings CompactJson = new JsonSerializerSettings
        {
            DefaultValueHandling = DefaultValueHandling.Ignore
        };

        private OverflowStore(Vault vault, string segmentPrefix, string controlKey)
        {
            this.vault = vault;
            this.segmentPrefix = segmentPrefix;
            this.controlKey = controlKey;
        }

        public static OverflowStore Fresh(Vault vault)
        {
            return new OverflowStore(vault, "MFiles.ConsultingPropertyCalculator.Overflow.Fresh.", FreshControlKey);
        }

        public static OverflowStore Retry(Vault vault)
        {
            return new OverflowStore(vault, "MFiles.ConsultingPropertyCalculator.Overflow.Retry.", RetryControlKey);
        }

        public static bool IsPaused(Vault vault)
        {
            try
            {
                var named = vault.NamedValueStorageOperations
                    .GetNamedValues(MFNamedValueType.MFSystemAdminConfiguration, "MFiles.ConsultingPropertyCalculator.OverflowControl");
                // A missing record, a missing key or any value other than "1" reads as not paused.
                return named != null && named.Contains(PausedKey) && named.get_Value(PausedKey)?.ToString() == "1";
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to read overflow pause flag: {ex.Message}");
                // A failed read reports not paused, so a storage error never stops the drain loop.
                return false;
            }
        }

        public static void SetPaused(Vault vault, bool paused)
        {
            const int MaxRetries = 10;
            int retry = MaxRetries;
            var random = new Random();
            while (retry > 0)
            {
                try
                {
                    // The read-modify-write has to carry over every other key in the shared record
                    // (full flag, ring flag, both chain controls), or this write would erase them.
                    var current = vault.NamedValueStorageOperations
                        .GetNamedValues(MFNamedValueType.MFSystemAdminConfiguration, "MFiles.ConsultingPropertyCalculator.OverflowControl");
                    var expected = current.Clone();
                    var updated = new NamedValuesClass();
                    foreach (var name in current.Names)
                    {
                        if ((string)name != PausedKey)
                            updated.set_Value((string)name, current.get_Value((string)name));
                    }
                    updated.set_Value(PausedKey, paused ? "1" : "0");
                    // The conditional write fails if another writer changed the record since the
                    // read, and the catch then rereads and tries again.
                    vault.NamedValueStorageOperations.SetNamedValuesIfUnmodified(
                        MFNamedValueType.MFSystemAdminConfiguration,
                        "MFiles.ConsultingPropertyCalculator.OverflowControl",
                        updated,
                        expected);
                    break;
                }
                catch (Exception ex)
                {
                    retry--;
                    if (retry == 0)
                    {
                        Logger.Error(ex, $"Failed to set overflow pause flag to {paused}: {ex.Message}");
                        break;
                    }
                    // Jittered 1.0–1.5 s sleeps keep competing writers from retrying in lockstep;
                    // ten failures take about 9 to 13.5 s before giving up.
                    System.Threading.Thread.Sleep(1000 + random.Next(0, 500));
                }
            }
        }

        public static bool IsFull(Vault vault)
        {
            try
            {
                var named = vault.NamedValueStorageOperations
                    .GetNamedValues(MFNamedValueType.MFSystemAdminConfiguration, "MFiles.ConsultingPropertyCalculator.OverflowControl");
                return named != null && named.Contains(FullKey) && named.get_Value(FullKey)?.ToString() == "1";
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to read overflow full flag: {ex.Message}");
                // A failed read reports not full, so an uncertain read never blocks enqueueing.
                return false;
            }
        }

        public static void SetFull(Vault vault, bool full)
        {
            const int MaxRetries = 10;
            int retry = MaxRetries;
            var random = new Random();
            while (retry > 0)
            {
                try
                {
                    // Same conditional read-modify-write as SetPaused; only the full key is
                    // replaced.
                    var current = vault.NamedValueStorageOperations
                        .GetNamedValues(MFNamedValueType.MFSystemAdminConfiguration, "MFiles.ConsultingPropertyCalculator.OverflowControl");
                    var expected = current.Clone();
                    var updated = new NamedValuesClass();
                    foreach (var name in current.Names)
                    {
                        if ((string)name != FullKey)
                            updated.set_Value((string)name, current.get_Value((string)name));
                    }
                    updated.set_Value(FullKey, full ? "1" : "0");
                    vault.NamedValueStorageOperations.SetNamedValuesIfUnmodified(
                        MFNamedValueType.MFSystemAdminConfiguration,
                        "MFiles.ConsultingPropertyCalculator.OverflowControl",
                        updated,
                        expected);
                    break;
                }
                catch (Exception ex)
                {
                    retry--;
                    if (retry == 0)
                    {
                        Logger.Error(ex, $"Failed to set overflow full flag to {full}: {ex.Message}");
                        break;
                    }
                    System.Threading.Thread.Sleep(1000 + random.Next(0, 500));
                }
            }
        }

        /// <summary>
        /// One-time migration from the legacy monotonic segment chain (one
        /// <c>.{index}</c> namespace per segment, never reclaimed) to the bounded
        /// ring-buffer scheme. Runs once per vault; gated by a completion flag in the
        /// control record so every later start is a single Get.
        ///
        /// Each legacy segment is copied into its ring slot (<c>index % RingSize</c>)
        /// before its legacy namespace is cleared, and the flag is set last. A chain
        /// longer than the ring is folded into RingSize indexes. A crash mid-migration
        /// just re-copies on the next start; only a crash between a fold's Tail write and
        /// the removal of the folded legacy keys would copy the fold index's own segment
        /// over the folded one.
        /// </summary>
        public static void MigrateToRingIfNeeded(Vault vault)
        {
            try
            {
                var control = vault.NamedValueStorageOperations
                    .GetNamedValues(MFNamedValueType.MFSystemAdminConfiguration, "MFiles.ConsultingPropertyCalculator.OverflowControl");
                // Once the flag is set, every later start costs a single read.
                if (control != null && control.Contains(RingMigratedKey)
                    && control.get_Value(RingMigratedKey)?.ToString() == "1")
                    return;

                // Both chains are migrated before the flag is written; if this throws, the flag
                // stays unset and the next start repeats the whole migration.
                int cleared = Fresh(vault).MigrateChainToRing() + Retry(vault).MigrateChainToRing();

                // The record is read again, as the migration may have moved a Tail, and written
                // conditionally like elsewhere; a concurrent change makes it throw, and the next
                // start repeats the migration.
                control = vault.NamedValueStorageOperations
                    .GetNamedValues(MFNamedValueType.MFSystemAdminConfiguration, "MFiles.ConsultingPropertyCalculator.OverflowControl");
                var updated = control == null ? (NamedValues)new NamedValuesClass() : control.Clone();
                updated.set_Value(RingMigratedKey, "1");
                vault.NamedValueStorageOperations.SetNamedValuesIfUnmodified(
                    MFNamedValueType.MFSystemAdminConfiguration,
                    "MFiles.ConsultingPropertyCalculator.OverflowControl",
                    updated,
                    control);

                Logger.Info($"Overflow buffer migrated to the ring-buffer namespace scheme (reclaimed {cleared} orphaned segment namespace(s)).");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Overflow ring-buffer migration failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Moves one overflow chain into its ring namespaces, then reclaims every
        /// legacy namespace the chain may have used. Returns the number of legacy
        /// namespaces cleared.
        /// </summary>
        private int MigrateChainToRing()
        {
            // Head and Tail are read once and Head is not written back; indexes stay as they
            // were, and only their storage namespace changes.
            var control = ReadControlNamedValues();
            OverflowControl c = ParseControl(control);
            long head = c.Head;
            long tail = c.Tail;
            int cleared = 0;
            // More than RingSize live indexes would share ring slots, so such a chain's segments
            // from the ring's last live index onward are folded, in order, into that index.
            long last = head + RingSize - 1;
            bool fold = tail - head > RingSize;
            var folded = new List<OverflowEntry>();

            // 1. Copy every live legacy segment into its ring slot, in ascending order.
            for (long i = head; i < tail; i++)
            {
                bool folding = fold && i >= last;
                // Indexes below RingSize already map to the same namespace name in both schemes,
                // so they need no copy or removal.
                if (i % RingSize == i && !folding)
                    continue;
                string legacyNs = segmentPrefix + i.ToString(CultureInfo.InvariantCulture);
                // The legacy namespace is read by its full index, not through SegmentNamespace,
                // which would wrap it. A failed read or copy throws, so the legacy key stays and
                // the next start repeats the migration.
                var batch = ReadSegmentBlobNs(legacyNs, rethrow: true);
                if (folding)
                {
                    folded.AddRange(batch);
                    continue;
                }
                if (batch.Count > 0 && !WriteSegmentBlob(i, batch))
                    throw new InvalidOperationException($"Failed to copy overflow segment '{legacyNs}' into its ring slot.");
                // The legacy key is removed only after the ring copy is written, so a crash here
                // leaves the data in at least one place.
                RemoveSegmentKeyNs(legacyNs);
                cleared++;
            }

            // The folded segments' legacy keys are removed only after their copy is written and
            // Tail moved back behind it.
            if (fold)
            {
                if (!WriteSegmentBlob(last, folded))
                    throw new InvalidOperationException($"Failed to write the folded overflow segment {last} into its ring slot.");
                c.Tail = last + 1;
                WriteControl(control, c);
                for (long i = Math.Max(last, RingSize); i < tail; i++)
                {
                    RemoveSegmentKeyNs(segmentPrefix + i.ToString(CultureInfo.InvariantCulture));
                    cleared++;
                }
            }

            // 2. Indexes below Head were already drained — reclaim them outright.
            for (long i = RingSize; i < head; i++)
            {
                // Drained legacy namespaces between RingSize and Head still hold keys; removing
                // the key is all that is needed.
                RemoveSegmentKeyNs(segmentPrefix + i.ToString(CultureInfo.InvariantCulture));
                cleared++;
            }

            return cleared;
        }

        public int SegmentCount()
        {
            var control = ReadControl(out NamedValues _);
            // Counts whole segments, including a partly drained head. A corrupt Head greater than
            // Tail gives zero instead of a negative number.
            return (int)Math.Max(0, control.Tail - control.Head);
        }

        public bool IsEmpty()
        {
            return SegmentCount() <= 0;
        }

        public int CountEntries()
        {
            var control = ReadControl(out NamedValues _);
            int count = 0;
            for (long i = control.Head; i < control.Tail; i++)
            {
                var batch = ReadSegmentBlob(i);
                int batchCount = batch.Count;
                if (i == control.Head)
                    batchCount = Math.Max(0, batchCount - (int)control.HeadOffset);
                count += batchCount;
            }
            return count;
        }

        public List<OverflowEntry> ReadAllEntries()
        {
            var control = ReadControl(out NamedValues _);
            var result = new List<OverflowEntry>();
            for (long i = control.Head; i < control.Tail; i++)
            {
                var batch = ReadSegmentBlob(i);
                // The offset is clamped to the batch size, so a stale offset past the end yields
                // no entries instead of an index error.
                int drained = i == control.Head
                    ? Math.Min((int)control.HeadOffset, batch.Count)
                    : 0;
                for (int j = drained; j < batch.Count; j++)
                    result.Add(batch[j]);
            }
            return result;
        }

        /// <summary>
        /// Rewrites the live backlog of this store into freshly packed segments of
        /// MaxEntriesPerSegment entries each, merging duplicate entries for the same
        /// object. Returns false when compaction would not reclaim enough segments or
        /// may not run safely right now.
        ///
        /// Ordering: the control record is first extended to reserve the packed
        /// segments after the current Tail (Head and offset unchanged). The packed
        /// segments are then written and the control record switched over (Head moved
        /// to the first packed segment, offset reset). If a packed write fails or that
        /// switch loses its race, the packed segments are cleared and the old chain stays
        /// authoritative. Old
        /// segments are cleared only after the control record has switched over.
        /// </summary>
        /// <param name="minSegmentsToReclaim">
        /// Only compact when the packing actually reclaims at least this many segments.
        /// </param>
        public bool Compact(int minSegmentsToReclaim = 1)
        {
            const int MaxEntriesPerSegment = 10000;
            var control = ReadControlNamedValues();
            OverflowControl currentControl = ParseControl(control);
            long head = currentControl.Head;
            long tail = currentControl.Tail;
            // A negative offset read from storage is treated as zero.
            int drain = (int)Math.Max(0, currentControl.HeadOffset);
            int live = (int)Math.Max(0, tail - head);
            // A single live segment cannot shrink, so compaction needs at least two.
            if (live <= 1)
                return false;

            // Copy the live backlog: the rest of the head segment plus everything behind it.
            var all = new List<OverflowEntry>();
            for (long i = head; i < tail; i++)
            {
                var batch = ReadSegmentBlob(i);
                int start = i == head ? Math.Min(drain, batch.Count) : 0;
                for (int j = start; j < batch.Count; j++)
                    all.Add(batch[j]);
            }

            // Keep one entry per object, merging the trigger flag, the highest attempt
            // count and the earliest failure time.
            if (all.Count > 1)
            {
                var index = new Dictionary<long, int>(all.Count);
                var deduped = new List<OverflowEntry>(all.Count);
                foreach (var e in all)
                {
                    // TypeId goes in the high 32 bits and ObjectId, as unsigned, in the low 32
                    // bits. The uint cast keeps a negative ObjectId from sign-extending over the
                    // type bits.
                    long key = ((long)e.TypeId << 32) | (uint)e.ObjectId;
                    if (index.TryGetValue(key, out int at))
                    {
                        var kept = deduped[at];
                        // The first occurrence keeps its queue position; later duplicates only
                        // fold their state into it.
                        kept.TriggerMode = kept.TriggerMode || e.TriggerMode;
                        if (e.AttemptCount > kept.AttemptCount) kept.AttemptCount = e.AttemptCount;
                        // A zero FirstFailureUtcTicks means no failure has been recorded, so it
                        // never wins the minimum.
                        if (e.FirstFailureUtcTicks > 0 && (kept.FirstFailureUtcTicks == 0 || e.FirstFailureUtcTicks < kept.FirstFailureUtcTicks))
                            kept.FirstFailureUtcTicks = e.FirstFailureUtcTicks;
                    }
                    else
                    {
                        index[key] = deduped.Count;
                        deduped.Add(e);
                    }
                }
                all = deduped;
            }

            // Ceiling division. For example, 25,001 entries at 10,000 per segment gives 3
            // segments, and zero entries gives 0.
            int newSegments = (all.Count + MaxEntriesPerSegment - 1) / MaxEntriesPerSegment;
            // For example, 6 live segments packed into 2 reclaim 4; with the default of 1, packing
            // 2 into 2 is skipped.
            if (live - newSegments < minSegmentsToReclaim)
                return false;
            // The old live segments and the packed ones must fit in the ring side by
            // side, or the packed segments would overwrite live slots.
            if (live + newSegments > RingSize)
            {
                Logger.Warn(
                    $"Skipping overflow compaction for '{controlKey}': {live} live + {newSegments} new segment(s) would exceed the ring size ({RingSize}).");
                return false;
            }

            // The packed segments take the indexes Tail onward, which wrap into ring slots not
            // used by the live range.
            long newHead = tail;
            // Reserve the packed segments' indexes after the current Tail.
            var proposedControl = new OverflowControl { Head = head, Tail = tail + newSegments, HeadOffset = drain };
            var reservedControl = control.Clone();
            reservedControl.set_Value(controlKey, proposedControl.ToJson());
            // Reserving the indexes first makes a concurrent AppendSegment land after the packed
            // range instead of on top of it.
            if (!TrySetControlIfUnmodified(control, reservedControl))
                return false;

            bool written = true;
            for (int s = 0; s < newSegments && written; s++)
            {
                int start = s * MaxEntriesPerSegment;
                int count = Math.Min(MaxEntriesPerSegment, all.Count - start);
                written = WriteSegmentBlob(newHead + s, all.GetRange(start, count));
            }

            // Switch the head over to the packed segments.
            var finalControl = new OverflowControl { Head = newHead, Tail = tail + newSegments, HeadOffset = 0 };
            var switchedControl = reservedControl.Clone();
            switchedControl.set_Value(controlKey, finalControl.ToJson());
            // The expected value is the reservation written above; any append or drain since then
            // makes the switch fail. A failed packed write skips the switch.
            if (!written || !TrySetControlIfUnmodified(reservedControl, switchedControl))
            {
                for (int s = 0; s < newSegments; s++)
                    ClearSegmentBlob(newHead + s);
                return false;
            }

            // Old segments are cleared only after the switch, so a crash before this point leaves
            // leftover keys but never loses entries.
            for (long i = head; i < tail; i++)
                ClearSegmentBlob(i);

            Logger.Info(
                $"Compacted overflow chain '{controlKey}': {live} -> {newSegments} segment(s) for {all.Count} live entr(y/ies).");
            return true;
        }

        /// <summary>
        /// Compare-and-set of the control record used by Compact. Returns false when
        /// the update lost a race or failed, so the caller can back out.
        /// </summary>
        private bool TrySetControlIfUnmodified(NamedValues expected, NamedValues updated)
        {
            try
            {
                vault.NamedValueStorageOperations.SetNamedValuesIfUnmodified(
                    MFNamedValueType.MFSystemAdminConfiguration,
                    "MFiles.ConsultingPropertyCalculator.OverflowControl",
                    updated,
                    expected);
                return true;
            }
            catch (Exception ex)
            {
                // A lost race is an expected outcome here, so it is logged only at debug level.
                Logger.Debug(
                    $"Overflow compaction control update skipped for '{controlKey}': {ex.Message}");
                return false;
            }
        }

        public int GetHeadOffset()
        {
            var control = ReadControl(out NamedValues _);
            // A negative stored offset is reported as zero.
            return (int)Math.Max(0, control.HeadOffset);
        }

        public bool SaveHeadOffset(long expectedIndex, int offset)
        {
            const int MaxRetries = 10;
            int retry = MaxRetries;
            var random = new Random();
            while (retry > 0)
            {
                try
                {
                    var control = ReadControlNamedValues();
                    OverflowControl currentControl = ParseControl(control);

                    // Head moved since the caller peeked (the segment was deleted or compacted
                    // away), so the offset would apply to the wrong segment and is not saved.
                    if (currentControl.Head != expectedIndex)
                        return false;

                    currentControl.HeadOffset = offset;
                    WriteControl(control, currentControl);
                    return true;
                }
                catch (Exception ex)
                {
                    retry--;
                    if (retry == 0)
                    {
                        Logger.Error(ex, $"Failed to save overflow head offset for '{controlKey}' after retries: {ex.Message}");
                        return false;
                    }
                    System.Threading.Thread.Sleep(1000 + random.Next(0, 500));
                }
            }
            return false;
        }

        public bool AppendSegment(List<OverflowEntry> entries)
        {
            // An empty batch counts as success and uses no index.
            if (entries == null || entries.Count == 0)
                return true;

            // The index is reserved before the blob is written. A failed write leaves a reserved
            // but empty segment, which readers treat as zero entries.
            if (!TryReserveTail(out long reservedIndex))
                return false;

            return WriteSegmentBlob(reservedIndex, entries);
        }

        /// <summary>
        /// Physical ring capacity. Every batch lives in namespace
        /// <c>segmentPrefix + (index % RingSize)</c>, so the number of segment
        /// namespaces is bounded.
        /// </summary>
        private const int RingSize = 20;

        private bool WriteSegmentBlob(long index, List<OverflowEntry> entries)
        {
            try
            {
                var named = new NamedValuesClass();
                // The whole batch is one JSON value under the key "batch"; readers and clears rely
                // on this key name.
                named.set_Value("batch", JsonConvert.SerializeObject(entries, CompactJson));
                vault.NamedValueStorageOperations.SetNamedValues(
                    MFNamedValueType.MFSystemAdminConfiguration,
                    SegmentNamespace(index),
                    named);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to write overflow segment '{SegmentNamespace(index)}': {ex.Message}");
                return false;
            }
        }

        private List<OverflowEntry> ReadSegmentBlob(long index)
        {
            return ReadSegmentBlobNs(SegmentNamespace(index));
        }

        private List<OverflowEntry> ReadSegmentBlobNs(string ns, bool rethrow = false)
        {
            try
            {
                var named = vault.NamedValueStorageOperations.GetNamedValues(
                    MFNamedValueType.MFSystemAdminConfiguration,
                    ns);
                // A missing or blank batch reads as an empty segment instead of an error.
                if (named == null || !named.Contains("batch"))
                    return new List<OverflowEntry>();

                string json = named.get_Value("batch")?.ToString();
                if (string.IsNullOrWhiteSpace(json))
                    return new List<OverflowEntry>();

                return JsonConvert.DeserializeObject<List<OverflowEntry>>(json) ?? new List<OverflowEntry>();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to read overflow segment '{ns}': {ex.Message}");
                // Unless the caller asks for the error, a read or parse failure also returns an
                // empty list, so callers cannot tell an unreadable segment from an empty one.
                if (rethrow)
                    throw;
                return new List<OverflowEntry>();
            }
        }

        /// <summary>
        /// Removes a segment's batch key.
        /// </summary>
        private void ClearSegmentBlob(long index)
        {
            RemoveSegmentKeyNs(SegmentNamespace(index));
        }

        private void RemoveSegmentKeyNs(string ns)
        {
            try
            {
                var names = new StringsClass();
                // -1 appends the name at the end of the strings collection.
                names.Add(-1, "batch");
                vault.NamedValueStorageOperations.RemoveNamedValues(
                    MFNamedValueType.MFSystemAdminConfiguration,
                    ns,
                    names);
            }
            catch (Exception ex)
            {
                // A failed clear is only logged; because indexes wrap, the next write to this slot
                // overwrites it anyway.
                Logger.Warn($"Failed to clear overflow segment '{ns}': {ex.Message}");
            }
        }

        /// <summary>
        /// Indexes stay monotonic; only the storage namespace wraps
        /// (<c>prefix + index % RingSize</c>), which bounds how many namespaces this
        /// store can accumulate.
        /// </summary>
        private string SegmentNamespace(long index)
        {
            // For example, with RingSize 20, indexes 3, 23 and 43 all map to suffix "3".
            return segmentPrefix + (index % RingSize).ToString(CultureInfo.InvariantCulture);
        }

        private bool TryReserveTail(out long reservedIndex)
        {
            reservedIndex = 0;
            const int MaxRetries = 10;
            int retry = MaxRetries;
            var random = new Random();
            while (retry > 0)
            {
                try
                {
                    var raw = ReadControlNamedValues();
                    var control = ParseControl(raw);
                    // Live segments may occupy at most half the ring; the other half
                    // stays free for Compact to write packed segments. Refuse the
                    // reservation so callers back-pressure into their drop/pause path.
                    if (control.Tail - control.Head >= RingSize / 2)
                        return false;
                    reservedIndex = control.Tail;
                    control.Tail += 1;
                    // A conditional write that fails throws, and the catch then rereads and
                    // retries with the new Tail.
                    WriteControl(raw, control);
                    return true;
                }
                catch (Exception ex)
                {
                    retry--;
                    if (retry == 0)
                    {
                        Logger.Error(ex, $"Failed to reserve overflow tail for '{controlKey}' after retries: {ex.Message}");
                        return false;
                    }
                    System.Threading.Thread.Sleep(1000 + random.Next(0, 500));
                }
            }
            return false;
        }

        public OverflowSegment PeekOldest()
        {
            var control = ReadControl(out NamedValues _);
            // An empty or inconsistent (Head > Tail) chain has no oldest segment.
            if (control.Head >= control.Tail)
                return null;

            return new OverflowSegment
            {
                Index = control.Head,
                Entries = ReadSegmentBlob(control.Head)
            };
        }

        public bool DeleteOldest(long expectedIndex)
        {
            // The blob is cleared before the head check, so a stale expectedIndex still clears
            // that index's ring slot even when the method then returns false.
            ClearSegmentBlob(expectedIndex);

            const int MaxRetries = 10;
            int retry = MaxRetries;
            var random = new Random();
            while (retry > 0)
            {
                try
                {
                    var control = ReadControlNamedValues();
                    OverflowControl currentControl = ParseControl(control);

                    if (currentControl.Head != expectedIndex)
                        return false;

                    currentControl.Head += 1;
                    // The offset always applies to the current head segment, so it resets whenever
                    // Head advances.
                    currentControl.HeadOffset = 0;

                    WriteControl(control, currentControl);
                    return true;
                }
                catch (Exception ex)
                {
                    retry--;
                    if (retry == 0)
                    {
                        Logger.Error(ex, $"Failed to advance overflow head for '{controlKey}' after retries: {ex.Message}");
                        return false;
                    }
                    System.Threading.Thread.Sleep(1000 + random.Next(0, 500));
                }
            }
            return false;
        }

        private OverflowControl ReadControl(out NamedValues raw)
        {
            raw = ReadControlNamedValues();
            return ParseControl(raw);
        }

        private NamedValues ReadControlNamedValues()
        {
            return vault.NamedValueStorageOperations.GetNamedValues(
                MFNamedValueType.MFSystemAdminConfiguration,
                "MFiles.ConsultingPropertyCalculator.OverflowControl");
        }

        private OverflowControl ParseControl(NamedValues control)
        {
            return ParseControlKey(control, controlKey);
        }

        private static OverflowControl ParseControlKey(NamedValues control, string key)
        {
            if (control != null && control.Contains(key))
            {
                var parsed = OverflowControl.FromJson(control.get_Value(key)?.ToString());
                if (parsed != null)
                    return parsed;
            }

            // A missing or unparsable control reads as an empty chain starting at index 0.
            return new OverflowControl { Head = 0, Tail = 0 };
        }

        /// <summary>
        /// Reads the shared control NamedValues once and returns pause/full plus both stores'
        /// Head/Tail.
        /// </summary>
        public static OverflowControlSnapshot ReadControlSnapshot(Vault vault)
        {
            // On any failure this returns defaults: not paused, not full, and all heads and tails
            // zero.
            var snapshot = new OverflowControlSnapshot();
            try
            {
                var control = vault.NamedValueStorageOperations.GetNamedValues(
                    MFNamedValueType.MFSystemAdminConfiguration,
                    "MFiles.ConsultingPropertyCalculator.OverflowControl");
                if (control != null)
                {
                    snapshot.Paused = control.Contains(PausedKey) && control.get_Value(PausedKey)?.ToString() == "1";
                    snapshot.Full = control.Contains(FullKey) && control.get_Value(FullKey)?.ToString() == "1";
                    var fresh = ParseControlKey(control, FreshControlKey);
                    var retry = ParseControlKey(control, RetryControlKey);
                    snapshot.FreshHead = fresh.Head;
                    snapshot.FreshTail = fresh.Tail;
                    snapshot.RetryHead = retry.Head;
                    snapshot.RetryTail = retry.Tail;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to read overflow control snapshot: {ex.Message}");
            }
            return snapshot;
        }

        private void WriteControl(NamedValues currentControl, OverflowControl updated)
        {
            // The expected copy is taken before the mutation, so the write succeeds only if nobody
            // changed the record since it was read.
            var expected = currentControl.Clone();
            currentControl.set_Value(controlKey, updated.ToJson());
            vault.NamedValueStorageOperations.SetNamedValuesIfUnmodified(
                MFNamedValueType.MFSystemAdminConfiguration,
                "MFiles.ConsultingPropertyCalculator.OverflowControl",
                currentControl,
                expected);
        }
    }

    public class OverflowControl
    {
        /// <summary>
        /// Short JSON names keep the control record compact; renaming them would make existing
        /// records parse as zeros.
        /// </summary>
        [JsonProperty("h")] public long Head { get; set; }
        [JsonProperty("t")] public long Tail { get; set; }
        [JsonProperty("o")] public long HeadOffset { get; set; }

        public string ToJson() => JsonConvert.SerializeObject(this);
        public static OverflowControl FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                return JsonConvert.DeserializeObject<OverflowControl>(json);
            }
            catch
            {
                // A malformed control value maps to null, and the caller then falls back to an
                // empty chain.
                return null;
            }
        }
    }
}
