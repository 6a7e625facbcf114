using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MFiles.VAF.Configuration;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Statically analyzes a configuration's calculated property rules for potential update loops:
    /// groups that can, via related-object rules, eventually trigger one another and thereby loop.
    /// </summary>
    public static class LoopAnalyzer
    {
        /// <summary>
        /// Analyzes the given configuration's calculated property rules for potential update loops.
        /// </summary>
        /// <param name="config">The configuration to analyze. May be null (e.g. if failed to load).</param>
        /// <param name="resolver">Optional resolver from object type IDs to class IDs, used only when a rule filters
        /// on an object type instead of a class. If null, such rules are handled conservatively (always assumed to
        /// match every group).</param>
        /// <returns>Loop findings, one per detected cycle. Empty if there are no cycles.</returns>
        public static List<LoopFinding> Analyze(Configuration config, IClassToObjTypeResolver resolver = null)
        {
            var findings = new List<LoopFinding>();
            // A null configuration, or one with no groups, yields an empty list rather than an
            // error, so callers can analyze a configuration that failed to load.
            var groups = config?.Classes;
            if (groups == null || groups.Count == 0)
                return findings;

            // Build directed edges: group -> group it triggers (via a related-object rule defined on it).
            var edges = BuildEdges(groups, resolver);
            // A group with several rules targeting the same group gets duplicate neighbor entries.
            // Both traversals tolerate this, since visited and index checks stop repeated visits.
            var adjacency = BuildAdjacency(edges);

            // Self-loops: a group whose own rule may trigger itself.
            foreach (var groupIndex in edges.Where(e => e.FromIndex == e.ToIndex).Select(e => e.FromIndex).Distinct())
            {
                var selfEdges = edges.Where(e => e.FromIndex == groupIndex && e.ToIndex == groupIndex).ToList();
                // The path repeats the group so the finding reads "A → A", matching the
                // closed-walk form of cross-group cycles.
                var finding = BuildFinding(new List<int> { groupIndex, groupIndex }, selfEdges, groups);
                if (finding != null)
                    findings.Add(finding);
            }

            // Find all strongly connected components with more than one group (cross-group cycles).
            var components = FindStronglyConnectedComponents(groups.Count, adjacency);

            foreach (var component in components)
            {
                if (component.Count <= 1)
                    continue; // single-group self-loops (and no-loop singletons) are handled above

                // Only one cycle per component is reported, even if the component contains several
                // distinct loops.
                var cyclePath = FindCycleInComponent(component, adjacency);
                if (cyclePath == null || cyclePath.Count < 2)
                    continue;

                // Gather the edges along this specific cycle path for severity/condition analysis.
                var cycleEdges = new List<GraphEdge>();
                for (int i = 0; i < cyclePath.Count - 1; i++)
                {
                    var from = cyclePath[i];
                    var to = cyclePath[i + 1];
                    // Every parallel edge between consecutive groups is gathered, not just one.
                    // Severity then reflects every rule that links those two groups, so a single
                    // unconditional rule among conditional ones still counts.
                    cycleEdges.AddRange(edges.Where(e => e.FromIndex == from && e.ToIndex == to));
                }

                var finding = BuildFinding(cyclePath, cycleEdges, groups);
                if (finding != null)
                    findings.Add(finding);
            }

            return findings;
        }

        private sealed class GraphEdge
        {
            /// <summary>Index (into <see cref="Configuration.Classes"/>) of the group whose rule defines this edge.</summary>
            public int FromIndex;

            /// <summary>Index of a group this edge's rule may trigger.</summary>
            public int ToIndex;

            public string RuleName;
            public bool TriggerMode;
            public bool HasConditions;
            public int DelayMinutes;
            public bool IsAssumed;
            public string AssumedReason;
        }

        private struct TargetGroup
        {
            public int Index;
            public bool IsAssumed;
            public string AssumedReason;
        }

        private static List<GraphEdge> BuildEdges(List<ClassWithCalculatedProperties> groups, IClassToObjTypeResolver resolver)
        {
            var edges = new List<GraphEdge>();

            for (int sourceIndex = 0; sourceIndex < groups.Count; sourceIndex++)
            {
                var sourceGroup = groups[sourceIndex];
                if (sourceGroup?.ObjectsToUpdate == null)
                    continue;

                foreach (var rule in sourceGroup.ObjectsToUpdate)
                {
                    if (rule?.RelatedObject == null)
                        continue;

                    // Conditions on either the rule itself or its related-object selector count,
                    // since either may stop the save from reaching the target.
                    bool hasConditions = (rule.Condition != null && rule.Condition.Count > 0)
                        || (rule.RelatedObject.Condition != null && rule.RelatedObject.Condition.Count > 0);

                    // One rule can fan out to many edges, one per matched group, each carrying its
                    // own assumed flag and reason.
                    var targets = ResolveTargets(rule.RelatedObject, groups, resolver);
                    foreach (var target in targets)
                    {
                        edges.Add(new GraphEdge
                        {
                            FromIndex = sourceIndex,
                            ToIndex = target.Index,
                            RuleName = string.IsNullOrWhiteSpace(rule.Name) ? null : rule.Name,
                            TriggerMode = rule.TriggerMode,
                            HasConditions = hasConditions,
                            DelayMinutes = rule.UpdateDelayMinutes.GetValueOrDefault(),
                            IsAssumed = target.IsAssumed,
                            AssumedReason = target.AssumedReason
                        });
                    }
                }
            }

            return edges;
        }

        /// <summary>
        /// Resolves which groups a related-object rule may trigger, by index into <paramref name="groups"/>.
        /// A rule filtering on a class matches only groups whose own class equals that class; the class filter
        /// takes precedence over an object type filter. A rule filtering on an object type is matched via the
        /// optional <paramref name="resolver"/>, but conservatively assumes every group otherwise. Custom groups
        /// are always assumed to match.
        /// </summary>
        private static List<TargetGroup> ResolveTargets(
            RelatedObjectInformation relatedObject,
            List<ClassWithCalculatedProperties> groups,
            IClassToObjTypeResolver resolver)
        {
            const string objectTypeUnresolvedReason = "The related object's object type could not be resolved to specific classes without vault access, so every group is conservatively assumed to match.";
            const string noFilterReason = "The related-object rule has no class or object type filter configured, so every group is conservatively assumed to match.";

            var targets = new List<TargetGroup>();
            // When both filters are set, only the class filter is applied and the object type is
            // ignored.
            bool hasClassFilter = !MFIdentifier.IsNullOrEmpty(relatedObject.Class);
            bool hasObjTypeFilter = !MFIdentifier.IsNullOrEmpty(relatedObject.ObjType);

            if (hasClassFilter)
            {
                for (int i = 0; i < groups.Count; i++)
                {
                    var group = groups[i];
                    if (group == null)
                        continue;

                    // Custom groups are checked before the group's own class, so a custom group
                    // with no class is still treated as a target.
                    if (group.CustomGroup)
                    {
                        // Custom groups identify the object at runtime by name rather than by class. A rule that
                        // also filters on an explicit class is still conservatively treated as matching a custom
                        // group: the configuration alone can't prove otherwise.
                        targets.Add(AssumedCustomGroupTarget(i, group));
                        continue;
                    }

                    // A non-custom group with no class can never be proven to match a class
                    // filter, so it gets no edge.
                    if (MFIdentifier.IsNullOrEmpty(group.Class))
                        continue;

                    if (relatedObject.Class.Equals(group.Class))
                        targets.Add(new TargetGroup { Index = i, IsAssumed = false, AssumedReason = null });
                }
                return targets;
            }

            if (hasObjTypeFilter)
            {
                // If the filter's object type has no ID, it can't be compared with resolver
                // output, so it falls back to the all-groups assumption below.
                int? filterObjTypeId = relatedObject.ObjType.IsIDAvailable ? (int?)relatedObject.ObjType.ID : null;

                // Without a resolver (no vault access) or a known object type ID, the rule can't be matched to
                // specific groups, so every group is conservatively assumed to be a target.
                if (resolver == null || !filterObjTypeId.HasValue)
                    return AllGroupsConservative(groups, objectTypeUnresolvedReason);

                for (int i = 0; i < groups.Count; i++)
                {
                    var group = groups[i];
                    if (group == null)
                        continue;

                    if (group.CustomGroup)
                    {
                        targets.Add(AssumedCustomGroupTarget(i, group));
                        continue;
                    }

                    // Groups whose class has no ID can't be passed to the resolver and are treated
                    // as non-targets, not as assumed targets.
                    if (MFIdentifier.IsNullOrEmpty(group.Class) || !group.Class.IsIDAvailable)
                        continue;

                    var groupObjType = resolver.GetObjTypeOfClass(group.Class.ID);
                    // A resolver that returns null for a class means no match and no edge.
                    if (groupObjType.HasValue && groupObjType.Value == filterObjTypeId.Value)
                        targets.Add(new TargetGroup { Index = i, IsAssumed = false, AssumedReason = null });
                }
                return targets;
            }

            // With no filter at all, every non-null group, including the source group itself,
            // becomes an assumed target, so such a rule always yields an assumed self-loop.
            return AllGroupsConservative(groups, noFilterReason);
        }

        private static TargetGroup AssumedCustomGroupTarget(int index, ClassWithCalculatedProperties customGroup)
        {
            var reason = $"Group '{DisplayName(customGroup, index)}' is a custom group and may match any class.";
            return new TargetGroup { Index = index, IsAssumed = true, AssumedReason = reason };
        }

        /// <summary>
        /// Fallback for unfilterable related-object rules (no class or object-type filter, or object-type only with
        /// no resolver): conservatively assumes the rule may trigger every group. Custom groups use their own
        /// reason; named groups use <paramref name="nonCustomGroupReason"/>.
        /// </summary>
        private static List<TargetGroup> AllGroupsConservative(List<ClassWithCalculatedProperties> groups, string nonCustomGroupReason)
        {
            var targets = new List<TargetGroup>();
            for (int i = 0; i < groups.Count; i++)
            {
                var group = groups[i];
                if (group == null)
                    continue;

                // Custom groups keep their own reason even here, so the explanation names the
                // group rather than the generic filter reason.
                if (group.CustomGroup)
                    targets.Add(AssumedCustomGroupTarget(i, group));
                else
                    targets.Add(new TargetGroup { Index = i, IsAssumed = true, AssumedReason = nonCustomGroupReason });
            }
            return targets;
        }

        private static Dictionary<int, List<int>> BuildAdjacency(List<GraphEdge> edges)
        {
            var adjacency = new Dictionary<int, List<int>>();
            foreach (var edge in edges)
            {
                if (!adjacency.TryGetValue(edge.FromIndex, out var targets))
                {
                    targets = new List<int>();
                    adjacency[edge.FromIndex] = targets;
                }
                targets.Add(edge.ToIndex);
            }
            return adjacency;
        }

        /// <summary>
        /// Tarjan's algorithm: returns all strongly connected components (sets of group indices that can all
        /// reach each other via triggered edges).
        /// </summary>
        private static List<List<int>> FindStronglyConnectedComponents(int nodeCount, Dictionary<int, List<int>> adjacency)
        {
            // A null entry means the node hasn't been visited yet. Ints would need a sentinel
            // value, because 0 is a valid discovery index.
            var index = new int?[nodeCount];
            var lowLink = new int[nodeCount];
            var onStack = new bool[nodeCount];
            var stack = new Stack<int>();
            var components = new List<List<int>>();
            int nextIndex = 0;

            // Recursion depth can reach the number of groups along one long chain of edges.
            void StrongConnect(int v)
            {
                index[v] = nextIndex;
                lowLink[v] = nextIndex;
                nextIndex++;
                stack.Push(v);
                onStack[v] = true;

                if (adjacency.TryGetValue(v, out var neighbors))
                {
                    foreach (var w in neighbors)
                    {
                        if (!index[w].HasValue)
                        {
                            StrongConnect(w);
                            // A child's low-link propagates up, so the root of a component ends
                            // with the smallest index reachable within it.
                            lowLink[v] = Math.Min(lowLink[v], lowLink[w]);
                        }
                        else if (onStack[w])
                        {
                            // The discovery index is used, not the low-link, for a node still on
                            // the stack. This is the standard Tarjan rule; nodes already assigned
                            // to a finished component are ignored.
                            lowLink[v] = Math.Min(lowLink[v], index[w].Value);
                        }
                    }
                }

                // v is the root of its component. Everything above it on the stack belongs to that
                // component and is popped here.
                if (lowLink[v] == index[v].Value)
                {
                    var component = new List<int>();
                    int w;
                    do
                    {
                        w = stack.Pop();
                        onStack[w] = false;
                        component.Add(w);
                    } while (w != v);

                    components.Add(component);
                }
            }

            for (int i = 0; i < nodeCount; i++)
            {
                if (!index[i].HasValue)
                    StrongConnect(i);
            }

            return components;
        }

        /// <summary>
        /// Finds one actual cycle (a closed walk, e.g. A → B → A) within a strongly connected component of more
        /// than one group, using a DFS that follows edges only to group indices in the same component. Returns the
        /// cycle as a list of group indices where the first and last element are equal (e.g. [A, B, A]).
        /// Returns null if no cycle is found (shouldn't happen for a genuine SCC by definition, but guards
        /// against malformed input).
        /// </summary>
        private static List<int> FindCycleInComponent(List<int> component, Dictionary<int, List<int>> adjacency)
        {
            var nodeSet = new HashSet<int>(component);

            // DFS to find a back edge, tracking the current path.
            var visited = new HashSet<int>();
            var stack = new List<int>();
            var onStack = new HashSet<int>();

            List<int> Dfs(int node)
            {
                visited.Add(node);
                stack.Add(node);
                onStack.Add(node);

                if (adjacency.TryGetValue(node, out var neighbors))
                {
                    foreach (var next in neighbors)
                    {
                        // Self-edges are skipped so a multi-group component always yields a
                        // cross-group path. Self-loops are already reported separately.
                        if (next == node)
                            continue;
                        // Edges leaving the component are ignored, because they can't lead back
                        // into this cycle.
                        if (!nodeSet.Contains(next))
                            continue;

                        if (onStack.Contains(next))
                        {
                            // Found a cycle: path from 'next' back to the current node, plus closing edge.
                            var cycle = stack.GetRange(stack.IndexOf(next), stack.Count - stack.IndexOf(next));
                            cycle.Add(next);
                            return cycle;
                        }

                        if (!visited.Contains(next))
                        {
                            var result = Dfs(next);
                            if (result != null)
                                return result;
                        }
                    }
                }

                // The node is popped on backtrack so onStack holds only the current path, and only
                // edges to nodes on the path count as closing a cycle.
                stack.RemoveAt(stack.Count - 1);
                onStack.Remove(node);
                return null;
            }

            foreach (var node in component)
            {
                if (!visited.Contains(node))
                {
                    var result = Dfs(node);
                    if (result != null)
                        return result;
                }
            }

            return null;
        }

        private static LoopFinding BuildFinding(List<int> path, List<GraphEdge> cycleEdges, List<ClassWithCalculatedProperties> groups)
        {
            if (cycleEdges == null || cycleEdges.Count == 0)
                return null;

            // Severity ranks as follows: any edge with TriggerMode false gives Info; otherwise any
            // conditional edge gives Medium; otherwise High. For example, three unconditional
            // triggered edges give High, and making one of them conditional gives Medium.
            bool anyNonTriggered = cycleEdges.Any(e => !e.TriggerMode);
            bool anyConditional = cycleEdges.Any(e => e.HasConditions);

            // Unconditional, always-triggering loops are the strongest signal. A cycle that depends on assumed
            // edges (conservatively matching rules that may not actually target these exact groups) is capped
            // at medium severity.
            var computedSeverity = anyNonTriggered
                ? LoopSeverity.Info
                : anyConditional
                    ? LoopSeverity.Medium
                    : LoopSeverity.High;
            bool anyAssumed = cycleEdges.Any(e => e.IsAssumed);
            // Assumed edges can only lower severity, never raise it. For example, High becomes
            // Medium while Info stays Info. This depends on LoopSeverity's numeric values rising
            // with severity.
            var severity = anyAssumed
                ? (LoopSeverity)Math.Min((int)computedSeverity, (int)LoopSeverity.Medium)
                : computedSeverity;

            // Names come from the path, so a cycle [A, B, A] lists A twice. Rule names are
            // de-duplicated, but group names are not.
            var groupPath = path.Select(i => DisplayName(groups[i], i)).ToList();
            var ruleNames = cycleEdges
                .Select(e => e.RuleName)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct()
                .ToList();

            // Both severities are passed so the explanation can describe the unconditioned loop
            // and say when it was capped.
            var explanation = BuildExplanation(groupPath, ruleNames, computedSeverity, severity, cycleEdges);
            return new LoopFinding(severity, groupPath, ruleNames, explanation);
        }

        private static string BuildExplanation(List<string> groupPath, List<string> ruleNames, LoopSeverity computed, LoopSeverity severity, List<GraphEdge> cycleEdges)
        {
            var explanation = new StringBuilder();
            explanation.Append("Potential update loop: ").Append(string.Join(" → ", groupPath));
            if (ruleNames.Count > 0)
                explanation.Append(" via rule(s) ").Append(string.Join(", ", ruleNames.Select(n => $"'{n}'")));
            explanation.Append(".");

            // The wording follows the computed severity, not the capped one, so it describes the
            // rules as configured.
            switch (computed)
            {
                case LoopSeverity.High:
                    explanation.Append(" Every rule in this cycle always triggers a save with no conditions, so this cycle is deterministic - once triggered, it will loop indefinitely.");
                    break;
                case LoopSeverity.Medium:
                    explanation.Append(" Every rule in this cycle always triggers a save; a condition on at least one rule may break the cycle at runtime.");
                    break;
                default:
                    explanation.Append(" At least one rule in this cycle only saves when a value actually changes, so this cycle will likely converge on its own.");
                    break;
            }

            // A cap only happens when some edge is assumed, so in effect this branch runs whenever
            // any edge in the cycle is assumed.
            if (severity != computed || cycleEdges.Any(e => e.IsAssumed))
            {
                var assumedReasons = cycleEdges
                    .Where(e => e.IsAssumed && !string.IsNullOrEmpty(e.AssumedReason))
                    .Select(e => e.AssumedReason)
                    .Distinct();
                // Reasons are de-duplicated, so many edges that share the same fallback produce
                // the sentence once.
                explanation.Append(" At least one edge in this cycle is assumed, not configured: ")
                    .Append(string.Join(" ", assumedReasons));
                if (severity != computed)
                    explanation.Append($" Severity capped at {severity} because of this.");
            }

            return explanation.ToString();
        }

        private static string DisplayName(ClassWithCalculatedProperties group, int index)
        {
            if (!string.IsNullOrWhiteSpace(group?.Name))
                return group.Name;
            // The fallback name is 1-based. Index 0 displays as "Group 1".
            return $"Group {index + 1}";
        }
    }
}
