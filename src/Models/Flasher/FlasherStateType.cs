using System.Text.Json.Serialization;

namespace WelvaNia.Models.Flasher
{
    /// <summary>
    /// The flasher's state as the ABO and FORCE characteristics report it, in JSON.
    /// ConnectionState is the state text ("online", "flashing", "recovering", "Flashing
    /// Successful", "problem"); FlashingStatus tells whether a flash job runs; Progress is in percent.
    /// </summary>
    public class FlasherStateType
    {
        [JsonPropertyName("serial")]
        public string SerialNumber { get; set; }
        [JsonPropertyName("fw")]
        public string FirmwareVersion { get; set; }
        [JsonPropertyName("state")]
        public string ConnectionState { get; set; }
        [JsonPropertyName("flashing")]
        public bool FlashingStatus { get; set; }
        [JsonPropertyName("progress")]
        public int Progress { get; set; }
    }
}
