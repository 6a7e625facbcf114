using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace ConsultingPropertyCalculator
{
    [DataContract]
    [JsonConfEditorAttribute(NameMember = "Name")]
    public class ConditionsConfig
    {
        /// <summary>
        /// File change type - Files were edited. First version with file(s) is counted as Files Edited. If you want to rule this out, please add Basic Condition with 'Versio != 1' condition.
        /// </summary>
        public const string FileChangeTypeFilesEdited = "Files Edited";

        /// <summary>
        /// File change type - Files were added. First version with file(s) is counted as Files Edited. If you want to rule this out, please add Basic Condition with 'Versio != 1' condition.
        /// </summary>
        public const string FileChangeTypeFileAdded = "File Added";

        /// <summary>
        /// File change type - Existing file was removed from the object. First version and deletion of the object itself are not counted.
        /// </summary>
        public const string FileChangeTypeFileRemoved = "File Removed";

        /// <summary>
        /// File change type - Existing file was edited. New files, file removals, and the first object version are not counted.
        /// </summary>
        public const string FileChangeTypeExistingFileEdited = "Existing File Edited";

        /// <summary>
        /// File change type - File was edited by renaming or by replacing the main file (drag and drop)
        /// with a file that has a different extension. First version and new files are not counted.
        /// For single-file documents, the title is also checked since the file and document title are synced.
        /// </summary>
        public const string FileChangeTypeFileRenamed = "File Renamed";

        /// <summary>
        /// Hidden in the editor but used as the display name through NameMember. It has no
        /// EmitDefaultValue = false, so the data contract writes it even when null.
        /// </summary>
        [DataMember]
        [Security(ChangeBy = SecurityAttribute.UserLevel.System)]
        [JsonConfEditor(Hidden = true, HelpText = "")]
        public string Name { get; set; }

        /// <summary>
        /// Description of the condition.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.System)]
        [JsonConfEditor(IsRequired = false, DefaultValue = "", HelpText = "Describe the condition. Environment tags [TAG] can be added for deployment filtering.")]
        public string Description { get; set; } = "";

        /// <summary>
        /// If conditions are present, used condition type affects on how the conditions are compared.
        /// </summary>
        [DataMember]
        [Security(ChangeBy = SecurityAttribute.UserLevel.System)]
        [JsonConfEditor(TypeEditor = "options", Label = "Condition Type", Options = "{selectOptions:[\"Basic Conditions\",\"Changed Propertyvalues\",\"Conditions for Previous Object Version\",\"Compare Properties\",\"Advanced Conditions\",\"Match with RegExp\",\"File Modified\"]}",
        DefaultValue = "Basic Conditions", HelpText = "Here you can choose which kind of condition is needed. Conditions are always set up as a list so you can combine all needed types.")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ConditionTypeEnum? ConditionType { get; set; } = ConditionTypeEnum.BasicConditions;


        /// <summary>
        /// List of property values (different propertyvalues can be chosen among one condition config)
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.System)]
        [MFPropertyDef(AllowEmpty = true)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'ConditionType' && .value == 'Changed Propertyvalues' }", Label = "Property Values", HelpText = "List of changed / not changed property values.")]
        public List<MFIdentifier> PropertyValues { get; set; } = null;

        /// <summary>
        /// Based on ConditionType this condition compares either new object version or previous object version with defined conditions.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.System)]
        [JsonConfEditor(Label = "Conditions", HideWhen = ".parent._children{.key == 'ConditionType' && .value != 'Basic Conditions' && .value != 'Conditions for Previous Object Version' }", HelpText = "These are the traditional M-Files conditions. Based on the selected Condition Type, these are compared either the new object version ('Basic Condition') or to the previous object version ('Conditions for Previous Object Version').")]
        public SearchConditionsJA BasicConditions { get; set; } = null;

        /// <summary>
        /// Defines whether the selected property values must be changed or not changed.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.System)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'ConditionType' && (.value == 'Changed Propertyvalues' || .value == 'File Modified') }", TypeEditor = "options", Label = "Value Changed",
        Options = "{selectOptions:[\"Propertyvalue Changed\",\"Propertyvalue Not Changed\"]}",
        DefaultValue = "Propertyvalue Changed", HelpText = "This condition checks if any of selected property values are changed / are not changed. To make configuration easier, the propertyvalue can also be changed in first version as long as value is not null. If you need to rule first version out, please add Basic condition and define 'Versio != 1'.")]
        public string ValueChanged { get; set; } = "Propertyvalue Changed";


        /// <summary>
        /// First property to compare.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.System)]
        [JsonConfEditor(TypeEditor = "placeholderText", Label = "Property X", Hidden = true,
            ShowWhen = ".parent._children{.key == 'ConditionType' && .value == 'Compare Properties' }",
            HelpText = "First property to compare. Use placeholder syntax:\n- Simple property: %PROPERTY_123% or %PROPERTY_{alias}%\n- Property from related object: %PROPERTY_1001.PROPERTY_123% (follows lookup in PROPERTY_1001, then reads PROPERTY_123 from that object)\nFor lookup properties, the lookup ID(s) will be used for comparison.")]
        public string ComparePropertyX { get; set; }

        /// <summary>
        /// Second property to compare.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.System)]
        [JsonConfEditor(TypeEditor = "placeholderText", Label = "Property Y", Hidden = true,
            ShowWhen = ".parent._children{.key == 'ConditionType' && .value == 'Compare Properties' }",
            HelpText = "Second property to compare. Use placeholder syntax:\n- Simple property: %PROPERTY_123% or %PROPERTY_{alias}%\n- Property from related object: %PROPERTY_1001.PROPERTY_123% (follows lookup in PROPERTY_1001, then reads PROPERTY_123 from that object)\nFor lookup properties, the lookup ID(s) will be used for comparison.")]
        public string ComparePropertyY { get; set; }

        /// <summary>
        /// Defines if the property Y will be read from main object instead of the current object.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.System)]
        [JsonConfEditor(Label = "Read Y from Main Object", Hidden = true,
            ShowWhen = ".parent._children{.key == 'ConditionType' && .value == 'Compare Properties' }",
            DefaultValue = false, HelpText = "When enabled, Property Y path starts from the main object instead of the current object. Useful when filtering related objects.")]
        public bool ComparePropertiesUseMainObject { get; set; }

        /// <summary>
        /// Type of comparison between property values.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.System)]
        [JsonConfEditor(TypeEditor = "options", Label = "Comparison Type", Hidden = true,
            ShowWhen = ".parent._children{.key == 'ConditionType' && .value == 'Compare Properties' }",
            Options = "{selectOptions:[\"Equal\",\"Not Equal\",\"X Included in Y\",\"X Not Included in Y\",\"Y Included in X\",\"Y Not Included in X\",\"Any Match\",\"No Match\"]}",
            DefaultValue = "Equal",
            HelpText = "Equal: Properties have exactly the same value(s).\nNot Equal: Properties have different values.\nX Included in Y: Value of Property X is included in Property Y (e.g., single lookup in multi-select lookup).\nX Not Included in Y: Value of Property X is NOT included in Property Y.\nY Included in X: Value of Property Y is included in Property X.\nY Not Included in X: Value of Property Y is NOT included in Property X.\nAny Match: At least one value from Property X matches a value in Property Y (for multi-select properties).\nNo Match: No values from Property X match any values in Property Y.")]
        public string ComparePropertiesType { get; set; } = "Equal";

        /// <summary>
        /// String value to be compared with regular expression. String value can be placeholdered.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.System)]
        [JsonConfEditor(Label = "Value", Hidden = true, ShowWhen = ".parent._children{.key == 'ConditionType' && .value == 'Match with RegExp' }", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "Value to compare with Regular Expression")]
        public string Value { get; set; } = null;

        /// <summary>
        /// C# Regular Expression against which value is compared.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.System)]
        [JsonConfEditor(Label = "RegExp", Hidden = true, ShowWhen = ".parent._children{.key == 'ConditionType' && .value == 'Match with RegExp' }", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "C# style Regular Expression to define correctnes of Value.")]
        public string RegExp { get; set; } = null;

        /// <summary>
        /// Defines whether the value must match or must not match the regular expression.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.System)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'ConditionType' && .value == 'Match with RegExp' }", TypeEditor = "options", Label = "Match with RegExp",
        Options = "{selectOptions:[\"Match with RegExp\",\"Do not Match with RegExp\"]}",
        DefaultValue = "Match with RegExp", HelpText = "")]
        public string MatchRegExp { get; set; } = "Match with RegExp";

        /// <summary>
        /// Value whose placeholders are replaced using values from the main object.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.System)]
        [JsonConfEditor(Label = "From Main Object", Hidden = true, ShowWhen = ".parent._children{.key == 'ConditionType' && .value == 'Comparing to Main Object' }", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "Placeholders are replaced using values from main object. This condition type is only useful when conditions are not set for main object. (Filtering lookup values, related objects and so on). This can be used to compare related object to main object itself.For example: Is Related object's value over the limit? Is Related object listed in objects metadatacard? Is related objects country listed in main objects country list? ")]
        public string FromMainObject { get; set; } = null;

        /// <summary>
        /// Value whose placeholders are replaced using values from the related object.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.System)]
        [JsonConfEditor(Label = "From Related Object", Hidden = true, ShowWhen = ".parent._children{.key == 'ConditionType' && .value == 'Comparing to Main Object' }", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "Placeholders are replaced by related objects values.")]
        public string FromRelatedObject { get; set; } = null;

        /// <summary>
        /// Operator used to compare the main object value with the related object value.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.System)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'ConditionType' && .value == 'Comparing to Main Object' }", TypeEditor = "options", Label = "Comparing Options",
        Options = "{selectOptions:[\"<\",\"<=\",\"=\",\">=\",\">\",\"<>\",\" Like \"]}",
        DefaultValue = "=", HelpText = "More than normal comparing options, there is also possibility to use Like operator. With that you for example check whether the lookupvalue is included to Multiselect Lookup. Check documentation to read more.")]
        public string ComparingOptions { get; set; } = "=";



        /// <summary>
        /// NCalc expression that must evaluate to true for the condition to pass.
        /// Supports PROPERTY_X placeholders and mainObject(...) for main object context.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.System)]
        [JsonConfEditor(Label = "Advanced Conditions", Hidden = true, ShowWhen = ".parent._children{.key == 'ConditionType' && .value == 'Advanced Conditions' }", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText",
            HelpText = "NCalc expression that must evaluate to true for the condition to pass.\nPlaceholders like %PROPERTY_123% are resolved from the current object.\nUse mainObject(...) to resolve placeholders from the main object instead:\n  mainObject(%PROPERTY_123%) Like '*Finland*'\n  mainObject(%PROPERTY_100%) = %PROPERTY_100%\nSupports nested functions: mainObject(iif(%PROPERTY_1% > 0, 'Yes', 'No'))\nTest expressions in the Expression Builder. See documentation for more details.")]
        public string AdvancedConditions { get; set; } = null;

        /// <summary>
        /// Negation of results.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.System)]
        [JsonConfEditor(HideWhen = ".parent._children{.key == 'ConditionType' && .value != 'Basic Conditions' && .value != 'Conditions for Previous Object Version' }", Label = "Negate Conditions", DefaultValue = false, HelpText = "")]
        public bool ReverseConditions { get; set; } = false;


        /// <summary>
        /// Description of changes compared to previous object version:
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.System)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'ConditionType' && .value == 'File Modified' }", TypeEditor = "options", Label = "File Change Type",
            Options = "{selectOptions:[\"" + FileChangeTypeFilesEdited + "\", \"" + FileChangeTypeFileAdded + "\", \"" + FileChangeTypeFileRemoved + "\", \"" + FileChangeTypeExistingFileEdited + "\", \"" + FileChangeTypeFileRenamed + "\"]}",
            DefaultValue = FileChangeTypeFilesEdited, HelpText = "" +
            "Files Edited: Any change to files except renaming. The first object version with file(s) is also counted as edited files. If you want to rule this out, " +
            "please add Basic Condition with 'Versio != 1' condition.\n" +
            "File Added: New files added. The first object version with file(s) is also counted as edited files. If you want to rule this out, " +
            "please add Basic Condition with 'Versio != 1' condition.\n" +
            "File Removed: Existing files removed. The first object version and deletion of the object itself is ignored.\n" +
            "Existing File Edited: Change to existing file except renaming. The first object version, new files and file removals are ignored.\n" +
            "File Renamed: Existing files renamed or file content replaced (drag and drop) with file with different file extension. " +
            "The first object version and new files are ignored. With single file documents also changing the title of document will be counted " +
            "as renaming the file.")]
        public string FileChangeType { get; set; } = FileChangeTypeFilesEdited;

        /// <summary>
        /// Guid to decide if array index is changed.
        /// </summary>
        [DataMember(Name = "arrayElementGuid", EmitDefaultValue = false, Order = 99)]
        [JsonConfEditor(TypeEditor = "guid", Hidden = true, IsRequired = true, ClearOnCopy = true)]
        public string ArrayElementGuid { get; set; } = Guid.NewGuid().ToString();

    }
}
