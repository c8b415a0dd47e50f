/*
 * Binds a reply listing BackendDTCType entries under "dtc_list". When that key is absent, DtcList
 * is null rather than an empty list, so callers check it before iterating.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API
{
    class BackendDTCListResponsetype
    {
        [JsonPropertyName("access")]
        public AccessResponseType? Access { get; set; }
        [JsonPropertyName("dtc_list")]
        public List<BackendDTCType> DtcList { get; set; }
        [JsonPropertyName("script_information")]
        public ScriptInformationResponseType ScriptInformation { get; set; }
        public ErrorResponseType? ErrorResponse { get; set; }
    }
}
