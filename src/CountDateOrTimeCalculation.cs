/*
 * Computes a date or time for an object from a configured base date/time property and writes it to
 * the "Set value to" property. The configuration is an ordered list of adjustments, applied one
 * after another to a running value: each adds or subtracts a unit, counts business days, or sets
 * one component outright. Validate reports configuration errors as findings. Calculate repeats the
 * essential checks at run time and logs instead of throwing. Any missing adjustment input or
 * invalid component value clears the target rather than writing a partial result.
 */
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFilesAPI;
using System;
using System.Collections.Generic;

namespace ConsultingPropertyCalculator
{
    public class CountDateOrTimeCalculation : Calculation
    {
        /// <summary>
        /// Count settings read by Calculate; Validate instead reads the CountDate settings through
        /// the inherited CalculatedProperty.
        /// </summary>
        private readonly CountTimeOrDateCalculationConfig countDate;
        public CountDateOrTimeCalculation( CommonCalculationSettings calculationSettings, CountTimeOrDateCalculationConfig countDate) : base(calculationSettings)
        {
            this.countDate = countDate;
        }

        /// <summary>
        /// Findings are yielded lazily and nested, so a type check only runs once the property it
        /// needs is present. The adjustment entries are checked whether or not the base and target
        /// checks passed, but only when the CountDate section exists.
        /// </summary>
        public override IEnumerable<ValidationFinding> Validate()
        {
            if(this.CalculatedProperty.CountDate == null)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "Count Time or Date", $"Values are not filled inside Cound Time or Date section.");
            }
            else
            {
                if (this.CalculatedProperty.CountDate.BaseDateOrTime == null)
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, "BaseDateOrTime", $"Property for Value cannot be empty");
                }
                else
                {
                    // The configured property ID is cast to int to look up its definition and
                    // check that its type is Date, DateTime or Time.
                    var baseTimeOrDate = this.PropertyDefCache.GetPropertyDef((int)this.CalculatedProperty.CountDate.BaseDateOrTime);
                    if (baseTimeOrDate.DataType != MFDataType.MFDatatypeDate && baseTimeOrDate.DataType != MFDataType.MFDatatypeDateTime && baseTimeOrDate.DataType != MFDataType.MFDatatypeTime)
                    {
                        yield return new ValidationFinding(ValidationFindingType.Error, "BaseDateOrTime", "BaseDateOrTime should be either time or date type property.");
                    }
                    else
                    {
                        if (this.CalculatedProperty.SetValueTo == null)
                        {
                            yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", $"Property for Value cannot be empty");
                        }
                        else
                        {
                            var setTimeOrDate = this.PropertyDefCache.GetPropertyDef((int)this.CalculatedProperty.SetValueTo);
                            if (setTimeOrDate.DataType != MFDataType.MFDatatypeDate && setTimeOrDate.DataType != MFDataType.MFDatatypeDateTime && setTimeOrDate.DataType != MFDataType.MFDatatypeTime)
                            {
                                yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", "Property for value needs to be either date or time type property.");
                            }
                        }
                    }
                }

                if (this.CalculatedProperty.CountDate.DatesAndTimes != null)
                {
                    foreach (var dateOrTime in this.CalculatedProperty.CountDate.DatesAndTimes)
                    {
                        if (dateOrTime != null)
                        {
                            foreach (var finding in this.ValidateAddedDateTimes(dateOrTime))
                            {
                                // The adjustment's findings are re-yielded with their reference
                                // prefixed, so each error points inside the added date/time list.
                                yield return new ValidationFinding(finding.Type, "AddeDateOrTime." + finding.Reference, finding.Description);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns without touching the object when the configuration is incomplete or has wrong
        /// property types. Otherwise it always writes the target, either the computed value or
        /// null.
        /// </summary>
        public override void Calculate(ObjVerEx obj)
        {
            if (obj == null || this.SetValueTo == null || this.countDate == null || this.countDate.BaseDateOrTime == null || this.countDate.DatesAndTimes == null)
            {
                Logger.Error($"Configurations are invalid. Some value is missing.");
                return;
            }

            MFDataType dataType = this.PropertyDefCache.GetPropertyDef((int) this.countDate.BaseDateOrTime).DataType;
            if(dataType != MFDataType.MFDatatypeDate && dataType != MFDataType.MFDatatypeDateTime && dataType != MFDataType.MFDatatypeTime)
            {
                Logger.Error($"Configurations are invalid. Base time or date have to be either time or date type.");
                return;
            }
            

            MFDataType setValueToType = this.PropertyDefCache.GetPropertyDef((int)this.SetValueTo).DataType;
            if (setValueToType != MFDataType.MFDatatypeDate && setValueToType != MFDataType.MFDatatypeDateTime && setValueToType != MFDataType.MFDatatypeTime)
            {
                Logger.Error($"Configurations are invalid. Base time or date have to be same property type as 'Set value to'.");
                return;
            }


            // Set by any adjustment that cannot be applied; from then on no later adjustment runs
            // and the target is cleared.
            var bail = false;

            // Only calculate when there is some value in base time or date.
            if (!obj.HasValue(this.countDate.BaseDateOrTime))
            {
                // An empty base value clears the target so it does not keep a value computed from
                // an earlier base.
                obj.SetProperty(this.SetValueTo, setValueToType, null);
                return;
            }

            DateTime dateTime;
            try
            {
                // Date, DateTime and Time values are all read as a DateTime here, and any failure
                // while reading is treated like an empty base.
                dateTime = (DateTime) obj.GetProperty(this.countDate.BaseDateOrTime).Value.Value;
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Failed to read base date/time value.");
                obj.SetProperty(this.SetValueTo, setValueToType, null);
                return;
            }


            foreach (var dateOrTime in this.countDate.DatesAndTimes)
            {
                if (bail)
                {
                    break;
                }

                // An empty entry is skipped, as Validate skips it.
                if (dateOrTime == null)
                {
                    continue;
                }

                // The amount comes either from an integer property on the same object or from the
                // fixed value in the entry.
                int number = 0;
                if (dateOrTime.DataType == "From Metadata")
                {
                    // A missing or non-integer source property stops the whole calculation, not
                    // just this entry.
                    if (dateOrTime.Property == null || this.PropertyDefCache.GetPropertyDef((int)dateOrTime.Property).DataType != MFDataType.MFDatatypeInteger)
                    {
                        Logger.Error($"Configurations are invalid. Only integer valued properties can be used to add time for base property.");
                        bail = true;
                        break;
                    }
                    // A source property with no value on this object also stops the calculation,
                    // so the target is cleared.
                    if (!obj.HasValue(dateOrTime.Property))
                    {
                        bail = true;
                        break;
                    }

                    number = (int) obj.GetProperty(dateOrTime.Property).Value.Value;
                }
                else
                {
                    number = dateOrTime.FixedValue;
                }

                // Negating here turns every unit below into a subtraction, e.g. FixedValue 3 with
                // Decrease and Day becomes AddDays(-3).
                if (dateOrTime.IncreaseDecrease != null && dateOrTime.IncreaseDecrease == "Decrease")
                {
                    number = -number;
                }

                // Set replaces one component with the amount instead of adding it, and the
                // Decrease sign is not applied. The value is rebuilt from whole seconds, so any
                // sub-second part is dropped. Business Days has no Set case, and an unmatched unit
                // leaves the value unchanged.
                if (dateOrTime.IncreaseDecrease == "Set")
                {
                    try
                    {
                        switch (dateOrTime.Unit)
                        {
                            case "Year":
                                dateTime = new DateTime(number, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);
                                break;

                            case "Month":
                                dateTime = new DateTime(dateTime.Year, number, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second);
                                break;

                            case "Day":
                                dateTime = new DateTime(dateTime.Year, dateTime.Month, number, dateTime.Hour, dateTime.Minute, dateTime.Second);
                                break;

                            case "Hour":
                                dateTime = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, number, dateTime.Minute, dateTime.Second);
                                break;

                            case "Minute":
                                dateTime = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, number, dateTime.Second);
                                break;

                            case "Second":
                                dateTime = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, number);
                                break;
                        }
                    }
                    catch (ArgumentOutOfRangeException e)
                    {
                        // An out-of-range component, e.g. Day set to 31 while the month is
                        // February, makes the constructor throw; the error is logged and the
                        // target is cleared.
                        Logger.Error(e, $"Invalid date/time value: {dateOrTime.Unit} = {number}");
                        bail = true;
                    }
                    // Skips the add/subtract switch, and the bail check at the top of the loop
                    // ends processing on the next pass.
                    continue;
                }

                // Adjustments accumulate in list order. The framework's calendar rules apply, e.g.
                // 31 January plus one Month gives the last day of February. A unit matching no
                // case leaves the value unchanged.
                switch (dateOrTime.Unit)
                {
                    case "Year":
                        dateTime = dateTime.AddYears(number);
                        break;

                    case "Month":
                        dateTime = dateTime.AddMonths(number);
                        break;

                    case "Day":
                        dateTime = dateTime.AddDays(number);
                        break;

                    case "Business Days":
                        dateTime = this.AddBusinessDays(dateTime, number);
                        break;

                    case "Hour":
                        dateTime = dateTime.AddHours(number);
                        break;

                    case "Minute":
                        dateTime = dateTime.AddMinutes(number);
                        break;

                    case "Second":
                        dateTime = dateTime.AddSeconds(number);
                        break;
                }
            }

            // A bail clears the target even when earlier adjustments succeeded.
            if (bail)
            {
                obj.SetProperty(this.SetValueTo, setValueToType, null);
            }
            else
            {
                obj.SetProperty(this.SetValueTo, setValueToType, dateTime);
            }
        }

        /// <summary>
        /// Checks one adjustment entry. Unit and DataType are only tested for presence, and only
        /// "From Metadata" needs a property, which must be integer-typed. Any other DataType is
        /// read as a fixed value by Calculate.
        /// </summary>
        private IEnumerable<ValidationFinding> ValidateAddedDateTimes(AddDateOrTimeConfig dateOrTime)
        {
            if (dateOrTime.Unit == null)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "Unit", "Unit cannot be empty.");
            }

            if (dateOrTime.DataType == null)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "DataType", "DataType cannot be empty.");
            }
            else if (dateOrTime.DataType == "From Metadata")
            {
                if (dateOrTime.Property == null)
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, "Property", "Property cannot be empty when DataType = From Metadata.");
                }
                else if (this.PropertyDefCache.GetPropertyDef((int)dateOrTime.Property).DataType != MFDataType.MFDatatypeInteger)
                {
                    yield return new ValidationFinding(ValidationFindingType.Error, "Property", "Selected Property should be integer type.");
                }
            }
        }

        /// <summary>
        /// Steps one calendar day at a time in the direction of the sign and counts only days that
        /// land on Monday to Friday. Weekends are stepped over without counting, so the result
        /// always falls on a weekday unless days is zero, which returns the input unchanged.
        /// Example: Friday plus 1 steps to Saturday and Sunday without counting, then counts Monday
        /// and returns Monday. Friday minus 1 returns Thursday.
        /// </summary>
        private DateTime AddBusinessDays(DateTime current, int days)
        {
            var sign = Math.Sign(days);
            var unsignedDays = Math.Abs(days);
            int settled = 0;
            while (settled < unsignedDays)
            {
                // The time of day is kept, since only whole days are added.
                current = current.AddDays(sign);
                if (current.DayOfWeek == DayOfWeek.Saturday || current.DayOfWeek == DayOfWeek.Sunday)
                    continue;
                settled++;
            }
            return current;
        }
    }
}
