/*
 * Converts objects to and from UTF-8 JSON with DataContractJsonSerializer. It also unwraps API
 * replies shaped as {"code":...,"data":...}, turning a missing or nonzero code into an exception
 * and otherwise returning the data.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EvviRa.MerchantTerminal.Serialization
{
    public static class JsonCodec
    {
        /// <summary>
        /// A new serializer is built on each call. UseSimpleDictionaryFormat writes dictionaries as
        /// plain JSON objects instead of arrays of key/value pairs.
        /// </summary>
        private static DataContractJsonSerializer Serializer<T>()
        {
            return new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings
            {
                UseSimpleDictionaryFormat = true
            });
        }

        public static byte[] Serialize<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                Serializer<T>().WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        public static string SerializeToString<T>(T value)
        {
            return Encoding.UTF8.GetString(Serialize(value));
        }

        public static T Deserialize<T>(byte[] utf8Json)
        {
            if (utf8Json == null) throw new ArgumentNullException(nameof(utf8Json));
            using (MemoryStream stream = new MemoryStream(utf8Json, false))
            {
                return (T)Serializer<T>().ReadObject(stream);
            }
        }

        public static T DeserializeApiData<T>(byte[] body)
        {
            ApiEnvelope<T> envelope = Deserialize<ApiEnvelope<T>>(body);
            // Only the code is required: a body such as {"code":0} with no data returns default(T)
            // without an exception.
            if (envelope == null || !envelope.Code.HasValue)
            {
                throw new SerializationException("API envelope code is missing.");
            }
            if (envelope.Code.Value != 0)
            {
                throw new ApiPayloadException(envelope.Code.Value);
            }
            return envelope.Data;
        }
    }

    /// <summary>
    /// EmitDefaultValue false leaves null members out when writing. The stopped_intent and
    /// termination_reason members are read into the envelope, but DeserializeApiData returns only
    /// Data.
    /// </summary>
    [DataContract]
    internal sealed class ApiEnvelope<T>
    {
        [DataMember(Name = "code", EmitDefaultValue = false)] public int? Code { get; set; }
        [DataMember(Name = "data", EmitDefaultValue = false)] public T Data { get; set; }
        [DataMember(Name = "stopped_intent_id", EmitDefaultValue = false)] public object StoppedIntentId { get; set; }
        [DataMember(Name = "stopped_intent_state", EmitDefaultValue = false)] public string StoppedIntentState { get; set; }
        [DataMember(Name = "termination_reason", EmitDefaultValue = false)] public string TerminationReason { get; set; }
    }

    public sealed class ApiPayloadException : Exception
    {
        public ApiPayloadException(int code)
            : base("API answered with code " + code + ".")
        {
            Code = code;
        }

        public int Code { get; }
    }
}
