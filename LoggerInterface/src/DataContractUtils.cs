namespace LoggerInterface
{
    using System.IO;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// Utility methods for using DataContract based serialization in a .Net Core assembly.
    /// </summary>
    /// <typeparam name="T">The root type of the DataContract class.</typeparam>
    internal static class DataContractUtils<T>
    {
        /// <summary>
        /// Serialize a DataContract based object to xml text
        /// </summary>
        /// <param name="obj">DataContract object to serialize</param>
        /// <returns>Serialized xml text</returns>
        public static string Serialize(T obj)
        {
            // A new serializer is built on every call, so nothing is shared between threads or
            // types.
            DataContractSerializer contractSerializer = new DataContractSerializer(typeof(T));

            string serializedObject;

            StringWriter stringWriter = null;
            try
            {
                stringWriter = new StringWriter();

                using (XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter))
                {
                    xmlTextWriter.Formatting = Formatting.Indented;

                    contractSerializer.WriteObject(xmlTextWriter, obj);

                    xmlTextWriter.Flush();

                    // The text is read inside the using block, after Flush, so every buffered byte
                    // of the XML is in the StringWriter.
                    serializedObject = stringWriter.ToString();
                }
            }
            finally
            {
                if (stringWriter != null)
                    stringWriter.Close();
            }

            return serializedObject;
        }

        /// <summary>
        /// Deserialize xml to a DataContract based object
        /// </summary>
        /// <param name="xmlString">input xml string</param>
        /// <returns>Returns the serialized object.</returns>
        public static T Deserialize(string xmlString)
        {
            T obj;
            using (var stream = new MemoryStream())
            {
                // The string is encoded as UTF-8 so the serializer's default reader can decode it.
                byte[] data = Encoding.UTF8.GetBytes(xmlString);
                stream.Write(data, 0, data.Length);
                // Rewind to the start, or ReadObject would read nothing.
                stream.Position = 0;

                DataContractSerializer xmlSerializer = new DataContractSerializer(typeof(T));
                // Throws if the XML does not describe a T; callers such as SetLogContext pass that
                // failure on.
                obj = (T)xmlSerializer.ReadObject(stream);
            }

            return obj;
        }
    }
}
