using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RcmContract
{
    /// <summary>
    /// Health issue
    /// </summary>
    [DataContract]
    public class HealthIssue
    {
        /// <summary>
        /// Parameter constructor
        /// </summary>
        /// <param name="issueCode">Unique code of the issue from Strings.resx</param>
        /// <param name="severity">severity of the issue</param>
        /// <param name="source">source of the issue</param>
        /// <param name="detectionTimeUtc">detection time of the issue in utc</param>
        /// <param name="messageParams"> placeholders used in the source message.</param>
        /// <param name="applicableTo">Entity to which this issue is applicable to ex:disk id</param>
        public HealthIssue(string issueCode, string severity, string source, DateTime? detectionTimeUtc, Dictionary<string, string> messageParams, string applicableTo)
        {
            // The time stays nullable, so a null detection time is kept as null.
            this.IssueCode = issueCode;
            this.Severity = severity;
            this.Source = source;
            this.DetectionTimeUtc = detectionTimeUtc;
            // Null params become an empty dictionary, so readers can enumerate without a check.
            this.MessageParams = messageParams ?? new Dictionary<string, string>();
            // With no target entity given, the issue applies to its source, for example a disk
            // issue from a given source with a null applicableTo shows that source.
            this.ApplicableTo = applicableTo ?? source;
        }

        /// <summary>
        /// Unique code of the issue
        /// </summary>
        [DataMember]
        public string IssueCode { get; set; }

        /// <summary>
        /// Severity of the issue
        /// </summary>
        [DataMember]
        public string Severity { get; set; }

        /// <summary>
        /// Source of the issue
        /// </summary>
        [DataMember]
        public string Source { get; set; }

        /// <summary>
        /// Custom expressive keys and replacement values used to populate dynamic content of error payload.
        /// </summary>
        /// <remarks>
        /// Custom expressive keys that point to the custom replacement values.
        /// e.g.
        /// "HcTimerPeriod": "9 min" 
        /// and
        /// "Actual Data Channel": "AMQP" or "HTTP"
        /// </remarks>
        [DataMember]
        public Dictionary<string, string> MessageParams { get; set; }

        /// <summary>
        /// Detection time of issue in UTC
        /// </summary>
        [DataMember(Order = 2)]
        public DateTime? DetectionTimeUtc { get; set; }

        /// <summary>
        /// Entity to which this issue is applicable to ex:disk id
        /// </summary>
        [DataMember(Order = 3)]
        public string ApplicableTo { get; set; }

        /// <summary>
        /// ToString
        /// </summary>
        public override string ToString()
        {
            // Safe string form including parameters, detection time and target entity.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
