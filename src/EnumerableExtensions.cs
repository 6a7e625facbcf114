/*
 * Builds every combination that takes one element from each inner sequence, keeping the inner
 * sequences' order within each combination.
 */
using System.Collections.Generic;
using System.Linq;

namespace ConsultingPropertyCalculator
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<IEnumerable<T>> CrossProduct<T>(this IEnumerable<IEnumerable<T>> source)
        {
            // The seed is one empty combination, so an empty source yields one empty combination,
            // and any empty inner sequence yields none. The first inner sequence varies fastest:
            // {1,2} and {a,b} give [1,a], [2,a], [1,b], [2,b].
            return source.Aggregate(
                new[] { Enumerable.Empty<T>() }.AsEnumerable(),
                (acc, src) => src.SelectMany(x => acc.Select(a => a.Concat(new[] { x }))));
        }
    }
}
