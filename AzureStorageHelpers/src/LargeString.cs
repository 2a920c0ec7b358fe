namespace AzureStorageHelpers
{
    public class LargeString
    {
        /// <summary>
        /// These fields are internal, so they are not read or written as table columns.
        /// </summary>
        internal string BlobName;
        internal string Content;
        internal bool ContentChanged;
        public string AsChanged { get { return Content; } }

        // This property is not for use - it is a placeholder to work around a Microsoft formatting bug in 
        // CloudTableClient.IsPrimitiveEntityType[1] that will cause any class with zero properties to fail.
        // This property should not be considered part of the public API and is subject for removal.
        public string Dummy { get { return null; } set { } }

        public static implicit operator LargeString(string normalString)
        {
            // Any text converted in is flagged as changed, including null.
            return new LargeString { Content = normalString, ContentChanged = true };
        }
        public static implicit operator string(LargeString largeString)
        {
            // A null wrapper converts to null text rather than throwing.
            if (largeString != null)
            {
                return largeString.Content;
            }
            return null;
        }
        public override string ToString()
        {
            return string.Format("LargeString: {0}", Content);
        }
    }
}
