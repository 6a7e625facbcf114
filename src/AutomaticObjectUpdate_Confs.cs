using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFiles.VAF.Core;
using MFiles.VAF.MultiserverMode;

namespace ConsultingPropertyCalculator
{
    // NOTE about Conditions in this file!
    //	Condition are processed in these order (if they exist):
    // 1) Updating conditions (Conds)
    //		When objects are found to be updated, filtering conditions are also checked
    // 2) Filtering conditions (Conds_filtering)
    //		After getting objects to update, they are still filtered based on these conditions.
    //		For example, if only objects with no values with certain properties need to be added.

    ///////////////////////////////////////////
    /// AutomaticObjectUpdate configurations
    ///////////////////////////////////////////
    [DataContract]
    [JsonConfEditor(NameMember = "Name")]
    public class AutomaticObjectUpdate_Confs
	{
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		[JsonConfEditor(DefaultValue = "")]
		public string Name { get; set; } = "";

		// ============================================================
		// RULE KEY & SCHEDULING
		// Configurable scheduling system for recurring updates
		// ============================================================

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		[JsonConfEditor(Label = "Rule Key", DefaultValue = "", HelpText = "Unique identifier for this rule. Auto-generated from name if left empty. Used internally for tracking execution state. Do not change after rule has been run - this would lose track of execution progress.")]
		public string Key { get; set; } = "";

		/// <summary>
		/// How often this rule should be scheduled.
		/// "EveryXHours" = simple hour-based interval (default).
		/// "Cron" = full cron expression string.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		[JsonConfEditor(Label = "Schedule Type", DefaultValue = ScheduleType.EveryXHours, HelpText = "How often this recurring rule should run. 'Every X Hours' runs at a fixed hour interval; 'Cron' allows finer schedules (including sub-hour, e.g. '* * * * *' for every processing cycle).", HideWhen = ".parent._children{.key == 'RecurringUpdate' && .value == false }")]
		public ScheduleType ScheduleType { get; set; }

		/// <summary>
		/// How often this rule should run: every X hours.
		/// Used when ScheduleType is "EveryXHours" (default).
		/// 1 = hourly, 24 = once per day, 168 = weekly.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		[JsonConfEditor(Label = "Repeat Every (hours)", DefaultValue = 1, HelpText = "Run this rule every X hours. For example, 1 = hourly, 24 = once per day, 168 = once per week.", HideWhen = ".parent._children{.key == 'ScheduleType' && .value != 'EveryXHours' }")]
		public int RepeatEveryHours { get; set; } = 1;

		/// <summary>
		/// Optional CRON expression for advanced scheduling.
		/// Format: "minute hour day month weekday"
		/// Examples:
		///   "0 0 * * *" - Daily at midnight
		///   "0 8 * * 1" - Every Monday at 8:00
		///   "0 0 1 1 *" - January 1st at midnight
		///   "0 */6 * * *" - Every 6 hours
		/// Used when ScheduleType is "Cron".
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		[JsonConfEditor(Label = "CRON Expression", DefaultValue = "", HelpText = "CRON expression for scheduling. Format: 'minute hour day month weekday'. Examples: '0 0 * * *' = daily at midnight, '0 8 * * 1' = Mondays at 8:00, '0 0 1 1 *' = January 1st at midnight, '0 */6 * * *' = every 6 hours.", HideWhen = ".parent._children{.key == 'ScheduleType' && .value != 'Cron' }")]
		public string CronExpression { get; set; } = "";

		[DataMember(Name = "arrayElementGuid", EmitDefaultValue = false, Order = 99)]
		[JsonConfEditor(TypeEditor = "guid", Hidden = true, IsRequired = true, ClearOnCopy = true)]
		public string ArrayElementGuid { get; set; } = Guid.NewGuid().ToString();

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		[JsonConfEditor(IsRequired = false, DefaultValue = "", HelpText = "Describe the update rule. Environment tags [TAG] can be added for deployment filtering.")]
		public string Description { get; set; } = "";

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		[JsonConfEditor(Label = "Activated (deprecated)", HelpText = "DEPRECATED: Use Dashboard to start/stop rules. This field is ignored.", DefaultValue = false, Hidden = true)]
		public bool Activated { get; set; } = false;

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		[JsonConfEditor(Label = "Recurring Update", HelpText = "Is conditions from this rule checked periodically or only once. If once, 'Activated' will be automatically set to false after adding objects to queue.", DefaultValue = false)]
		public bool RecurringUpdate { get; set; } = false;

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		[JsonConfEditor(Label = "Preview Only (deprecated)", HelpText = "DEPRECATED: Use Dashboard's 'Update Preview' button instead.", DefaultValue = false, Hidden = true)]
		public bool PreviewOnly { get; set; } = false;

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		[MFObjType] //used just to filter list of available obj types on the rule
		public MFIdentifier ObjectType { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		[JsonConfEditor(Label = "Conditions", IsRequired = false, DefaultValue = null, HelpText = "Conditions used to search objects to update.")]
		public SearchConditionsJA Conditions { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		[JsonConfEditor(Label = "Filtering Conditions", HelpText = "After getting objects to update, they are still filtered based on these conditions. For better performance, try to use Conditions instead whenever possible.")]
		public List<ConditionsConfig> FilteringConditions { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		[JsonConfEditor(HelpText = "List of vaults where objects are updated. If empty, updates are done in every vaults.")]
		public List<MFVault> Vaults { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.Admin)]
		[JsonConfEditor(Label = "Trigger mode", DefaultValue = false, HelpText = "If enabled, always triggers object update even if Property Calculator doesn't change any values. Use when other vault applications need to react to the update. Disable to prevent unnecessary object versions.")]
		public bool TriggerMode { get; set; } = false;
	}

}
