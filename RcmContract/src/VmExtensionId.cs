namespace RcmContract
{
    /// <summary>
    /// Plain identity of a VM extension; it has no ToString override and no redaction.
    /// </summary>
    public class VmExtensionId
    {
        /// <summary>
        /// ID for the extension publisher.
        /// </summary>
        public string Publisher { get; set; }

        /// <summary>
        /// Type of the extension.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Version of the extension.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// extension name.
        /// </summary>
        public string Name { get; set; }
    }
}
