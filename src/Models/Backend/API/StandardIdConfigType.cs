/*
 * Holds one identification configuration read from JSON by System.Text.Json: a few top-level flags
 * and an array of per-controller entries. Each entry is a nested StandardCuType that carries its
 * controller type, addresses, prefixes, requests and keys.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API;

internal class StandardIdConfigType
{
    [JsonPropertyName("fidcfg")]
    public string FullIdConfig { get; set; }

    /// <summary>
    /// The JSON key begins with a digit, which a C# identifier cannot, so the attribute maps it
    /// onto _7DF.
    /// </summary>
    [JsonPropertyName("7DF")]
    public bool _7DF { get; set; }

    [JsonPropertyName("vinonly")]
    public bool VinOnly { get; set; }

    [JsonPropertyName("j1939")]
    public bool J1939 { get; set; }

    [JsonPropertyName("persist")]
    public bool Persist { get; set; }

    [JsonPropertyName("cu")]
    public StandardCuType[] StandardCus { get; set; }

    public class StandardCuType
    {
        [JsonPropertyName("controller_type")]
        public string ControllerType { get; set; }

        [JsonPropertyName("txadr")]
        public string TxAddress { get; set; }

        [JsonPropertyName("rxadr")]
        public string RxAddress { get; set; }

        [JsonPropertyName("txPrefix")]
        public string[] TxPrefix { get; set; }

        [JsonPropertyName("rxPrefix")]
        public string[] RxPrefix { get; set; }

        [JsonPropertyName("request")]
        public string[] Request { get; set; }

        [JsonPropertyName("key")]
        public string[] Key { get; set; }
    }
}
