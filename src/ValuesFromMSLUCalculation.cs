/*
 * Fills a target property on an object from the objects it references through a configured lookup
 * property. Validate checks the configuration lazily as an iterator and stops early once a section
 * that later checks read is missing. Calculate may first clear the target, then runs a separate
 * CalculateExpression for each referenced object that passes the configured conditions, with that
 * object as the source. The target is cleared at most once, before the loop, so results from
 * several referenced objects can build up in the target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ConsultingPropertyCalculator.Common;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFilesAPI;

namespace ConsultingPropertyCalculator
{
    public class ValuesFromMSLUCalculation : Calculation
    {
        private readonly CommonCalculationSettings calculationSettings;
        private readonly string expression;
        private readonly bool keepPreviousContent;
        private readonly bool addNewValuesToBeginning;
        private readonly ValuesFromMSLUCalculationConfig valuesFromMSLU;

        public ValuesFromMSLUCalculation(CommonCalculationSettings calculationSettings, string expression, bool keepPreviousContent, bool addNewValuesToBeginning, ValuesFromMSLUCalculationConfig valuesFromMSLU) :
            base(calculationSettings)
        {
            this.calculationSettings = calculationSettings;
            this.expression = expression;
            this.keepPreviousContent = keepPreviousContent;
            this.valuesFromMSLU = valuesFromMSLU;
            this.addNewValuesToBeginning = addNewValuesToBeginning;
        }

        /// <summary>
        /// Reads settings from CalculatedProperty rather than the constructor fields, and the yield
        /// breaks stop it from dereferencing a null section or lookup id further down.
        /// </summary>
        public override IEnumerable<ValidationFinding> Validate()
        {
            if (CalculatedProperty.SetValueTo == null)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", "Property for Value cannot be empty.");
            }

            if (CalculatedProperty.ValuesFromMSLU == null)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "ValuesFromMSLU", "Section needs to be filled.");
                yield break;
            }

            if (CalculatedProperty.ValuesFromMSLU.MultiselectLookup == null)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "Multiselect Lookup", "Multiselect lookup needs to be filled.");
                yield break;
            }

            PropertyDef prop = PropertyDefCache.GetPropertyDef((int)CalculatedProperty.ValuesFromMSLU.MultiselectLookup);

            // A single-select lookup also passes this check, even though the message names
            // multiselect.
            if (prop.DataType != MFDataType.MFDatatypeLookup && prop.DataType != MFDataType.MFDatatypeMultiSelectLookup)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "Multiselect Lookup", "Property selected to Multiselect Lookup -field, is not multiselect lookup type.");
            }

            // With the null-conditional, an unresolved value list gives null, and null == false is
            // false, so no finding is raised in that case.
            if (Vault.ValueListOperations.GetValueList(prop.ValueList)?.RealObjectType == false)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "Multiselect Lookup", "The Multi-select property needs to link to objects and not to value list items.");
            }
        }

        public override void Calculate(MFiles.VAF.Common.ObjVerEx obj)
        {
            if (SetValueTo == null || valuesFromMSLU == null || valuesFromMSLU.MultiselectLookup == null)
            {
                Logger.Info($"ValuesFromMSLU: setValueTo and Multiselect lookup cannot be empty in configurations.");
                return;
            }

            MFDataType dataType = PropertyDefCache.GetPropertyDef((int)SetValueTo).DataType;
            // Clearing happens before the early returns below, so an object with no lookup or no
            // references ends with an empty target instead of keeping its old value.
            if (!keepPreviousContent)
            {
                obj.SetProperty(SetValueTo, dataType, null);
            }

            if (!obj.HasProperty(valuesFromMSLU.MultiselectLookup)) return;

            List<ObjVerEx> directReferences = obj.GetDirectReferences(valuesFromMSLU.MultiselectLookup, false, true);
            if (directReferences.Count < 1) return;

            foreach (ObjVerEx referencedObj in directReferences)
            {
                // Conditions are checked on each referenced object, with the calculated object
                // passed as extra context; the out result is discarded.
                if (ConditionFunctionality.CheckConditions(out _, referencedObj, valuesFromMSLU.ConditionsForListedObject, obj))
                {
                    // The third argument is fixed to true, and each run writes to obj in reference
                    // order.
                    CalculateExpression calculation = new CalculateExpression(calculationSettings, expression, true, addNewValuesToBeginning, referencedObj);
                    calculation.Calculate(obj);
                }
            }
        }
    }
}
