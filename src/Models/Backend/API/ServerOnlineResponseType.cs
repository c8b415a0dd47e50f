/*
 * Binds a server status reply with server and api strings, a timestamp kept as text, an error
 * object, and minimum app versions grouped per brand.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API
{
    public class ServerOnlineResponseType
    {
        
    /// <summary>
    /// This type is nested inside ServerOnlineResponseType despite its indentation. Each entry
    /// pairs one brand with an array of per-OS version entries.
    /// </summary>
    public class MinVersionType
    {
        /// <summary>
        /// Version, severity and update link are plain strings, so any comparison with the running
        /// app's version needs parsing by the caller.
        /// </summary>
        public class AppVersionType
        {
            [JsonPropertyName("os")]
            public string OS { get; set; }
            [JsonPropertyName("version")]
            public string Version { get; set; }
            [JsonPropertyName("severity")]
            public string Severity { get; set; }
            [JsonPropertyName("update_link")]
            public string Update_Link { get; set; }
        }
        [JsonPropertyName("brand")]
        public string Brand { get; set; }
        [JsonPropertyName("app_version")]
        public AppVersionType[]? AppVersion { get; set; }
    }
        [JsonPropertyName("server")]
        public string Server { get; set; }
        [JsonPropertyName("api")]
        public string API { get; set; }
        [JsonPropertyName("min_version")]
        public MinVersionType[] MinVersion { get; set; }
        [JsonPropertyName("timestamp")]
        public string TimeStamp { get; set; }
        public ErrorResponseType? ErrorResponse { get; set; }
    }
}
