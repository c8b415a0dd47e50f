/*
 * Binds the reply to an app log upload, which holds only access flags, script information and an
 * error object bound by property name.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API
{
    class BackendAppLogUploadResponseType
    {
        [JsonPropertyName("access")]
        public AccessResponseType? Access { get; set; }
        [JsonPropertyName("script_information")]
        public ScriptInformationResponseType? ScriptInformation { get; set; }
        public ErrorResponseType? ErrorResponse { get; set; }

    }
}
