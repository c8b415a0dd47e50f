/*
 * Binds a flash file list reply with access flags, ECU data, the matching files, further available
 * files, options and script information.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API
{
    public class FlasherFileListResponse
    {
        [JsonPropertyName("access")]
        public AccessResponseType Access { get; set; }
        [JsonPropertyName("ecu_data")]
        public BackendEcuDataType EcuData { get; set; }
        [JsonPropertyName("files")]
        public BackendFlashFileListType[] Files { get; set; }
        [JsonPropertyName("also_available_files")]
        public BackendFlashFileListType[] AlsoAvailableFiles { get; set; }
        /// <summary>
        /// System.Text.Json returns elements typed object as JsonElement values, so callers check
        /// each one's kind before reading it.
        /// </summary>
        [JsonPropertyName("options")]
        public Object[] Options { get; set; }
        [JsonPropertyName("script_information")]
        public ScriptInformationResponseType ScriptInformation { get; set; }
        public ErrorResponseType ErrorResponse { get; set; }

    }
}
