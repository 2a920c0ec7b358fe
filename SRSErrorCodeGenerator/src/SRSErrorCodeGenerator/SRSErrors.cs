namespace SRSErrorCodeGenerator
{
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = ConstantStrings.SrsErrorsXsdNamespace)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = ConstantStrings.SrsErrorsXsdNamespace, IsNullable = false)]
    public partial class ErrorsType
    {
        
        private ErrorType[] errorField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Error")]
        public ErrorType[] Error
        {
            get
            {
                return this.errorField;
            }
            set
            {
                this.errorField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = ConstantStrings.SrsErrorsXsdNamespace)]
    public partial class ErrorType
    {

        private string titleField;

        private string emailSubjectField;

        private string emailTitleField;

        private string aeoGenericSubjectField;

        private string emailBodyKeyValuesField;

        private string clientMessageField;

        private ushort codeField;
        
        private string nameConstantField;

        private ushort daraCodeField;

        private ErrorSeverityType severityField;
        
        /// <remarks/>
        public string Title
        {
            get
            {
                return this.titleField;
            }
            set
            {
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
        public string ClientMessage
        {
            get
            {
                return this.clientMessageField;
            }
            set
            {
                this.clientMessageField = value;
            }
        }
        
        /// <remarks/>
        public ushort Code
        {
            get
            {
                return this.codeField;
            }
            set
            {
                this.codeField = value;
            }
        }

        /// <remarks/>
        public string NameConstant
        {
            get
            {
                return this.nameConstantField;
            }
            set
            {
                this.nameConstantField = value;
            }
        }

        /// <remarks/>
        public ushort DaraCode
        {
            get
            {
                return this.daraCodeField;
            }
            set
            {
                this.daraCodeField = value;
            }
        }
        
        /// <remarks/>
        public ErrorSeverityType Severity
        {
            get
            {
                return this.severityField;
            }
            set
            {
                this.severityField = value;
            }
        }
    }
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace = SRSErrorCodeGenerator.ConstantStrings.SrsErrorsXsdNamespace)]
public enum ErrorSeverityType
{
    /// <remarks/>
    Error,

    /// <remarks/>
    Warning,

    /// <remarks/>
    Info,
}
