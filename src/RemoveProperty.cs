/*
 * Removes a configured property from objects, and during validation rejects the configuration when
 * the property belongs to any class it could apply to. Validate starts from the classes supplied
 * by the group filter, narrows them with each basic condition, and reports every remaining class
 * that lists the property among its associated definitions. Calculate removes the property only
 * when the object has it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConsultingPropertyCalculator.Common;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFilesAPI;

namespace ConsultingPropertyCalculator
{
    public class RemoveProperty : Calculation
    {
        /// <summary>
        /// Holds the candidate classes from the group filter; null is treated as no candidates, and
        /// Validate then reports no class conflicts.
        /// </summary>
        private readonly IEnumerable<ObjectClass> possibleClassesFromGroupFilter;

        public RemoveProperty(CommonCalculationSettings calculationSettings, IEnumerable<ObjectClass> possibleClassesFromGroupFilter)
            : base(calculationSettings)
        {
            this.possibleClassesFromGroupFilter = possibleClassesFromGroupFilter;
        }

        public override IEnumerable<ValidationFinding> Validate()
        {
            if (CalculatedProperty.SetValueTo is null)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", "Value cannot be empty.");
                // Stops here because the class check below reads SetValueTo.ID.
                yield break;
            }
            var possibleClasses = new List<ObjectClass>();
            if (possibleClassesFromGroupFilter != null)
            {
                possibleClasses.AddRange(possibleClassesFromGroupFilter);
            }

            //We subtract classes which don't match calculation rule.
            if (CalculatedProperty.Condition != null && CalculatedProperty.Condition.Count > 0)
            {
                foreach (var condition in CalculatedProperty.Condition)
                {
                    if (condition.ConditionType == ConditionTypeEnum.BasicConditions)
                    {
                        var classesMatchingCondition = SearchFunctionality.FindPossibleClassesConditionJA(Vault, condition.BasicConditions);
                        // Keeps only classes whose IDs also match this condition, so conditions
                        // intersect: filter classes 1, 2 and 3 with a condition matching 2, 3 and
                        // 4 leave 2 and 3. Other condition types do not narrow the list.
                        possibleClasses = possibleClasses.Where(x => classesMatchingCondition.Any(y => y.ID == x.ID)).ToList();
                    }
                }
            }


            // finally calculation for each possible class
            foreach (var possibleClass in possibleClasses)
            {
                //In case property is included to class, we cannot remove property.
                if (possibleClass.AssociatedPropertyDefs.Cast<AssociatedPropertyDef>().ToList().Any(x => x.PropertyDef == CalculatedProperty.SetValueTo.ID))
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", "Property cannot be removed from the class " +  possibleClass.Name + " because it is part of the class's structure. Please limit class out with extra conditions.");
                }
            }
        }

        public override void Calculate(ObjVerEx obj)
        {
            if (obj == null || SetValueTo == null)
            {
                Logger.Error($"Object or property is null. Property cannot be removed.");
                return; //We quit the execution.
            }

            try
            {
                // Checking first leaves objects without the property unchanged; any failure during
                // removal is only logged.
                if(obj.HasProperty(SetValueTo.ID))
                {
                    obj.RemoveProperty(SetValueTo); //We can remove if exists
                }
            }
            catch(Exception e)
            {
                Logger.Error(e, $"Following error found while trying remove the property.");
            }
        }
    }
}
