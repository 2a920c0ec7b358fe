using System.Collections.Generic;

namespace RcmContract
{
    /// <summary>
    /// Base for component health messages; each derived type supplies its own ToString.
    /// </summary>
    public abstract class ApplianceComponentHealthMsgBase
    {
        /// <summary>
        /// Various health issues from appliance components .
        /// Based on the HealthIssues RCM UI will be composing the alerts.
        /// </summary>
        public List<HealthIssue> HealthIssues
        {
            get;
            set;
        }

        public ApplianceComponentHealthMsgBase()
        {
            // Starts empty so an absent issue set serializes as an empty list, not null.
            this.HealthIssues = new List<HealthIssue>();
        }

        public abstract override string ToString();
    }
}
