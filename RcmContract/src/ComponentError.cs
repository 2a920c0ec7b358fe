using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace RcmContract
{
    /// <summary>
    /// Error reported by a component
    /// </summary>
    [DataContract]
    public class ComponentError
    {
        /// <summary>
        /// constructor
        /// </summary>
        public ComponentError()
        {
            // Never null after construction, which Equals and GetHashCode rely on through Count
            // and Select.
            this.MessageParameters = new Dictionary<string, string>();
        }

        /// <summary>
        /// Parameter constructor
        /// </summary>
        /// <param name="componentId">Id of the component reporting the error</param>
        /// <param name="errorCode">Error code</param>
        /// <param name="message">Error message</param>
        /// <param name="possibleCauses">Possible causes</param>
        /// <param name="recommendedAction">Recommended action</param>
        /// <param name="severity">Severity of the error</param>
        public ComponentError(string componentId, string errorCode, string message, string possibleCauses, string recommendedAction, string severity)
        {
            this.ComponentId = componentId;
            this.ErrorCode = errorCode;
            this.Message = message;
            this.PossibleCauses = possibleCauses;
            this.RecommendedAction = recommendedAction;
            this.Severity = severity;
            // Starts with an empty parameter dictionary in the same way as the default
            // constructor.
            this.MessageParameters = new Dictionary<string, string>();
        }

        /// <summary>
        /// Parameter constructor
        /// </summary>
        /// <param name="componentId">Id of the component reporting the error</param>
        /// <param name="errorCode">Error code</param>
        /// <param name="message">Error message</param>
        /// <param name="possibleCauses">Possible causes</param>
        /// <param name="recommendedAction">Recommended action</param>
        /// <param name="severity">Severity of the error</param>
        /// <param name="messageParameters">Placeholders used in the message</param>
        public ComponentError(string componentId, string errorCode, string message, string possibleCauses, string recommendedAction, string severity, Dictionary<string, string> messageParameters)
        {
            this.ComponentId = componentId;
            this.ErrorCode = errorCode;
            this.Message = message;
            this.PossibleCauses = possibleCauses;
            this.RecommendedAction = recommendedAction;
            this.Severity = severity;
            // A null argument becomes an empty dictionary, so Equals and GetHashCode can read it
            // without a null check.
            this.MessageParameters = messageParameters ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// Id of the component reporting the error
        /// </summary>
        [DataMember]
        public string ComponentId { get; set; }

        /// <summary>
        /// Error code
        /// </summary>
        [DataMember]
        public string ErrorCode { get; set; }

        /// <summary>
        /// Error message
        /// </summary>
        [DataMember]
        public string Message { get; set; }

        /// <summary>
        /// Severity of the error
        /// </summary>
        [DataMember]
        public string Severity { get; set; }

        /// <summary>
        /// Possible causes
        /// </summary>
        [DataMember]
        public string PossibleCauses { get; set; }

        /// <summary>
        /// Recommended action
        /// </summary>
        [DataMember]
        public string RecommendedAction { get; set; }

        /// <summary>
        /// Placeholders used in the message
        /// </summary>
        [DataMember(Order = 2)]
        public Dictionary<string, string> MessageParameters { get; set; }

        /// <summary>
        /// Serialize message parameters
        /// </summary>
        /// <returns>Serialized message parameters</returns>
        public string GetSerializedMessageParameters()
        {
            // Serializes only the parameter dictionary, not the whole error.
            return RcmDataContractUtils<Dictionary<string, string>>.Serialize(this.MessageParameters);
        }

        /// <summary>
        /// ToString
        /// </summary>
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }

        /// <summary>
        /// Check if two objects are equal
        /// </summary>
        /// <param name="obj"></param>
        /// <returns>true if object are equal else false</returns>
        public override bool Equals(object obj)
        {
            ComponentError other = obj as ComponentError;
            if (other == null)
                return false;
            Dictionary<string, string> otherParameters = other.MessageParameters ?? new Dictionary<string, string>();
            Dictionary<string, string> thisParameters = this.MessageParameters ?? new Dictionary<string, string>();

            // The parameter dictionaries match when the counts are equal and no pair of the other
            // is missing here; with equal counts and unique keys that means equal content
            // regardless of order. A deserialized null dictionary is read as empty.
            return other.ComponentId == this.ComponentId &&
                other.ErrorCode == this.ErrorCode &&
                other.Message == this.Message &&
                other.PossibleCauses == this.PossibleCauses &&
                other.RecommendedAction == this.RecommendedAction &&
                other.Severity == this.Severity &&
                otherParameters.Count == thisParameters.Count &&
                !otherParameters.Except(thisParameters).Any();
        }

        /// <summary>
        /// Get hash code for the complete object.
        /// </summary>
        /// <returns>Hash code</returns>
        public override int GetHashCode()
        {
            // The parameters are joined in key order, so dictionaries equal for Equals hash the same
            // whatever order they were filled in. A null field joins as empty, so a
            // null and an empty string give the same hash.
            return string.Join("_",
                this.ComponentId,
                this.ErrorCode,
                this.Message,
                this.PossibleCauses,
                this.RecommendedAction,
                this.Severity,
                string.Join(",", (this.MessageParameters ?? new Dictionary<string, string>()).OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value).ToArray())).GetHashCode();
        }
    }
}
