/*
 * Provides strict type checks for loosely typed JSON values and the data contract for a
 * device-login request. The two Require helpers accept only a boxed int or long, or a boxed bool,
 * and otherwise throw a SerializationException that names the member. CreateDeviceLoginRequest
 * maps four string properties to snake_case JSON names.
 */
using System.Runtime.Serialization;

namespace EvviRa.MerchantTerminal.Contracts
{
    internal static class StrictJsonPrimitives
    {
        /// <summary>
        /// A boxed int widens to long. A boxed double such as 3.0, a string or null all fall
        /// through to the throw.
        /// </summary>
        public static long RequireInt64(object value, string memberName)
        {
            if (value is int)
            {
                return (int)value;
            }
            if (value is long)
            {
                return (long)value;
            }
            throw new SerializationException(memberName + " must be a JSON integer.");
        }

        public static bool RequireBoolean(object value, string memberName)
        {
            if (value is bool)
            {
                return (bool)value;
            }
            throw new SerializationException(memberName + " must be a JSON boolean.");
        }
    }

    [DataContract]
    public sealed class CreateDeviceLoginRequest
    {
        [DataMember(Name = "device_id")]
        public string DeviceId { get; set; }

        [DataMember(Name = "device_name")]
        public string DeviceName { get; set; }

        [DataMember(Name = "device_type")]
        public string DeviceType { get; set; }

        [DataMember(Name = "app_channel")]
        public string AppChannel { get; set; }
    }
}
