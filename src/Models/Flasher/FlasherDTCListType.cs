using System.Text.Json.Serialization;

namespace WelvaNia.Models.Flasher
{
    /// <summary>
    /// The fault codes that the flasher read for one protocol.
    /// </summary>
    public class FlasherDTCListType
    {
        [JsonPropertyName("protocol")]
        public string Protocol { get; set; }
        [JsonPropertyName("dtc")]
        public List<string> DTCs { get; set; } = [];
    }
}
