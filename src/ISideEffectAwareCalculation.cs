/*
 * Adds a settable DryRun switch and a read-only SideEffectsPending flag to ICalculation.
 */
namespace ConsultingPropertyCalculator.Common
{
    public interface ISideEffectAwareCalculation : ICalculation
    {
        bool DryRun { get; set; }

        bool SideEffectsPending { get; }
    }
}
