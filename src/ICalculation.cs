/*
 * Declares a two-step contract: Validate yields findings, and Calculate acts on one object version
 * given as ObjVerEx.
 */
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using System.Collections.Generic;

namespace ConsultingPropertyCalculator.Common
{
    public interface ICalculation
    {
        IEnumerable<ValidationFinding> Validate();

        void Calculate(ObjVerEx obj);
    }
}
