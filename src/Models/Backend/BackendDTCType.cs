using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend;
/// <summary>
/// A fault code with the server's description; Known is false for a code the server doesn't know.
/// </summary>
public class BackendDTCType
{
    [JsonPropertyName("dtc")]
    public string Code { get; set; }
    [JsonPropertyName("description")]
    public string Description { get; set; }
    [JsonPropertyName("known")]
    public bool Known { get; set; }
}
