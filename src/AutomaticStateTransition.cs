/*
 * Describes one configurable automatic state transition: a workflow and source state, a target
 * that is either ToState in the same workflow or, when ChangeWorkflow is true, a ToAnotherWorkflow
 * value, optional search conditions, and a schedule. The editor's ShowWhen and HideWhen
 * expressions test sibling keys by name, so ChangeWorkflow decides which target field is visible
 * and ScheduleType decides whether RepeatEveryHours or CronExpression is shown. Every member
 * except ArrayElementGuid needs PowerUser level to change, and EmitDefaultValue = false leaves
 * members at their type default out of the serialized data.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFiles.VAF.Configuration.NonSerializableDomain;
using System.Runtime.Serialization;
using System;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Prototype automatic state transition done in the background.
    /// </summary>
    [DataContract]
    [MFWorkflow(
        RefMember = "Workflow"
    )]
    [JsonConfEditor(
        NameMember = "Name"
    )]
    public class AutomaticStateTransition
    {

        [DataMember(EmitDefaultValue = false)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.PowerUser)]
        [JsonConfEditor(
            Label = "Run in Realtime",
            HelpText = "If enabled, the state transition will also be evaluated in real-time when objects are saved (BeforeCheckInChanges), not just in background operations.",
            DefaultValue = false
        )]
        public bool RunInRealtime { get; set; } = false;

        /// <summary>
        /// No initializer is set, so the property starts at the enum's zero value; the EveryXHours
        /// default is only an editor setting.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.PowerUser)]
        [JsonConfEditor(
            Label = "Background Schedule",
            DefaultValue = ScheduleType.EveryXHours,
            HelpText = "How often this transition is scanned by the background process. 'Every X Hours' scans at a fixed hour interval (default: hourly); 'Cron' allows finer schedules (including sub-hour, e.g. '* * * * *' for every processing cycle). Real-time evaluation (if enabled) is independent of this setting."
        )]
        public ScheduleType ScheduleType { get; set; }

        /// <summary>
        /// The class-level MFWorkflow attribute refers to this member by name through RefMember, so
        /// renaming it means updating that attribute too.
        /// </summary>
        [MFWorkflow]
        [DataMember(EmitDefaultValue = false)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.PowerUser)]
        public MFIdentifier Workflow { get; set; }

        /// <summary>
        /// Unlike ToState, this MFState attribute sets no AllowEmpty, so the editor is not told
        /// that an empty source state is acceptable.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.PowerUser)]
        [MFState]
        public MFIdentifier FromState { get; set; }

        /// <summary>
        /// Both the ShowWhen on ToAnotherWorkflow and the HideWhen on ToState match the literal key
        /// 'ChangeWorkflow', so renaming this property breaks the editor's switching between them.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.PowerUser)]
        [JsonConfEditor(
            Label = "Move to another workflow",
            HelpText = "",
            DefaultValue = false
        )]
        public bool ChangeWorkflow {get;set;}

        /// <summary>
        /// Starts hidden and appears only while the sibling ChangeWorkflow is true; it shares the
        /// label of ToState because only one of the two is shown at a time.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.PowerUser)]
        [JsonConfEditor(
            Label = "To State",
            HelpText = "",
            Hidden = true,
            ShowWhen = ".parent._children{.key == 'ChangeWorkflow' && .value == true}"
        )]
        public ToAnotherWorkflow ToAnotherWorkflow {get;set;}

        /// <summary>
        /// AllowEmpty lets the editor accept no target state; the field is hidden while
        /// ChangeWorkflow is true, the reverse of ToAnotherWorkflow.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.PowerUser)]
        [MFState(AllowEmpty = true)]
        [JsonConfEditor(
            Label = "To State",
            HelpText = "",
            Hidden = false,
            HideWhen = ".parent._children{.key == 'ChangeWorkflow' && .value == true}"
        )]
        public MFIdentifier ToState { get; set; }

        /// <summary>
        /// Not required and null by default, so a transition may carry no conditions at all.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.PowerUser)]
        [JsonConfEditor(
            Label = "Conditions",
            IsRequired = false,
            DefaultValue = null,
            HelpText = ""
        )]
        public SearchConditionsJA Conditions {get;set;}

        /// <summary>
        /// Hidden in the editor, but the class-level JsonConfEditor names it as NameMember, so its
        /// text labels the entry.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.PowerUser)]
        [JsonConfEditor(
            Hidden = true,
            DefaultValue = ""
        )]
        public string Name {get;set;} = "";

        /// <summary>
        /// Scan this transition every X hours. Used when <see cref="ScheduleType"/> is
        /// <see cref="ScheduleType.EveryXHours"/>.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.PowerUser)]
        [JsonConfEditor(
            Label = "Repeat Every (hours)",
            DefaultValue = 1,
            HelpText = "Scan this transition every X hours. For example, 1 = hourly, 24 = once per day, 168 = once per week.",
            HideWhen = ".parent._children{.key == 'ScheduleType' && .value != 'EveryXHours' }"
        )]
        public int RepeatEveryHours { get; set; } = 1;

        /// <summary>
        /// CRON expression for scheduling (used when ScheduleType is Cron).
        /// Format: "minute hour day month weekday"
        /// Examples: "0 0 * * *" = daily at midnight, "0 8 * * 1" = Mondays at 8:00, "0 */6 * * *" = every 6 hours.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.PowerUser)]
        [JsonConfEditor(
            Label = "CRON Expression",
            DefaultValue = "",
            HelpText = "CRON expression for scheduling. Format: 'minute hour day month weekday'. Examples: '0 0 * * *' = daily at midnight, '0 8 * * 1' = Mondays at 8:00, '0 */6 * * *' = every 6 hours.",
            HideWhen = ".parent._children{.key == 'ScheduleType' && .value != 'Cron' }"
        )]
        public string CronExpression { get; set; } = "";

        [DataMember(EmitDefaultValue = false)]
        [SecurityAttribute(ChangeBy = SecurityAttribute.UserLevel.PowerUser)]
        [JsonConfEditor(
            IsRequired = false,
            DefaultValue = "",
            HelpText = "Describe the state transition. Environment tags [TAG] can be added for deployment filtering."
        )]
        public string Description { get; set; } = "";

        /// <summary>
        /// Each new instance gets a fresh GUID, ClearOnCopy clears it on a copied entry, and Order
        /// = 99 serializes it after the other members as arrayElementGuid.
        /// </summary>
        [DataMember(Name = "arrayElementGuid", EmitDefaultValue = false, Order = 99)]
        [JsonConfEditor(
            TypeEditor = "guid",
            Hidden = true,
            IsRequired = true,
            ClearOnCopy = true
        )]
        public string ArrayElementGuid { get; set; } = Guid.NewGuid().ToString();

    }
}
