/*
 * Writes a fixed value from the configuration into a property of each object it runs on. Validate
 * only checks that a target property and a value are configured, while Calculate repeats its own
 * null checks. The target is cleared first unless previous content is kept. The value then goes in
 * according to the target's data type: lookups are added one by one, multi-line text is appended
 * on a new line, and other types are set directly.
 */
using System;
using System.Collections.Generic;
using MFilesAPI;
using MFiles.VAF.Configuration;
using MFiles.VAF.Extensions;
using Newtonsoft.Json;
using NLog;
using MFiles.VAF.Common;
using ConsultingPropertyCalculator.Common;

namespace ConsultingPropertyCalculator
{
    //Sets predefined lookup values to multi-select lookup properties. Works for object-type/class properties too (not only valuelist properties).
    [JsonObject(MemberSerialization.OptIn)]
    public class StaticLookupValueCalculation : Calculation
    {
        /// <summary>
        /// OptIn serialization stores only this lookup configuration member.
        /// </summary>
        [JsonProperty("LookupConfigs")]

        private readonly StaticLookupValueCalculationConfig lookupconfigs;

        /// <summary>
        /// The configuration is stored as given, even null; Calculate checks it before use.
        /// </summary>
        public StaticLookupValueCalculation(CommonCalculationSettings calculationSettings, StaticLookupValueCalculationConfig lookupconfigs) : base(calculationSettings)
        {
            this.lookupconfigs = lookupconfigs;
        }

        /// <summary>
        /// Neither check stops validation, so both errors can be reported together.
        /// </summary>
        public override IEnumerable<ValidationFinding> Validate()
        {
            if (CalculatedProperty.SetValueTo == null)
                yield return new ValidationFinding(ValidationFindingType.Error, "SetValueTo", "Please determine for which property lookups are set.");

            if (CalculatedProperty.StaticLookupValue == null)
                yield return new ValidationFinding(ValidationFindingType.Error, "StaticLookupValue", "Fill values for StaticLookupValue.");
        }

        // Sets predefined lookup values to multi-select lookup properties
        public override void Calculate(ObjVerEx obj)
        {
            // A missing configuration or value stops the run before the property is cleared.
            if (obj == null || SetValueTo == null || lookupconfigs == null || lookupconfigs.Value == null)
            {
                Logger.Error($"Configurations are invalid. Some value is missing. Check errors in configuration page.");
                return;
            }

            var propertyDef = PropertyDefCache.GetPropertyDef((int)SetValueTo);

            // When previous content is not kept, the lookups added below start from an empty
            // property.
            if (!lookupconfigs.KeepPreviousContent)
                obj.SetProperty(SetValueTo, propertyDef.DataType, null);
            // Lookup used the typedvalue editor.
            if (lookupconfigs.Value.Mode == TypedValueSettingMode.TypedValue)
            {
                var typedValue = lookupconfigs.Value.TypedValue.ToApiObject(obj.Vault);
                PropertyValue propertyValue = new PropertyValue();
                // A value that is null leaves the property untouched, apart from the clear above.
                if (typedValue.Value != null)
                {
                    switch (propertyDef.DataType)
                    {
                        case (MFDataType.MFDatatypeLookup):
                            {
                                // AddLookup merges one item into the property; only the item ID is
                                // carried over.
                                obj.AddLookup(SetValueTo, new MFIdentifier(typedValue.GetValueAsLookup().Item));
                                break;
                            }
                        case (MFDataType.MFDatatypeMultiSelectLookup):
                            {
                                // Each configured lookup is added separately, so existing lookups
                                // stay when content is kept.
                                foreach (var lookup in typedValue.GetValueAsLookups())
                                {
                                    obj.AddLookup(SetValueTo, new MFIdentifier(lookup.Item));
                                }
                                break;
                            }
                        case (MFDataType.MFDatatypeMultiLineText):
                            {
                                // The value's display text is appended: existing "A" plus value
                                // "B" gives "A", a new line, then "B".
                                string singleText = typedValue.DisplayValue;
                                string curText = "";
                                if (obj.HasValue(SetValueTo))
                                {
                                    curText = obj.GetPropertyText(SetValueTo) + System.Environment.NewLine;
                                }
                                curText = curText + singleText;

                                obj.SetProperty(SetValueTo, propertyDef.DataType, curText);

                                break;
                            }
                        default:
                            {
                                // Any other type gets the configured value written as it is, with
                                // the target's data type.
                                propertyValue.TypedValue.SetValue(propertyDef.DataType, typedValue.Value);
                                propertyValue.PropertyDef = propertyDef.ID;
                                obj.SetProperty(propertyValue);
                                break;
                            }
                    }

                }
            }
        }
    }
}
