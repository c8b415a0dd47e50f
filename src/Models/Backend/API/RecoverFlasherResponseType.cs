/*
 * Binds a flasher recovery reply whose "response" object gives only the flasher serial and brand.
 * CustomerRecoverDataType uses the same two keys and adds status and attempts.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API
{
    class RecoverFlasherResponseType
    {
        public class RecoverDataType
        {
            [JsonPropertyName("flasher")]
            public string? FlasherSerial { get; set; }
            [JsonPropertyName("brand")]
            public string? FlasherBrand { get; set; }
        }
        [JsonPropertyName("response")]
        public RecoverDataType? RecoveryData { get; set; }
        [JsonPropertyName("script_information")]
        public ScriptInformationResponseType? ScriptInformation { get; set; }
        public ErrorResponseType? ErrorResponse { get; set; }
    }
}
