namespace LoggerInterface
{
    using System.Diagnostics.Tracing;

    /// <summary>
    /// Base class for Shoebox event properties (that would describe the payload of a Shoebox event)
    /// </summary>
    public abstract class ShoeboxEventPropertiesBase
   {
        /// <summary>
        /// Settable only by subclasses, so each payload type declares its own version.
        /// </summary>
        public string version { get; protected set; }

        /// <summary>
        /// Called only when the event has no properties yet and a log context exists, just before
        /// serialization.
        /// </summary>
        public abstract void SetLogContextInformation(IShoeboxLogContext logContext);
    }
}
