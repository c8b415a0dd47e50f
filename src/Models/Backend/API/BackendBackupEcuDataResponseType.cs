using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API
{
    /// <summary>
    /// Reply to an ECU backup sent to the server.
    /// </summary>
    public class BackendBackupEcuDataResponseType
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
