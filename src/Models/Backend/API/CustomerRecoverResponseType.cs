/*
 * Binds a customer recovery reply whose "response" object gives a flasher serial, brand, status
 * text and attempt count, plus script information and an error object.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API
{
    class CustomerRecoverResponseType
    {
        internal class CustomerRecoverDataType
        {
            [JsonPropertyName("flasher")]
            public string? FlasherSerial { get; set; }
            [JsonPropertyName("brand")]
            public string? FlasherBrand { get; set; }
            [JsonPropertyName("status")]
            public string? Status { get; set; }
            /// <summary>
            /// Attempts is an unsigned int, so a missing key reads as 0 and a negative JSON number
            /// such as -1 fails to bind.
            /// </summary>
            [JsonPropertyName("attempts")]
            public uint Attempts { get; set; }
        }
        [JsonPropertyName("response")]
        public CustomerRecoverDataType? CustomerRecoverData { get; set; }
        [JsonPropertyName("script_information")]
        public ScriptInformationResponseType? ScriptInformation { get; set; }
        public ErrorResponseType? ErrorResponse { get; set; }
    }
}
