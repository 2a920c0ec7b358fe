using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace RcmContract
{
    /// <summary>
    /// JSON helpers for the contracts; also callable as extension methods.
    /// </summary>
    public static class RcmDataContractUtils
    {
        // Properties in name order, so the same content always gives the same text.
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new CustomJsonContractResolvers.OrderedContractResolver(),
            Converters = { new CustomJsonConverters.IPAddressConverter() }
        };

        public static string JsonSerialize<T>(this T obj)
        {
            return JsonConvert.SerializeObject(obj, Settings);
        }

        /// <summary>
        /// Gives default(T) for text that does not parse, unless throwOnError is set.
        /// </summary>
        public static T JsonDeserialize<T>(this string json, bool throwOnError = false)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json, Settings);
            }
            catch (Exception) when (!throwOnError)
            {
                return default(T);
            }
        }

        /// <summary>
        /// JSON form of the object; secretsRemover gets a deep copy to blank secrets on, so the
        /// object itself is left as it is.
        /// </summary>
        public static string RcmSafeToString<T>(this T obj, Func<T, T> secretsRemover = null)
        {
            return JsonSerialize(secretsRemover == null ? obj : secretsRemover(RcmDataContractUtils<T>.RcmDeepClone(obj)));
        }
    }

    public static class RcmDataContractUtils<T>
    {
        public static string Serialize(T obj)
        {
            return RcmDataContractUtils.JsonSerialize(obj);
        }

        public static T RcmDeepClone(T obj)
        {
            return obj == null ? default(T) : RcmDataContractUtils.JsonDeserialize<T>(RcmDataContractUtils.JsonSerialize(obj), true);
        }

        /// <summary>
        /// Copy made from the object's own ToString, whose override leaves its secrets out.
        /// </summary>
        public static T ObjectWithSecretsRemoved(T obj)
        {
            return obj == null ? default(T) : RcmDataContractUtils.JsonDeserialize<T>(obj.ToString(), true);
        }

        public static List<T> ObjectWithSecretsRemoved(List<T> objects)
        {
            return objects?.Select(o => ObjectWithSecretsRemoved(o)).ToList();
        }

        public static Dictionary<string, T> ObjectWithSecretsRemoved(Dictionary<string, T> objects)
        {
            return objects?.ToDictionary(kv => kv.Key, kv => ObjectWithSecretsRemoved(kv.Value));
        }
    }
}
