/*
 * Hosts the property calculator's vault-side entry points: configuration validation and saving,
 * console commands and the dashboard, vault event handlers, and the task processors for its four
 * background queues. Saving parses the submitted text through redaction and fills in missing rule
 * keys. It then syncs the stored rule execution states, normalizes the Logging section and hands
 * the resulting JSON to the framework, with the history write dispatched to a background task.
 * Validation adds a per-instance IsValid cache and a metadata-version skip of the assembly-type
 * walk on top of the framework checks. CustomValidation contributes per-group, schedule, regex and
 * loop findings. The static AllClasses list, refreshed by UpdateInternalClassesCacheIfNeeded, is
 * shared by validation, event handlers and task processors.
 */
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Extensions;
using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace ConsultingPropertyCalculator
{
    public class VaultApplication : ConfigurableVaultApplicationBase<Configuration>
    {
        /// <summary>
        /// Guards the three isValidCached fields below. IsValid reads and writes them under this
        /// lock but runs the actual validation outside it, so two concurrent calls for an uncached
        /// configuration can both compute, and the later write wins.
        /// </summary>
        private readonly object isValidCacheLock = new object();
        /// <summary>
        /// Guards assemblyTypesCleanForMetadataVersion, which ValidateConfigurationAttributes reads
        /// before the assembly walk and rewrites after it.
        /// </summary>
        private readonly object assemblyTypesValidationLock = new object();
        /// <summary>
        /// The configuration instance whose IsValid result is cached. It is compared by reference,
        /// so a newly deserialized configuration misses the cache even when its content is
        /// identical.
        /// </summary>
        private Configuration isValidCachedFor;
        private bool isValidCachedResult;
        private DateTime isValidCachedAtUtc;

        /// <summary>
        /// Assigned only in StartApplication, after the base start-up returns. Until then it is
        /// null, which is why members that can run that early use logger?. or buffer through
        /// LogValidationLine.
        /// </summary>
        private MFiles.VAF.Configuration.Logging.ILogger logger;

        // The expensive, vault-version-dependent assembly-types walk is skipped when its result for the
        // current metadata structure version was already computed (the vault still carries only the built-in
        // Document class every time that version is resolved, so re-walking is pure repeated cost).
        private int? assemblyTypesCleanForMetadataVersion;

        // Validation runs this way in 0.3: SaveConfiguration validates with vault = null before parsing
        // (so the console can show findings without a vault), we re-validate right away with the vault,
        // and finally the framework validates again when the configuration is loaded/activated. The
        // console also re-validates on GetCommands. So bursts of up to four IsValid calls within seconds,
        // each re-running the whole validation, are normal for a single administrator action. A short
        // result cache keyed to the configuration instance makes the repeated calls near-instant while a
        // real edit (new deserialized instance) or a minute always recomputes.
        private static readonly TimeSpan IsValidCacheTtl = TimeSpan.FromSeconds(60);

        /// <summary>
        /// A log line produced before the logger exists (validation can run on an early instance during
        /// the VAF's own start-up) is re-emitted, clearly marked as deferred, through the real logger the
        /// moment one can write to NLog. The timing evidence is relevant to issue 7182 and is not
        /// otherwise lost or mislabelled.
        /// </summary>
        private string pendingValidationLogLine;

        /// <summary>
        /// Before the logger exists only the most recent line is kept, so a second early call
        /// overwrites the first. Once a logger is present, Interlocked.Exchange takes and clears
        /// the pending line atomically. When two threads log at once, exactly one of them writes
        /// the deferred line, ahead of its own line.
        /// </summary>
        private void LogValidationLine(string line)
        {
            if (logger == null)
            {
                pendingValidationLogLine = line;
                return;
            }
            var deferred = Interlocked.Exchange(ref pendingValidationLogLine, null);
            if (deferred != null)
            {
                logger.Info($"(deferred, logged before the logger existed) {deferred}");
            }
            logger.Info($"{line}");
        }

        /// <summary>
        /// Materializes the whole iterator with ToList before logging, because CustomValidationCore
        /// fills the phase timings only as enumeration passes each stage; reading phases earlier
        /// would show zeros. The group count in the log treats a null configuration or class list
        /// as 0.
        /// </summary>
        protected override IEnumerable<ValidationFinding> CustomValidation(MFilesAPI.Vault vault, Configuration config)
        {
            // Diagnostics for issue 7182: validation runs several times per save and how long each takes is
            // otherwise unknown - the slow validation on save may be in this custom part, not the VAF core.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var phases = new ValidationPhaseTimings();
            List<ValidationFinding> findings = CustomValidationCore(vault, config, phases).ToList();
            stopwatch.Stop();
            logger?.Info($"CustomValidation timings: groups={phases.GroupsMs}ms ({config?.Classes?.Count ?? 0} groups) rules={phases.RulesMs}ms loopAnalysis={phases.LoopAnalysisMs}ms base={phases.BaseMs}ms total={stopwatch.ElapsedMilliseconds}ms findings={findings.Count}");
            return findings;
        }

        // Per-phase timings of CustomValidation, for the issue 7182 diagnostics.
        private sealed class ValidationPhaseTimings
        {
            /// <summary>
            /// Each value is written once by CustomValidationCore when its stage finishes; a stage
            /// that was never reached keeps 0.
            /// </summary>
            public long GroupsMs;
            public long RulesMs;
            public long LoopAnalysisMs;
            public long BaseMs;
        }

        // Resolves the object type of a class from the cached vault class list, for the static loop analysis.
        private sealed class VaultClassToObjTypeResolver : IClassToObjTypeResolver
        {
            /// <summary>
            /// The first read of AllClasses.Value on the current Lazy runs the vault class query.
            /// Returns null when the list was never set up, when the loaded list is null, or when
            /// no class has the given ID. Otherwise the first class with that ID supplies its
            /// ObjectType. Each call searches the list linearly.
            /// </summary>
            public int? GetObjTypeOfClass(int classId)
            {
                var allClasses = AllClasses;
                if (allClasses == null)
                {
                    return null;
                }
                var classes = allClasses.Value;
                if (classes == null)
                {
                    return null;
                }
                return classes.FirstOrDefault(c => c.ID == classId)?.ObjectType;
            }
        }

        /// <summary>
        /// Yields findings in a fixed order: per-group findings, then rule and settings checks,
        /// then loop hints, then the framework's own custom findings. As an iterator, nothing runs
        /// until the caller enumerates it, and each stopwatch spans its stage including any time
        /// the consumer spends between items.
        /// </summary>
        private IEnumerable<ValidationFinding> CustomValidationCore(MFilesAPI.Vault vault, Configuration config, ValidationPhaseTimings phases)
        {
            var groupsSw = System.Diagnostics.Stopwatch.StartNew();
            // Groups are checked only when at least one exists. The class cache is refreshed first
            // so AllClasses is current for this validation, including the loop resolver used
            // later.
            if (config.Classes != null && config.Classes.Count > 0)
            {
                UpdateInternalClassesCacheIfNeeded();
                foreach (ClassWithCalculatedProperties group in config.Classes)
                {
                    if (group == null) continue; // guard against null items in the collection
                    // Findings are gathered into a list inside the try and yielded afterwards,
                    // because C# does not allow yield return inside a try block that has a catch
                    // clause. If ValidateGroup throws, the list is still the empty one created
                    // here and receives only the single error finding.
                    var findings = new List<ValidationFinding>();
                    try
                    {
                        // A new TaskLauncher, with no task manager or queue id, and a new
                        // CoreFunctionality are built on PermanentVault for every group, while
                        // ValidateGroup receives the vault passed to validation.
                        TaskLauncher taskLauncher = new TaskLauncher(PermanentVault, null, null);
                        findings = new CoreFunctionality(vault, config, taskLauncher, new ConditionFunctionality(PropertyDefCache.GetCache(PermanentVault)))
                            .ValidateGroup(vault, group).ToList();
                    }
                    catch (Exception ex)
                    {
                        logger?.Error(ex, $"Custom validation failed for {group.Name}.");
                        findings.Add(new ValidationFinding(ValidationFindingType.Error, "", $"Custom validation failed for {group.Name}: {ex.Message}"));
                    }

                    foreach (var finding in findings)
                    {
                        // Prefixes each reference with the group name. For example, group Invoice
                        // and reference Rules[0] give Invoice.Rules[0]; the error finding above
                        // has an empty reference and becomes Invoice followed by a dot.
                        var prefixed = new ValidationFinding(finding.Type, group.Name + "." + finding.Reference, finding.Description);
                        yield return prefixed;
                    }
                }
            }
            groupsSw.Stop();
            phases.GroupsMs = groupsSw.ElapsedMilliseconds;

            var rulesSw = System.Diagnostics.Stopwatch.StartNew();

            // Hard validation for automatic object update rules: missing or duplicate keys.
            foreach (var finding in ConfigurationValidator.ValidateAutomaticObjectUpdateKeys(config))
            {
                yield return finding;
            }

            // RelObj settings sanity check
            var bgSettings = config.Settings?.BackgroundUpdate;
            // An offset of 0 or any negative value produces the warning; a missing Settings or
            // BackgroundUpdate section skips the check.
            if (bgSettings != null && bgSettings.VersionOffsetForModificationCheck < 1)
            {
                yield return new ValidationFinding(ValidationFindingType.Warning,
                    "Settings.RelobjSettings.VersionOffsetForModificationCheck",
                    "Version offset for modification check must be at least 1.");
            }

            var statusSettings = config.Settings?.StatusReport;
            // Thresholds are checked only when status reporting is activated, so out-of-range
            // values in a deactivated section raise nothing.
            if (statusSettings != null && statusSettings.Activated)
            {
                if (statusSettings.StuckThresholdHours < 1)
                {
                    yield return new ValidationFinding(ValidationFindingType.Warning,
                        "Settings.StatusReportSettings.StuckThresholdHours",
                        "Stuck threshold must be at least 1 hour.");
                }
                if (statusSettings.MaxObjectsPerType < 1)
                {
                    yield return new ValidationFinding(ValidationFindingType.Warning,
                        "Settings.StatusReportSettings.MaxObjectsPerType",
                        "Max objects per type must be at least 1.");
                }
            }

            // Valuelist validation regex syntax check - RegexTimeout bounds catastrophic backtracking at runtime,
            // but a malformed pattern still has to be caught here as a validation finding rather than at item save time.
            if (config.ValuelistOperations?.ValuelistValidation != null)
            {
                // Findings are collected first and yielded after the loop, for the same try/catch
                // restriction on yield return. Only activated entries with a non-blank pattern are
                // compiled. The Regex instance is discarded: its constructor serves purely as a
                // syntax check and throws ArgumentException for a malformed pattern such as an
                // unclosed group.
                var vlFindings = new System.Collections.Generic.List<ValidationFinding>();
                foreach (var validation in config.ValuelistOperations.ValuelistValidation)
                {
                    if (validation == null || !validation.Activated) continue;
                    if (string.IsNullOrWhiteSpace(validation.RegExp)) continue;
                    try
                    {
                        var _ = new System.Text.RegularExpressions.Regex(validation.RegExp);
                    }
                    catch (ArgumentException rex)
                    {
                        vlFindings.Add(new ValidationFinding(ValidationFindingType.Warning,
                            "ValuelistOperations.ValuelistValidation",
                            $"Invalid RegExp syntax in value list validation: {rex.Message}"));
                    }
                }
                foreach (var finding in vlFindings)
                {
                    yield return finding;
                }
            }

            // BgOperations validation
            if (config.BgOperations?.AutomaticObjectUpdates != null)
            {
                foreach (var rule in config.BgOperations.AutomaticObjectUpdates)
                {
                    // Rules without a key are skipped here; key checks belong to
                    // ValidateAutomaticObjectUpdateKeys, which ran above.
                    if (rule == null || string.IsNullOrWhiteSpace(rule.Key)) continue;

                    // Schedule checks apply only to recurring rules, so a non-recurring rule with
                    // RepeatEveryHours 0 or a blank CRON expression raises nothing. For Cron, a
                    // blank expression and an unparsable one give separate messages, and
                    // CronScheduler.IsValid is consulted only for non-blank text.
                    if (rule.RecurringUpdate && rule.ScheduleType == ScheduleType.EveryXHours && rule.RepeatEveryHours < 1)
                    {
                        yield return new ValidationFinding(ValidationFindingType.Warning,
                            "BackgroundOperations.AutomaticObjectUpdates",
                            $"Rule '{rule.Name ?? rule.Key}': RepeatEveryHours must be at least 1.");
                    }
                    if (rule.RecurringUpdate && rule.ScheduleType == ScheduleType.Cron)
                    {
                        if (string.IsNullOrWhiteSpace(rule.CronExpression))
                        {
                            yield return new ValidationFinding(ValidationFindingType.Warning,
                                "BackgroundOperations.AutomaticObjectUpdates",
                                $"Rule '{rule.Name ?? rule.Key}': CRON expression is required when Schedule Type is 'Cron'.");
                        }
                        else if (!CronScheduler.IsValid(rule.CronExpression))
                        {
                            yield return new ValidationFinding(ValidationFindingType.Warning,
                                "BackgroundOperations.AutomaticObjectUpdates",
                                $"Rule '{rule.Name ?? rule.Key}': Invalid CRON expression '{rule.CronExpression}'.");
                        }
                    }
                }
            }

            // BgOperations State Transitions validation
            if (config.BgOperations?.StateTransitions?.Workflows != null)
            {
                foreach (var workflow in config.BgOperations.StateTransitions.Workflows)
                {
                    if (workflow?.AutomaticStateTransitions == null) continue;
                    foreach (var transition in workflow.AutomaticStateTransitions)
                    {
                        if (transition == null) continue;
                        // Transitions have no recurring flag here, so their schedule checks run
                        // for every non-null transition. A blank name is shown as (unnamed) in the
                        // message.
                        var stName = string.IsNullOrWhiteSpace(transition.Name) ? "(unnamed)" : transition.Name;

                        if (transition.ScheduleType == ScheduleType.EveryXHours && transition.RepeatEveryHours < 1)
                        {
                            yield return new ValidationFinding(ValidationFindingType.Warning,
                                "BackgroundOperations.StateTransitions",
                                $"State transition '{stName}': Repeat Every (hours) must be at least 1.");
                        }
                        if (transition.ScheduleType == ScheduleType.Cron)
                        {
                            if (string.IsNullOrWhiteSpace(transition.CronExpression))
                            {
                                yield return new ValidationFinding(ValidationFindingType.Warning,
                                    "BackgroundOperations.StateTransitions",
                                    $"State transition '{stName}': CRON expression is required when Background Schedule is 'Cron'.");
                            }
                            else if (!CronScheduler.IsValid(transition.CronExpression))
                            {
                                yield return new ValidationFinding(ValidationFindingType.Warning,
                                    "BackgroundOperations.StateTransitions",
                                    $"State transition '{stName}': Invalid CRON expression '{transition.CronExpression}'.");
                            }
                        }
                    }
                }
            }

            // ObjID field validation
            foreach (var finding in ConfigurationValidator.ValidateGuidFields(config))
            {
                yield return finding;
            }

            rulesSw.Stop();
            phases.RulesMs = rulesSw.ElapsedMilliseconds;

            var loopSw = System.Diagnostics.Stopwatch.StartNew();
            // Loop analysis runs in a try and its findings are yielded after it, keeping the
            // iterator legal. On failure loopFindings stays null and validation continues without
            // hints.
            List<ConsultingPropertyCalculator.LoopFinding> loopFindings = null;
            try
            {
                loopFindings = LoopAnalyzer.Analyze(config, new VaultClassToObjTypeResolver());
            }
            catch (Exception ex)
            {
                // Static loop analysis must never break validation.
                logger?.Error(ex, $"Static loop analysis failed; continuing without loop findings.");
            }
            loopSw.Stop();
            phases.LoopAnalysisMs = loopSw.ElapsedMilliseconds;

            if (loopFindings != null)
            {
                foreach (var lf in loopFindings)
                {
                    // Info-level loop findings are dropped. Every other severity is reported as a
                    // Hint whose reference is the group path joined with arrows, so A, B, A
                    // becomes A → B → A.
                    if (lf.Severity == LoopSeverity.Info) continue;
                    var refPath = string.Join(" → ", lf.GroupPath);
                    yield return new ValidationFinding(ValidationFindingType.Hint, refPath, lf.Explanation);
                }
            }

            var baseSw = System.Diagnostics.Stopwatch.StartNew();
            // The base findings are fully listed before any is yielded, so BaseMs measures the
            // base call itself rather than time the consumer spends between items.
            var baseFindings = base.CustomValidation(vault, config).ToList();
            baseSw.Stop();
            phases.BaseMs = baseSw.ElapsedMilliseconds;
            foreach (var finding in baseFindings)
            {
                yield return finding;
            }
        }

        /// <summary>
        /// Runs a fixed sequence. It refreshes the metadata structure and class caches, replaces
        /// Configuration with the parsed redacted text and logs the user. It then prepares rule
        /// keys, rule states and group data, serializes and normalizes the Logging section, and
        /// optionally pushes the JSON back to the client. After the framework save it refreshes the
        /// queue status and dashboard and dispatches the history write. Preparation, normalization,
        /// the client push, the post-save refresh and the history dispatch each run in their own
        /// try, so a failure there is logged and the save carries on. Every step is timed into one
        /// summary line.
        /// </summary>
        public override void SaveConfiguration(IConfigurationRequestContext context, string configuration, ClientOperations clientOps)
        {
            // Diagnostics for issue 7182: saving is slow, but nothing so far shows WHERE the time goes.
            var saveTotalSw = System.Diagnostics.Stopwatch.StartNew();
            var vafCacheSw = System.Diagnostics.Stopwatch.StartNew();
            UpdateVAFCache(context, clientOps);
            vafCacheSw.Stop();
            // Warns when the cache refresh exceeds one second; the framework save and the total
            // use a five-second threshold instead.
            if (vafCacheSw.ElapsedMilliseconds > 1000)
            {
                logger.Warn($"UpdateVAFCache took {vafCacheSw.ElapsedMilliseconds}ms");
            }
            var classCacheSw = System.Diagnostics.Stopwatch.StartNew();
            UpdateInternalClassesCacheIfNeeded();
            classCacheSw.Stop();
            
            var redactSw = System.Diagnostics.Stopwatch.StartNew();
            // From here on Configuration is the instance parsed from the submitted text. Every
            // later step, including key generation and serialization, works on it rather than on
            // the raw string.
            Configuration = ConfManager.SaveRedactedText(context, configuration);
            redactSw.Stop();
            
            var userInfoSw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // If the session info cannot be read, the catch logs the change as made by an
                // unknown user instead of failing the save.
                var accountName = context.CurrentUserSessionInfo.AccountName;
                var userId = context.CurrentUserID;
                logger.Info($"Property Calculator configurations changed by {accountName} ({userId}).");
            }
            catch (Exception)
            {
                logger.Info($"Property Calculator configurations changed by unknown user.");
            }
            userInfoSw.Stop();

            // set values automatically
            var automaticValuesChanged = false;
            // automaticValuesChanged becomes true only when RuleKeyGenerator reports that it added
            // keys. It later decides whether the serialized JSON is pushed back to the client
            // before the framework save.
            var prepSw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // All preparation shares one try: if one step throws, the remaining steps in this
                // block are skipped and the configuration is serialized as it stands at that
                // point. automaticValueReset works on PermanentVault with a TaskLauncher that has
                // no task manager or queue id.
                var automaticValueReset = new CoreFunctionality(PermanentVault, Configuration, new TaskLauncher(PermanentVault, null, null), new ConditionFunctionality(PropertyDefCache.GetCache(PermanentVault)));

                // Generate any missing stable keys before the save so the returned (post-save) configuration carries
                // the keys that will be persisted - then re-push it to the client state so subsequent saves keep them.
                if (Configuration.BgOperations != null && Configuration.BgOperations.AutomaticObjectUpdates != null)
                {
                    automaticValuesChanged = RuleKeyGenerator.GenerateMissingKeys(Configuration.BgOperations.AutomaticObjectUpdates);

                    // Sync: register newly added rules as Stopped, mark all existing rules
                    // for cleanup when their key disappears from config, and explicitly remove
                    // Stopped/Paused rules that were dropped from the config on this save.
                    var ruleStateManager = new ConsultingPropertyCalculator.RuleExecutionManager(PermanentVault);
                    // Stored states are indexed by key; when several share a key only the first is
                    // used. States with a blank key are ignored here and in the cleanup loop
                    // below.
                    var allStates = ruleStateManager.GetAllStates();
                    var statesByKey = allStates
                        .Where(s => s != null && !string.IsNullOrWhiteSpace(s.Key))
                        .GroupBy(s => s.Key)
                        .ToDictionary(g => g.Key, g => g.First());
                    var statesToSave = new List<RuleExecutionState>();
                    var activeKeys = new System.Collections.Generic.HashSet<string>();
                    int registered = 0, markedForCleanup = 0;
                    // For example, with config keys a and b and stored states b and c: rule a has
                    // no state and is added as Stopped (registered = 1), and b's state is
                    // refreshed and re-saved. State c is flagged for deletion in the next loop
                    // (markedForCleanup = 1). All three are written in a single SaveStates call.
                    foreach (var rule in Configuration.BgOperations.AutomaticObjectUpdates)
                    {
                        if (rule == null || string.IsNullOrWhiteSpace(rule.Key)) continue;
                        activeKeys.Add(rule.Key);
                        if (!statesByKey.TryGetValue(rule.Key, out var existing))
                        {
                            statesToSave.Add(RuleExecutionState.CreateStopped(rule));
                            registered++;
                        }
                        else
                        {
                            // Refresh descriptive metadata so the Rule Execution display stays current.
                            existing.Name = rule.Name ?? rule.Key;

                            // Rule is back in config (e.g. the removal was reverted before cleanup ran): undo pending deletion.
                            existing.PendingDeletion = false;

                            // A config edit not going through the Start flow (e.g. the external C# calculator editor) must still be able to STOP the running
                            // engine: status is driven by the live engine, not by the stored running config, so the next pass refreshes it from the new rule.
                            // Paused rules keep their frozen state intentionally.
                            if (existing.Status != ConsultingPropertyCalculator.RuleExecutionStatus.Stopped && existing.Status != ConsultingPropertyCalculator.RuleExecutionStatus.Paused)
                            {
                                // A rule without an object type stores ObjectTypeId 0.
                                existing.RunningConfigJson = Newtonsoft.Json.JsonConvert.SerializeObject(rule);
                                existing.ObjectTypeId = rule.ObjectType?.ID ?? 0;
                                existing.TriggerMode = rule.TriggerMode;
                            }
                            statesToSave.Add(existing);
                        }
                    }
                    foreach (var st in allStates)
                    {
                        // Mark every rule whose key is no longer in the config for cleanup - even runs whose
                        // engine is still finishing. Execution must stop now (the engine skips pending-deletion
                        // rules); the immutable start-config record is removed once the engine has stopped.
                        if (st == null || string.IsNullOrWhiteSpace(st.Key) || activeKeys.Contains(st.Key)) continue;
                        // A state that is already flagged is neither re-saved nor counted again,
                        // so repeated saves after a removal log the cleanup message only once per
                        // rule.
                        if (!st.PendingDeletion)
                        {
                            st.PendingDeletion = true;
                            statesToSave.Add(st);
                            markedForCleanup++;
                            logger.Info($"Rule '{st.Name}' removed from configuration; flagged for cleanup.");
                        }
                    }
                    // A false result from SaveStates is only logged. The configuration save
                    // proceeds without retrying here, and the next save runs the same sync again.
                    if (!ruleStateManager.SaveStates(statesToSave))
                    {
                        logger.Warn($"Failed to sync {statesToSave.Count} rule execution state(s) to NVS.");
                    }
                    if (registered > 0) logger.Info($"Registered {registered} new automatic object update rule(s).");
                    if (markedForCleanup > 0) logger.Info($"Flagged {markedForCleanup} removed rule(s) for cleanup.");
                }

                // Support groups created and renamed directly on the server (without console Get configurations)
                if (Configuration.Classes != null)
                {
                    // Groups are reordered by EventHandlerForPropertyCalculation before each is
                    // passed to GroupConfigurationModification. LINQ OrderBy is stable, so groups
                    // with the same value keep their configured order. The sorted list replaces
                    // Configuration.Classes and is what gets serialized.
                    Configuration.Classes = Configuration.Classes.OrderBy(group => group.EventHandlerForPropertyCalculation).ToList();
                    foreach (ClassWithCalculatedProperties cwcp in Configuration.Classes)
                    {
                        automaticValueReset.GroupConfigurationModification(context.Vault, cwcp);
                    }
                }

                // Update names in automatic state transition configs
                if (Configuration.BgOperations?.StateTransitions != null)
                {
                    // Runs after the group step, against the same CoreFunctionality, and is
                    // skipped if any earlier step in the block threw.
                    automaticValueReset.UpdateNamesInAutomaticStateTransitionConf(Configuration.BgOperations.StateTransitions);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Automatic values for configuration cannot be set.");
            }
            prepSw.Stop();
            var serializeSw = System.Diagnostics.Stopwatch.StartNew();
            // Serializes the prepared Configuration, including generated keys and reordered
            // groups, rather than the submitted text.
            string savedConfJSON = ConfigurationSerializer.Serialize(Configuration);

            // Normalize the persisted Logging section: administrator saves carry it over from the previously
            // persisted configuration (the console re-renders its full default model when redacted values are
            // submitted back, which would wipe an administrator's logging setup); a supervisor save strips it
            // entirely so the framework keeps running the system-wide LoggingConfigurationBase.Default.
            try
            {
                // Supervisor saves have their Logging section stripped; any other level has it
                // carried over, with the submitted text passed as the second argument. If
                // resolving the level or rewriting the JSON throws, the unmodified serialization
                // is saved.
                var saveLevel = MFiles.VAF.Configuration.SecurityAttribute.ResolveUserLevel(context);
                savedConfJSON = saveLevel == MFiles.VAF.Configuration.SecurityAttribute.UserLevel.Supervisor
                    ? LoggingSectionSerializer.StripLoggingDefaults(savedConfJSON)
                    : LoggingSectionSerializer.CarryOverLoggingSection(savedConfJSON, configuration);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"Failed to normalize the Logging section; saving as-is.");
            }
            serializeSw.Stop();
            // Push regenerated rule keys to the client configuration state before the save.
            if (automaticValuesChanged)
            {
                try
                {
                    // The push happens before the framework save so the client already holds the
                    // generated keys. A failure here is logged and does not stop the save.
                    clientOps.LoadConfiguration(savedConfJSON, null);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"Failed to push regenerated rule keys to the client configuration.");
                }
            }
            var baseSaveSw = System.Diagnostics.Stopwatch.StartNew();
            // The framework save receives the normalized JSON, not the text the console submitted.
            base.SaveConfiguration(context, savedConfJSON, clientOps);
            baseSaveSw.Stop();
            if (baseSaveSw.ElapsedMilliseconds > 5000)
            {
                logger.Warn($"base.SaveConfiguration took {baseSaveSw.ElapsedMilliseconds}ms - consider optimizing.");
            }

            var postSaveSw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Reloads the queue status synchronously before asking the client to redraw the
                // dashboard, so the redraw reads the freshly loaded status.
                QueueStatusCache.RefreshStateSynchronously(context.Vault);
                clientOps.RefreshDashboard(null);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Automatic values for configuration cannot be set.");
            }
            postSaveSw.Stop();

            var confHistorySw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // History is written only when the configuration has a Settings section.
                if (Configuration.Settings != null)
                {
                    string modifiedByUserName = null;
                    try
                    {
                        // The login name comes from the session of context.Vault. Any failure
                        // leaves it null, and it is passed to the history write as null.
                        int userId = context.Vault.SessionInfo.UserID;
                        var userAccount = context.Vault.UserOperations.GetUserAccount(userId);
                        modifiedByUserName = userAccount.LoginName;
                    }
                    catch { }

                    // Dispatch the history write to a background task so the admin save returns immediately.
                    // On large configs this write takes seconds and there is no reason to block the console on it.
                    var confHistorySettings = Configuration.Settings.ConfHistory;
                    // The JSON, settings and user name are copied into locals before Task.Run. The
                    // background write therefore uses the values of this save, even if a later
                    // save replaces Configuration before the task runs.
                    var savedJson = savedConfJSON;
                    var modifiedBy = modifiedByUserName;
                    // The task is not awaited: the method returns while the write may still be
                    // running, and its errors are only logged inside the task. The write goes to
                    // PermanentVault rather than the request's vault.
                    Task.Run(() =>
                    {
                        var t = System.Diagnostics.Stopwatch.StartNew();
                        try
                        {
                            new SaveConfsToVault(PermanentVault).SaveToVault(savedJson, confHistorySettings, modifiedBy);
                            t.Stop();
                            logger.Info($"Config history written in {t.ElapsedMilliseconds}ms.");
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, $"Config history write failed in background task.");
                        }
                    });
                    logger.Info($"Config history write dispatched to background.");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Automatic values for configuration cannot be set.");
            }
            confHistorySw.Stop();

            saveTotalSw.Stop();
            // The confHistory figure covers only dispatching the task, not the write itself, which
            // logs its own duration when it finishes.
            logger.Info($"SaveConfiguration timings: vafCache={vafCacheSw.ElapsedMilliseconds}ms classCache={classCacheSw.ElapsedMilliseconds}ms redact={redactSw.ElapsedMilliseconds}ms userInfo={userInfoSw.ElapsedMilliseconds}ms prep={prepSw.ElapsedMilliseconds}ms serialize={serializeSw.ElapsedMilliseconds}ms base={baseSaveSw.ElapsedMilliseconds}ms postSave={postSaveSw.ElapsedMilliseconds}ms confHistory={confHistorySw.ElapsedMilliseconds}ms total={saveTotalSw.ElapsedMilliseconds}ms");
            if (saveTotalSw.ElapsedMilliseconds > 5000)
            {
                logger.Warn($"SaveConfiguration total time: {saveTotalSw.ElapsedMilliseconds}ms");
            }
        }

        /// <summary>
        /// With no configuration loaded, the framework answers directly and nothing is cached.
        /// Otherwise a result is reused for the same configuration instance within IsValidCacheTtl.
        /// For example, a result computed at 0 s is returned by a call at 30 s, while a call at 61
        /// s, or one with a newly deserialized instance, recomputes.
        /// </summary>
        public override bool IsValid(MFilesAPI.Vault vault)
        {
            var config = Configuration;
            if (config == null)
            {
                return base.IsValid(vault);
            }

            lock (isValidCacheLock)
            {
                if (ReferenceEquals(isValidCachedFor, config) && DateTime.UtcNow - isValidCachedAtUtc < IsValidCacheTtl)
                {
                    return isValidCachedResult;
                }
            }

            // The base validation runs outside the lock, so a slow check does not block other
            // callers that only need a cached answer.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            bool result = base.IsValid(vault);
            stopwatch.Stop();

            lock (isValidCacheLock)
            {
                isValidCachedFor = config;
                isValidCachedResult = result;
                isValidCachedAtUtc = DateTime.UtcNow;
            }
            logger?.Info($"IsValid computed in {stopwatch.ElapsedMilliseconds}ms (valid={result}); result cached for this configuration instance for up to {IsValidCacheTtl.TotalSeconds:0}s.");
            return result;
        }

        /// <summary>
        /// First validates the configuration object, then walks the top-level,
        /// non-compiler-generated types of this assembly. The walk is skipped when the previous one
        /// for the same metadata structure version came out clean, meaning every type validated and
        /// the walk added no findings to result. Only then is the version remembered; any other
        /// outcome, or an unreadable version, clears it. For example, a clean walk at version 42
        /// lets the next call at 42 skip, while a call after the vault moves to 43 walks again.
        /// </summary>
        protected override bool ValidateConfigurationAttributes(MFilesAPI.Vault vault, Configuration config, out MFiles.VAF.Configuration.ValidationResultForValidation result)
        {
            result = new MFiles.VAF.Configuration.ValidationResultForValidation();

            var configTimer = System.Diagnostics.Stopwatch.StartNew();
            bool valid = MetadataStructureValidator.ValidateItem(vault, GetID(), config, result, null, ValidationRecursionLimit);
            configTimer.Stop();

            // The walk below checks the raw metadata attributes of this application's version-neutral
            // classes (only the Document class is built in in every version), so its result is the same
            // for every vault with the same metadata structure version id and can be reused - validation
            // otherwise re-walks roughly 1,000 types on every configuration check (measured 3587ms, of
            // which a single delegate type alone took 2173ms). If the version id cannot be read the walk
            // simply runs as before.
            int? metadataStructureVersionId = null;
            try
            {
                metadataStructureVersionId = vault.GetMetadataStructureVersionID();
            }
            catch (Exception ex)
            {
                logger?.Warn(ex, $"Could not read the metadata structure version id; assembly-type validation will not be skipped.");
            }
            bool skip;
            lock (assemblyTypesValidationLock)
            {
                // The skip needs both a readable version and an exact match with the remembered
                // one; a null remembered value never matches a real version.
                skip = metadataStructureVersionId.HasValue && assemblyTypesCleanForMetadataVersion == metadataStructureVersionId;
            }
            if (skip)
            {
                LogValidationLine($"ValidateConfigurationAttributes timings: configuration={configTimer.ElapsedMilliseconds}ms assemblyTypes=skipped (clean for metadata structure version {metadataStructureVersionId}) valid={valid}");
                return valid;
            }

            // Counting findings before and after the walk isolates the ones it adds from those the
            // configuration check already put into result.
            var findingsBefore = result.GetAsValidationFindings(false).Count();
            var assemblyTimer = System.Diagnostics.Stopwatch.StartNew();
            int typeCount = 0;
            bool assembliesValid = true;
            var typeTimings = new List<KeyValuePair<string, long>>();
            var recursionLimit = ValidationRecursionLimit;
            foreach (Type type in GetType().Assembly.GetLoadableTypes())
            {
                // Compiler-generated types and nested types are not walked on their own; only
                // top-level types reach ValidateItem.
                if (type.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false))
                {
                    continue;
                }
                if (type.IsNested)
                {
                    continue;
                }
                typeCount++;
                var typeTimer = System.Diagnostics.Stopwatch.StartNew();
                // Every type is validated even after one fails, because ValidateItem is evaluated
                // before the && with the running result. Swapping the operands would stop calling
                // it after the first failure.
                assembliesValid = MetadataStructureValidator.ValidateItem(vault, type.FullName, type, result, null, recursionLimit) && assembliesValid;
                typeTimer.Stop();
                typeTimings.Add(new KeyValuePair<string, long>(type.Name, typeTimer.ElapsedMilliseconds));
            }
            assemblyTimer.Stop();
            var findingsAfter = result.GetAsValidationFindings(false).Count();
            bool cleanWalk = assembliesValid && findingsAfter == findingsBefore;
            valid = valid && assembliesValid;
            lock (assemblyTypesValidationLock)
            {
                // When the version id was unreadable, metadataStructureVersionId is null and the
                // field is cleared whatever the outcome, so the next call walks again.
                assemblyTypesCleanForMetadataVersion = cleanWalk ? metadataStructureVersionId : null;
            }
            // Lists the five slowest types in descending order of milliseconds for the log line.
            var slowest = string.Join(", ", typeTimings.OrderByDescending(kv => kv.Value).Take(5).Select(kv => $"{kv.Key}={kv.Value}ms"));
            LogValidationLine($"ValidateConfigurationAttributes timings: configuration={configTimer.ElapsedMilliseconds}ms assemblyTypes={assemblyTimer.ElapsedMilliseconds}ms ({typeCount} types, clean={cleanWalk}, metadataVersion={metadataStructureVersionId}) valid={valid} slowestTypes=[{slowest}]");
            return valid;
        }

        /// <summary>
        /// Returns the configuration text as stored through ConfManager for the given vault,
        /// independent of the in-memory Configuration.
        /// </summary>
        internal string ReadPersistedConfigurationText(MFilesAPI.Vault vault)
        {
            return ConfManager.LoadText(vault);
        }

        /// <summary>
        /// Yields the framework's commands first, then this application's. Because this is an
        /// iterator, the command objects are created anew on each enumeration. Several factories
        /// receive this instance, and the rule execution and loop commands are built against
        /// context.Vault.
        /// </summary>
        public override IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context)
        {
            foreach (var command in base.GetCommands(context))
            {
                yield return command;
            }

            yield return ShowNvsBrowserCommand.Create();
            yield return GetNvsContentsCommand.Create();
            yield return SaveNvsContentsCommand.Create(this);
            yield return RetryDeadLetterCommand.Create(this);
            yield return CancelWaitingTasksCommand.Create(this);
            yield return OverflowCommands.CreatePauseCommand(this);
            yield return OverflowCommands.CreateResumeCommand(this);
            foreach (var command in StateTransitionCommands.CreateAllCommands(this))
            {
                yield return command;
            }
            yield return ShowExpressionBuilderCommand.Create();
            yield return EvaluateExpressionCommand.Create();
            yield return GetPropertyDefsCommand.Create();
            yield return ConvertLikeSyntaxCommand.Create(this);
            yield return CreateRefreshQueueCacheCommand();
            foreach (var command in RuleExecutionCommands.CreateAllCommands(context.Vault, this))
            {
                yield return command;
            }
            foreach (var command in LoopCommands.CreateAllCommands(context.Vault))
            {
                yield return command;
            }
            yield return ShowLoopDetailsCommand.Create();
        }

        /// <summary>
        /// Used both as this command's ID and as the argument to GetQueueStatusHeaderHtml in
        /// GetDashboardContent.
        /// </summary>
        public const string RefreshQueueCacheCommandId = "__RefreshQueueCache";

        /// <summary>
        /// The command has an empty location list. Running it reloads the queue status with the
        /// refresh flag set to true, where the dashboard render passes false, and then asks the
        /// client to redraw the dashboard.
        /// </summary>
        private CustomDomainCommand CreateRefreshQueueCacheCommand()
        {
            return new CustomDomainCommand
            {
                ID = RefreshQueueCacheCommandId,
                DisplayName = "Refresh Queue Status",
                HelpText = "Refreshes the queue status from Named Value Storage",
                Locations = new List<MFiles.VAF.Configuration.Interfaces.Domain.ICommandLocation>(),
                Execute = (context, clientOps) =>
                {
                    QueueStatusCache.GetData(context.Vault, true);
                    clientOps.RefreshDashboard(null);
                }
            };
        }

        /// <summary>
        /// Builds the page in this order: scoped styles, logging warning, queue status header, then
        /// the state transition, rule execution, overflow and loop sections. The framework's own
        /// dashboard content follows, and the NVS browser button comes last. The queue status is
        /// read once, without forcing a refresh, and shared by all status sections.
        /// </summary>
        public override string GetDashboardContent(IConfigurationRequestContext context)
        {
            string content = base.GetDashboardContent(context);

            string scopeStyles = @"
<style>
    .mf-section { max-width: 900px; }
    .mf-taskqueue-panel { max-width: 900px; }
    table.mf-table { max-width: 900px; }
</style>";

            string loggingWarningHtml = DashboardRenderer.GetLoggingWarningHtml();
            var queueStatusData = QueueStatusCache.GetData(context.Vault, false);
            string queueStatusHeaderHtml = DashboardRenderer.GetQueueStatusHeaderHtml(queueStatusData, RefreshQueueCacheCommandId);
            string ruleExecutionStatusHtml = DashboardRenderer.GetRuleExecutionStatusHtml(queueStatusData, Configuration);
            string overflowStatusHtml = DashboardRenderer.GetOverflowStatusHtml(queueStatusData);
            string loopStatusHtml = DashboardRenderer.GetLoopStatusHtml(queueStatusData);
            string stateTransitionStatusHtml = DashboardRenderer.GetStateTransitionStatusHtml(queueStatusData, Configuration);
            string statusSections = scopeStyles + loggingWarningHtml + queueStatusHeaderHtml + stateTransitionStatusHtml + ruleExecutionStatusHtml + overflowStatusHtml + loopStatusHtml;
            string nvsBrowserButtonHtml = DashboardRenderer.GetNvsBrowserButtonHtml();

            content = statusSections + content + nvsBrowserButtonHtml;
            return content;
        }

        /// <summary>
        /// Public read-only access to the framework's Configuration for code outside this class.
        /// </summary>
        public Configuration CurrentConfiguration => Configuration;

        /// <summary>
        /// Static, so it is shared by all instances and by VaultClassToObjTypeResolver. It stays
        /// null until UpdateInternalClassesCacheIfNeeded first assigns a new Lazy.
        /// </summary>
        public static Lazy<List<ObjectClass>> AllClasses { get; set; }

        protected override void PopulateConfigurationObjects(MFilesAPI.Vault vault)
        {
            base.PopulateConfigurationObjects(vault);
        }

        /// <summary>
        /// Each key must be two comma-separated integers, object type first, then ID: a key of 0,
        /// 123 becomes type 0 and ID 123 after trimming. Blank, malformed or non-numeric keys are
        /// skipped and stay in the dead-letter store. Each valid key launches an update task on the
        /// main queue with a newly built directive. All requeued keys are removed in one
        /// RemoveNamedValues call. Returns the number of tasks launched; a null key list returns 0.
        /// </summary>
        public int RequeueDeadLetterObjects(MFilesAPI.Vault vault, IEnumerable<string> keys)
        {
            if (keys == null) return 0;
            var taskLauncher = new TaskLauncher(vault, TaskManager, QueueId);
            var keysToRemove = new StringsClass();
            var count = 0;
            foreach (var key in keys)
            {
                if (string.IsNullOrWhiteSpace(key)) continue;
                var parts = key.Split(',');
                if (parts.Length != 2) continue;
                if (!int.TryParse(parts[0].Trim(), out int objType)) continue;
                if (!int.TryParse(parts[1].Trim(), out int objId)) continue;

                var objIdDirective = new MFilesAPI.ObjIDClass();
                objIdDirective.SetIDs(objType, objId);
                taskLauncher.LaunchTask(new UpdateObjectTaskDirective(objIdDirective, null, false), TaskLauncher.TaskType.UpdateRelatedObject);
                // StringsClass.Add with index -1 appends the key at the end of the collection.
                keysToRemove.Add(-1, key);
                count++;
            }

            if (keysToRemove.Count > 0)
            {
                vault.NamedValueStorageOperations.RemoveNamedValues(
                    MFNamedValueType.MFBackOfficeValue,
                    Constants.NVS_namespace_deadletter,
                    keysToRemove);
            }
            return count;
        }

        // Cancels every update task still in the queue and returns how many were cancelled. No
        // replacement task is launched: tasks that cannot complete (e.g. their object was deleted)
        // are removed permanently instead of churning back into the queue.
        public int CancelAllWaitingTasks(MFilesAPI.Vault vault, string userName, int userId)
        {
            // Takes a snapshot of Waiting task IDs in the main queue only, so the other three
            // queues and tasks already running are untouched. With none waiting it returns 0
            // without calling the task manager. Otherwise it returns the count CancelWaitingTasks
            // reports, which the log sets against the snapshot count.
            var taskIds = MFiles.VAF.AppTasks.TaskHelper.GetTaskIDs(vault, QueueId, new[] { MFilesAPI.MFTaskState.MFTaskStateWaiting });
            var waiting = taskIds?.Count ?? 0;
            logger?.Info($"Queue drain requested by {userName} ({userId}): cancelling {waiting} waiting task(s) in queue '{QueueId}'.");
            if (waiting == 0)
            {
                return 0;
            }

            // The returned IDs are copied into a List<string> for CancelWaitingTasks. The final
            // status marks each cancelled task at 100 percent, with the administrator named in its
            // details.
            var idList = new List<string>(waiting);
            foreach (string id in taskIds)
            {
                idList.Add(id);
            }

            var finalStatus = new MFiles.VAF.AppTasks.TaskProcessingJobStatus
            {
                PercentComplete = 100,
                Details = $"Cancelled by administrator {userName} ({userId}) via 'Cancel All Waiting Tasks'."
            };

            int cancelled = TaskManager.CancelWaitingTasks(vault, idList, finalStatus)?.Count() ?? 0;
            logger?.Info($"Queue drain by {userName} ({userId}) completed: cancelled {cancelled} of {waiting} waiting task(s) in queue '{QueueId}'.");
            return cancelled;
        }

        public void TriggerStateTransitionRun(MFilesAPI.Vault vault, string arrayElementGuid)
        {
            // A null vault or blank GUID does nothing. The force-run request is stored before the
            // task is added, so the pass that the new task starts can already find it. Unlike
            // TriggerAutomaticUpdateRun, no cap on waiting tasks is applied here.
            if (vault == null || string.IsNullOrWhiteSpace(arrayElementGuid)) return;

            StateTransitionScheduleStore.RequestForceRun(vault, arrayElementGuid);
            TaskManager.AddTask(vault, StateTransitionsQueueId, ProcessStateTransitionsOperation, new MFiles.VAF.AppTasks.TaskDirective());
            logger?.Info($"State transition run requested for {arrayElementGuid}; triggering an immediate background pass.");
        }

        public void TriggerAutomaticUpdateRun(MFilesAPI.Vault vault)
        {
            if (vault == null) return;
            try
            {
                // Adds a run only while fewer than two are waiting: with 0 or 1 waiting a task is
                // added, and with 2 or more nothing happens. This bounds how many queued passes
                // repeated clicks can pile up. Errors are logged and not rethrown.
                var existing = MFiles.VAF.AppTasks.TaskHelper.GetTaskIDs(vault, AutomaticUpdateQueueId, new[] { MFilesAPI.MFTaskState.MFTaskStateWaiting });
                if (existing.Count < 2)
                {
                    TaskManager.AddTask(vault, AutomaticUpdateQueueId, ProcessAutomaticUpdatesOperation, new MFiles.VAF.AppTasks.TaskDirective());
                    logger?.Info($"Automatic update run triggered immediately.");
                }
            }
            catch (Exception ex)
            {
                logger?.Error(ex, $"Failed to trigger automatic update run.");
            }
        }

        /// <summary>
        /// The base start-up runs first and the logger is obtained only afterwards, so anything the
        /// framework triggers during base start-up sees a null logger. A deferred validation line
        /// is not flushed here; it appears with the next LogValidationLine call. StatusReporter and
        /// QueueStatusCache receive delegates rather than values, so they read whatever
        /// Configuration holds at each use.
        /// </summary>
        protected override void StartApplication()
        {
            var startTotalSw = System.Diagnostics.Stopwatch.StartNew();
            var baseStartSw = System.Diagnostics.Stopwatch.StartNew();
            base.StartApplication();
            baseStartSw.Stop();
            logger = PcLog.GetLogger(typeof(VaultApplication));

            var nlogFilterSw = System.Diagnostics.Stopwatch.StartNew();
            ConfigureNLogFilters();
            nlogFilterSw.Stop();

            var statusReporterSw = System.Diagnostics.Stopwatch.StartNew();
            StatusReporter.Configure(PermanentVault, () => Configuration?.Settings?.StatusReport);
            statusReporterSw.Stop();
            QueueStatusCache.Configure(PermanentVault, () => Configuration);
            // DateTime.MinValue makes the next UpdateInternalClassesCacheIfNeeded call rebuild the
            // class list, because MinValue plus the expiry is always in the past.
            _classesCacheUpdatedUtc = DateTime.MinValue;
            var overflowMigrateSw = System.Diagnostics.Stopwatch.StartNew();
            OverflowStore.MigrateToRingIfNeeded(PermanentVault);
            overflowMigrateSw.Stop();
            startTotalSw.Stop();
            logger.Info($"ConsultingPropertyCalculator started. Process ID: {System.Diagnostics.Process.GetCurrentProcess().Id} Vault: {PermanentVault.Name}. "
                , $"StartApplication timings: base={baseStartSw.ElapsedMilliseconds}ms nlogFilters={nlogFilterSw.ElapsedMilliseconds}ms statusReporter={statusReporterSw.ElapsedMilliseconds}ms overflowMigrate={overflowMigrateSw.ElapsedMilliseconds}ms total={startTotalSw.ElapsedMilliseconds}ms");
        }

        /// <summary>
        /// Without an active NLog configuration nothing is added. The rule is inserted at index 0
        /// so it is evaluated before the existing rules, and ReconfigExistingLoggers applies it to
        /// loggers that already exist. Its target is the one named default, or else the first
        /// target found. Any exception is swallowed.
        /// </summary>
        private static void ConfigureNLogFilters()
        {
            try
            {
                var loggingConfiguration = NLog.LogManager.Configuration;
                if (loggingConfiguration == null) return;

                // Runtime-only rule (never saved) for the JSON converter logger, limited to errors and fatals.
                var mute = new NLog.Config.LoggingRule(
                    "MFiles.VAF.Extensions.NewtonsoftJsonConvert+LeaveJsonAloneConverter",
                    NLog.LogLevel.Error,
                    NLog.LogLevel.Fatal,
                    loggingConfiguration.FindTargetByName("default") ?? loggingConfiguration.AllTargets.FirstOrDefault());
                mute.Final = true;
                // Inserted before the other rules.
                loggingConfiguration.LoggingRules.Insert(0, mute);
                NLog.LogManager.ReconfigExistingLoggers();
            }
            catch
            {
                // Logging must never prevent start-up of the application.
            }
        }

        protected override MFiles.VAF.IMetadataStructureCacheEventSink CreateMetadataStructureCacheEventSink(MFilesAPI.Vault vault, MFiles.VAF.MetadataCache.IMetadataStructureCacheUpdate cache)
        {
            // This application only consumes the metadata structure cache, nothing is ever registered at it -
            // the framework uses the returned sink for exactly one registration. The default creates a
            // MetadataStructureCacheClient through the vault's UI connection, and that COM construction is
            // what blocked console start-up for about 47 seconds (issue 7182, diagnostics build 0.3.9 -
            // 0.3.9.6). Consistent with the sink's own contract it must be null or implement
            // IDisconnectable.
            return null;
        }

        /// <summary>
        /// The readiness check needs the concrete MetadataStructureCache type; if the cache is of
        /// another type, the as-cast yields null and readiness is not logged. The stopwatch starts
        /// before Task.Run, so the logged time is measured from the moment the cache was found not
        /// ready. The background wait only logs and never holds up the save.
        /// </summary>
        private void UpdateVAFCache(IConfigurationRequestContext context, ClientOperations clientOps)
        {
            try
            {
                ReinitializeMetadataStructureCache(PermanentVault);
                var cache = GetMetadataStructureCache(PermanentVault, false) as MFiles.VAF.MetadataCache.MetadataStructureCache;

                // Re-initializing only posts a (300ms-delayed) task to rebuild the cache from loader services; the rebuild is not awaited
                // before validation runs. A validation that runs before the rebuild completes finds an empty TypeInformation and reports
                // "Could not get a type information for the type Payment" even for valid configurations. Log whether the cache is ready at
                // this point and, when it is not, continue validating on a background thread once it is - without blocking validation.
                if (cache != null)
                {
                    if (cache.IsReady)
                    {
                        logger?.Info($"Metadata structure cache: ready immediately after reinitialization.");
                    }
                    else
                    {
                        logger?.Info($"Metadata structure cache: NOT ready after reinitialization; validation may run against a cold cache.");
                        var readySw = System.Diagnostics.Stopwatch.StartNew();
                        Task.Run(() =>
                        {
                            try
                            {
                                cache.WaitReady();
                                readySw.Stop();
                                logger?.Info($"Metadata structure cache: became ready {readySw.ElapsedMilliseconds}ms after reinitialization.");
                            }
                            catch (Exception waitEx)
                            {
                                logger?.Warn(waitEx, $"Metadata structure cache readiness wait failed.");
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Re-initializing metadata structure cache failed.");
            }
        }

        /// <summary>
        /// Static like AllClasses; records when the Lazy was last replaced.
        /// </summary>
        private static DateTime _classesCacheUpdatedUtc;
        /// <summary>
        /// Rebuilds when the last replacement is older than
        /// Constants.CacheExpiration.ClassCacheMinutes, or when probing the current Lazy throws. A
        /// null AllClasses throws on IsValueCreated, and a Lazy whose factory failed rethrows its
        /// cached exception on Value. A Lazy that was never evaluated is not probed and is kept. A
        /// rebuild only installs a new Lazy; the vault query runs on its first Value access. With a
        /// 10-minute expiry, a Lazy replaced at minute 0 is kept at minute 5 and replaced at minute
        /// 11.
        /// </summary>
        private void UpdateInternalClassesCacheIfNeeded()
        {
            bool updateCache = _classesCacheUpdatedUtc.AddMinutes(Constants.CacheExpiration.ClassCacheMinutes).CompareTo(DateTime.UtcNow) < 0;
            try
            {
                if (AllClasses.IsValueCreated)
                {
                    var _ = AllClasses.Value;
                }
            }
            catch { updateCache = true; }

            if (updateCache)
            {
                AllClasses = new Lazy<List<ObjectClass>>(() =>
                {
                    return PermanentVault.ClassOperations.GetAllObjectClasses().Cast<ObjectClass>().ToList();
                });
                _classesCacheUpdatedUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// One method handles eight check-in, check-out, creation, deletion and destruction events;
        /// the event that fired reaches CoreFunctionality.ValueUpdateNeeded through env. Unlike
        /// validation, its TaskLauncher carries TaskManager and the main QueueId, so follow-up work
        /// can be queued. A new CoreFunctionality is built for each event from the current
        /// Configuration.
        /// </summary>
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChanges)]
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterCheckInChanges)]
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize)]
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckOut)]
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeDeleteObject)]
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeDestroyObject)]
        [EventHandler(MFEventHandlerType.MFEventHandlerAfterDestroyObject)]
        public void EventActions(MFiles.VAF.Common.EventHandlerEnvironment env)
        {
            UpdateInternalClassesCacheIfNeeded();
            TaskLauncher taskLauncher = new TaskLauncher(PermanentVault, TaskManager, QueueId);
            CoreFunctionality coreFunctionality = new CoreFunctionality(PermanentVault, Configuration, taskLauncher, new ConditionFunctionality(PropertyDefCache.GetCache(PermanentVault)));
            coreFunctionality.ValueUpdateNeeded(env);
        }

        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInValueListItem)]
        public void ValueListItemValidation(MFiles.VAF.Common.EventHandlerEnvironment env)
        {            
            // Every activated validation bound to the item's value list must match the item name.
            // The first mismatch throws with that validation's message, which aborts the check-in
            // as a before-event failure.
            if (Configuration?.ValuelistOperations?.ValuelistValidation != null)
            {
                var matches = Configuration.ValuelistOperations.ValuelistValidation
                    .Where(x => x != null && x.Activated && x.Valuelist?.ID == env.ValueListItem.ValueListID)
                    .ToList();
                foreach (var validation in matches)
                {
                    if (validation.RegExp == null) continue;
                    // A null pattern is skipped, and an empty pattern matches any name. A match
                    // that runs past Constants.RegexTimeout throws RegexMatchTimeoutException,
                    // which also stops the check-in. For example, the pattern ^[A-Z] rejects the
                    // name abc.
                    var regex = new System.Text.RegularExpressions.Regex(validation.RegExp, System.Text.RegularExpressions.RegexOptions.None, Constants.RegexTimeout);
                    if (!regex.IsMatch(env.ValueListItem.Name))
                        throw new InvalidOperationException(validation.ValidationFailedMessage);
                }
            }
        }

        /// <summary>
        /// Four concurrent queues: scheduled automatic updates, state transition passes, cleanup,
        /// and the main queue, which carries per-object updates, object creation and real-time
        /// state transitions.
        /// </summary>
        [TaskQueue(Behavior = MFilesAPI.MFTaskQueueProcessingBehavior.MFTaskQueueProcessingBehaviorConcurrent)]
        public const string AutomaticUpdateQueueId = "PropertyCalculatorScheduled";

        [TaskQueue(Behavior = MFilesAPI.MFTaskQueueProcessingBehavior.MFTaskQueueProcessingBehaviorConcurrent)]
        public const string StateTransitionsQueueId = "PropertyCalculatorStateTransitions";

        [TaskQueue(Behavior = MFilesAPI.MFTaskQueueProcessingBehavior.MFTaskQueueProcessingBehaviorConcurrent)]
        public const string CleanupQueueId = "PropertyCalculatorCleanup";

        [TaskQueue(Behavior = MFilesAPI.MFTaskQueueProcessingBehavior.MFTaskQueueProcessingBehaviorConcurrent)]
        public const string QueueId = "PropertyCalculatorV3";

        /// <summary>
        /// TaskManager.AddTask calls in this class pass these same strings, so each must match the
        /// operation named in its TaskProcessor attribute.
        /// </summary>
        public const string ProcessAutomaticUpdatesOperation = "UpdateObjectsRecurringBackgroundOperation";
        public const string ProcessStateTransitionsOperation = "ProcessStateTransitionsRecurring";
        public const string CreateObjectsBO = "CreateObjectsBO";
        public const string UpdateRelatedObjectNow = "UpdateRelatedObjectNow";
        public const string StateTransitionTask = "StateTransitionTask";
        public const string DedupRelatedObjectTasks = "DedupRelatedObjectTasks";

        [TaskProcessor(AutomaticUpdateQueueId, ProcessAutomaticUpdatesOperation, TransactionMode = MFiles.VAF.AppTasks.TransactionMode.Decoupled)]
        [MFiles.VAF.Extensions.Dashboards.ShowOnDashboard("Automatic Object Updates", ShowRunCommand = true)]
        public void ProcessAutomaticUpdates(MFiles.VAF.AppTasks.ITaskProcessingJob<MFiles.VAF.AppTasks.TaskDirective> job)
        {
            // Like the other recurring processors, it completes the job early with a message when
            // no configuration is loaded, rather than failing.
            if (Configuration == null)
            {
                logger?.Warn($"Configuration not loaded, skipping automatic object updates.");
                job.Update(100, "Skipped: configuration not loaded.");
                return;
            }

            UpdateInternalClassesCacheIfNeeded();

            // Keep the dashboard job frame advancing while this pass churns through rules/overflow, so the
            // "started" timestamp (next to the Automatic Object Updates header) stays fresh on long passes.
            Action<int, string> reportProgress = (pct, detail) =>
                job.Update(Math.Max(5, Math.Min(95, pct)), detail);

            // reportProgress clamps each phase's percentage to 5–95: 0 becomes 5 and 120 becomes
            // 95, leaving 100 for the final update below.
            job.Update(5, "Starting automatic object updates.");
            // Runs the rules phase, then the overflow drain, then reports overflow and
            // stuck-object status. Each phase returns null on failure, and the later steps treat
            // null as no work. A combined message might read: 12 rule-updated [1 rule(s) still in
            // progress] [overflow: 3 updated; 2 segment(s) remaining] (re-triggered: more work
            // remains).
            var rulesSummary = RunAutomaticRulesPhase(job, reportProgress);
            var overflowSummary = RunOverflowDrainPhase(job, reportProgress);
            ReportOverflowStatusFromDrain(job, overflowSummary);

            ReportStuckObjectStatus(job);

            string message = BuildUpdateSummaryMessage(rulesSummary);
            message += BuildOverflowSummaryMessage(overflowSummary);

            // The pass re-queues itself only when work remains and this pass achieved something,
            // so a pass that made no progress does not immediately start another.
            bool moreWork = (rulesSummary != null && rulesSummary.RulesInProgress > 0) ||
                            (overflowSummary != null && overflowSummary.RemainingSegments > 0);
            bool progressMade = (rulesSummary != null && rulesSummary.TotalObjectsProcessed > 0) ||
                                (overflowSummary != null && overflowSummary.DidWork);
            message += ReTriggerUpdatesIfMore(job, moreWork, progressMade);

            job.Update(100, message);
        }

        /// <summary>
        /// A missing or deactivated state transition section reports No state transitions. A capped
        /// pass queues another, subject to the two-waiting cap. Cancellation during shutdown
        /// rethrows; any other error completes the job at 100 with the error text.
        /// </summary>
        [TaskProcessor(StateTransitionsQueueId, ProcessStateTransitionsOperation, TransactionMode = MFiles.VAF.AppTasks.TransactionMode.Decoupled)]
        [MFiles.VAF.Extensions.Dashboards.ShowOnDashboard("Automatic State Transitions", ShowRunCommand = true)]
        public void ProcessAutomaticStateTransitions(MFiles.VAF.AppTasks.ITaskProcessingJob<MFiles.VAF.AppTasks.TaskDirective> job)
        {
            if (Configuration == null)
            {
                logger?.Warn($"Configuration not loaded, skipping automatic state transitions.");
                job.Update(100, "Skipped: configuration not loaded.");
                return;
            }

            try
            {
                var (transitionCount, capped) = RunStateTransitions(job);
                string message = transitionCount > 0
                    ? $"{transitionCount} state transition(s)"
                    : "No state transitions";
                message += ReTriggerStateTransitionsIfCapped(job, capped);
                job.Update(100, message);
            }
            catch (Exception ex)
            {
                if (job.IsTaskCancellationRequested)
                {
                    logger.Warn(ex, $"Automatic state transitions interrupted during shutdown; will be retried after restart.");
                    throw;
                }
                logger.Error(ex, $"Automatic state transitions failed.");
                job.Update(100, $"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Cancels duplicate waiting update tasks in the main queue, then moves excess tasks into
        /// the overflow store according to the configured full behaviour. Overflow status is
        /// reported only when something was spilled or dropped, or the buffer is full. The note
        /// names the most severe outcome: a full buffer outranks dropped tasks, which outrank
        /// spilled ones.
        /// </summary>
        [TaskProcessor(CleanupQueueId, DedupRelatedObjectTasks, TransactionMode = MFiles.VAF.AppTasks.TransactionMode.Decoupled)]
        [MFiles.VAF.Extensions.Dashboards.ShowOnDashboard("Update Queue Cleanup", ShowRunCommand = true)]
        public void DeduplicateUpdateQueue(MFiles.VAF.AppTasks.ITaskProcessingJob<MFiles.VAF.AppTasks.TaskDirective> job)
        {
            if (Configuration == null)
            {
                logger?.Warn($"Configuration not loaded, skipping update queue cleanup.");
                job.Update(100, "Skipped: configuration not loaded.");
                return;
            }

            try
            {
                var deduplicator = new TaskQueueDeduplicator(job.Vault, TaskManager, QueueId, UpdateRelatedObjectNow);
                var result = deduplicator.DeduplicateWaitingTasks();

                // Without settings, the overflow behaviour defaults to BlockNewUpdates.
                var overflowBehavior = Configuration.Settings?.BackgroundUpdate?.OverflowFullBehavior ?? OverflowFullBehavior.BlockNewUpdates;
                var spiller = new OverflowSpiller(job.Vault, TaskManager, QueueId, UpdateRelatedObjectNow);
                var spillResult = spiller.SpillExcess(overflowBehavior);

                if (spillResult.SpilledCount > 0 || spillResult.DroppedCount > 0 || spillResult.BufferFull)
                {
                    // Remaining counts the entries of both the fresh and the retry stores. Full is
                    // true when the spill saw a full buffer, dropped tasks, or the store itself
                    // reports full.
                    int remaining = OverflowStore.Fresh(job.Vault).CountEntries() + OverflowStore.Retry(job.Vault).CountEntries();
                    bool full = spillResult.BufferFull || spillResult.DroppedCount > 0 || OverflowStore.IsFull(job.Vault);
                    StatusReporter.ReportOverflowStatus(remaining, full, overflowBehavior);
                }

                string spillNote = spillResult.BufferFull ? " Overflow buffer full: new updates blocked until it drains." :
                                   spillResult.DroppedCount > 0 ? $" Overflow buffer full: dropped {spillResult.DroppedCount} excess task(s)." :
                                   (spillResult.SpilledCount > 0 ? $" Spilled {spillResult.SpilledCount} task(s) to overflow buffer{(spillResult.CappedByCapacity ? " (capacity reached)" : "")}." : "");
                string remainingNote = result.RemainingDuplicateCount > 0
                    ? $" {result.RemainingDuplicateCount} duplicate(s) could not be cancelled due to database lock contention and remain for a later pass."
                    : "";

                job.Update(100, $"Cleanup complete. Cancelled {result.CancelledCount} duplicate update task(s).{remainingNote}{spillNote}");
            }
            catch (Exception ex)
            {
                if (job.IsTaskCancellationRequested)
                {
                    logger.Warn(ex, $"Update queue cleanup interrupted during shutdown; will be retried after restart.");
                    throw;
                }
                logger.Error(ex, $"Update queue cleanup failed.");
                job.Update(100, $"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns null when no rules are configured or processing throws; the caller reads null as
        /// zero updated and nothing in progress. Only the first three errors appear in the warning,
        /// joined by semicolons.
        /// </summary>
        private CursorProcessingSummary RunAutomaticRulesPhase(MFiles.VAF.AppTasks.ITaskProcessingJob<MFiles.VAF.AppTasks.TaskDirective> job, Action<int, string> reportProgress)
        {
            if (Configuration.BgOperations?.AutomaticObjectUpdates == null)
            {
                return null;
            }

            job.Update(10, "Processing automatic object update rules.");
            try
            {
                var taskLauncher = new TaskLauncher(job.Vault, TaskManager, QueueId);
                var updater = new AutomaticObjectUpdater(job.Vault, Configuration, taskLauncher);
                var summary = updater.ProcessAllRulesWithCursor(Configuration.BgOperations.AutomaticObjectUpdates, reportProgress);
                if (summary.Errors.Count > 0)
                {
                    logger.Warn($"Automatic object update had {summary.Errors.Count} error(s): {string.Join("; ", summary.Errors.Take(3))}");
                }
                return summary;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Processing automatic object updates failed.");
                return null;
            }
        }

        /// <summary>
        /// Returns null on failure; a null summary adds nothing to the message and leaves the
        /// overflow status unreported.
        /// </summary>
        private OverflowDrainSummary RunOverflowDrainPhase(MFiles.VAF.AppTasks.ITaskProcessingJob<MFiles.VAF.AppTasks.TaskDirective> job, Action<int, string> reportProgress)
        {
            try
            {
                var drainer = new OverflowDrainer(job.Vault, Configuration);
                return drainer.Drain(reportProgress);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Overflow drain phase failed.");
                return null;
            }
        }

        /// <summary>
        /// Returns (0, false) when the section is missing or deactivated, so no re-trigger follows.
        /// LaunchStateTransitions receives the job itself and decides whether the pass was capped.
        /// </summary>
        private (int count, bool capped) RunStateTransitions(MFiles.VAF.AppTasks.ITaskProcessingJob<MFiles.VAF.AppTasks.TaskDirective> job)
        {
            if (Configuration.BgOperations?.StateTransitions == null || !Configuration.BgOperations.StateTransitions.Activated)
            {
                return (0, false);
            }

            job.Update(2, "Checking automatic state transitions.");
            var taskLauncher = new TaskLauncher(job.Vault, null, null);
            var coreFunctionality = new CoreFunctionality(job.Vault, Configuration, taskLauncher, new ConditionFunctionality(PropertyDefCache.GetCache(job.Vault)));
            return coreFunctionality.LaunchStateTransitions(Configuration.BgOperations.StateTransitions, job);
        }

        private void ReportStuckObjectStatus(MFiles.VAF.AppTasks.ITaskProcessingJob<MFiles.VAF.AppTasks.TaskDirective> job)
        {
            // Does nothing without status report settings; whether reporting is activated is left
            // to StatusReporter.CheckStatus.
            if (Configuration.Settings?.StatusReport != null)
            {
                StatusReporter.CheckStatus(job.Vault, Configuration.Settings?.StatusReport);
            }
        }

        private void ReportOverflowStatusFromDrain(MFiles.VAF.AppTasks.ITaskProcessingJob<MFiles.VAF.AppTasks.TaskDirective> job, OverflowDrainSummary summary)
        {
            if (summary == null) return;
            var behavior = Configuration.Settings?.BackgroundUpdate?.OverflowFullBehavior ?? OverflowFullBehavior.BlockNewUpdates;
            int remaining = 0;
            bool full = false;
            // When no segments remain, the status is reported as 0 remaining and not full without
            // reading the stores. Otherwise both stores are counted and fullness is read, as in
            // DeduplicateUpdateQueue.
            if (summary.RemainingSegments > 0)
            {
                remaining = OverflowStore.Fresh(job.Vault).CountEntries() + OverflowStore.Retry(job.Vault).CountEntries();
                full = OverflowStore.IsFull(job.Vault);
            }
            StatusReporter.ReportOverflowStatus(remaining, full, behavior);
        }

        /// <summary>
        /// For example, 12 updated with 1 rule in progress gives 12 rule-updated [1 rule(s) still
        /// in progress]; a null summary gives No changes.
        /// </summary>
        private static string BuildUpdateSummaryMessage(CursorProcessingSummary rulesSummary)
        {
            int objectsUpdated = rulesSummary?.TotalObjectsUpdated ?? 0;
            string message = objectsUpdated > 0 ? $"{objectsUpdated} rule-updated" : "No changes";
            if (rulesSummary != null && rulesSummary.RulesInProgress > 0)
            {
                message += $" [{rulesSummary.RulesInProgress} rule(s) still in progress]";
            }
            return message;
        }

        private static string BuildOverflowSummaryMessage(OverflowDrainSummary summary)
        {
            // Empty when there is no summary, or when it shows no work, no remaining segments and
            // no pause. A pause overrides the counters, and only non-zero counters are listed. A
            // pass that did work with all counters zero and 2 segments left gives [overflow: idle;
            // 2 segment(s) remaining].
            if (summary == null || (!summary.DidWork && summary.RemainingSegments == 0 && !summary.Paused))
            {
                return string.Empty;
            }

            if (summary.Paused)
            {
                return $" [overflow: paused; {summary.RemainingSegments} segment(s) remaining]";
            }

            var parts = new List<string>();
            if (summary.Updated > 0) parts.Add($"{summary.Updated} updated");
            if (summary.Rescheduled > 0) parts.Add($"{summary.Rescheduled} rescheduled");
            if (summary.DeadLettered > 0) parts.Add($"{summary.DeadLettered} dead-lettered");
            if (summary.Gone > 0) parts.Add($"{summary.Gone} gone");
            string stats = parts.Count > 0 ? string.Join(", ", parts) : "idle";
            if (summary.RemainingSegments > 0) stats += $"; {summary.RemainingSegments} segment(s) remaining";
            return " [overflow: " + stats + "]";
        }

        private string ReTriggerUpdatesIfMore(MFiles.VAF.AppTasks.ITaskProcessingJob<MFiles.VAF.AppTasks.TaskDirective> job, bool moreWork, bool progressMade)
        {
            // Requires both flags: work left with nothing processed, or progress with nothing
            // left, adds no task. A failure to query or add is logged and yields no suffix.
            if (!moreWork || !progressMade)
            {
                return string.Empty;
            }
            try
            {
                var existing = MFiles.VAF.AppTasks.TaskHelper.GetTaskIDs(job.Vault, AutomaticUpdateQueueId, new[] { MFilesAPI.MFTaskState.MFTaskStateWaiting });
                if (existing.Count < 2)
                {
                    TaskManager.AddTask(job.Vault, AutomaticUpdateQueueId, ProcessAutomaticUpdatesOperation, new MFiles.VAF.AppTasks.TaskDirective());
                    return " (re-triggered: more work remains)";
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Failed to re-trigger automatic update task.");
            }
            return string.Empty;
        }

        private string ReTriggerStateTransitionsIfCapped(MFiles.VAF.AppTasks.ITaskProcessingJob<MFiles.VAF.AppTasks.TaskDirective> job, bool capped)
        {
            // Uses the same two-waiting cap as the automatic update re-trigger, driven only by the
            // capped flag.
            if (!capped)
            {
                return string.Empty;
            }
            try
            {
                var existing = MFiles.VAF.AppTasks.TaskHelper.GetTaskIDs(job.Vault, StateTransitionsQueueId, new[] { MFilesAPI.MFTaskState.MFTaskStateWaiting });
                if (existing.Count < 2)
                {
                    TaskManager.AddTask(job.Vault, StateTransitionsQueueId, ProcessStateTransitionsOperation, new MFiles.VAF.AppTasks.TaskDirective());
                    return " (re-triggered: more objects remain)";
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Failed to re-trigger state transition task.");
            }
            return string.Empty;
        }

        /// <summary>
        /// Processes one object per task inside a required transaction: the optional modification
        /// throttle, then loop suppression, then ObjectUpdater.ApplyAndSave. Throttle deferrals are
        /// re-queued after the throttle window, while other failures in the inner block go through
        /// HandleFailedUpdate and its retry budget. Errors before the inner block, such as the
        /// object failing to load, reach the outer catch and end the job with an error message.
        /// </summary>
        [TaskProcessor(QueueId, UpdateRelatedObjectNow, TransactionMode = MFiles.VAF.AppTasks.TransactionMode.Required)]
        [MFiles.VAF.Extensions.Dashboards.ShowOnDashboard("Related Object Update", ShowRunCommand = false)]
        public void UpdateObjectBG(MFiles.VAF.AppTasks.ITaskProcessingJob<UpdateObjectTaskDirective> job)
        {
            try
            {
                UpdateInternalClassesCacheIfNeeded();

                job.Update(0, "Processing object update.");
                UpdateObjectTaskDirective directive = job.Directive;
                directive.TryGetObjID(out MFilesAPI.ObjID objectID);
                var objectToModify = new MFiles.VAF.Common.ObjVerEx(job.Vault, objectID.Type, objectID.ID);

                try
                {
                    // Update-modify throttle: skip this (likely mid-edit) version if it's been modified too recently.
                    var bgSettings = Configuration?.Settings?.BackgroundUpdate;
                    if (bgSettings != null && bgSettings.DisableImmediateUpdateIfModifiedIn > 0)
                    {
                        int windowSec = bgSettings.DisableImmediateUpdateIfModifiedIn;
                        int offset = bgSettings.VersionOffsetForModificationCheck;
                        // versionResolver lets ModificationThrottle inspect any version. The
                        // already loaded object serves its own version, and other versions are
                        // loaded on demand. A version that cannot be loaded, or has no readable
                        // last modifier, yields null.
                        Func<int, ModificationThrottle.VersionMaker?> versionResolver = versionNumber =>
                        {
                            MFiles.VAF.Common.ObjVerEx verEx;
                            if (versionNumber == objectToModify.Version)
                            {
                                verEx = objectToModify;
                            }
                            else
                            {
                                try
                                {
                                    verEx = new MFiles.VAF.Common.ObjVerEx(job.Vault, objectID.Type, objectID.ID, versionNumber);
                                }
                                catch
                                {
                                    return null;
                                }
                            }
                            if (!ModificationThrottle.TryGetLastModifiedByUserId(verEx, out int userId))
                            {
                                return null;
                            }
                            return new ModificationThrottle.VersionMaker { UserId = userId, LastModifiedUtc = verEx.Info.LastModifiedUtc };
                        };
                        // Deferral is signalled by throwing OperationCanceledException, which the
                        // matching catch below turns into a delayed re-queue.
                        if (ModificationThrottle.ShouldDefer(objectToModify.Version, DateTime.UtcNow, windowSec, offset, versionResolver))
                        {
                            throw new OperationCanceledException("Object server-versioned too recently");
                        }
                    }

                    // Loop suppression: drop self-triggered re-evals for objects flagged as looping.
                    var updateInfo = new LoopSuppression.UpdateTaskInfo(
                        objectToModify.Type,
                        objectToModify.ID,
                        directive.TriggeringObjectTypeID,
                        directive.TriggeringObjectID);
                    // The triggering object's type and ID from the directive are passed along so
                    // LoopSuppression can recognise self-triggered updates; LoopRegistry is
                    // queried only through the callback.
                    if (LoopSuppression.ShouldSkipUpdate(updateInfo, (t, i) => LoopRegistry.IsFlagged(job.Vault, t, i)))
                    {
                        job.Update(100, "skipped: object is flagged as looping");
                        return;
                    }

                    var updater = new ObjectUpdater(job.Vault, Configuration);
                    var objectUpdateResult = updater.ApplyAndSave(objectToModify, directive.TriggerMode);
                    if (objectUpdateResult == ObjectUpdateResult.Skipped)
                    {
                        job.Update(100, $"Object ({objectToModify.Type}, {objectToModify.ID}) - no changes needed, skipping save.");
                        return;
                    }
                    if (objectUpdateResult == ObjectUpdateResult.CheckedOut)
                    {
                        // A checked-out object cannot be saved now; it is handled as a failed update.
                        throw new InvalidOperationException("Object is checked out");
                    }
                    job.Update(100, $"Object ({objectToModify.Type}, {objectToModify.ID}) updated successfully.");
                }
                catch (OperationCanceledException)
                {
                    // Throttled (modified too recently): re-queue, but left outside the retry budget.
                    DateTime? throttleUntilUtc = Configuration?.Settings?.BackgroundUpdate?.DisableImmediateUpdateIfModifiedIn is int windowSec && windowSec > 0
                        ? DateTime.UtcNow.AddSeconds(windowSec) : (DateTime?)null;
                    // The delay is re-read from the current settings: a 30-second window schedules
                    // the task 30 seconds from now, and a window since set to 0 passes null. The
                    // same directive is relaunched unchanged, so AttemptCount and FirstFailureUtc
                    // are untouched.
                    logger.Info($"Update for ({objectToModify.Type}, {objectToModify.ID}) deferred (object modified too recently). Re-queueing.");
                    try
                    {
                        var taskLauncher = new TaskLauncher(job.Vault, TaskManager, QueueId);
                        taskLauncher.LaunchTask(directive, TaskLauncher.TaskType.UpdateRelatedObject, throttleUntilUtc);
                        job.Update(100, $"Object ({objectToModify.Type}, {objectToModify.ID}) re-queued (modified too recently).");
                    }
                    catch (Exception ex)
                    {
                        StatusReporter.LogError($"Re-queueing a deferred update failed.", ex, $"ImmediateUpdate ({objectToModify.Type},{objectToModify.ID})");
                    }
                }
                catch (Exception ex)
                {
                    HandleFailedUpdate(job, directive, objectToModify.Type, objectToModify.ID, ex);
                }
            }
            catch (Exception ex)
            {
                // Rethrowing only when cancellation was requested lets shutdown interrupt the
                // task. Every other failure is swallowed after logging, and the job completes at
                // 100 percent with the error text.
                if (job.IsTaskCancellationRequested)
                {
                    logger.Warn(ex, $"Object update interrupted during shutdown; will be retried after restart.");
                    throw;
                }
                string nullRefSuffix = ex is NullReferenceException ? " Configuration may have changed during processing - task will be retried." : "";
                logger.Error(ex, $"Object couldn't be updated.{nullRefSuffix}");
                job.Update(100, $"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// RetryPolicy decides from the directive's attempt count and first failure time. Both are
        /// written back onto the directive before the relaunch, so the next failure of the same
        /// object continues the count. Dead-lettered objects are recorded with at most
        /// MaxDeadLetterEntries entries kept, 10000 when no background settings exist.
        /// </summary>
        private void HandleFailedUpdate(MFiles.VAF.AppTasks.ITaskProcessingJob<UpdateObjectTaskDirective> job, UpdateObjectTaskDirective directive, int objectTypeId, int objectId, Exception failure)
        {
            var bgSettings = Configuration?.Settings?.BackgroundUpdate;
            int maxStore = bgSettings?.MaxDeadLetterEntries ?? 10000;
            var now = DateTime.UtcNow;
            var outcome = RetryPolicy.RegisterFailure(directive.AttemptCount, directive.FirstFailureUtc, now, bgSettings);

            directive.FirstFailureUtc = outcome.FirstFailureUtc;
            directive.AttemptCount = outcome.AttemptCount;
            StatusReporter.LogError($"Background update failed (attempt {directive.AttemptCount}).", failure, $"ImmediateUpdate ({objectTypeId},{objectId})");

            if (outcome.Decision == RetryDecision.DeadLetter)
            {
                DeadLetterStore.Record(job.Vault, objectTypeId, objectId,
                    $"Gave up after {directive.AttemptCount} attempts since {directive.FirstFailureUtc:u}. Last error: {failure.Message}",
                    maxStore);
                job.Update(100, $"Object ({objectTypeId}, {objectId}) moved to dead-letter after {directive.AttemptCount} attempts.");
                return;
            }

            var delay = outcome.Delay;
            var nextRetryUtc = outcome.NextAttemptUtc;
            // Otherwise the directive is relaunched to run at NextAttemptUtc. The job message
            // rounds the delay to whole minutes, so 100 seconds shows as 2 min. A failed relaunch
            // is only logged.
            try
            {
                var taskLauncher = new TaskLauncher(job.Vault, TaskManager, QueueId);
                taskLauncher.LaunchTask(directive, TaskLauncher.TaskType.UpdateRelatedObject, nextRetryUtc);
                job.Update(100, $"Object ({objectTypeId}, {objectId}) re-queued (attempt {directive.AttemptCount}, retry in {delay.TotalMinutes:0} min).");
            }
            catch (Exception ex)
            {
                StatusReporter.LogError($"Re-queueing a failed update failed.", ex, $"ImmediateUpdate ({objectTypeId},{objectId})");
            }
        }

        /// <summary>
        /// Runs in a decoupled transaction. The directive carries the object ID and a
        /// CreateObjectsCalculationConfig. The config's object type and every property reference in
        /// the value combinations, duplicate-detection conditions and other values are resolved
        /// against job.Vault before CreateObjectCalculation uses them. The calculation is built on
        /// PermanentVault with a launcher on the main queue, and it receives the job.
        /// </summary>
        [TaskProcessor(QueueId, CreateObjectsBO, TransactionMode = MFiles.VAF.AppTasks.TransactionMode.Decoupled)]
        [MFiles.VAF.Extensions.Dashboards.ShowOnDashboard("Object Creation", ShowRunCommand = false)]
        public void CreateObjectsBG(MFiles.VAF.AppTasks.ITaskProcessingJob<CreateObjectTaskDirective> job)
        {
            try
            {
                UpdateInternalClassesCacheIfNeeded();

                job.Update(0, "Starting object creation.");
                logger?.Info($"Starting to create object in background...");
                CreateObjectTaskDirective directive = job.Directive;
                directive.TryGetObjID(out MFilesAPI.ObjID objectID);
                var objectToCreate = new MFiles.VAF.Common.ObjVerEx(job.Vault, objectID.Type, objectID.ID);
                logger?.Debug($"ObjID successfully resolved.");
                CreateObjectsCalculationConfig confs = directive.GetConfs();
                logger?.Debug($"CreateObjectsCalculationConfig successfully resolved.");

                // An unset object type is left unresolved by the null-conditional call.
                confs.ObjectType?.Resolve(job.Vault, typeof(MFilesAPI.ObjType));
                logger?.Debug($"CreateObjectsCalculationConfig Object type successfully resolved.");

                if (confs.ValueCombinationsForSeparateObjects != null && confs.ValueCombinationsForSeparateObjects.Count > 0)
                {
                    foreach (var value in confs.ValueCombinationsForSeparateObjects)
                    {
                        value.PropertyValuesFrom.Resolve(job.Vault, typeof(MFilesAPI.PropertyDef));
                        logger?.Debug($"CreateObjectsCalculationConfig ValueCombinationsForSeparateObjects PropertyValuesFrom ({value.PropertyValuesFrom.Alias}) successfully resolved. ");
                        value.PropertyValueTo.Resolve(job.Vault, typeof(MFilesAPI.PropertyDef));
                        logger?.Debug($"CreateObjectsCalculationConfig ValueCombinationsForSeparateObjects PropertyValueTo ({value.PropertyValueTo.Alias}) successfully resolved. ");
                    }

                }
                if (confs.ConditionsForDuplicateDetection != null && confs.ConditionsForDuplicateDetection.Count > 0)
                {
                    foreach (var value in confs.ConditionsForDuplicateDetection)
                    {
                        value.SetValueTo.Resolve(job.Vault, typeof(MFilesAPI.PropertyDef));
                        logger?.Debug($"CreateObjectsCalculationConfig ConditionsForDuplicateDetection SetValueTo ({value.SetValueTo.Alias}) successfully resolved. ");
                    }

                }
                if (confs.OtherPropertyValues != null && confs.OtherPropertyValues.Count > 0)
                {
                    foreach (var value in confs.OtherPropertyValues)
                    {
                        value.SetValueTo.Resolve(job.Vault, typeof(MFilesAPI.PropertyDef));
                        logger?.Debug($"CreateObjectsCalculationConfig OtherPropertyValues SetValueTo ({value.SetValueTo.Alias}) successfully resolved. ");
                    }

                }

                var taskLauncher = new TaskLauncher(PermanentVault, TaskManager, QueueId);
                CreateObjectCalculation createObj = new CreateObjectCalculation(
                    new CommonCalculationSettings(PermanentVault, Configuration, taskLauncher, null,
                        new ConditionFunctionality(PropertyDefCache.GetCache(PermanentVault)), null),
                    confs, false, job);
                createObj.Calculate(objectToCreate);

                logger?.Info($"Object successfully created ({objectToCreate})");
                job.Update(100, "Object creation completed.");

            }
            catch (Exception ex)
            {
                if (job.IsTaskCancellationRequested)
                {
                    logger.Warn(ex, $"Object creation interrupted during shutdown; will be retried after restart.");
                    throw;
                }
                string nullRefSuffix = ex is NullReferenceException ? " Configuration may have changed during processing." : "";
                logger.Error(ex, $"Objects couldn't be created successfully.{nullRefSuffix}");
                job.Update(100, $"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Checked-out objects are skipped, not retried. The version check compares the current
        /// version with the one stored when the task was created: a task created at v5 for an
        /// object now at v7 is skipped, while one created at 0 is applied whatever the version. A
        /// positive ToWorkflowId sets both workflow and state; otherwise only the state is given,
        /// with a null workflow. SaveProperties commits under the task's required transaction.
        /// </summary>
        [TaskProcessor(QueueId, StateTransitionTask, TransactionMode = MFiles.VAF.AppTasks.TransactionMode.Required)]
        [MFiles.VAF.Extensions.Dashboards.ShowOnDashboard("Real-time State Transition", ShowRunCommand = false)]
        public void ProcessStateTransition(MFiles.VAF.AppTasks.ITaskProcessingJob<StateTransitionTaskDirective> job)
        {
            try
            {
                var directive = job.Directive;
                directive.TryGetObjID(out MFilesAPI.ObjID objectId);

                job.Update(0, "Applying state transition.");

                var objVer = new MFiles.VAF.Common.ObjVerEx(job.Vault, objectId.Type, objectId.ID);

                if (objVer.Info.ObjectCheckedOut)
                {
                    logger.Info($"State transition \"{directive.TransitionName}\" skipped: object ({objectId.Type}, {objectId.ID}) is checked out.");
                    job.Update(100, "Skipped: object checked out.");
                    return;
                }

                // A directive task is created once, at the first matching detection, and then waits in the queue for
                // its scheduled time. If the object was modified since the task was created (e.g. a new file version
                // was added, so it no longer matches the transition's file extension condition), the transition this
                // directive carries no longer applies at the time of the modification. The recurring scan already
                // applies such transitions at the right time - when the object actually matches - so this directive
                // must not apply it at the later, time-shifted moment it runs (see issue 7090, 1st comment: "the
                // transition should not take place if the new file happens to have a different extension").
                // CreatedAtVersion == 0 (a legacy directive queued before this check existed, still waiting in the
                // queue after an update) keeps the previous behaviour of applying the transition as before.
                if (directive.CreatedAtVersion > 0 && objVer.Version > directive.CreatedAtVersion)
                {
                    logger.Info($"State transition \"{directive.TransitionName}\" skipped: object ({objectId.Type}, {objectId.ID}) was modified after the task was created (current v{objVer.Version} > task v{directive.CreatedAtVersion}). The recurring scan will handle it if still applicable.");
                    job.Update(100, "Skipped: superseded by a newer object version.");
                    return;
                }

                if (directive.ToWorkflowId > 0)
                {
                    objVer.SetWorkflowState(directive.ToWorkflowId, directive.ToStateId);
                }
                else
                {
                    objVer.SetWorkflowState(null, directive.ToStateId);
                }

                objVer.SaveProperties();

                logger.Info($"State transition \"{directive.TransitionName}\" applied to object ({objectId.Type}, {objectId.ID}).");
                job.Update(100, "State transition completed.");
            }
            catch (Exception ex)
            {
                if (job.IsTaskCancellationRequested)
                {
                    logger.Warn(ex, $"State transition interrupted during shutdown; will be retried after restart.");
                    throw;
                }
                string nullRefSuffix = ex is NullReferenceException ? " Configuration may have changed during processing." : "";
                logger.Error(ex, $"State transition failed.{nullRefSuffix}");
                job.Update(100, "Error: " + ex.Message);
            }
        }
    }
}
