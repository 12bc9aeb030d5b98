/*
 * Declares a serializable envelope holding a version number, a payload string and a SHA-256 string
 * under lowercase contract names.
 */
using System.Runtime.Serialization;

namespace EvviRa.MerchantTerminal.Persistence
{
    [DataContract]
    internal sealed class IntegrityEnvelope
    {
        [DataMember(Name = "version")] public int Version { get; set; }
        [DataMember(Name = "payload")] public string Payload { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
    }
}
