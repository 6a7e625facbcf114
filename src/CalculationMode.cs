using System.Runtime.Serialization;

namespace ConsultingPropertyCalculator
{
	/// <summary>
	/// The calculation mode of a calculation definition.
	/// </summary>
	public enum CalculationMode
	{
		/// <summary>
		/// Grouping: Object is a member of a group.
		/// </summary>
		[EnumMember(Value = "Grouping Level")]
		GroupingLevel,
		/// <summary>
		/// Calculate expression: Uses input parameters and expressions to input value to the target property.
		/// </summary>
		[EnumMember(Value = "Calculate Expression")]
		CalculateExpression,
		/// <summary>
		/// Set static values: The given values are set to the target property.
		/// </summary>
		[EnumMember(Value = "Set Static Values")]
		SetStaticValues,
		/// <summary>
		/// Pick substring: Picks a substring value found with the given regexp from property value or input parameter.
		/// </summary>
		[EnumMember(Value = "Pick Substring")]
		PickSubstring,
		/// <summary>
		/// Remove property: Removes the target property, and/or content it has on the target object.
		/// </summary>
		[EnumMember(Value = "Remove Property")]
		RemoveProperty,
		/// <summary>
		/// Convert date: Uses a expression (or a default value) to convert date or text type input value to a Date type target value.
		/// </summary>
		[EnumMember(Value = "Convert Date")]
		ConvertDate,
		/// <summary>
		/// Count date or time: Counts the date or time difference between given input parameters.
		/// </summary>
		[EnumMember(Value = "Count Date Or Time")]
		CountDateOrTime,
		/// <summary>
		/// Period length: Counts the period between the given two value's into a target property.
		/// </summary>
		[EnumMember(Value = "Period Length")]
		PeriodLength,
		/// <summary>
		/// Filter lookup values: Filters the lookup values from a multiselection lookup property according to rules set in the calculation.
		/// </summary>
		[EnumMember(Value = "Filter Lookup Values")]
		FilterLookupValues,
		/// <summary>
		/// Order lookup values: Orders the values of a multi-value lookup property.
		/// </summary>
		[EnumMember(Value = "Order Lookup Values")]
		OrderLookupValues,
		/// <summary>
		/// Values from MSLU: Queries the target value from Multi SS List User (MSLU) that is referenced to in another property.
		/// </summary>
		[EnumMember(Value = "Values From MSLU")]
		ValuesFromMSLU,
		/// <summary>
		/// Search objects: Searches the list of objects for conditions, for which it then performs defined property calculation definitions.
		/// </summary>
		[EnumMember(Value = "Search Objects")]
		SearchObjects,
		/// <summary>
		/// Create object: Creates a new object with defined properties and include it into the list of objects to be calculated.
		/// </summary>
		[EnumMember(Value = "Create Object")]
		CreateObject,
		/// <summary>
		/// History event: Creates a history event entry for selected target object.
		/// </summary>
		[EnumMember(Value = "History")]
		History,
		/// <summary>
		/// File operation file name from file path: Calculation to get the file name from the file path. It can take input parameters, common prefix or postfix that it will remove from the filepath to get the resulting file name.
		/// </summary>
		[EnumMember(Value = "File Operation")]
		FileOperation,
		/// <summary>
		/// Send email: Calculation to send email message to defined recipients
		/// </summary>
		[EnumMember(Value = "Send Email")]
		SendEmail
	}
}
