/*
 * Access flags and a creation value that most backend replies here embed under their "access" key;
 * when a key is missing its property reads as false or zero.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API
{
    public class AccessResponseType
    {
        [JsonPropertyName("flasher")]
        public bool Flasher { get; set; }
        [JsonPropertyName("udid")]
        public bool Udid { get; set; }
        [JsonPropertyName("auth")]
        public bool Auth { get; set; }
        [JsonPropertyName("create_date")]
        public int CreateDate { get; set; }
    }
}
