/*
 * Runs a group of sub-calculations, one for each configured property. Each is built through the
 * shared factory with this group's vault, configuration, task launcher and condition settings, but
 * with its own property entry and target. Calculate runs the properties in list order, runs a
 * sub-calculation only when that property's condition holds on the object, and skips any whose
 * mode yields no calculation. Validate gathers the findings of every non-null entry's
 * sub-calculation and prefixes each reference with the property name, so errors point to the entry
 * that caused them.
 */
using ConsultingPropertyCalculator.Common;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFilesAPI;
using System;
using System.Collections.Generic;

namespace ConsultingPropertyCalculator
{
    public class GroupingLevelCalculation : Calculation
    {
        /// <summary>
        /// Kept so that each sub-calculation can be built from the same shared parts.
        /// </summary>
        private readonly CommonCalculationSettings calculationSettings;
        private readonly IEnumerable<ObjectClass> possibleClasses;

        public GroupingLevelCalculation(CommonCalculationSettings calculationSettings, 
            IEnumerable<ObjectClass> possibleClasses) : base(calculationSettings)
        {
            this.calculationSettings = calculationSettings;
            this.possibleClasses = possibleClasses;
        }

        public override void Calculate(ObjVerEx obj)
        {
            if (CalculatedProperty.Properties != null && CalculatedProperty.Properties.Count > 0)
            {
                foreach (AutomaticValueProperty property in CalculatedProperty.Properties)
                {
                    if (ConditionFunctionality.CheckConditions(out _, obj, property.Condition, null))
                    {
                        var calc = GetSubCalculation(property);
                        // A null from the factory means the property's mode is unknown; that entry
                        // is logged and skipped while the rest still run.
                        if (calc == null)
                        {
                            Logger.Error($"Unknown DataType for sub-calculation. Skipping.");
                            continue;
                        }

                        calc.Calculate(obj);
                    }
                }
            }
        }

        public override IEnumerable<ValidationFinding> Validate()
        {
            if (CalculatedProperty.Properties != null && CalculatedProperty.Properties.Count > 0)
            {
                // Iterate over all properties in this grouped conf
                foreach (AutomaticValueProperty prop in CalculatedProperty.Properties)
                {
                    if (prop != null)
                    {
                        var calc = GetSubCalculation(prop);

                        if (calc == null)
                            yield return new ValidationFinding(ValidationFindingType.Error, $"{prop.Name}.Mode", $"Unknown calculation mode for property '{prop.Name}'.");
                        else
                        {
                            foreach (var f in calc.Validate())
                            {
                                // For example, a sub-finding with reference "Language" on a
                                // property named "Due" is reported as "Due.Language".
                                yield return new ValidationFinding(f.Type, $"{prop.Name}.{f.Reference}", f.Description);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A new calculation is built on every call, so Calculate and Validate never share
        /// sub-calculation instances.
        /// </summary>
        private ICalculation GetSubCalculation(AutomaticValueProperty prop)
        {
            return Calculation.GetCalculationFromCalculatedPropertyConfig(
                new CommonCalculationSettings(calculationSettings.Vault,
                calculationSettings.Configuration,
                calculationSettings.TaskLauncher,
                prop,
                calculationSettings.ConditionFunctionality,
                prop.SetValueTo),
                possibleClasses);
        }
    }
}
