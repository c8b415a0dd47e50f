/*
 * Binds a geo fence reply whose "response" object carries file id, fence id, title, the file as
 * text, a CRC32 value and a token, all as strings.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API
{
    class GeoFenceResponseType
    {
        /// <summary>
        /// Five of these keys also appear in BackendGeoFenceConfigType. This type adds "geo_file",
        /// while the config type adds a flag, file name, version and customer description.
        /// </summary>
        public class GeoFenceDataType
        {
            [JsonPropertyName("geo_file_id")]
            public string GeoFileId { get; set; }
            [JsonPropertyName("geo_fence_id")]
            public string GeoFenceId { get; set; }
            [JsonPropertyName("geo_title")]
            public string GeoTitle { get; set; }
            [JsonPropertyName("geo_file")]
            public string GeoFile { get; set; }
            [JsonPropertyName("geo_crc32")]
            public string GeoCrc32 { get; set; }
            [JsonPropertyName("geo_token")]
            public string GeoToken { get; set; }
        }
        [JsonPropertyName("access")]
        public AccessResponseType? Access { get; set; }
        /// <summary>
        /// This is not marked nullable, yet it is null when "response" is absent.
        /// </summary>
        [JsonPropertyName("response")]
        public GeoFenceDataType GeoFenceData { get; set; }
        [JsonPropertyName("script_information")]
        public ScriptInformationResponseType? ScriptInformation { get; set; }
        public ErrorResponseType? ErrorResponse { get; set; }

    }
}
