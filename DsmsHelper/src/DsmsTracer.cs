namespace DsmsHelper
{
  using LoggerInterface;

  /// <summary>
  /// The helper compiles into the storage helper library and logs through its logger.
  /// </summary>
  internal static class DsmsTracer
  {
    internal static ILoggerInterface Trace
    {
      get { return AzureStorageHelpers.AzureStorageHelperLibrary.Trace; }
    }

    /// <summary>
    /// Log context that the secret update callback, which runs on the client's thread, takes on.
    /// </summary>
    internal static string SerializedLogContext { get; set; }
  }
}
