using NLog;
using System;
using MFiles.VAF.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// One copy rule. The editor shows each entry under the name of its TargetProperty.
    /// </summary>
    [DataContract]
    [JsonConfEditor(NameMember = nameof(TargetProperty))]
    public class PropertyMapping
    {
        /// <summary>
        /// The source is placeholder text rather than a property picker, so it can hold literal
        /// text as well as property references.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
         JsonConfEditor(DefaultValue = "", Label = "Source version property", HelpText = "Values are copied from this property.", TypeEditor = "placeholderText")]

        public string SourceProperty { get; set; }


        /// <summary>
        /// Property whose value is set for target version.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(Label = "Target property", HelpText = "Values are copied to this property."), MFPropertyDef()]
        public MFIdentifier TargetProperty { get; set; }
    }


    /// <summary>
    /// Settings for ordering the values of one lookup property.
    /// </summary>
    [DataContract]
    public class OrderLookupsCalculationConfig
    {
        /// <summary>
        /// Property whose values are ordered.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            MFPropertyDef(AllowEmpty = true),
            JsonConfEditor(Label = "Lookup values from", IsRequired = false, DefaultValue = null, HelpText = "Property which values are ordered.")]
        public MFIdentifier LookUpValuesFrom { get; set; }


        /// <summary>
        /// The XML doc comment placed after the attributes does not attach to the property, so it
        /// does not appear as documentation for ReverseOrder.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(Label = "Reverse Order", DefaultValue = false)]
        /// <summary>
        /// Order method:
        /// Reverse order
        /// </summary>
        public bool ReverseOrder { get; set; }

        /// <summary>
        /// Zero means no limit. The value is written even when it is 0, because this DataMember
        /// does not set EmitDefaultValue to false, unlike most members here.
        /// </summary>
        [DataMember, Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(Label = "Number Of Lookups To Pick", IsRequired = false,
                DefaultValue = 0,
                HelpText = "How many first items should be added to list. If unlimited, use value 0.")]
        public int AmountOfLookups { get; set; } = 0;


        /// <summary>
        /// Stored as free text; the editor offers only the two listed options. Comparisons against
        /// this value must use those exact spellings.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(TypeEditor = "options", Label = "Order Type", Options = @"{selectOptions:[""Alphabetical"",""Numerical""]}", DefaultValue = "Alphabetical" )]
        public string OrderType { get; set; } = "Alphabetical";
     
        
        /// <summary>
        /// Defaults to an empty string rather than null, so callers can read it without a null
        /// check when the configuration omits it.
        /// </summary>
        [DataMember, Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(Label = "Order By", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "")]
        public string OrderBy { get; set; } = "";


    }

    /// <summary>
    /// Counts periods between two date properties as (end - start + Modifier) in the chosen Unit.
    /// For example, start on the 1st and end on the 3rd with Day units and Modifier 1 gives 3 - 1 +
    /// 1 = 3.
    /// </summary>
    [DataContract]
    public class PeriodCountCalculationConfig
    {
        /// <summary>
        /// This defines when calculation should be done.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            MFPropertyDef(Required = true),
            JsonConfEditor(Label = "Start Date", HelpText = "Periods starting date. ")]
        public MFIdentifier StartDate { get; set; }



        /// <summary>
        /// This defines when calculation should be done. 
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            MFPropertyDef(Required = true),
           JsonConfEditor(Label = "End Date", HelpText = "Periods ending date.")]
        public MFIdentifier EndDate { get; set; }



        /// <summary>
        /// Unit that is added/removed from start date.
        /// </summary>
        [DataMember, Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(TypeEditor = "options", Options = @"{selectOptions:[""Day"",""Hour"",""Minute"",""Second""]}", DefaultValue="Day", HelpText = "Time unit that is added/removed from base value.")]
        public string Unit { get; set; } = "Day";


        /// <summary>
        /// Can be used to modify periods length. Should be 1 as standard.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(Label = "Modifier", DefaultValue = 1, HelpText = "Modifier can modify periods lenght based on the need. Calculation is done in following way: (end date) - (start date) + (modifier). Usually modifier should be 1.")]
        public int? Modifier { get; set; } = 1;

    }

    /// <summary>
    /// Extracts parts of a text by the rules in SubStrings, with the chosen handling when a part
    /// cannot be found.
    /// </summary>
    [DataContract]
    public class PickSubStringsCalculationConfig
    {
        /// <summary>
        /// Text from which substrings are picked.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(Hidden = false, IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "Set string here where you want to pick substrings.")]
        public string PickSubstringsFrom { get; set; }



        /// <summary>
        /// The help text describes prepending to multi-line text, which the name does not suggest.
        /// Go by the code that consumes this flag, not by the label.
        /// </summary>
        [DataMember, Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(IsRequired = false, DefaultValue = false, HelpText ="Only affects with multi line text property. If this is set true, new text is added to beginning instead of end.")]
        public bool RemoveSubstringFromMainString { get; set; } = false;

        /// <summary>
        /// List of substrings to pick up.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(Label = "Substrings", HelpText = "List of substrings to pick up.")]
        public List<SubString> SubStrings { get; set; }


        /// <summary>
        /// Shown only when InErrorCase is "Show error for user". The match is on the exact option
        /// text, so renaming that option hides this field.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(IsRequired = false, Hidden = true, ShowWhen = @".parent._children{.key == 'InErrorCase' && .value == 'Show error for user'}", HelpText = "Error message for user if substring cannot be found.")]
        public string ErrorMessageForUser { get; set; }





        /// <summary>
        /// The option strings are compared by value elsewhere in the editor paths, so changing
        /// their wording changes behavior.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(TypeEditor = "options", Label ="In Error Case", IsRequired = false, Options = @"{selectOptions:[""Show error for user"",""Write error to log"",""Do nothing""]}", DefaultValue = "Write error to log", HelpText = "Here you can choose if substrings cannot be found.")]
        public string InErrorCase { get; set; } = "Write error to log";
    }

    [DataContract]
    [JsonConfEditor(NameMember = nameof(SetValueTo))]
    public class PropertyCondition
    {
        /// <summary>
        /// Property which is used as a search condition.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            MFPropertyDef(Required = true),
            JsonConfEditor(Label = "Property for value", HelpText = "Property which is used as a search condition.")]
        public MFIdentifier SetValueTo { get; set; }


        /// <summary>
        /// Hidden unless ValueType is Dynamic; Constant uses StaticValue instead. The HideWhen path
        /// matches the key by name, so the string must stay in sync with the ValueType member.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(HideWhen = @".parent._children{.key == 'ValueType' && .value != 'Dynamic'}", Label = "Value", 
            IsRequired = false, 
            DefaultValue = "", TypeEditor = "placeholderText")]
        public string Value { get; set; }

        /// <summary>
        /// Shown only when ValueType is Constant. The referenced property definition comes from the
        /// sibling SetValueTo, so renaming that member breaks the editor's lookup of the target
        /// data type.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
                ValueSetter(
                DefaultValue = null, IsRequired = false,
                PropertyDefReferencePath = @".parent._children{.key == 'SetValueTo' }",
                AllowedModes = new[] { TypedValueSettingMode.ConstantValue, TypedValueSettingMode.CalculationScript },
                Hidden = true,
                ShowWhen = @".parent._children{.key == 'ValueType' && .value == 'Constant'}")
        ] 
        public TypedValueSetter StaticValue { get; set; }

        /// <summary>
        /// If the value specified is a delimited list, split it into multiple lookups.
        /// </summary>
        [DataMember, Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(
                HelpText = "With this, you can split the value field into multiple values. Search result contains objects that have one of the resulted values.\n\nSupported with \"Property for value\" with data types of Text, Text (multi-line), Number (integer), Number (real).",
                Label = "Split into multiple values",
                ShowWhen =
                    @".parent._children{.key == 'ValueType' && (!.value || .value == 'Dynamic')}.parent.parent.parent.parent._children{.key == 'DataType' && .value == 'Search Objects'}",
                DefaultValue = false),
        ]
        public bool SplitIntoMultipleValues { get; set; }

        /// <summary>
        /// Splitting applies only when all three conditions hold: the value type is Dynamic, the
        /// split option is on, and a non-empty delimiter is set. If the delimiter is left as the
        /// default empty string, the value is used whole even when the split option is enabled, so
        /// a missing delimiter never causes a split on an empty separator.
        /// </summary>
        public bool ShouldBeSplitIntoMultipleValues() => ValueType == PropertyValueType.Dynamic &&
                                                         SplitIntoMultipleValues &&
                                                         !string.IsNullOrEmpty(Delimiter);

        /// <summary>
        /// What kind of property should be handled: dynamic or constant.
        /// Dynamic property gets value of property and sets it.
        /// </summary>
        [DataMember, Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(TypeEditor ="options", Label ="Value Type", DefaultValue = "Dynamic",  Options = @"{selectOptions:[""Constant"",""Dynamic"",""PointToCurrentObject""]}", HelpText = "Here you can choose, which kind of value should be added to selected property. With Dynamic, you can use values of current object. With static value, you can set fixed value. With PointToCurrentObject the property should have lookup pointing to current object."),
            JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public PropertyValueType ValueType { get; set; } = PropertyValueType.Dynamic;


        /// <summary>
        /// The RequireWhen attribute is checked against DelimiterRequirement, so validation fails
        /// when splitting is on for a Dynamic value and this field is empty.
        /// </summary>
        [DataMember, Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            MFiles.VAF.Configuration.Validation.RequireWhen(typeof(DelimiterRequirement)),
        JsonConfEditor(HelpText = "Delimiter used to split Value field into multiple search values. For example, value \"email1@example.com,email2@exmaple.com\" split with delimeter \",\" would find objects that have either value \"email1@example.com\" or \"email2@example.com\" in the \"Property for value\" property.", Label="Delimiter",
                ShowWhen = @".parent._children{.key == 'SplitIntoMultipleValues' && .value == true}")]
        public string Delimiter { get; set; } = "";

        /// <summary>
        /// Makes the editor demand a Delimiter only while the split option is in use. IsRequired
        /// and JsPath both require ValueType to be Dynamic, as splitting does.
        /// </summary>
        private class DelimiterRequirement : MFiles.VAF.Configuration.Validation.IConditionalRequirement
        {
            public string Description => "the Split into multiple values option is used";
            /// <summary>
            /// The editor path chains two sibling lookups: it first finds ValueType equal to
            /// Dynamic, then returns to the parent to find SplitIntoMultipleValues equal to true.
            /// Both must match for the field to be marked required.
            /// </summary>
            public string JsPath => @".parent._children{.key == 'ValueType' && .value == 'Dynamic'}.parent._children{.key == 'SplitIntoMultipleValues' && .value == true}";

            /// <summary>
            /// Anything other than a PropertyCondition, including null, yields false, so no
            /// requirement is imposed on it.
            /// </summary>
            public bool IsRequired(object conf) => conf is PropertyCondition condition && condition.SplitIntoMultipleValues && condition.ValueType == PropertyValueType.Dynamic;
        }
    }



    /// <summary>
    /// Chooses between an object search driven by PropertyConditions and AdditionalConditions, and
    /// a valuelist item search driven by ValuelistSearchValue. SearchValuelistItems switches which
    /// group the editor shows.
    /// </summary>
    [DataContract]
    public class SearchObjectsCalculationConfig
    {
        /// <summary>
        /// If true, search valuelist items instead of objects.
        /// </summary>
        [DataMember, Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(DefaultValue = false,
            Label = "Search Valuelist Items",
            HelpText = "Enable this to search valuelist items instead of objects. When enabled, you can search valuelist items by Name, External ID, or Internal ID. Object search conditions are hidden when this is enabled.")]
        public bool SearchValuelistItems { get; set; }


        /// <summary>
        /// Value to search for in valuelist (when SearchValuelistItems is true).
        /// Supports placeholders like %PROPERTY_123% for dynamic values.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(TypeEditor = "placeholderText",
            Label = "Valuelist Search Value",
            ShowWhen = @".parent._children{.key == 'SearchValuelistItems' && .value == true }",
            HelpText = "The value to search for. Use placeholders like %PROPERTY_123% to use dynamic values from the current object.\nIf a delimiter is configured below, multiple values can be separated by that delimiter.\nExample with delimiter ';': 'Value1;Value2;Value3'")]
        public string ValuelistSearchValue { get; set; }


        /// <summary>
        /// Optional delimiter for splitting ValuelistSearchValue into multiple search values.
        /// Leave empty to use the value as-is (single value search).
        /// Common choices: ";" (semicolon), "|" (pipe), "," (comma)
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(
            Label = "Value Delimiter",
            ShowWhen = @".parent._children{.key == 'SearchValuelistItems' && .value == true }",
            HelpText = "Optional: Define a delimiter character to separate multiple search values.\nLeave empty to search for a single value only (useful when values themselves contain semicolons).\nCommon delimiters: ; (semicolon), | (pipe), , (comma).\nExample: With delimiter ';' the search value 'Alpha;Beta' would search for two items.")]
        public string ValueDelimiter { get; set; }


        /// <summary>
        /// When enabled, a missing valuelist item is auto-created with the search value as its name, instead of leaving the search empty.
        /// Only supported when searching by Name: an item created from an Internal ID search could never be found again by that ID, so every run would create a duplicate.
        /// </summary>
        [DataMember, Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(DefaultValue = false,
            Label = "Create Missing Valuelist Items",
            ShowWhen = @".parent._children{.key == 'SearchValuelistItems' && .value == true }",
            HelpText = "If enabled and no valuelist item matches a search value, a new item is created with the search value as its name and used as the result.\nOnly supported when searching by Name: an item created from an Internal ID or External ID search could never be found again by that key, so every run would create a duplicate.\nNot supported for valuelists with an owner hierarchy (the owner of a new item cannot be inferred).")]
        public bool CreateMissingValuelistItems { get; set; }

        /// <summary>
        /// Which conditions should be met.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(
            HelpText = "List of properties and their values that are used as search conditions.",
            HideWhen = @".parent._children{.key == 'SearchValuelistItems' && .value == true }")]
        public List<PropertyCondition> PropertyConditions { get; set; }

        /// <summary>
        /// The editor hides this in valuelist mode. According to its help text it is combined with
        /// PropertyConditions for object searches.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(
            Label = "Additional Search Conditions",
            HelpText = "Standard M-Files search conditions. Use this for complex conditions like 'one of' searches with multiple lookup values. These conditions are combined with the Property Conditions above.",
            HideWhen = @".parent._children{.key == 'SearchValuelistItems' && .value == true }")]
        public MFiles.VAF.Configuration.JsonAdaptor.SearchConditionsJA AdditionalConditions { get; set; }

        /// <summary>
        /// If this is true, old values are not removed from property.
        /// This is useful in for example if values are calculated as a metadata to results.
        /// </summary>
        [DataMember, Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(DefaultValue = false, HelpText = "If this is set to true, old propertyvalues are saved and search results are added next to them.")]
        public bool KeepPreviousContent { get; set; }



        /// <summary>
        /// Limit results.
        /// </summary>
        [DataMember, Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(HelpText = "With this, you can limit amount of objects. Hundreds of lookups migh mess up the metadata card...")]
        public int MaxNumberOfResults{ get; set; }

        /// <summary>
        /// A flag that determine, should deleted objects be included in the search results and values calculated with search.
        /// </summary>
        [DataMember, Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
        JsonConfEditor(DefaultValue = false,
            HelpText ="If this is set to true, deleted objects are included in the search results. Be aware that by including deleted objects they can be found even if the current user does not have the rights to see deleted objects. When a deleted object is added to the metadata card its name is visible to users if they have read rights to the object but other metadata and files are not accessible.", Label="Include deleted objects")]
        public bool IncludeDeletedObjects { get; set; }

        /// <summary>
        /// If true, discovered objects are referenced as specific versions instead of latest version.
        /// </summary>
        [DataMember, Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
        JsonConfEditor(DefaultValue = false,
            Label = "Add version-specific reference",
            HideWhen = @".parent._children{.key == 'SearchValuelistItems' && .value == true }",
            HelpText = "If enabled, references to found objects point to the exact version of each object at calculation time, instead of always following the latest version. Applies to object search only (not valuelist item search).")]
        public bool AddVersionSpecificReference { get; set; }

        /// <summary>
        /// How to search valuelist items: by Name, External ID, or Internal ID.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
        JsonConfEditor(TypeEditor = "options",
            Label ="Search Valuelist Items By",
            ShowWhen = @".parent._children{.key == 'SearchValuelistItems' && .value == true }",
            Options = @"{selectOptions:[""Name"",""External ID"",""Internal ID""]}",
            DefaultValue = "Name",
            HelpText = "Select which field to use when searching for valuelist items.\n- Name: Search by the display name of the valuelist item.\n- External ID: Search by the external ID (useful for integrations).\n- Internal ID: Search by the M-Files internal ID.")]
        public string SearchValuelistItemsBy { get; set; } = "Name";
    }



    /// <summary>
    /// AllowEmailSending can be changed only by a fully trusted administrator, while the other
    /// fields need only a system administrator. This lets hosting restrict sending without locking
    /// the message fields.
    /// </summary>
    [DataContract]
    public class SendEmailCalculationConfig
    {
        /// <summary>
        /// Defines can email be sent.
        /// </summary>
        [DataMember, Security(ChangeBy = SecurityAttribute.UserLevel.FullyTrustedAdmin),
            JsonConfEditor(Label = "Allow e-mail sending", HelpText = "Defines whether sending e-mail is permitted. Restricted in the cloud environment.", DefaultValue = false)]
        public bool AllowEmailSending { get; set; }

        /// <summary>
        /// Emails receiver.
        /// </summary>
        [DataMember, Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
        JsonConfEditor(Label ="To", IsRequired = false, DefaultValue ="", TypeEditor = "placeholderText", HelpText = "Receivers. If there are multiple receivers, separate addresses by ';'.")]
        public string To { get; set; } = "";


        /// <summary>
        /// Emails subject.
        /// </summary>
        [DataMember, Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
        JsonConfEditor(Label ="Subject", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "Emails Subject field.")]
        public string Subject { get; set; } = "";


        /// <summary>
        /// Email content.
        /// </summary>
        [DataMember, Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
        JsonConfEditor(Label ="Body", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "Content of email.")]
        public string Body { get; set; } = "";
    }


    /// <summary>
    /// The value editor resolves its target type two levels up through SetValueTo, so this class
    /// must be nested where a sibling SetValueTo exists.
    /// </summary>
    [DataContract]
    public class StaticLookupValueCalculationConfig
    {
        /// <summary>
        /// If this is true, old values are not removed from property.
        /// This is useful in for example if values are calculated as a metadata to results.
        /// </summary>
        [DataMember, Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(DefaultValue = false, HelpText = "If this is set to true, old values are not removed from property.")]
        public bool KeepPreviousContent { get; set; }


        /// <summary>
        /// Value to set.
        /// </summary>
        [DataMember, Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            ValueSetter(
            AllowedModes = new[] { TypedValueSettingMode.ConstantValue, TypedValueSettingMode.CalculationScript },
            PropertyDefReferencePath = @".parent.parent._children{.key == 'SetValueTo' }")]
        public TypedValueSetter Value { get; set; }
    }

    /// <summary>
    /// One extraction rule. The editor names each entry by SaveSubStringTo, which may be empty
    /// because AllowEmpty is set.
    /// </summary>
    [DataContract]
    [JsonConfEditor(NameMember = nameof(SaveSubStringTo))]
    public class SubString
    {
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            MFPropertyDef(AllowEmpty = true),
            JsonConfEditor(IsRequired = false, HelpText = "Property where substring is saved.")]
        public MFIdentifier SaveSubStringTo { get; set; }



        /// <summary>
        /// Regular expression. With this, we can define where subsctring is saved.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(Label = "RegExp", IsRequired = true, TypeEditor = "placeholderText", HelpText ="C# style Regular Expression to define sub string.")]
        public string RegExp { get; set; }


        /// <summary>
        /// Visible only with the "Pick first founded RegExp" condition. The subexpression must be a
        /// named group called value.
        /// </summary>
        [DataMember, Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(IsRequired = false, HideWhen = @".parent._children{.key == 'ConditionType' && .value != 'Pick first founded RegExp'}", DefaultValue = false, 
            HelpText = "This is for cases when you do not want to pick up whole regex content. Instead you can pick up content of subexpression." +
            "Subexpression is that part of RegExp wanted to save in property. Syntax inside regex: (?<value> PartToSave) inside RegExp.")]
        public bool PickOnlySubexpression { get; set; }


        /// <summary>
        /// Description of condition.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor(IsRequired = false, DefaultValue = "", HelpText = "What, why and when? Please describe the use case when this rule is used.")]
        public string Description { get; set; } = "";


        /// <summary>
        /// What kind of condition should be used.
        /// </summary>
        [DataMember, Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
        JsonConfEditor(TypeEditor = "options", Label ="Condition Type", Options = @"{selectOptions:[""Pick text until RegExp"",""Pick first founded RegExp""]}", DefaultValue = "Pick first founded RegExp", HelpText = "Here you can choose which kind of condition is needed. Conditions are always set up as a list so you can combine all needed types.")]
        public string ConditionType { get; set; } = "Pick first founded RegExp";
    }





    /// <summary>
    /// Reads values from the objects listed in a multiselect lookup. ConditionsForListedObject
    /// narrows which of those objects are used.
    /// </summary>
    [DataContract]
    public class ValuesFromMSLUCalculationConfig
    {
        /// <summary>
        /// Which multiselect lookup property is used to listed into results.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            MFPropertyDef(Required = true),
            JsonConfEditor(Label = "Multiselect Lookup", HelpText = "Property that lists all objects where values are picked up.")]
        public MFIdentifier MultiselectLookup { get; set; }


        /// <summary>
        /// Values are taken only from lookups belonging to listed objects.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            JsonConfEditor( Label = "Conditions", HelpText = "You can filter the objects where values are picked.")]
        public List<ConditionsConfig> ConditionsForListedObject { get; set; }
    }


    /// <summary>
    /// Pairs a source lookup property with the property that receives it. The editor names each
    /// entry by PropertyValueTo.
    /// </summary>
    [DataContract]
    [JsonConfEditor(NameMember = nameof(PropertyValueTo))]
    public class ValueCombination
    {
        /// <summary>
        /// From this property values are read.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            MFPropertyDef(Required = true),
            JsonConfEditor(Label ="PropertyValues From", HelpText = "From which property the lookups are read.")]
        public MFIdentifier PropertyValuesFrom { get; set; }


        /// <summary>
        /// To this property values are set.
        /// </summary>
        [DataMember(EmitDefaultValue = false), Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmin),
            MFPropertyDef(Required = true),
            JsonConfEditor(Label ="Set Propertyvalue To", HelpText = "To which property the lookup is set for new object.")]
        public MFIdentifier PropertyValueTo { get; set; }
    }
}
