using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API
{
    /// <summary>
    /// Reply to a flasher event sent to the server; Stored is true once the server keeps it.
    /// </summary>
    class EventDataResponseType
    {
        [JsonPropertyName("access")]
        public AccessResponseType? Access { get; set; }
        [JsonPropertyName("stored")]
        public bool Stored { get; set; }
        [JsonPropertyName("script_information")]
        public ScriptInformationResponseType? ScriptInformation { get; set; }
        public ErrorResponseType? ErrorResponse { get; set; }
    }
}
