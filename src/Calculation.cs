/*
 * Serves as the shared base for calculation rules and chooses the concrete rule for a configured
 * mode. The constructor copies vault, configuration, task launcher, condition handling, target
 * property and rule settings out of CommonCalculationSettings into read-only properties for
 * subclasses. GetCalculationFromCalculatedPropertyConfig switches on the rule's DataType and hands
 * each concrete rule the matching sub-configuration. Callers then use Validate and Calculate on
 * the returned ICalculation. An unmatched mode yields null, so callers must check the result
 * before use.
 */
using ConsultingPropertyCalculator.Common;
using MFiles.VAF;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;
using System.Collections.Generic;

namespace ConsultingPropertyCalculator
{
    public abstract class Calculation : ICalculation
    {
        /// <summary>
        /// calculationSettings is dereferenced on the first line, so a null argument throws before
        /// any property is set.
        /// </summary>
        public Calculation(CommonCalculationSettings calculationSettings)
        {
            this.Vault = calculationSettings.Vault;
            this.Configuration = calculationSettings.Configuration;
            // Must come after Vault is assigned, because it reads this.Vault. Reordering the
            // assignments would pass null to GetCache.
            this.PropertyDefCache = PropertyDefCache.GetCache(this.Vault, false);
            this.TaskLauncher = calculationSettings.TaskLauncher;
            this.ConditionFunctionality = calculationSettings.ConditionFunctionality;
            this.SetValueTo = calculationSettings.SetValueTo;
            // The whole rule configuration is kept as CalculatedProperty. Subclasses can read any
            // of its settings, not only the sub-configuration passed to their own constructor.
            this.CalculatedProperty = calculationSettings.AutomaticValueProperty;
            // The logger is requested with the base type rather than GetType(), so every subclass
            // logs through the same Calculation logger.
            this.Logger = PcLog.GetLogger(typeof(Calculation));
        }

        protected TaskLauncher TaskLauncher { get; }
        protected Vault Vault { get; }
        protected PropertyDefCache PropertyDefCache { get; }
        protected Configuration Configuration { get; }
        protected ConditionFunctionality ConditionFunctionality { get; }
        protected AutomaticValueProperty CalculatedProperty { get; }
        protected ILogger Logger { get; }
        /// <summary>
        /// Identifier of the property the rule writes to, taken from the shared settings rather
        /// than from the rule's sub-configuration.
        /// </summary>
        protected MFIdentifier SetValueTo { get; }

        /// <summary>
        /// Each subclass reports configuration problems as findings here. Calculate then does the
        /// rule's work on the given object version.
        /// </summary>
        public abstract IEnumerable<ValidationFinding> Validate();
        public abstract void Calculate(ObjVerEx obj);

        /// <summary>
        /// possibleClasses defaults to null and is forwarded only to the RemoveProperty and
        /// GroupingLevel branches; the other branches ignore it.
        /// </summary>
        public static ICalculation GetCalculationFromCalculatedPropertyConfig(
            CommonCalculationSettings calculationSettings,
            IEnumerable<ObjectClass> possibleClasses = null
            )
        {
            var calculatedProperty = calculationSettings.AutomaticValueProperty;

            switch (calculatedProperty.DataType)
            {
                // CalculateExpression and ValuesFromMSLU both receive Expression,
                // KeepPreviousContent and AddNewValuesToBeginning from the same rule.
                // ValuesFromMSLU additionally gets its own sub-configuration.
                case CalculationMode.CalculateExpression:
                    return new CalculateExpression(
                        calculationSettings,
                        calculatedProperty.Expression,
                        calculatedProperty.KeepPreviousContent,
                        calculatedProperty.AddNewValuesToBeginning);
                case CalculationMode.PeriodLength:
                    return new PeriodLength(calculationSettings, calculatedProperty.PeriodLength);
                case CalculationMode.CountDateOrTime:
                    return new CountDateOrTimeCalculation(calculationSettings, calculatedProperty.CountDate);
                case CalculationMode.FilterLookupValues:
                    return new FilterLookupsCalculation(calculationSettings, calculatedProperty.FilteringRules);
                case CalculationMode.OrderLookupValues:
                    return new OrderLookupsCalculation(calculationSettings, calculatedProperty.LookupOrdering);
                case CalculationMode.PickSubstring:
                    return new PickSubStringsCalculation(calculationSettings, calculatedProperty.PickSubstring);
                case CalculationMode.SearchObjects:
                    return new SearchObjectCalculation(calculationSettings, calculatedProperty.SearchObjects);
                case CalculationMode.RemoveProperty:
                    return new RemoveProperty(calculationSettings, possibleClasses);
                case CalculationMode.ValuesFromMSLU:
                    return new ValuesFromMSLUCalculation(
                        calculationSettings,
                        calculatedProperty.Expression,
                        calculatedProperty.KeepPreviousContent,
                        calculatedProperty.AddNewValuesToBeginning,
                        calculatedProperty.ValuesFromMSLU);
                case CalculationMode.SetStaticValues:
                    return new StaticLookupValueCalculation(calculationSettings, calculatedProperty.StaticLookupValue);
                case CalculationMode.SendEmail:
                    return new SendEmail(calculationSettings, calculatedProperty.Email);
                case CalculationMode.GroupingLevel:
                    return new GroupingLevelCalculation(calculationSettings, possibleClasses);
                // CreateObject is given KeepPreviousContent plus a literal null as its fourth
                // argument.
                case CalculationMode.CreateObject:
                    return new CreateObjectCalculation(calculationSettings, calculatedProperty.CreateObject, calculatedProperty.KeepPreviousContent, null);
                case CalculationMode.ConvertDate:
                    return new DateConversionCalculation(calculationSettings, calculatedProperty.DateConversion);
                case CalculationMode.History:
                    return new History(calculationSettings, calculatedProperty.History);
                case CalculationMode.FileOperation:
                    return new FileOperation(calculationSettings, calculatedProperty.FileOperation);
                // Any DataType not listed above returns null instead of throwing, so an unhandled
                // mode reaches the caller silently.
                default:
                    return null;
            }
        }
    }
}
