/*
 * Fills configured target properties of an object version from earlier versions of the same object
 * that meet configured conditions, and can also copy that version's files and record which version
 * was used. Calculate first clears every mapped target and the reference property. It then walks
 * the history newest-first below the current version and tests each version against the
 * conditions. For a match it may replace files, copies mapped values through placeholder expansion
 * and adds the source reference. In single-match mode it stops at the first match; otherwise
 * values accumulate through UpdateProperty's merging of lookups and multi-line text.
 */
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFiles.VAF.Extensions.MultiserverMode;
using MFilesAPI;
using MFilesAPI.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ConsultingPropertyCalculator
{
    public class History : Calculation
    {
        /// <summary>
        /// May be null; Calculate and Validate both check it before reading any setting.
        /// </summary>
        private readonly HistoryConfiguration historyConfiguration;

        public History(CommonCalculationSettings calculationSettings, HistoryConfiguration configuration) : base(calculationSettings)
        {
            this.historyConfiguration = configuration;
        }

        public override void Calculate(ObjVerEx obj)
        {
            if (this.historyConfiguration == null)
            {
                this.Logger.Error($"History configuration is not set up.");
                return; //Return because without configuration Calculation shouldn't execute.
            }

            bool anySourceVersionFound = false;
            // Targets are emptied before the loop so that a version with no match leaves no stale
            // values, and so all-matching mode accumulates from an empty start rather than onto
            // old content.
            this.ClearTargetProperties(obj);

            // Only versions lower than the current one are read, newest first, so the first match
            // is the most recent. Example: at version 5 the order is 4, 3, 2, 1.
            foreach (ObjectVersion previousVersion in obj.Vault.ObjectOperations.GetHistory(obj.ObjID).Cast<ObjectVersion>().Where(v => v.ObjVer.Version < obj.Version).OrderByDescending(v => v.ObjVer.Version).ToList())
            {
                ObjVerEx previousVer = new ObjVerEx(obj.Vault, previousVersion.ObjVer);
                if (ConditionFunctionality.CheckConditions(out bool error, previousVer, this.historyConfiguration.ConditionsForSourceVersion))
                {
                    anySourceVersionFound = true;
                    // Files are copied only in single-match mode, where at most one version
                    // matches; Validate reports the combination with all-matching mode as an
                    // error.
                    if (this.historyConfiguration.ReplaceFiles && !this.historyConfiguration.CopyFromAllMatchingVersions)
                    {
                        ReplaceFiles(obj, previousVer);
                    }

                    this.CopyPropertiesFromHistory(obj, previousVer);
                    this.AddReferenceToSourceVersion(obj, previousVer);
                    if (!this.historyConfiguration.CopyFromAllMatchingVersions)
                    {
                        break; //If no need to copy from all version -> Let's get out from the foreach loop here.
                    }
                }
            }

            // Raised only when the option is on and the loop found no matching version; the
            // message text comes from the configuration.
            if (this.historyConfiguration.ThrowException && !anySourceVersionFound)
            {
                throw new InvalidOperationException(this.historyConfiguration.ErrorText);
            }
        }

        /// <summary>
        /// Records the matched version in the reference property. Lookup properties get a reference
        /// to the version unless that object ID is already present. Multi-line text gets the
        /// version number on a new line, so all-matching mode builds a list such as "4" then "2".
        /// Other data types are left unchanged.
        /// </summary>
        private void AddReferenceToSourceVersion(ObjVerEx obj, ObjVerEx previousVersion)
        {
            if (this.historyConfiguration.SourceVersionReference == null)
            {
                return;
            }

            switch (this.PropertyDefCache.GetPropertyDef((int)this.historyConfiguration.SourceVersionReference).DataType)
            {
                case MFDataType.MFDatatypeLookup:
                case MFDataType.MFDatatypeMultiSelectLookup:
                    // The check is by object ID only, so matches from several versions of the same
                    // object add one lookup.
                    if (!obj.HasLookup(this.historyConfiguration.SourceVersionReference, previousVersion.Info.ObjVer.ID))
                    {
                        obj.AddLookup(this.historyConfiguration.SourceVersionReference,
                                      previousVersion.Info.ObjVer,
                                      this.historyConfiguration.UseVersionSpecificReference);
                    }
                    break;
                case MFDataType.MFDatatypeMultiLineText:
                    // Appends after the existing text; the property was cleared in Calculate, so
                    // the first match starts from empty.
                    StringBuilder propertyValue = new StringBuilder(obj.GetPropertyText(this.historyConfiguration.SourceVersionReference));
                    propertyValue.AppendLine($"{previousVersion.Version}");
                    obj.SetProperty(this.historyConfiguration.SourceVersionReference, MFDataType.MFDatatypeMultiLineText, propertyValue.ToString());
                    break;
            }
        }

        /// <summary>
        /// Sets each mapped target and the optional reference property to null, using each
        /// property's data type from PropertyDefCache.
        /// </summary>
        private void ClearTargetProperties(ObjVerEx obj)
        {
            this.historyConfiguration.PropertyMappings.ForEach(
                     mapping =>
                     {
                         var propdef = this.PropertyDefCache.GetPropertyDef((int)mapping.TargetProperty);
                         obj.SetProperty(mapping.TargetProperty, propdef.DataType, null);
                     }
                    );

            if (this.historyConfiguration.SourceVersionReference != null)
            {
                var propdefsource = this.PropertyDefCache.GetPropertyDef((int)this.historyConfiguration.SourceVersionReference);
                obj.SetProperty(this.historyConfiguration.SourceVersionReference, propdefsource.DataType, null);
            }
        }

        /// <summary>
        /// Replaces every file of the object with the files of the source version. The single-file
        /// flag is saved as false before files are removed and added, and is set at the end to the
        /// source version's value.
        /// </summary>
        private static void ReplaceFiles(ObjVerEx obj, ObjVerEx sourceVersion)
        {
            // The file list is read before any file is removed, so the loop below works on a fixed
            // set.
            var files = obj.Vault.ObjectFileOperations.GetFilesForModificationInEventHandler(obj.ObjVer);

            obj.SaveProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFile, MFDataType.MFDatatypeBoolean, false);

            foreach (ObjectFile item in files)
            {
                obj.Vault.ObjectFileOperations.RemoveFile(obj.ObjVer, item.FileVer);
            }

            foreach (ObjectFile item in sourceVersion.Info.Files)
            {
                // Each source file is read in native format and added with its original title and
                // extension; the stream is disposed after each add.
                using (FileDownloadStream downloadStream = item.OpenRead(obj.Vault, MFFileFormat.MFFileFormatNativeFormat))
                {
                    obj.Vault.ObjectFileOperations.AddFile(obj.ObjVer, obj.Vault, item.Title, item.Extension, downloadStream);
                }
            }
            obj.SetProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFile, MFDataType.MFDatatypeBoolean, sourceVersion.Info.SingleFile);
        }

        /// <summary>
        /// For each mapping, the target's data type decides how the source placeholder text is
        /// expanded. Mappings whose target property definition is null, or whose expansion fails
        /// the count rules in TryGetPropertyFromPlaceholders, are skipped and keep the null set by
        /// ClearTargetProperties.
        /// </summary>
        private void CopyPropertiesFromHistory(ObjVerEx obj, ObjVerEx sourceVersion)
        {
            this.historyConfiguration.PropertyMappings.ForEach(
                mapping =>
                {
                    var targetPropDef = this.PropertyDefCache.GetPropertyDef((int)mapping.TargetProperty);

                    if (targetPropDef != null)
                    {
                        if (TryGetPropertyFromPlaceholders(sourceVersion, targetPropDef.DataType, mapping.SourceProperty, out TypedValue propVal))
                        {
                            UpdateProperty(obj, mapping.TargetProperty, propVal);
                        }
                    }
                }
                );
        }

        /// <summary>
        /// Expands the placeholder expression against the source version into a value of the
        /// target's data type. Scalar types need exactly one expanded value: zero or several return
        /// false. Example: an expression giving two dates for a date target returns false and the
        /// target stays empty.
        /// </summary>
        private static bool TryGetPropertyFromPlaceholders(ObjVerEx sourceVersion, MFDataType dataType, string sourceProperty, out TypedValue propVal)
        {
            propVal = null;
            switch (dataType)
            {
                case MFDataType.MFDatatypeBoolean:
                    List<bool> boolValues = sourceVersion.ExpandPlaceholders(sourceProperty)
                                                                          .GetExpandedValues<bool>()
                                                                           .ToList();
                    if (boolValues.Count == 1)
                    {
                        propVal = new TypedValue();
                        propVal.SetValue(dataType, boolValues[0]);
                        return true;
                    }
                    break;
                case MFDataType.MFDatatypeDate:
                case MFDataType.MFDatatypeTime:
                case MFDataType.MFDatatypeTimestamp:
                    List<DateTime> dateValues = sourceVersion.ExpandPlaceholders(sourceProperty)
                                                                           .GetExpandedValues<DateTime>()
                                                                           .ToList();
                    if (dateValues.Count == 1)
                    {
                        propVal = new TypedValue();
                        propVal.SetValue(dataType, dateValues[0]);
                        return true;
                    }
                    break;
                case MFDataType.MFDatatypeFloating:
                    List<double> doubleValues = sourceVersion.ExpandPlaceholders(sourceProperty)
                                                                           .GetExpandedValues<double>()
                                                                           .ToList();
                    if (doubleValues.Count == 1)
                    {
                        propVal = new TypedValue();
                        propVal.SetValue(dataType, doubleValues[0]);
                        return true;
                    }
                    break;
                case MFDataType.MFDatatypeInteger:
                    List<int> intValues = sourceVersion.ExpandPlaceholders(sourceProperty).GetExpandedValues<int>().ToList();
                    if (intValues.Count == 1)
                    {
                        propVal = new TypedValue();
                        propVal.SetValue(dataType, intValues[0]);
                        return true;
                    }
                    break;
                case MFDataType.MFDatatypeInteger64:
                    List<Int64> longValues = sourceVersion.ExpandPlaceholders(sourceProperty).
                                                                            GetExpandedValues<Int64>().ToList();
                    if (longValues.Count == 1)
                    {
                        propVal = new TypedValue();
                        propVal.SetValue(dataType, longValues[0]);
                        return true;
                    }
                    break;
                case MFDataType.MFDatatypeLookup:
                case MFDataType.MFDatatypeMultiSelectLookup:
                    // Lookup targets accept any non-empty result; several values are all kept for
                    // multi-select.
                    var lutValues = sourceVersion.ExpandPlaceholders(sourceProperty).GetExpandedValues<Lookup>();
                    var lutItems = new Lookups();
                    if (lutValues != null && lutValues.Any())
                    {
                        lutItems.AddRange(lutValues);
                        propVal = new TypedValue();

                        if (dataType == MFDataType.MFDatatypeLookup)
                        {
                            // The Lookups collection is indexed from 1, so this takes the first
                            // expanded lookup.
                            propVal.SetValueToLookup(lutItems[1]);
                        }
                        else
                        {
                            propVal.SetValueToMultiSelectLookup(lutItems);
                        }
                        return true;
                    }
                    break;
                // Text and other types always succeed, even when the expansion is empty, so such
                // targets are always overwritten.
                default: //If target field is text property, set value as text
                    string expandedText = sourceVersion.ExpandPlaceholderText(sourceProperty, true, false);

                    propVal = new TypedValue();
                    propVal.SetValue(dataType, expandedText);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Writes a value and merges it with what is already there. Lookups are added one by one
        /// and never removed. Multi-line text puts the new value before the existing text. Other
        /// types replace the value.
        /// </summary>
        private static void UpdateProperty(ObjVerEx obj, MFIdentifier targetProperty, TypedValue value)
        {
            switch (value.DataType)
            {
                case MFDataType.MFDatatypeLookup:
                case MFDataType.MFDatatypeMultiSelectLookup:
                    foreach (Lookup item in value.GetValueAsLookups())
                    {
                        // Present object IDs are skipped, so repeated matches add no duplicates;
                        // new references are never version-specific.
                        if (!obj.HasLookup(targetProperty, item.ToObjVer().ID))
                        {
                            obj.AddLookup(targetProperty, item.ToObjVer(), false);
                        }
                    }
                    break;
                case MFDataType.MFDatatypeMultiLineText:
                    // Trace over matches at versions 4 and 2: after version 4 the text is "X4";
                    // version 2 gives "X2" + newline + "X4", so the oldest matched value ends up
                    // first.
                    string newValue = "";
                    if (value.DisplayValue != null && value.DisplayValue != "")
                    {
                        newValue = value.DisplayValue;
                    }
                    if (obj.HasValue(targetProperty))
                    {
                        if (!string.IsNullOrEmpty(newValue))
                        {
                            newValue += "\n";
                        }
                        newValue += obj.GetPropertyText(targetProperty); //The existing value follows the new value.
                    }
                    obj.SetProperty(targetProperty, value.DataType, newValue);
                    break;
                default:
                    // A null typed value is written as null instead of as the TypedValue object.
                    if (value.IsNULL())
                    {
                        obj.SetProperty(targetProperty, value.DataType, null);
                    }
                    else
                    {
                        obj.SetProperty(targetProperty, value.DataType, value);
                    }
                    break;
            }
        }

        /// <summary>
        /// Stops after the first error when there is no configuration. It yields a warning for each
        /// mapping whose target is neither multi-select lookup nor multi-line text in all-matching
        /// mode. It reports errors when file replacement is combined with all-matching mode, or
        /// when the reference property is not multi-line text in that mode.
        /// </summary>
        public override IEnumerable<ValidationFinding> Validate()
        {
            if (this.historyConfiguration == null)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, $"History", $"History configuration is not set up.");
                yield break;
            }

            foreach (var mapping in this.historyConfiguration.PropertyMappings)
            {
                // Mappings with an empty source or no target are not checked.
                if (mapping.SourceProperty != null && mapping.SourceProperty != "" && mapping.TargetProperty != null)
                {
                    var targetPropDef = this.PropertyDefCache.GetPropertyDef((int)mapping.TargetProperty);
                    // The warning is yielded once for each such mapping, so identical findings can
                    // repeat.
                    if (targetPropDef.DataType != MFDataType.MFDatatypeMultiSelectLookup &&
                        targetPropDef.DataType != MFDataType.MFDatatypeMultiLineText &&
                        this.historyConfiguration.CopyFromAllMatchingVersions)
                    {
                        yield return new ValidationFinding(ValidationFindingType.Warning,
                                                           "Source / target property mappings",
                                                           "\"Copy values from all matching versions\" should be used only with multi-select lookup or multi line text properties as targets.");
                    }
                }
            }

            if (this.historyConfiguration.CopyFromAllMatchingVersions && this.historyConfiguration.ReplaceFiles)
            {
                yield return new ValidationFinding(ValidationFindingType.Error, "Replace files", "\"Replace files\" is not supported with \"Copy from all matching versions\".");
            }

            if (this.historyConfiguration.SourceVersionReference != null)
            {
                var propDef = this.PropertyDefCache.GetPropertyDef((int)this.historyConfiguration.SourceVersionReference);

                // A property definition that the cache returns as null is not reported here.
                if (this.historyConfiguration.CopyFromAllMatchingVersions && propDef != null && propDef.DataType != MFDataType.MFDatatypeMultiLineText)
                {
                    yield return new ValidationFinding(ValidationFindingType.Error,
                                                       "Replace files",
                                                       "\"Source Version reference\" should be a multi-line text property when the \"Copy values from all matching versions\" option is used.");
                }
            }
        }
    }
}
