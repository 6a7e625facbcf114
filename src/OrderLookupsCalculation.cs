/*
 * Sorts the lookups read from a source property, or from the target itself, and writes them to a
 * target lookup property, optionally keeping only the first N. Each lookup is wrapped in an
 * ObjectToOrder whose sort text comes from value-list item fields or from placeholder expansion on
 * the referenced object, plus an optional number parsed from that text. Numerical order puts
 * parseable values first and alphabetical order puts non-empty text first. Any other order type
 * keeps the original order. Validate checks that a lookup-type target is configured.
 */
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConsultingPropertyCalculator
{
    public class OrderLookupsCalculation : Calculation
    {
        /// <summary>
        /// OrderType is compared with these exact strings.
        /// </summary>
        public const string OrderingType_Alphabetical = "Alphabetical";
        public const string OrderingType_Numerical = "Numerical";

        private readonly OrderLookupsCalculationConfig orderingRules;

        public OrderLookupsCalculation(CommonCalculationSettings calculationSettings, OrderLookupsCalculationConfig orderingRules) : base(calculationSettings)
        {
            this.orderingRules = orderingRules;
            // A missing configuration is replaced by defaults so Calculate can read its fields
            // without null checks.
            if (this.orderingRules == null)
            {
                this.orderingRules = new OrderLookupsCalculationConfig();
            }
        }


        public override IEnumerable<ValidationFinding> Validate()
        {
            if (this.CalculatedProperty.SetValueTo == null)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", "Property for Value cannot be empty.");
            }
            else
            {
                var propdef = this.PropertyDefCache.GetPropertyDef((int)this.CalculatedProperty.SetValueTo);
                if (propdef.DataType != MFDataType.MFDatatypeLookup && propdef.DataType != MFDataType.MFDatatypeMultiSelectLookup)
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", "Property for Value should be lookup or multiselect lookup.");
                }
            }
        }


        public override void Calculate(ObjVerEx obj)
        {

            // Without a target nothing is written; an error is logged and the object is left
            // unchanged.
            if (obj == null || this.SetValueTo == null)
            {
                this.Logger.Error($"Order lookups configurations are invalid. You have to fill value for 'Set Value To' -field. ");
                return;
            }

            List<Lookup> sortThis;
            // With no source property the target's own lookups are read and sorted in place.
            if (this.orderingRules.LookUpValuesFrom != null)
            {
                sortThis = obj.GetLookups(this.orderingRules.LookUpValuesFrom).Cast<Lookup>().ToList();
            }
            else
            {
                sortThis = obj.GetLookups(this.SetValueTo).Cast<Lookup>().ToList();
            }

            // An empty source clears the target instead of leaving old values.
            if (sortThis.Count < 1) // Nothing to order -> Set empty value for target
            {
                obj.SetProperty(this.SetValueTo, this.PropertyDefCache.GetPropertyDef((int)this.SetValueTo).DataType, null);
                return;
            }

            // Only the first lookup decides whether items come from a value list or are objects;
            // RealObjectType is false for a plain value list, and every item is treated the same
            // way.
            bool isValueList = !obj.Vault.ValueListOperations.GetValueList(sortThis[0].ObjectType).RealObjectType; //There is at least one item in the list -> We don't need to check list count.
            List<ObjectToOrder> ObjectsToOrder = new List<ObjectToOrder>();

            sortThis.ForEach(x => ObjectsToOrder.Add(new ObjectToOrder(x,
                                                                       this.orderingRules.OrderType == OrderLookupsCalculation.OrderingType_Numerical,
                                                                       this.orderingRules.OrderBy,
                                                                       obj.Vault,
                                                                       isValueList)));

            switch (this.orderingRules.OrderType)
            {
                case OrderLookupsCalculation.OrderingType_Numerical:
                    if (!this.orderingRules.ReverseOrder)
                    {
                        // Items with a parsed number come first; LINQ sorting is stable, so
                        // unparsed items keep their relative order at the end. Example: "10",
                        // "abc", "2" gives 2, 10, abc; reversed gives 10, 2, abc.
                        ObjectsToOrder = ObjectsToOrder.OrderByDescending(x => x.numericalValue.HasValue).ThenBy(y => y.numericalValue).ToList();
                    }
                    else
                    {
                        ObjectsToOrder = ObjectsToOrder.OrderByDescending(x => x.numericalValue.HasValue).ThenByDescending(y => y.numericalValue).ToList();
                    }
                    break;
                case OrderLookupsCalculation.OrderingType_Alphabetical:
                    if (!this.orderingRules.ReverseOrder)
                    {
                        // Empty text sorts last in both directions. Example: "b", "", "a" gives a,
                        // b, "".
                        ObjectsToOrder = ObjectsToOrder.OrderBy(x => x.textValue == "").ThenBy(y => y.textValue).ToList();
                    }
                    else
                    {
                        ObjectsToOrder = ObjectsToOrder.OrderBy(x => x.textValue == "").ThenByDescending(y => y.textValue).ToList();
                    }
                    break;
                default:
                    break;
            }

            // Zero or a negative amount keeps every item.
            if (this.orderingRules.AmountOfLookups > 0)
            {
                ObjectsToOrder = ObjectsToOrder.Take(this.orderingRules.AmountOfLookups).ToList();
            }

            Lookups result = new Lookups();
            result.AddRange(ObjectsToOrder.Select<ObjectToOrder, Lookup>(s => s.obj));

            PropertyValue newPropertyValue = new PropertyValue();
            newPropertyValue.PropertyDef = this.SetValueTo.ID;
            // The data type is taken from the target's property definition, and the sorted Lookups
            // collection is set as its value.
            newPropertyValue.Value.SetValue(this.PropertyDefCache.GetPropertyDef((int)this.SetValueTo).DataType, result);
            obj.SetProperty(newPropertyValue);
        }

        /// <summary>
        /// Sort keys are computed once in the constructor, so each object is expanded once per
        /// calculation.
        /// </summary>
        private struct ObjectToOrder
        {
            public readonly Lookup obj;
            public readonly string textValue;
            public readonly double? numericalValue;

            private readonly bool isNumerical;

            public ObjectToOrder(Lookup ob, bool NumericalOrder, string OrderBy, Vault vault, bool isValuelist)
            {
                this.obj = ob;
                this.isNumerical = NumericalOrder;
                this.numericalValue = null;

                // Value-list items use %OBJID% for the display ID, %INTERNALID% for the item ID as
                // text, and otherwise the display value.
                if (isValuelist)
                {
                    switch (OrderBy)
                    {
                        case "%OBJID%":
                            this.textValue = this.obj.DisplayID;
                            break;
                        case "%INTERNALID%":
                            this.textValue = this.obj.Item.ToString();
                            break;
                        default:
                            this.textValue = this.obj.DisplayValue;
                            break;
                    }

                }
                else // The lookup is a link to an object -> Try to fetch property-value
                {
                    // An empty OrderBy for objects defaults to the %PROPERTY_0% placeholder.
                    if (String.IsNullOrEmpty(OrderBy))
                    {
                        OrderBy = "%PROPERTY_0%";
                    }
                    this.textValue = this.obj.ToObjVerEx(vault).ExpandPlaceholderText(OrderBy, true);
                }

                // A parse failure is swallowed and numericalValue stays null, which moves the item
                // behind all parsed numbers; Double.Parse uses the current culture.
                if (this.isNumerical)
                {
                    try
                    {
                        this.numericalValue = Double.Parse(this.textValue);
                    }
                    catch (Exception)
                    {
                    }
                }
            }//Constructor
        }
    }
}
