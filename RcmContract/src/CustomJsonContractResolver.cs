using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace RcmContract
{
    /// <summary>
    /// Custom Json converters
    /// </summary>
    public class CustomJsonConverters
    {
        /// <summary>
        /// Converter for IPaddress
        /// </summary>
        public class IPAddressConverter : JsonConverter
        {
            /// <summary>
            /// Serialization mechanism
            /// </summary>
            /// <param name="objectType">objectType param</param>
            /// <returns>Returns value indicating whether objectType is of type IPAddress</returns>
            public override bool CanConvert(System.Type objectType)
            {
                // Only the exact IPAddress type matches; a derived type is not handled by this
                // converter.
                return objectType == typeof(IPAddress);
            }

            /// <summary>
            /// Serialization mechanism
            /// </summary>
            /// <param name="writer">Write object to be serialized</param>
            /// <param name="value">value param</param>
            /// <param name="serializer">serializer param</param>
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteValue(value.ToString());
            }

            /// <summary>
            /// Deserialization mechanism
            /// </summary>
            /// <param name="reader">Read object to be Deserialized</param>
            /// <param name="objectType">objectType param</param>
            /// <param name="existingValue">existingValue param</param>
            /// <param name="serializer">serializer param</param>
            /// <returns>Returns deserialized object</returns>
            public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
            {
                // A null JSON value yields a null address; invalid address text makes Parse throw,
                // so a malformed address fails the whole deserialization.
                if (reader.TokenType == JsonToken.Null)
                {
                    return null;
                }

                return IPAddress.Parse((string)reader.Value);
            }
        }
    }

    /// <summary>
    /// Json converter for order.
    /// </summary>
    public class CustomJsonContractResolvers
    {
        /// <summary>
        /// Order contract resolver.
        /// </summary>
        public class OrderedContractResolver : DefaultContractResolver
        {
            /// <summary>
            /// Create property list.
            /// </summary>
            /// <param name="type">passed type instance.</param>
            /// <param name="memberSerialization">passed memberSerialization instance.</param>
            /// <returns>Returns a list of all the properties defined for a type.</returns>
            protected override IList<JsonProperty> CreateProperties(System.Type type, MemberSerialization memberSerialization)
            {
                // Properties are sorted by name with the default comparer, so the output order
                // does not follow declaration order or any Order setting, and serialized text
                // stays stable for the same content.
                return base.CreateProperties(type, memberSerialization).OrderBy(p => p.PropertyName).ToList();
            }
        }
    }
}
