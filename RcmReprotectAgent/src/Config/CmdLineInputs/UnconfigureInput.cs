/*
 * Command-line input type that adds no fields to InputBase and overrides only ToString to use
 * RcmSafeToString.
 */
using RcmContract;
using RcmAgentCommonLib.Config.CmdLineInputs;

namespace RcmReprotectAgent.Config.CmdLineInputs
{
    public class UnconfigureInput : InputBase
    {
        public UnconfigureInput()
        {
        }

        public override string ToString()
        {
            return this.RcmSafeToString();
        }
    }
}
