/*
 * Data contract for responses that carry only optional status, result and outcome strings; null
 * members are omitted when serialized.
 */
using System.Runtime.Serialization;

namespace EvviRa.MerchantTerminal.Networking {
    [DataContract] public sealed class EmptyResult {
        [DataMember(Name = "status", EmitDefaultValue = false)] public string Status { get; set; }
        [DataMember(Name = "result", EmitDefaultValue = false)] public string OperationResult { get; set; }
        [DataMember(Name = "outcome", EmitDefaultValue = false)] public string OperationOutcome { get; set; }
    }
}
