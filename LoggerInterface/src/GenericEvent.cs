namespace LoggerInterface
{
/// <summary>
/// Numeric values are used as event ids, so new members belong at the end.
/// </summary>
public enum GenericEvent
{
    /// <summary>
    /// Reserved.
    /// </summary>
    Error,

    /// <summary>
    /// Reserved.
    /// </summary>
    Warning,

    /// <summary>
    /// Reserved.
    /// </summary>
    Information,

    /// <summary>
    /// Reserved.
    /// </summary>
    Verbose,

    /// <summary>
    /// A low-level unhandled exception has occurred.
    /// </summary>
    UnhandledException,

    /// <summary>
    /// An instrumented method has been entered.
    /// </summary>
    MethodEntry,

    /// <summary>
    /// An instrumented method has been exited.
    /// </summary>
    MethodExit,

    /// <summary>
    /// An ASSERT fired.
    /// </summary>
    AssertionHit,

    /// <summary>
    /// Reserved.
    /// </summary>
    ContinuationLog,

    /// <summary>
    /// A configuration setting has changed
    /// </summary>
    ConfigurationSettingChange,

    /// <summary>
    /// A configuration setting failed to decrypt
    /// </summary>
    ConfigurationSettingDecryptionFailure,

    /// <summary>
    /// A queue description from tenant metadata service
    /// </summary>
    MonDriverServiceBusQueueDescription,

    /// <summary>
    /// Used by LogException as its event id.
    /// </summary>
    Exception,
}
}
