/*
 * Narrows a lookup property down to the referenced objects that meet a configured condition.
 * Calculate reads the references either from a separate source property or from the target
 * property itself. It checks each referenced object against the condition, with the current object
 * also passed in, and writes the matching ones back as a new lookup set. Validate only checks that
 * a target is set and is a lookup or multi-select lookup property.
 */
using ConsultingPropertyCalculator.Common;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFilesAPI;
using System.Collections.Generic;
using System.Linq;

namespace ConsultingPropertyCalculator
{
    public class FilterLookupsCalculation : Calculation
    {
        private readonly FilterLookupsCalculationConfig filteringRules;

        public FilterLookupsCalculation(CommonCalculationSettings calculationSettings, FilterLookupsCalculationConfig filteringRules) : base(calculationSettings)
        {
            this.filteringRules = filteringRules;
        }

        public override IEnumerable<ValidationFinding> Validate()
        {
            if (CalculatedProperty.SetValueTo == null)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", "Property for Value cannot be empty.");
            } else
            {
                // The target property
                PropertyDef targetPropDef = this.PropertyDefCache.GetPropertyDef(CalculatedProperty.SetValueTo);
                if (targetPropDef.DataType != MFDataType.MFDatatypeLookup && targetPropDef.DataType != MFDataType.MFDatatypeMultiSelectLookup)
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", "Property for Value should be lookup or multiselect lookup.");
                }
            }
        }

        public override void Calculate(ObjVerEx obj)
        {
            // Check that everything is initialized ok
            if (obj == null || SetValueTo == null || filteringRules == null)
            {
                Logger.Error($"Configurations are invalid for property ID: {SetValueTo?.ToString() ?? "null"}");
                return;
            }

            // Get the lookups from the specific property
            var lookups = filteringRules.LookUpValuesFrom == null
                ? obj.GetDirectReferences(SetValueTo, false, true)
                : obj.GetDirectReferences(filteringRules.LookUpValuesFrom, false, true);

            // When there are no references at all, the target is cleared.
            if (lookups.Count < 1)
            {
                obj.SetProperty(SetValueTo, PropertyDefCache.GetPropertyDef(SetValueTo).DataType, null);
                return;
            }

            var finalLookups = new Lookups();

            foreach (ObjVerEx refObj in lookups)
            {
                // Null references are skipped instead of being passed to the condition check.
                if (refObj != null && ConditionFunctionality.CheckConditions(out _, refObj, filteringRules.Condition, obj))
                {
                    Lookup l = new Lookup()
                    {
                        Item = refObj.ID,
                        ObjectType = refObj.Type
                    };
                    // An index of -1 appends the lookup to the end of the collection.
                    finalLookups.Add(-1, l);
                }
            }

            // If no reference passes, an empty Lookups is written, which empties the target.
            var propValue = new PropertyValue();
            propValue.PropertyDef = SetValueTo.ID;
            propValue.Value.SetValue(PropertyDefCache.GetPropertyDef(SetValueTo).DataType, finalLookups);
            obj.SetProperty(propValue);
        }
    }
}
