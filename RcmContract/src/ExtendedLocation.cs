using System.Runtime.Serialization;

namespace RcmContract
{
    /// <summary>
    /// A flag that exposes Azure Extended Location in Site Recovery
    /// </summary>
    [DataContract]
    public class ExtendedLocation
    {
        /// <summary>
        /// Extended Location name (e.g. AVS location)
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Extended Location type  (e.g. AzureVmWareSolution)
        /// </summary>
        [DataMember]
        public string ExtendedLocationType { get; set; }

        /// <summary>
        /// ToSting method for the class
        /// </summary>
        public override string ToString()
        {
            // Both fields are logged through RcmSafeToString.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
