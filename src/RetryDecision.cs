/*
 * Declares the two outcomes of a retry choice: Retry or DeadLetter.
 */
using MFiles.VAF.Configuration;

namespace ConsultingPropertyCalculator
{
	public enum RetryDecision { Retry, DeadLetter }
}
