using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ConsultingPropertyCalculator
{
	/// <summary>
	/// Generates URL-safe rule keys from rule names.
	/// </summary>
	public static class RuleKeyGenerator
	{
		/// <summary>
		/// Ensures all rules in the list have keys. Generates keys for rules that don't have one.
		/// </summary>
		/// <param name="rules">List of rules to process</param>
		/// <returns>True if any keys were generated</returns>
		public static bool GenerateMissingKeys(List<AutomaticObjectUpdate_Confs> rules)
		{
			if (rules == null || rules.Count == 0)
				return false;

			bool anyGenerated = false;
			// Comparison is case-insensitive, so "Rule" and "rule" count as duplicates when
			// checking generated keys.
			var existingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			// Collect all existing keys first
			foreach (var rule in rules)
			{
				if (rule != null && !string.IsNullOrWhiteSpace(rule.Key))
				{
					existingKeys.Add(rule.Key);
				}
			}

			// Generate keys for rules that don't have one
			foreach (var rule in rules)
			{
				// Existing keys are never changed. Only null, empty or whitespace keys are
				// replaced.
				if (rule == null || !string.IsNullOrWhiteSpace(rule.Key))
					continue;

				var baseKey = GenerateKeyFromName(rule.Name);
				var key = baseKey;
				int suffix = 1;

				// Ensure uniqueness
				while (existingKeys.Contains(key))
				{
					// On a collision, suffixes count up from _1. For example, two rules named
					// "Sync" when "Sync" already exists get "Sync_1" and "Sync_2", since each new
					// key is added to the set.
					key = $"{baseKey}_{suffix}";
					suffix++;
				}

				rule.Key = key;
				existingKeys.Add(key);
				anyGenerated = true;
			}

			return anyGenerated;
		}

		/// <summary>
		/// Generates a URL-safe key from a rule name.
		/// </summary>
		private static string GenerateKeyFromName(string name)
		{
			// A blank name gets "rule_" plus the first 8 hex characters of a new GUID. The result
			// differs on each call, and the uniqueness loop still checks it.
			if (string.IsNullOrWhiteSpace(name))
				return $"rule_{Guid.NewGuid().ToString("N").Substring(0, 8)}";

			// Replace spaces and hyphens with underscores
			var key = Regex.Replace(name, @"[\s\-]+", "_");

			// Remove any other non-alphanumeric characters (except underscore)
			key = Regex.Replace(key, @"[^a-zA-Z0-9_]", "");

			// Remove leading/trailing underscores
			key = key.Trim('_');

			// If empty after cleaning, use a GUID-based key
			if (string.IsNullOrEmpty(key))
				return $"rule_{Guid.NewGuid().ToString("N").Substring(0, 8)}";

			// If starts with a digit, prefix with 'rule_' to be safe
			if (char.IsDigit(key[0]))
				key = "rule_" + key;

			// The result holds only ASCII letters, digits and underscores and never starts with a
			// digit. For example, "3rd - Pass!" becomes "rule_3rd_Pass".
			return key;
		}
	}
}
