using MFiles.VAF.Configuration;
using MFilesAPI;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Standardized configuration object used by outer calculator methods when invoking
    /// inner property value calculation methods.
    /// Encapsulates user session context (vault access, configuration), task queue management
    /// (enqueuing and launching PC's largest and most important tasks), property/condition
    /// version context (property-specific configuration), and result targeting (which v-property
    /// is populated with the calculation result).
    /// </summary>
    public class CommonCalculationSettings
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommonCalculationSettings"/> class.
        /// </summary>
        /// <param name="vault">The M-Files vault connection. Provides access to all vault APIs and authenticated user session context.</param>
        /// <param name="configuration">The Property Calculator configuration containing all rules, variables and settings.</param>
        /// <param name="taskLauncher">Task queue launcher for running enqueued tasks.</param>
        /// <param name="prop">The property or condition being calculated (for logging and error reporting).</param>
        /// <param name="conditionFunctionality">Indicates if this is a condition calculation (affects logging and error reporting).</param>
        /// <param name="setValueTo">The result property ID: valuePropID, conditionPropID, or overridePropID.</param>
        public CommonCalculationSettings(Vault vault, Configuration configuration, TaskLauncher taskLauncher, AutomaticValueProperty prop, ConditionFunctionality conditionFunctionality, MFIdentifier setValueTo)
        {
            // Every argument is stored as given, without null checks.
            this.Vault = vault;
            this.Configuration = configuration;

            // Caller-supplied launcher used to queue and start the larger calculation tasks for
            // this calculation.
            this.TaskLauncher = taskLauncher;
            this.AutomaticValueProperty = prop;
            this.ConditionFunctionality = conditionFunctionality;
            // Identifies which property receives the result: the value, condition or override
            // property.
            this.SetValueTo = setValueTo;
        }

        /// <summary>
        /// Gets the M-Files vault connection, providing access to all vault APIs and authenticated user session context.
        /// </summary>
        public Vault Vault { get; }

        /// <summary>
        /// Gets the Property Calculator configuration containing all rules, variables and settings.
        /// </summary>
        public Configuration Configuration { get; }

        /// <summary>
        /// Gets task queue management, allowing the enqueueing of most important and largest tasks.
        /// </summary>
        public TaskLauncher TaskLauncher { get; }

        /// <summary>
        /// Gets the property or condition being calculated.
        /// </summary>
        public AutomaticValueProperty AutomaticValueProperty { get; }

        /// <summary>
        /// Gets if this is a condition calculation (affects logging and error reporting).
        /// </summary>
        public ConditionFunctionality ConditionFunctionality { get; }

        /// <summary>
        /// Gets the result property ID: valuePropID, conditionPropID, or overridePropID.
        /// </summary>
        public MFIdentifier SetValueTo { get; }
    }
}
