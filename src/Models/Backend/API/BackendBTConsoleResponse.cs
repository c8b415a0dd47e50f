/*
 * Binds a console reply carrying access flags, a timing number and a command string.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API
{
    class BackendBTConsoleResponse
    {
        [JsonPropertyName("access")]
        public AccessResponseType? Access { get; set; }
        [JsonPropertyName("timing")]
        public int Timing { get; set; } = 2000;
        [JsonPropertyName("dbgCommand")]
        public string DbgCommand { get; set; } = "";
        public ScriptInformationResponseType? ScriptInformation { get; set; }
        public ErrorResponseType? ErrorResponse { get; set; }
    }
}
