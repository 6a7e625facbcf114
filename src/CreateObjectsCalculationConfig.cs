/*
 * Configures object creation, either as new objects of a chosen type or as copies of source
 * objects; CreateAsCopy switches between the two. Two IConditionalRequirement classes make
 * ObjectType required only for non-copy creation and SourceObject only for copy creation. Each has
 * a JsPath for the editor and an IsRequired method for server-side checks. Further flags control
 * per-combination creation, duplicate detection, inclusion of existing objects, background
 * creation and version-specific references. The editor shows or hides several members based on
 * sibling values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.Validation;
using MFilesAPI;

namespace ConsultingPropertyCalculator
{
    [DataContract]
    public class CreateObjectsCalculationConfig
    {
        /// <summary>
        /// Drives the requirement classes and the ShowWhen/HideWhen conditions below.
        /// EmitDefaultValue false means a false value is not written out.
        /// </summary>
        [DataMember(Order = 0, EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Label = "Create as a copy", HelpText = "If enabled new objects are created as a copy of existing object(s).", DefaultValue = false)]
        public bool CreateAsCopy { get; set; }

        /// <summary>
        /// ObjectType and SourceObject share Order 5. DataContract serialization breaks such ties
        /// alphabetically by member name.
        /// </summary>
        [DataMember(Order = 5, EmitDefaultValue = false)]
        [RequireWhen(typeof(ObjectTypeRequirement))]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(HelpText = "", HideWhen = ".parent._children{.key == 'CreateAsCopy' && .value == true}")]
        [MFObjType(AllowEmpty = true)]
        public MFIdentifier ObjectType { get; set; }

        /// <summary>
        /// Makes ObjectType required when the object is not created as a copy.
        /// </summary>
        public class ObjectTypeRequirement : IConditionalRequirement
        {
            public string Description => "object is not created as a copy";

            /// <summary>
            /// Also matches a missing or empty CreateAsCopy, so the editor treats an unset flag as
            /// "not a copy".
            /// </summary>
            public string JsPath => ".parent._children{ .key == 'CreateAsCopy' && (.value == false || !.value) }";

            public bool IsRequired(object conf)
            {
                // Any conf that is not this config type becomes null, and null != true is true.
                // For example, passing null makes ObjectType required; CreateAsCopy false also
                // gives true; only CreateAsCopy true gives false.
                return (conf as CreateObjectsCalculationConfig)?.CreateAsCopy != true;
            }
        }

        /// <summary>
        /// A field rather than a property, holding a GUID or a placeholder text. Per the help text,
        /// a placeholder resolving to several objects copies each of them.
        /// </summary>
        [DataMember(Order = 5, EmitDefaultValue = false)]
        [JsonConfEditor(TypeEditor = "placeholderText", Label = "Source object", HelpText = "Source object GUID or a placeholder pointing to a source object. If the placeholder points to multiple objects everyone of them is copied.", ShowWhen = ".parent._children{.key == 'CreateAsCopy' && .value == true}")]
        [RequireWhen(typeof(SourceObjectRequirement))]
        public string SourceObject;

        /// <summary>
        /// Makes SourceObject required when the object is created as a copy.
        /// </summary>
        public class SourceObjectRequirement : IConditionalRequirement
        {
            public string Description => "object is created as a copy";

            public string JsPath => ".parent._children{ .key == 'CreateAsCopy' && .value == true }";

            public bool IsRequired(object conf)
            {
                // Unlike ObjectTypeRequirement, a conf of another type falls back to false through
                // ??. A null conf therefore does not require SourceObject.
                return (conf as CreateObjectsCalculationConfig)?.CreateAsCopy ?? false;
            }
        }

        /// <summary>
        /// When enabled, the help text says each combination of values from the listed properties
        /// gets its own object. For example, two properties holding 3 and 4 values give 3 × 4 = 12
        /// objects.
        /// </summary>
        [DataMember(Order = 10, EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Label = "Create Separate Object For All Propertyvalue Combinations", DefaultValue = false, HelpText = "If this is selected, all possible value combinations are done from properties in 'ValueCombinationsForSeparateObjects'and each combination gets its own new object.")]
        public bool SeparateObjectForEachValueCombination { get; set; }

        /// <summary>
        /// Shown only when SeparateObjectForEachValueCombination is true. Each added property
        /// multiplies the number of combinations, hence the warning in the help text.
        /// </summary>
        [DataMember(Order = 15, EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'SeparateObjectForEachValueCombination' && .value == true}", IsRequired = false, HelpText = "New objects are created for all possible combinations of propertyvalues picked for listed properties. Be careful! More than 2 properties might cause typically huge amount of new objects in vault. ")]
        public List<ValueCombination> ValueCombinationsForSeparateObjects { get; set; }

        /// <summary>
        /// Per the help text, duplicate detection combines the value-combination properties with
        /// ConditionsForDuplicateDetection.
        /// </summary>
        [DataMember(Order = 20, EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Label = "Create Only If Not Exist", DefaultValue = false, HelpText = "If this is set, application will create new object only if it does not exist yet. Duplicate is checked based on values on 'ValueCombinationsForSeparateObjects' and 'ConditionsForDuplicateDetection'")]
        public bool CreateOnlyIfDoesNotExist { get; set; }

        /// <summary>
        /// Visible only when CreateOnlyIfDoesNotExist is true. The properties from
        /// ValueCombinationsForSeparateObjects are already part of the check and need not be listed
        /// again here.
        /// </summary>
        [DataMember(Order = 25, EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'CreateOnlyIfDoesNotExist' && .value == true}", IsRequired = false, HelpText = "List of conditions used to check if object already exists in vault. Properties in 'ValueCombinationsForSeparateObjects' are automatically used to find duplicate.")]
        public List<PropertyCondition> ConditionsForDuplicateDetection { get; set; }

        /// <summary>
        /// Shown only alongside CreateOnlyIfDoesNotExist. Per the help text, only the first match
        /// of the duplicate search is added, and nothing is added when creating in background.
        /// </summary>
        [DataMember(Order = 27, EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Label = "Add Existing Objects to Property", DefaultValue = false, ShowWhen = ".parent._children{.key == 'CreateOnlyIfDoesNotExist' && .value == true}", HelpText = "If enabled and creation is skipped because a matching object already exists, the existing object (first match of the duplicate detection search) is added to the target property alongside any created objects - the property then lists every intended object. Like created objects, existing objects are not added to the property when objects are created in background.")]
        public bool AddExistingObjectsToResult { get; set; }

        /// <summary>
        /// Values for the new object. Properties already covered by value combinations or duplicate
        /// conditions should not be repeated here.
        /// </summary>
        [DataMember(Order = 30, EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(HelpText = "Add here list of properties and values to add for new object. Properties in 'ValueCombinationsForSeparateObjects' and in 'ConditionsForDuplicateDetection' are picked up automatically and should not be added again.")]
        public List<PropertyCondition> OtherPropertyValues { get; set; }

        /// <summary>
        /// Applies only to copy creation. AllowEmpty permits list entries with no property
        /// selected.
        /// </summary>
        [DataMember(Order = 35, EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [MFPropertyDef(AllowEmpty = true)]
        [JsonConfEditor(Label = "Remove properties", IsRequired = false, ShowWhen = ".parent._children{.key == 'CreateAsCopy' && .value == true}", HelpText = "Properties that are removed from the copy when it's created.\n\nThe following properties are not copied from the source object by default:\n - Created (20)\n - Created by (25)\n - Is template (37)\n - Last modified (21)\n - Last modified by (23)\n - Object changed (89)\n - Status changed (24)\n - State entered (40)")]
        public List<MFIdentifier> PropertiesToBeRemoved { get; set; }

        /// <summary>
        /// Placeholder text appended to file names of the copy; per the help text it affects only
        /// multi-file objects.
        /// </summary>
        [DataMember(Order = 40, EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(TypeEditor = "placeholderText", Label = "Append Text to File Names", IsRequired = false, ShowWhen = ".parent._children{.key == 'CreateAsCopy' && .value == true}", HelpText = "Text to be added to the end of every file name of the created object when creating object as copy. Affects only multi-file objects. Optional.")]
        public string AppendTextToFileNames { get; set; }

        /// <summary>
        /// Per the help text, background creation lets the remaining rules run before the objects
        /// exist, so later rules cannot rely on them.
        /// </summary>
        [DataMember(Order = 45, EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Label = "Create Objects in Background", DefaultValue = false, HelpText = "If this is set, objects are created in background operation. This means users don't need to wait until the new objects are created, but also Property CalculatorCalculates rest of rules before objects are created.")]
        public bool CreateInBackground { get; set; }

        /// <summary>
        /// Per the help text, this affects only lookup or multi-select lookup targets and pins the
        /// reference to the version at creation time.
        /// </summary>
        [DataMember(Order = 50, EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Label = "Add version-specific reference", DefaultValue = false, HelpText = "If enabled, the reference added to the target property points to the exact version of the created object at creation time, instead of always following the latest version. Applies only when the created objects are added to a lookup / multi-select lookup property.")]
        public bool AddVersionSpecificReference { get; set; }
    }
}
