using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API
{
    /// <summary>
    /// Which server script answered and when, sent with most replies.
    /// </summary>
    public class ScriptInformationResponseType
    {
        [JsonPropertyName("script")]
        public string? Script { get; set; }
        [JsonPropertyName("timestamp")]
        public string? TimeStamp { get; set; }
    }
}
