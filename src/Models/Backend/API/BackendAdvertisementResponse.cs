/*
 * Binds an advertisement reply with access flags, the ad URL, an integer id and one tags string.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API
{
    class BackendAdvertisementResponse
    {

        [JsonPropertyName("access")]
        public AccessResponseType? Access { get; set; }
        [JsonPropertyName("ad_url")]
        public string? AdvertismentUrl { get; set; }
        [JsonPropertyName("id")]
        public int ID { get; set; }
        [JsonPropertyName("ad_tags")]
        public string? Tags { get; set; }
        public ScriptInformationResponseType? ScriptInformation { get; set; }
        /// <summary>
        /// ScriptInformation and ErrorResponse carry no key attribute, so they bind by their own
        /// property names.
        /// </summary>
        public ErrorResponseType? ErrorResponse { get; set; }
    }
}
