/*
 * Configures copying values from an earlier version of an object, picked by conditions, into the
 * current version. It covers source/target property mappings, optional file replacement, an
 * optional reference to the source version, and error behaviour when no match exists. Several
 * booleans use plain DataMember so that their false values are stored explicitly. The editor hides
 * ReplaceFiles when CopyFromAllMatchingVersions is on and shows ErrorText only when ThrowException
 * is missing or true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MFiles.VAF.Configuration;
using MFilesAPI;

namespace ConsultingPropertyCalculator
{
    [DataContract]
    public class HistoryConfiguration
    {
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Label = "Copy from all matching versions", HelpText = "", DefaultValue = false)]
        public bool CopyFromAllMatchingVersions { get; set; }

        /// <summary>
        /// Visible only when CopyFromAllMatchingVersions is false or unset, because the help text
        /// limits file replacement to a single source version.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Label = "Replace files with source version files", HelpText = "Replaces all files of this object version with the files from the selected earlier version of the object. Supported only if \"Copy from all matching versions\" option is not used.", ShowWhen = ".parent._children{.key == 'CopyFromAllMatchingVersions' && (!.value || .value == false) }", DefaultValue = false)]
        public bool ReplaceFiles { get; set; }

        /// <summary>
        /// Restricted to lookup, multi-select lookup and multi-line text properties. Per the help
        /// text, multi-line text is expected when copying from all matching versions.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Label = "Source version references", IsRequired = false, HelpText = "References to source versions will be added to this property. Should be a multi-line text property if the \"Copy from all matching version\" option is used. Optional.", DefaultValue = null)]
        [MFPropertyDef(
            AllowEmpty = true,
            Datatypes = new[]
            {
                MFDataType.MFDatatypeLookup,
                MFDataType.MFDatatypeMultiSelectLookup,
                MFDataType.MFDatatypeMultiLineText
            })]
        public MFIdentifier SourceVersionReference { get; set; }

        /// <summary>
        /// Initialized to an empty list, so a freshly constructed configuration has no conditions
        /// rather than a null list.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Label = "Conditions for source version(s)", HelpText = "Conditions for source version(s).")]
        public List<ConditionsConfig> ConditionsForSourceVersion { get; set; } = new List<ConditionsConfig>();

        /// <summary>
        /// Plain DataMember means a false value is always written out rather than omitted, so
        /// turning the error off is kept explicitly in the stored configuration.
        /// </summary>
        [DataMember]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Label = "Show error if matching version is not found", HelpText = "", DefaultValue = true)]
        public bool ThrowException { get; set; } = true;

        /// <summary>
        /// Text reported when no version matches. The editor condition shows it when ThrowException
        /// is unset or true.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Label = "Error text shown if matching version is not found", HelpText = "", ShowWhen = ".parent._children{.key == 'ThrowException' && (!.value || .value == true) }", DefaultValue = "Matching previous version was not found.")]
        public string ErrorText { get; set; } = "Matching previous version was not found.";

        /// <summary>
        /// Plain DataMember keeps an explicit false. The editor shows this only when
        /// SourceVersionReference has a value, and per the help text it applies only to lookup
        /// targets.
        /// </summary>
        [DataMember]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Label = "Source version reference is version-specific", HelpText = "If enabled (default), the reference added to 'Source version references' points to the exact source version found from history. If disabled, the reference follows the latest version of the source object. Applies only to lookup / multi-select lookup reference properties.", ShowWhen = ".parent._children{.key == 'SourceVersionReference' && .value }", DefaultValue = true)]
        public bool UseVersionSpecificReference { get; set; } = true;

        /// <summary>
        /// Each PropertyMapping pairs a source property with a target property. Initialized to an
        /// empty list so it is never null after construction.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Label = "Source / target property mappings", HelpText = "Source / target property pairs.")]
        public List<PropertyMapping> PropertyMappings { get; set; } = new List<PropertyMapping>();
    }
}
