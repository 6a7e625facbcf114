using System.Collections.Generic;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Contains NCalc expression and parameters, which can be used to evaluate the expression.
    /// </summary>
    public class ParameterizedExpression
    {
        /// <summary>
        /// This is the form that gets evaluated, with placeholders replaced by parameter names that
        /// are keys in Parameters.
        /// </summary>
        public string Expression { get; set; }
        /// <summary>
        /// The text as written before any substitution, kept apart from Expression.
        /// </summary>
        public string OriginalExpression { get; set; }
        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();
    }
}
