using System.Text.Json.Serialization;

namespace WelvaNia.Models.Flasher
{
    /// <summary>
    /// The full ID of the vehicle as the flasher reads it: the VIN and the answers of its control
    /// units. CuResponses stays null when the flasher holds no control-unit answers yet.
    /// </summary>
    public class FlasherFullIdType
    {
        /// <summary>
        /// One control unit's answer to the full-ID requests.
        /// </summary>
        public class ControllerFullIdType
        {
            [JsonPropertyName("controller_type")]
            public string ControllerType { get; set; }
            [JsonPropertyName("ecu_type")]
            public string EcuType { get; set; }
            [JsonPropertyName("hw")]
            public string Hw { get; set; }
            [JsonPropertyName("sw1")]
            public string Sw1 { get; set; }
        }

        [JsonPropertyName("vin")]
        public string Vin { get; set; }
        [JsonPropertyName("cu")]
        public List<ControllerFullIdType>? CuResponses { get; set; }
    }
}
