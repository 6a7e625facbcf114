/*
 * Describes one calculation rule as a serializable data contract that the vault application's
 * configuration editor renders and edits. DataType selects the rule's mode, and the editor's
 * ShowWhen/HideWhen expressions compare sibling values against the mode's label strings, so only
 * the settings for the chosen mode are displayed. Each mode keeps its own nullable settings
 * object, which is left out of the serialized form while null. Grouping Level nests further rules
 * of the same type through Properties. The Condition list and the identity members (Name,
 * Description, ArrayElementGuid) are shown whatever the mode.
 */
using MFiles.VAF.Configuration;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;
using System.Xml.Serialization;

using System.Collections.Generic;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// NameMember points the editor at Name, so entries in a list of these rules are labelled by
    /// that value instead of by position.
    /// </summary>
    [DataContract]
    [JsonConfEditor(NameMember = "Name")]
    public class AutomaticValueProperty
        {
        /// <summary>
        /// Hidden in the editor for Grouping Level, Pick Substring, History and File Operation.
        /// EmitDefaultValue = false drops the member from the serialized output while it is null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [MFPropertyDef(AllowEmpty = true)]
        [JsonConfEditor(Label ="Property for value", IsRequired = false, DefaultValue = null, HideWhen = ".parent._children{.key == 'DataType' && (.value == 'Grouping Level' || .value == 'Pick Substring' || .value == 'History' || .value == 'File Operation')}", HelpText = "Property where calculated value is set.")]
        public MFIdentifier SetValueTo { get; set; }

        /// <summary>
        /// The option labels are the exact literals the other members' ShowWhen/HideWhen
        /// expressions test, so renaming a mode here means updating every one of those expressions
        /// too. The header entries carry the values "null" or "" and only group the list.
        /// StringEnumConverter writes the enum as text in JSON instead of as a number. Because this
        /// member lacks EmitDefaultValue = false, a null mode is still written.
        /// </summary>
        [DataMember]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor( TypeEditor = "options", Label = "Mode", Options = "{selectOptions:[{label:\"-- COMMON --\", value:\"null\"},\"Grouping Level\",\"Calculate Expression\",\"Set Static Values\",\"Pick Substring\",\"Remove Property\",{label:\"-- DATE & TIME CALCULATION --\", value:\"\"},\"Convert Date\",\"Count Date Or Time\", \"Period Length\",{label:\"-- LOOKUP CALCULATION --\", value:\"\"},\"Filter Lookup Values\",\"Order Lookup Values\",\"Values From MSLU\",{label:\"-- OTHER FUNCTIONALITIES --\", value:\"\"},\"Search Objects\",\"Create Object\",\"History\",\"File Operation\",\"Send Email\"]}")]
        [JsonConverter(typeof(StringEnumConverter))]
        public CalculationMode? DataType { get; set; }

        /// <summary>
        /// Shown only when DataType is Calculate Expression or Values From MSLU. The editor
        /// proposes an empty string as its default.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Hidden =false, HideWhen = ".parent._children{.key == 'DataType' && .value != 'Calculate Expression' && .value != 'Values From MSLU'  }", IsRequired = false, DefaultValue = "", TypeEditor ="placeholderText", HelpText = "Place to define expression. Check documentation for more information.")]
        public string Expression { get; set; }

        /// <summary>
        /// Shown for Calculate Expression, Values From MSLU and Create Object. As a plain
        /// DataMember, the value false is still serialized.
        /// </summary>
        [DataMember]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Hidden = false, HideWhen = ".parent._children{.key == 'DataType' && .value != 'Calculate Expression' && .value != 'Values From MSLU' && .value != 'Create Object'}",IsRequired = false, DefaultValue = false, HelpText = "Affect only with multiselect lookup and multi line text properties. If this is set as true, new values are added next to old ones.")]
        public bool KeepPreviousContent { get; set; }


        /// <summary>
        /// Starts hidden and appears only for Calculate Expression; the help text covers which
        /// field types it affects.
        /// </summary>
        [DataMember]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Label = "Evaluate as Expression", Hidden = true, ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Calculate Expression'}", IsRequired = false, DefaultValue = false, HelpText = "Only affects text and multi-line text fields. When enabled, the expression is evaluated with NCalc before saving (e.g. Substring(), ToLower()). When disabled (default), placeholders are expanded to literal text. Numeric, date, boolean and lookup fields always evaluate, because they can only hold a typed value, so this setting has no effect on them.")]
        public bool EvaluateAsExpression { get; set; }

        /// <summary>
        /// Its visibility depends on the sibling KeepPreviousContent being true rather than on
        /// DataType, so it appears as soon as that flag is set.
        /// </summary>
        [DataMember]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'KeepPreviousContent' && .value == true }", IsRequired = false, DefaultValue =false, HelpText = "Only affects with multi line text property. If this is set true, new text is added to beginning instead of end.")]
        public bool AddNewValuesToBeginning { get; set; }

        /// <summary>
        /// Each per-mode settings object that follows is shown only for its own DataType value,
        /// defaults to null and is omitted from the output while null. Settings left in a mode's
        /// object stay stored after DataType is switched to another mode.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Period Length' }", IsRequired = false, DefaultValue = null, HelpText = "Period length needs two dates and it calculates amount of days between them.")]
        public PeriodCountCalculationConfig PeriodLength { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Count Date Or Time' }", IsRequired = false, DefaultValue = null, HelpText = "Count Date or Time takes the base time and adds or removes wanted time units.")]
        public CountTimeOrDateCalculationConfig CountDate { get; set; }

        /// <summary>
        /// Shown only for Filter Lookup Values.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Filter Lookup Values' }", IsRequired = false, DefaultValue = null, HelpText = "Filter Lookup Values will check filtering conditions for all lookups. If filtering condition does not match, the value is removed.")]
        public FilterLookupsCalculationConfig FilteringRules { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Order Lookup Values' }", IsRequired = false, DefaultValue = null, HelpText = "Reorder Lookup Values.")]
        public OrderLookupsCalculationConfig LookupOrdering { get; set; }

        /// <summary>
        /// Shown only for Pick Substring; its help text is empty.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Pick Substring' }", IsRequired = false, DefaultValue = null, HelpText = "")]
        public PickSubStringsCalculationConfig PickSubstring { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Search Objects' }", IsRequired = false, DefaultValue = null, HelpText = "Here you can search objects from vault. Results are saved to the selected property. Search works only with objects. Valuelist items are not supported.")]
        public SearchObjectsCalculationConfig SearchObjects { get; set; }

        /// <summary>
        /// Shown for Values From MSLU, the same mode for which Expression is also visible, so the
        /// two are configured together.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Values From MSLU' }", IsRequired = false, DefaultValue = null, HelpText = "If you have list of objects and you would like to collect propertyvalues from all of them, this is right mode for you. Here you can define which property is used as object list and Expression field can be used to set wanted value.")]
        public ValuesFromMSLUCalculationConfig ValuesFromMSLU { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Set Static Values' }", IsRequired = false, DefaultValue = null, HelpText = "Mode to set up static values for lookups, dates, etc.")]
        public StaticLookupValueCalculationConfig StaticLookupValue { get; set; }

        /// <summary>
        /// Shown only for Send Email.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Send Email' }", IsRequired = false, DefaultValue = null, HelpText = "Here you can set custom emails based on email address. Please check carefully the conditions! With wrong settings there might be huge amount of mails...")]
        public SendEmailCalculationConfig Email { get; set; }

        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Create Object' }", IsRequired = false, DefaultValue = null, HelpText = "Possibility to create new objects. Remember to define all mandatory properties for new object.")]
        public CreateObjectsCalculationConfig CreateObject { get; set; }


        /// <summary>
        /// Shown only for Convert Date.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Convert Date' }", IsRequired = false, DefaultValue = null, HelpText = "Possibility to do conversions between text and Date/Time properties.")]
        public DateConversionCalculationConfig DateConversion { get; set; }

        /// <summary>
        /// Holds child rules of this same type, so Grouping Level rules can nest to any depth.
        /// Nothing in this class limits that depth.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Grouping Level' }", IsRequired = false, DefaultValue = null, HelpText = "Define the groupped properties here.")]
        public List<AutomaticValueProperty> Properties { get; set; }


        /// <summary>
        /// Shown only for History.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'DataType' && .value == 'History' }", IsRequired = false, DefaultValue = null, HelpText = "Copy property values and/or files from previous version(s).")]
        public HistoryConfiguration History { get; set; }


        /// <summary>
        /// File operations for the object's files.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'DataType' && .value == 'File Operation' }", IsRequired = false, DefaultValue = null, HelpText = "Operation for object files.")]
        public FileOperationConfig FileOperation { get; set; }

        /// <summary>
        /// Has no ShowWhen or HideWhen, so it is editable in every mode. EmitDefaultValue = false
        /// omits it from the output while it is null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Label = "Conditions", HelpText = "These conditions defines if the calculation is done.")]
        public List<ConditionsConfig> Condition { get; set; }

        /// <summary>
        /// Hidden from editing but used as the list label through NameMember. A new instance starts
        /// as "New", and the value is always serialized.
        /// </summary>
        [DataMember]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor( DefaultValue ="New", Hidden = true, HelpText = "")]
        public string Name { get; set; } = "New";

        /// <summary>
        /// Starts as an empty string rather than null. An empty string is not the type's default
        /// value, so it is still written in the serialized output.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(IsRequired = false, DefaultValue ="", HelpText = "What, why and when? Please describe the use case when this rule is used.")]
        public string Description { get; set; } = "";

        /// <summary>
        /// Shown only for Grouping Level.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        [JsonConfEditor(Hidden = true, ShowWhen = ".parent._children{.key == 'DataType' && .value == 'Grouping Level' }", IsRequired = false, DefaultValue = "", HelpText = "This name is shown in property list.")]
        public string GroupName { get; set; } = "";
        /// <summary>
        /// The serialized name "arrayElementGuid" and Order = 99 place this identifier last in the
        /// output. Each new instance gets a fresh GUID from the initializer, and ClearOnCopy tells
        /// the editor to clear the value when an element is copied, so a copied rule does not keep
        /// its source's identifier.
        /// </summary>
        [DataMember( Name = "arrayElementGuid", EmitDefaultValue = false, Order = 99)]
        [JsonConfEditor(TypeEditor = "guid", Hidden = true, IsRequired = true, ClearOnCopy = true)]
        public string ArrayElementGuid { get; set; } = System.Guid.NewGuid().ToString();
        }
    }
