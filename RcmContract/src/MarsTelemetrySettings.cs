namespace RcmContract
{
    /// <summary>
    /// MARS telemetry settings; the Kusto event hub URI is the secret to hide.
    /// </summary>
    public class MarsTelemetrySettings : TelemetrySettingsBase
    {
        /// <summary>
        /// Overriding the ToString method to remove any secrets present in the object.
        /// </summary>
        /// <returns>String representation of the object</returns>
        public override string ToString()
        {
            // Only KustoEventHubUri is hidden in the copy; other base fields are printed as they
            // are.
            return RcmDataContractUtils.RcmSafeToString(
                this,
                objectCopy =>
                {
                    // Removing following secrets from the string.
                    objectCopy.KustoEventHubUri = "<Removed>";
                    return objectCopy;
                });
        }
    }
}
