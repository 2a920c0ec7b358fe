namespace SRSErrorCodeGenerator
{
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = ConstantStrings.MonitoringXsdNamespace)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace=ConstantStrings.MonitoringXsdNamespace, IsNullable=false)]
    public partial class MonitoringType {
        
        private MonitoringEventType[] monitoringEventField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("MonitoringEvent")]
        public MonitoringEventType[] MonitoringEvent {
            get {
                return this.monitoringEventField;
            }
            set {
                this.monitoringEventField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = ConstantStrings.MonitoringXsdNamespace)]
    public partial class MonitoringEventType {
        
        private string titleField;

        private string emailSubjectField;

        private string emailBodyKeyValuesField;

        private string emailTitleField;

        private string aeoGenericSubjectField;

        private string codeField;
        
        private string severityField;
        
        private bool isSilentField;
        
        private bool isSilentFieldSpecified;
        
        private bool sendEmailField;

        private uint srsErrorCodeField;
        
        private string typeField;

        private bool srsErrorCodeFieldSpecified;
        
        /// <remarks/>
        public string Title {
            get {
                return this.titleField;
            }
            set {
                this.titleField = value;
            }
        }

        /// <remarks/>
        public string EmailSubject
        {
            get
            {
                return this.emailSubjectField;
            }
            set
            {
                this.emailSubjectField = value;
            }
        }

        /// <remarks/>
        public string EmailBodyKeyValues
        {
            get
            {
                return this.emailBodyKeyValuesField;
            }
            set
            {
                this.emailBodyKeyValuesField = value;
            }
        }

        /// <remarks/>
        public string EmailTitle
        {
            get
            {
                return this.emailTitleField;
            }
            set
            {
                this.emailTitleField = value;
            }
        }

        /// <remarks/>
        public string AeoGenericSubject
        {
            get
            {
                return this.aeoGenericSubjectField;
            }
            set
            {
                this.aeoGenericSubjectField = value;
            }
        }
        
        /// <remarks/>
        public string Code {
            get {
                return this.codeField;
            }
            set {
                this.codeField = value;
            }
        }
        
        /// <remarks/>
        public string Severity {
            get {
                return this.severityField;
            }
            set {
                this.severityField = value;
            }
        }
        
        /// <remarks/>
        public bool IsSilent {
            get {
                return this.isSilentField;
            }
            set {
                this.isSilentField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool IsSilentSpecified {
            get {
                return this.isSilentFieldSpecified;
            }
            set {
                this.isSilentFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public bool SendEmail {
            get {
                return this.sendEmailField;
            }
            set {
                this.sendEmailField = value;
            }
        }

        /// <remarks/>
        public uint SrsErrorCode {
            get {
                return this.srsErrorCodeField;
            }
            set {
                this.srsErrorCodeField = value;
            }
        }

        /// <remarks/>
        [XmlIgnoreAttribute()]
        public bool SrsErrorCodeSpecified {
            get {
                return this.srsErrorCodeFieldSpecified;
            }
            set {
                this.srsErrorCodeFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public string Type
        {
            get
            {
                return this.typeField;
            }
            set
            {
                this.typeField = value;
            }
        }
    }
}
