/*
 * Fixed GUID-formatted strings naming each service component's well-known activity.
 */
namespace RcmReplicationAgent.Constants
{
    public static class WellKnownActivityId
    {
        /// <summary>
        /// Being const, each value is copied into referencing assemblies at compile time, so
        /// changing one needs those rebuilt.
        /// </summary>
        public const string RcmReplicationAgentServiceActivityId =
            "459B79B7-35EC-481C-9881-805170572569";
        public const string SyncActionHandlerActivityId = "3385C1D1-BF8F-4615-A307-A0C8821B49B7";
        public const string DrainActionHandlerActivityId = "0F7267BB-1E4B-42A6-9C84-6D01F8F32BCE";
        public const string MonitorProtectionHealthActionHandlerActivityId =
            "4ECB2B57-A417-4952-B36D-27BEBBE64802";
    }
}
