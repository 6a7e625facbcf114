using System.Runtime.Serialization;

namespace ConsultingPropertyCalculator
{
	/// <summary>
	/// The condition type.
	/// </summary>
	public enum ConditionTypeEnum
	{
		/// <summary>
		/// Basic Conditions: Start Date to Due Date
		/// </summary>
		[EnumMember(Value = "Basic Conditions")]
		BasicConditions,
		/// <summary>
		/// Changed Propertyvalues: Changed Values
		/// </summary>
		[EnumMember(Value = "Changed Propertyvalues")]
		ChangedPropertyValues,
		/// <summary>
		/// Conditions for Previous Object Version
		/// </summary>
		[EnumMember(Value = "Conditions for Previous Object Version")]
		PreviousObjectVersion,
		/// <summary>
		/// Compare Properties: Property Values
		/// </summary>
		[EnumMember(Value = "Compare Properties")]
		CompareProperties,
		/// <summary>
		/// Advanced Conditions: Advanced Conditions
		/// </summary>
		[EnumMember(Value = "Advanced Conditions")]
		AdvancedConditions,
		/// <summary>
		/// Match with RegExp: Match with RegExp
		/// </summary>
		[EnumMember(Value = "Match with RegExp")]
		MatchWithRegExp,
		/// <summary>
		/// File Modified: File Modified
		/// </summary>
		[EnumMember(Value = "File Modified")]
		FileModified,
		/// <summary>
		/// The EnumMember value is the text stored in configuration, so renaming it breaks saved
		/// definitions that use this condition type. Members are matched by name and value, not
		/// position, so new ones can be added at the end.
		/// </summary>
		[EnumMember(Value = "Comparing to Main Object")]
		ComparingToMainObject,
	}
}
