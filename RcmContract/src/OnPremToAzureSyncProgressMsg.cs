using System.Text;

namespace RcmContract
{
    /// <summary>
    /// OnPremToAzureSyncProgressMsg
    /// </summary>
    public class OnPremToAzureSyncProgressMsg : SourceAgentSyncProgressMsgBase
    {
        /// <summary>
        /// OnPremToAzureSyncProgressMsg
        /// </summary>
        public OnPremToAzureSyncProgressMsg()
        {
        }

        /// <summary>
        /// Validate message
        /// </summary>
        /// <param name="validationMsg">out validationMsg</param>
        /// <returns>
        /// true - success
        /// false - failure
        /// </returns>
        public override bool Validate(out string validationMsg)
        {
            // No checks of its own; validity comes only from the base class check.
            bool isValid = true;
            System.Text.StringBuilder validateMessage = new System.Text.StringBuilder();

            string validationMsgBase;
            if (!base.Validate(out validationMsgBase))
            {
                isValid = false;
                // The base message is kept and followed by a blank line, so on failure the output
                // ends with a blank separator line.
                validateMessage.AppendLine(validationMsgBase);
                validateMessage.AppendLine();
            }

            // On success the builder is empty, so validationMsg is an empty string, never null.
            validationMsg = validateMessage.ToString();
            return isValid;
        }

        /// <summary>
        /// Serialize replication settings for monitoring message
        /// </summary>
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
