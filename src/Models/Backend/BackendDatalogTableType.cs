using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend;
/// <summary>
/// One row of the server's datalogging table. Its keys are those of AppDatalogTableType, except
/// "unit": the id of its group in "datalog_units" (metric first, then imperial).
/// </summary>
public class BackendDatalogTableType
{
    [JsonPropertyName("unit")]
    public string UnitId { get; set; }

    /// <summary>
    /// Every other key of the row, kept as sent.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Parameters { get; set; } = [];
}
