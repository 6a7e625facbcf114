/*
 * Declares plain enumerations for loop severity, object reference kind, per-object update outcome,
 * full-overflow behavior, rule execution status, state transition scan outcome and schedule type.
 */
using MFiles.VAF.Configuration;
using System.Runtime.Serialization;

namespace ConsultingPropertyCalculator
{
	/// <summary>
	/// Explicit values rank severities numerically, from Info at zero up to High at two.
	/// </summary>
	public enum LoopSeverity
	{ 
		Info = 0,
		Medium = 1,
		High = 2
	}

	public enum ObjectReferenceType
	{
		[EnumMember(Value = "Direct")]
		Direct,
		[EnumMember(Value = "Indirect")]
		Indirect
	}

	public enum ObjectUpdateResult
	{
		Updated,
		Skipped,
		CheckedOut,
		Error,
		Gone
	}

	public enum OverflowFullBehavior
	{
		[EnumMember(Value = "BlockNewUpdates")]
		BlockNewUpdates,
		[EnumMember(Value = "DropExcessUpdates")]
		DropExcessUpdates
	}

	public enum RuleExecutionStatus
	{
		InProgress,
		Completed,
		Paused,
		Stopped
	}

	public enum StateTransitionScanOutcome
	{
		Complete = 0,
		DrainMore = 1,
		LowYield = 2,
		Stalled = 3
	}

	public enum ScheduleType
	{
		EveryXHours,
		Cron
	}
}
