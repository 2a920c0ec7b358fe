/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace = SRSErrorCodeGenerator.ConstantStrings.EventsXsdNamespace)]
public enum EventCategoryType
{
    /// <remarks/>
    Success,
    
    /// <remarks/>
    [System.Xml.Serialization.XmlEnumAttribute("Failure-OPSActionable-MisConfiguration")]
    FailureOPSActionableMisConfiguration,
    
    /// <remarks/>
    [System.Xml.Serialization.XmlEnumAttribute("Failure-OPSActionable-DependantServiceDown")]
    FailureOPSActionableDependantServiceDown,
    
    /// <remarks/>
    [System.Xml.Serialization.XmlEnumAttribute("Failure-OPSActionable-Others")]
    FailureOPSActionableOthers,
    
    /// <remarks/>
    [System.Xml.Serialization.XmlEnumAttribute("Capacity-OPSActionable")]
    CapacityOPSActionable,
    
    /// <remarks/>
    [System.Xml.Serialization.XmlEnumAttribute("Failure-PGActionable")]
    FailurePGActionable,
    
    /// <remarks/>
    [System.Xml.Serialization.XmlEnumAttribute("Failure-ProbableSupportCall")]
    FailureProbableSupportCall,
    
    /// <remarks/>
    [System.Xml.Serialization.XmlEnumAttribute("Failure-Other")]
    FailureOther,
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace = SRSErrorCodeGenerator.ConstantStrings.EventsXsdNamespace)]
public enum EventLogLevelType {
    
    /// <remarks/>
    Error,
    
    /// <remarks/>
    Warning,
    
    /// <remarks/>
    Information,
    
    /// <remarks/>
    Verbose,
}
