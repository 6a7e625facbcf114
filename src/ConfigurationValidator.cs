/*
 * Produces configuration validation findings through two lazy iterator methods, so nothing is
 * checked until the caller enumerates the results. The first method checks the keys of the
 * background automatic-object-update rules: keys must be unique regardless of case and must not
 * contain '|'. The second checks that GUID strings in the status report, the configuration
 * history, the update-rule vault lists and the state-transition vault list parse as GUIDs.
 * Sections that are null and values that are blank are skipped rather than reported. Every finding
 * is an Error, carries a path string naming its configuration section and quotes the offending
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MFiles.VAF.Configuration;
using MFilesAPI;

namespace ConsultingPropertyCalculator {
    /// <summary>
    /// Custom validation rules for PropertyCalculator configuration.
    /// </summary>
    internal static class ConfigurationValidator
    {
        /// <summary>
        /// Validate that AutomaticObjectUpdate rule keys are unique and do not contain '|' (reserved for command delimiters).
        /// </summary>
        public static IEnumerable<ValidationFinding> ValidateAutomaticObjectUpdateKeys(Configuration config)
        {
            // Collect all AutomaticObjectUpdate rules
            var allRules = new List<AutomaticObjectUpdate_Confs>();
            // BgOperations.AutomaticObjectUpdates is the only source of rules; when BgOperations
            // or the list is null, no key findings are produced.
            if (config.BgOperations?.AutomaticObjectUpdates != null) allRules.AddRange(config.BgOperations.AutomaticObjectUpdates);

            // Duplicate key detection: group rules with same non-empty key
            var duplicateGroups = allRules
                .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Key))
                .GroupBy(r => r.Key, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1);

            // Null, empty or whitespace keys are left out of the grouping, so several rules with
            // blank keys are not reported. The comparison ignores case: keys "A", "a" and "B" form
            // one group of two and give a single finding for "A", since the group key takes the
            // casing of the first rule in that group.
            foreach (var group in duplicateGroups)
            {
                // Lists every rule in the group, including the first one, with "(unnamed)"
                // standing in for a null Name.
                var ruleNames = string.Join(", ", group.Select(r => r.Name ?? "(unnamed)"));
                yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "BackgroundOperations.AutomaticObjectUpdates",
                    $"Duplicate Rule Key '{group.Key}' found in rules: {ruleNames}. Each rule must have a unique Key.");
            }

            // '|' character validation: reserved as command delimiter in queue tasks
            var rulesWithPipe = allRules.Where(r => r != null && r.Key != null && r.Key.Contains("|"));
            // Runs independently of the duplicate check. A key that is both duplicated and
            // contains '|' gets both kinds of finding, and each rule containing '|' gets its own
            // finding even when several rules share that key.
            foreach (var rule in rulesWithPipe)
            {
                yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "BackgroundOperations.AutomaticObjectUpdates",
                    $"Rule Key '{rule.Key}' (rule '{rule.Name ?? "(unnamed)"}') contains '|' which is reserved as a command delimiter. Remove '|' from the key.");
            }
        }

        /// <summary>
        /// Validate GUID fields and vault references in configuration.
        /// </summary>
        public static IEnumerable<ValidationFinding> ValidateGuidFields(Configuration config)
        {
            // Validate StatusReport GUID format
            var statusReport = config.Settings?.StatusReport;
            // The GUID is checked only while the status report is activated and the value is
            // non-blank, so a malformed value in an inactive report is not reported. Guid.TryParse
            // accepts several layouts, so the braced form and the 32-digit form without hyphens
            // both pass.
            if (statusReport != null && statusReport.Activated && !string.IsNullOrWhiteSpace(statusReport.StatusObjectGUID))
            {
                if (!Guid.TryParse(statusReport.StatusObjectGUID, out _))
                {
                    yield return new ValidationFinding(
                        ValidationFindingType.Error,
                        "Settings.StatusReport.StatusObjectGUID",
                        $"Invalid GUID format: '{statusReport.StatusObjectGUID}'.");
                }
            }

            // Validate ConfHistory GUID fields
            var confHistory = config.Settings?.ConfHistory;
            // Deactivated configuration history is not checked at all.
            if (confHistory != null && confHistory.Activated)
            {
                // In vault-specific mode only the per-vault list is checked and the single ObjGUID
                // is ignored. When vault-specific mode is on but the list is null, control falls
                // to the else-if branch and checks the single ObjGUID instead.
                if (confHistory.UseVaultSpesificSettings && confHistory.ObjGUIDsbyVault != null)
                {
                    foreach (var entry in confHistory.ObjGUIDsbyVault)
                    {
                        // Null entries are skipped. A single entry can yield two findings, one for
                        // its vault GUID and one for its object GUID.
                        if (entry == null) continue;
                        if (!string.IsNullOrWhiteSpace(entry.VaultGuid) && !Guid.TryParse(entry.VaultGuid, out _))
                        {
                            yield return new ValidationFinding(
                                ValidationFindingType.Error,
                                "Settings.ConfHistory.ObjGUIDsbyVault",
                                $"Invalid Vault GUID format: '{entry.VaultGuid}'.");
                        }
                        if (!string.IsNullOrWhiteSpace(entry.ObjGUID) && !Guid.TryParse(entry.ObjGUID, out _))
                        {
                            yield return new ValidationFinding(
                                ValidationFindingType.Error,
                                "Settings.ConfHistory.ObjGUIDsbyVault",
                                $"Invalid Object GUID format: '{entry.ObjGUID}'.");
                        }
                    }
                }
                else if (!string.IsNullOrWhiteSpace(confHistory.ObjGUID))
                {
                    if (!Guid.TryParse(confHistory.ObjGUID, out _))
                    {
                        yield return new ValidationFinding(
                            ValidationFindingType.Error,
                            "Settings.ConfHistory.ObjGUID",
                            $"Invalid GUID format: '{confHistory.ObjGUID}'.");
                    }
                }
            }

            // Validate AutomaticObjectUpdates vault GUIDs
            if (config.BgOperations?.AutomaticObjectUpdates != null)
            {
                // Null rules and rules without a vault list are passed over through the
                // null-conditional access on the next line.
                foreach (var rule in config.BgOperations.AutomaticObjectUpdates)
                {
                    if (rule?.Vaults != null)
                    {
                        foreach (var vault in rule.Vaults)
                        {
                            if (vault == null) continue;
                            if (!string.IsNullOrWhiteSpace(vault.VaultGuid) && !Guid.TryParse(vault.VaultGuid, out _))
                            {
                                // The message names the rule by Name, falling back to Key when
                                // Name is null.
                                yield return new ValidationFinding(
                                    ValidationFindingType.Error,
                                    "BackgroundOperations.AutomaticObjectUpdates",
                                    $"Rule '{rule.Name ?? rule.Key}': Invalid Vault GUID format '{vault.VaultGuid}'.");
                            }
                        }
                    }
                }
            }

            // Validate AutomaticStateTransitions vault GUIDs
            if (config.BgOperations?.StateTransitions?.Vaults != null)
            {
                // Null vault entries and blank vault GUIDs are skipped, as in the rule vault check
                // above.
                foreach (var vault in config.BgOperations.StateTransitions.Vaults)
                {
                    if (vault == null) continue;
                    if (!string.IsNullOrWhiteSpace(vault.VaultGuid) && !Guid.TryParse(vault.VaultGuid, out _))
                    {
                        yield return new ValidationFinding(
                            ValidationFindingType.Error,
                            "BackgroundOperations.AutomaticStateTransitions.Vaults",
                            $"Invalid Vault GUID format: '{vault.VaultGuid}'.");
                    }
                }
            }
        }
    }
}
