/*
 * Converts a text property into a date value, or a date property into text, using a configured
 * conversion type, format string, optional culture and optional timezone. Validate reports setup
 * errors ahead of use by checking the target property, the culture name and the Windows timezone
 * ID. Calculate reads the source property of the given object version and checks both property
 * data types against the chosen direction. It then writes the converted value, or null, onto the
 * target property. With a timezone set, parsed strings are read as local to that zone and shifted
 * to UTC, and stored dates are treated as UTC and shifted into that zone before formatting.
 */
using ConsultingPropertyCalculator.Common;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Extensions;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ConsultingPropertyCalculator
{
    public class DateConversionCalculation : Calculation
    {
        /// <summary>
        /// Holds the conversion settings; when it is null, Validate and Calculate both report that
        /// instead of throwing.
        /// </summary>
        private readonly DateConversionCalculationConfig dateConversion;

        public DateConversionCalculation(CommonCalculationSettings calculationSettings, DateConversionCalculationConfig dateConversion) : base(calculationSettings)
        {
            this.dateConversion = dateConversion;
        }

        public override IEnumerable<ValidationFinding> Validate()
        {
            if (CalculatedProperty.SetValueTo == null)
                yield return new ValidationFinding(ValidationFindingType.Error, "Property for Value", "Property for Value cannot be empty.");

            // Without a conversion config the remaining checks would dereference null, so
            // validation stops after this finding.
            if (dateConversion == null)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "Date Conversion", "Date conversion configuration is not set up.");
                yield break;
            }

            // C# does not allow yield return inside a try block that has a catch clause, so the
            // failed lookup is kept in a flag and reported after the try.
            var invalidLanguage = false;
            try
            {
                // An empty Language means the invariant culture in Calculate, so only non-empty
                // names are looked up.
                if (!string.IsNullOrEmpty(dateConversion.Language))
                    CultureInfo.GetCultureInfo(dateConversion.Language);
            }
            catch (CultureNotFoundException) { invalidLanguage = true; }
            if (invalidLanguage)
                yield return new ValidationFinding(ValidationFindingType.Error, "Language", "Provided Language is not a valid language option.");

            var invalidTz = false;
            // The timezone is only checked when SetTimezone is on. An empty TextTimezone passes
            // validation, and Calculate then converts no timezone.
            if (dateConversion.SetTimezone && !string.IsNullOrEmpty(dateConversion.TextTimezone))
            {
                try { TimeZoneInfo.FindSystemTimeZoneById(dateConversion.TextTimezone); }
                catch (TimeZoneNotFoundException) { invalidTz = true; }
            }
            if (invalidTz)
                yield return new ValidationFinding(ValidationFindingType.Error, "TextTimezone",
                    $"Invalid timezone '{dateConversion.TextTimezone}'. Use a Windows timezone ID, e.g. 'UTC', 'FLE Standard Time', 'W. Europe Standard Time'.");
        }

        public override void Calculate(ObjVerEx obj)
        {
            // Check that everything is initialized ok
            if (obj == null || SetValueTo == null || dateConversion == null
                || dateConversion.StringFormat == null || dateConversion.ValueFrom == null || dateConversion.ConversionType == null)
            {
                // When any of these is missing, the target property is left unchanged and only the
                // error log shows it.
                Logger.Error($"Configurations are invalid. Some value is missing.");
                return;
            }

            // The target propery
            PropertyDef targetPropDef = this.PropertyDefCache.GetPropertyDef(SetValueTo);
            // The source prop
            PropertyDef sourcePropDef = this.PropertyDefCache.GetPropertyDef(dateConversion.ValueFrom);

            // ConversionType is matched against exact strings; any other value falls to default
            // and nothing is written.
            switch (dateConversion.ConversionType)
            {
                case "String to Date":
                    // Check the data types of the input and output propertyDef's
                    if (targetPropDef.DataType != MFDataType.MFDatatypeDate && targetPropDef.DataType != MFDataType.MFDatatypeTime && targetPropDef.DataType != MFDataType.MFDatatypeTimestamp)
                    {
                        Logger.Error($"String conversion to date cannot be done. Value can only be saved to date, time or timestamp type properties.");
                        return;
                    }

                    if (sourcePropDef.DataType != MFDataType.MFDatatypeText && sourcePropDef.DataType != MFDataType.MFDatatypeMultiLineText)
                    {
                        Logger.Error($"String conversion to date cannot be done. Value can only be read from text or multiline text type properties.");
                        return;
                    }

                    // An empty or missing source text clears the target rather than leaving an old
                    // date in it.
                    string stringValue = obj.GetPropertyText(sourcePropDef.ID);

                    // Check that string is not empty
                    if (stringValue != null && stringValue != "")
                    {
                        try
                        {
                            // With no Language the invariant culture is used, so month and day
                            // names in StringFormat must be the English ones.
                            var culture = string.IsNullOrEmpty(dateConversion.Language)
                                ? CultureInfo.InvariantCulture
                                : new CultureInfo(dateConversion.Language);

                            // ParseExact requires the whole text to match StringFormat; for
                            // example "HH:mm" accepts "14:30" but rejects "14:30:00", which ends
                            // in the catch below.
                            var parsed = DateTime.ParseExact(stringValue, dateConversion.StringFormat, culture);

                            // The parsed value is read as local time in the configured zone and
                            // converted to UTC; for example 12:00 in a zone one hour ahead of UTC
                            // becomes 11:00.
                            if (dateConversion.SetTimezone && !string.IsNullOrEmpty(dateConversion.TextTimezone))
                                parsed = TimeZoneInfo.ConvertTime(parsed,
                                    TimeZoneInfo.FindSystemTimeZoneById(dateConversion.TextTimezone),
                                    TimeZoneInfo.Utc);

                            obj.SetProperty(targetPropDef.ID, targetPropDef.DataType, parsed);
                        }
                        catch (Exception ex)
                        {
                            // A parse, culture or timezone failure logs the object's type and ID
                            // and clears the target, so no stale converted value remains.
                            Logger.Error(ex, $"{sourcePropDef.Name} cannot be converted to Date. ObjType: {obj.Type} ID: {obj.ID}");
                            obj.SetProperty(targetPropDef.ID, targetPropDef.DataType, null);
                        }
                    }
                    else
                        obj.SetProperty(targetPropDef.ID, targetPropDef.DataType, null);

                    break;
                case "Date to String":
                    // Check the data types of the input and output propertyDef's
                    if (targetPropDef.DataType != MFDataType.MFDatatypeText && targetPropDef.DataType != MFDataType.MFDatatypeMultiLineText)
                    {
                        Logger.Error($"Date conversion to string cannot be done. Value can only be saved to text or multiline text type properties.");
                        return;
                    }

                    if (sourcePropDef.DataType != MFDataType.MFDatatypeDate && sourcePropDef.DataType != MFDataType.MFDatatypeTime && sourcePropDef.DataType != MFDataType.MFDatatypeTimestamp)
                    {
                        Logger.Error($"Date conversion to string cannot be done. Value can only be read from date, time or timestamp type properties.");
                        return;
                    }

                    DateTime? dateValue = obj.GetPropertyAsDateTime(sourcePropDef.ID);
                    if (dateValue != null)
                    {
                        try
                        {
                            var v = (DateTime)dateValue;
                            // Here the stored value is treated as UTC and shifted into the
                            // configured zone before formatting, the reverse of the parsing
                            // branch.
                            if (dateConversion.SetTimezone && !string.IsNullOrEmpty(dateConversion.TextTimezone))
                                v = TimeZoneInfo.ConvertTime(v,
                                    TimeZoneInfo.Utc,
                                    TimeZoneInfo.FindSystemTimeZoneById(dateConversion.TextTimezone));

                            // Without Language, ToString uses the current thread's culture, not
                            // the invariant culture used when parsing, so the two directions can
                            // format month and day names differently.
                            var dateString = string.IsNullOrEmpty(dateConversion.Language)
                                ? v.ToString(dateConversion.StringFormat)
                                : v.ToString(dateConversion.StringFormat,
                                    new CultureInfo(dateConversion.Language));
                            obj.SetProperty(targetPropDef.ID, targetPropDef.DataType, dateString);
                        }
                        catch (Exception ex)
                        {
                            // Unlike the parsing branch, a failure here only logs and leaves the
                            // target text as it was.
                            Logger.Error(ex, $"{sourcePropDef.Name} cannot be converted to String. ObjType: {obj.Type} ID: {obj.ID}");
                        }
                    } else
                        obj.SetProperty(targetPropDef.ID, targetPropDef.DataType, null);

                    break;
                // Validate does not check ConversionType, so an unknown value is only ever ignored
                // here.
                default:
                    return;
            }
        }
    }
}
