/*
 * One datalog unit row of id, name, factor, offset and adjust point, all typed as string. Under
 * default options a JSON number in any of them fails to bind, and callers parse the text
 * themselves.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API
{
    public class Datalog_Units
    {
        [JsonPropertyName("id")]
        public string DataLogUnitId { get; set; }
        [JsonPropertyName("unitName")]
        public string UnitName { get; set; }
        [JsonPropertyName("u_factor")]
        public string UnitFactor { get; set; }
        [JsonPropertyName("u_offset")]
        public string UnitOffset { get; set; }
        [JsonPropertyName("u_adj_point")]
        public string UnitAdjustPoint { get; set; }
    }
}
