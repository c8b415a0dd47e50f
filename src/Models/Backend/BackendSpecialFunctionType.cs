using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend;
/// <summary>
/// A special function that the vehicle offers.
/// </summary>
public class BackendSpecialFunctionType
{
    [JsonPropertyName("id")]
    public string Id { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; }
}
