using System.Text.Json.Serialization;

namespace WelvaNia.Models.Common
{
    /// <summary>
    /// An event stored on the flasher: EventId (4 bytes) and EventSubId (2 bytes) name it, Content
    /// is what happened and Timestamp when (Unix seconds of the flasher's clock).
    /// </summary>
    public class CommonEventDataType
    {
        [JsonPropertyName("id")]
        public uint EventId { get; set; }
        [JsonPropertyName("sub")]
        public ushort EventSubId { get; set; }
        [JsonPropertyName("time")]
        public uint Timestamp { get; set; }
        [JsonPropertyName("content")]
        public string Content { get; set; }
    }
}
