/*
 * Binds a full id configuration: a config string, a j1939 flag, and an array of control unit
 * entries under "cu".
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend
{
    public class BackendFullIdConfigType
    {
        /// <summary>
        /// Each entry holds one controller type, TxAddress and RxAddress as text rather than
        /// numbers, and string arrays for prefixes, requests and keys.
        /// </summary>
        public class FIDControlUnitsType
        {
            [JsonPropertyName("controller_type")]
            public string ControllerType { get; set; }
            [JsonPropertyName("txadr")]
            public string TxAddress { get; set; }
            [JsonPropertyName("rxadr")]
            public string RxAddress { get; set; }
            [JsonPropertyName("txprefix")]
            public string[] TxPrefix { get; set; }
            [JsonPropertyName("rxprefix")]
            public string[] RxPrefix { get; set; }
            [JsonPropertyName("request")]
            public string[] Request { get; set; }
            [JsonPropertyName("key")]
            public string[] Key { get; set; }

        }
        [JsonPropertyName("fidcfg")]
        public string FIdConfig { get; set; }
        [JsonPropertyName("j1939")]
        public bool J1939 { get; set; }
        [JsonPropertyName("cu")]
        public FIDControlUnitsType[] Cus { get; set; }
    }
}
