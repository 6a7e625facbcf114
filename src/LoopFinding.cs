using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// A single loop finding.
    /// </summary>
    public sealed class LoopFinding
    {
        /// <summary>How strongly the analyzer believes this configuration is a real loop.</summary>
        public LoopSeverity Severity { get; }

        /// <summary>Group chain down to the rule that triggered (or was analyzed).</summary>
        public IReadOnlyList<string> GroupPath { get; }

        /// <summary>Sibling rule names involved in the cross-reference.</summary>
        public IReadOnlyList<string> RuleNames { get; }

        /// <summary>Operator-facing explanation of why this is a possible loop.</summary>
        public string Explanation { get; }

        /// <inheritdoc/>
        public LoopFinding(LoopSeverity severity, IReadOnlyList<string> groupPath, IReadOnlyList<string> ruleNames, string explanation)
        {
            // Null lists and explanation become empty values, so readers never need null checks on
            // these properties.
            this.Severity = severity;
            this.GroupPath = groupPath ?? Array.Empty<string>();
            this.RuleNames = ruleNames ?? Array.Empty<string>();
            this.Explanation = explanation ?? string.Empty;
        }
    }
}
