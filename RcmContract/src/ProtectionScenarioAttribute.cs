using System;

namespace RcmContract
{
    /// <summary>
    /// Attribute associated with Monitoring message types to denote corresponding protection scenario for any telemetry message processing.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ProtectionScenarioAttribute : Attribute
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="scenarioType">ProtectionScenarioType that corresponds to the currently running Mobility Agent.</param>
        public ProtectionScenarioAttribute(ProtectionScenarioType scenarioType)
        {
            // Kept as the enum member name, for example AnyMA becomes "AnyMA", so renaming an enum
            // member changes the stored value.
            ProtectionScenario = scenarioType.ToString();
        }

        /// <summary>
        /// Property carrying the protection scenario type that we parsed out from an attribute like below during Deserialize :
        ///     [return: ProtectionScenario(ProtectionScenarioType.AnyMA)]
        /// Any telemetry messages of this type of message can be processed by RCM at higher volumes regardless of the current throttling window size that is available to us.
        /// This is done at different percentages of overall GSA size depending on the protection scenario.
        /// </summary>
        public string ProtectionScenario { get; }
    }
}
