/*
 * Geo fence section of a flasher configuration, holding an enable flag plus strings for fence id,
 * file id, title, file name, version, customer description, CRC32 value and token.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend
{
    public class BackendGeoFenceConfigType
    {
        /// <summary>
        /// A missing key leaves this flag false and leaves each missing string null, not empty.
        /// </summary>
        [JsonPropertyName("geo_fence")]
        public bool GeoFence { get; set; }
        [JsonPropertyName("geo_file_id")]
        public string GeoFileId { get; set; }
        [JsonPropertyName("geo_fence_id")]
        public string GeoFenceId { get; set; }
        [JsonPropertyName("geo_title")]
        public string GeoTitle { get; set; }
        [JsonPropertyName("geo_file_name")]
        public string GeoFileName { get; set; }
        [JsonPropertyName("geo_file_version")]
        public string GeoFileVersion { get; set; }
        [JsonPropertyName("geo_customer_description")]
        public string GeoCustomerDescription { get; set; }
        [JsonPropertyName("geo_crc32")]
        public string GeoCrc32 { get; set; }
        [JsonPropertyName("geo_token")]
        public string GeoToken { get; set; }
    }
}
