/*
 * Error details embedded in the replies here. Four fields bind from JSON keys, and the two
 * developer fields bind by property name.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API
{
    public class ErrorResponseType
    {
        [JsonPropertyName("message")]
        public string? ErrorMessage { get; set; }
        [JsonPropertyName("debug_description")]
        public string? DebugDescription { get; set; }
        [JsonPropertyName("identifyer")]
        public string? ErrorIdentifier { get; set; }
        /// <summary>
        /// This is nullable, so a missing or null "attempts" reads as null, unlike the plain uint
        /// in CustomerRecoverDataType, which reads as 0.
        /// </summary>
        [JsonPropertyName("attempts")]
        public uint? Attempts { get; set; }

        public string? DeveloperCode { get; set; }
        public string? DeveloperErrorMessage { get; set; }
    }
}
