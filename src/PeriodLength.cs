/*
 * Computes the time between two date properties of an object, expressed in days, hours, minutes or
 * seconds and optionally offset by a modifier, and writes it to the target property. Validate
 * checks the configured target and date properties against vault property definitions and reports
 * each problem as a finding. Calculate reads the two dates from the object, converts their
 * difference to the chosen unit and stores it. When a date cannot be read as a DateTime, Calculate
 * clears the target property instead.
 */
using System.Collections.Generic;
using ConsultingPropertyCalculator.Common;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFilesAPI;
using System;

namespace ConsultingPropertyCalculator
{
    public class PeriodLength : Calculation
    {
        /// <summary>
        /// Holds the start and end date properties, the unit and the modifier that Calculate uses;
        /// Validate reads the same section through CalculatedProperty instead.
        /// </summary>
        private readonly PeriodCountCalculationConfig periodLength;

        public PeriodLength(CommonCalculationSettings calculationSettings, PeriodCountCalculationConfig periodLength)
            : base(calculationSettings)
        {
            this.periodLength = periodLength;
        }

        /// <summary>
        /// Findings are yielded lazily as the caller enumerates them, and the target check and the
        /// period section check run independently, so one configuration can produce several errors.
        /// </summary>
        public override IEnumerable<ValidationFinding> Validate()
        {
          
            if (CalculatedProperty.SetValueTo is null)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", "Property for Value cannot be empty.");
            }
            else
            {
                var setValueTo = PropertyDefCache.GetPropertyDef(CalculatedProperty.SetValueTo);
                if (setValueTo is null)
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", "Property for Value cannot be found from vault.");
                }
                else
                {
                    // Accepts integer, 64-bit integer, text, multiline text and floating
                    // properties as the target, and reports any other data type.
                    if(setValueTo.DataType != MFDataType.MFDatatypeInteger &&
                        setValueTo.DataType != MFDataType.MFDatatypeInteger64 &&
                        setValueTo.DataType != MFDataType.MFDatatypeText &&
                        setValueTo.DataType != MFDataType.MFDatatypeMultiLineText &&
                        setValueTo.DataType != MFDataType.MFDatatypeFloating)
                    {
                        yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", "Period Length can be saved only for integer type properties.");
                    }
                }
            }
            
            if (CalculatedProperty.PeriodLength is null)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "PeriodLength", "Values inside PeriodLength section are empty");
            }
            else
            {
                //Start Date
                if (CalculatedProperty.PeriodLength.StartDate is null)
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, "Period Length.Start Date", "Start Date cannot be empty");
                }
                else
                {
                    var startDate = PropertyDefCache.GetPropertyDef(CalculatedProperty.PeriodLength.StartDate);
                    if(startDate is null)
                    {
                        yield return new ValidationFinding(ValidationFindingType.Error, "Period Length.Start Date", "Start Date -property cannot be found from vault.");
                    }
                    else
                    {
                        // Date, timestamp and time properties are accepted as the start, and the
                        // same three types are allowed for the end date below.
                        if (startDate.DataType != MFDataType.MFDatatypeDate && 
                            startDate.DataType != MFDataType.MFDatatypeTimestamp &&
                            startDate.DataType != MFDataType.MFDatatypeTime)
                        {
                            yield return new ValidationFinding(ValidationFindingType.Error, "Period Length.Start Date", "Start Date needs to be date/time type property.");
                        }
                    }
                }

                //End Date
                if(CalculatedProperty.PeriodLength.EndDate is null)
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, "Period Length.End Date", "End Date cannot be empty");
                }
                else
                {
                    var endDate = PropertyDefCache.GetPropertyDef(CalculatedProperty.PeriodLength.EndDate);
                    if (endDate is null)
                    {
                        yield return new ValidationFinding(ValidationFindingType.Error, "Period Length.End Date", "End Date -property cannot be found from vault.");
                    }
                    else
                    {
                        if (endDate.DataType != MFDataType.MFDatatypeDate &&
                            endDate.DataType != MFDataType.MFDatatypeTimestamp &&
                            endDate.DataType != MFDataType.MFDatatypeTime)
                        {
                            yield return new ValidationFinding(ValidationFindingType.Error, "Period Length.End Date", "End Date needs to be date/time type property.");
                        }
                    }
                }
            }
        }

        public override void Calculate(ObjVerEx obj)
        {
            // This guard runs before the try block, so missing configuration only logs and leaves
            // the target untouched rather than clearing it.
            if (obj == null || SetValueTo == null || periodLength == null || periodLength.EndDate == null || periodLength.StartDate == null)
            {
                Logger.Error($"Configurations are invalid. Some value is missing.");
                return; // quit
            }

            try
            {
                // Unboxing to DateTime throws when the property holds no value, which lands in the
                // catch and clears the target.
                var startDate = (DateTime)obj.GetProperty(periodLength.StartDate).Value.Value;
                var endDate = (DateTime)obj.GetProperty(periodLength.EndDate).Value.Value;

                // End minus start, so an end before the start gives a negative length.
                var length = endDate.Subtract(startDate);

                double finalLength = -1;
                // Example: a start at 08:00 and an end two days later at 20:00 give 2.5 for Day,
                // 60 for Hour and 3600 for Minute; an unrecognised or null unit falls back to
                // days.
                switch (periodLength.Unit)
                {
                    case "Day":
                        finalLength = length.TotalDays;
                        break;
                    case "Hour":
                        finalLength = length.TotalHours;
                        break;
                    case "Minute":
                        finalLength = length.TotalMinutes;
                        break;
                    case "Second":
                        finalLength = length.TotalSeconds;
                        break;
                    default:
                        finalLength = length.TotalDays;
                        break;
                }

                if (periodLength.Modifier != null)
                {
                    // The modifier is added in the chosen unit after conversion, so with Day and a
                    // modifier of 1 the 2.5 above becomes 3.5.
                    finalLength = finalLength + (double)periodLength.Modifier;
                }

                // The value is written as a double, together with the target's data type looked up
                // from the cache.
                obj.SetProperty(SetValueTo, PropertyDefCache.GetPropertyDef(SetValueTo).DataType, finalLength);
            }
            catch (Exception e)
            {
                Logger.Error(e, $"StartDate or EndDate is empty and period cannot be counted.");

                // Writes null so that a stale length does not remain on the object when the dates
                // cannot be read.
                obj.SetProperty(SetValueTo, PropertyDefCache.GetPropertyDef(SetValueTo).DataType, null);
            }
        }
    }
}
