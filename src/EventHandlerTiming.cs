using System.Runtime.Serialization;

namespace ConsultingPropertyCalculator
{
	/// <summary>
	/// enumeration for event handler timing settings
	/// </summary>
	public enum EventHandlerTiming
	{
		/// <summary>
		/// The EnumMember text is what configuration stores; keep it identical to the member name.
		/// </summary>
		[EnumMember(Value = "BeforeCheckInChanges")]
		BeforeCheckInChanges,
		[EnumMember(Value = "BeforeCheckInChangesFinalize")]
		BeforeCheckInChangesFinalize
	}
}
