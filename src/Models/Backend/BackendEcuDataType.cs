/*
 * Carries one ECU record as JSON, with each snake_case key bound to a property through
 * JsonPropertyName so System.Text.Json can read and write it. The properties are plain get/set
 * holders with no checks of their own. A key missing from the input leaves its property at the
 * default: strings end up null, bools false and ints zero.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend;
public class BackendEcuDataType
{

    [JsonPropertyName("id")]
    public string Id { get; set; }
    [JsonPropertyName("vin")]
    public string Vin { get; set; }
    [JsonPropertyName("hw")]
    public string Hw { get; set; }
    [JsonPropertyName("sw1")]
    public string Sw1 { get; set; }
    [JsonPropertyName("sw2")]
    public string Sw2 { get; set; }
    [JsonPropertyName("sw3")]
    public string Sw3 { get; set; }
    [JsonPropertyName("sw4")]
    public string Sw4 { get; set; }
    [JsonPropertyName("sw5")]
    public string Sw5 { get; set; }
    [JsonPropertyName("sw6")]
    public string Sw6 { get; set; }
    [JsonPropertyName("sw7")]
    public string Sw7 { get; set; }
    [JsonPropertyName("sw8")]
    public string Sw8 { get; set; }
    [JsonPropertyName("sw9")]
    public string Sw9 { get; set; }
    [JsonPropertyName("seed")]
    public string Seed { get; set; }
    [JsonPropertyName("seed_5byte")]
    public string Seed_5Byte { get; set; }
    [JsonPropertyName("key_5byte")]
    public string Key_5Byte { get; set; }
    [JsonPropertyName("algo")]
    public string Algo { get; set; }
    [JsonPropertyName("ecu_type")]
    public string EcuType { get; set; }
    [JsonPropertyName("controller_type")]
    public string ControllerType { get; set; }
    [JsonPropertyName("boot")]
    public string Boot { get; set; } = string.Empty;
    [JsonPropertyName("new_dealer_car")]
    public bool NewDealerCar { get; set; }
    [JsonPropertyName("car_accepted")]
    public bool CarAccepted { get; set; }
    [JsonPropertyName("software_numbers_upgraded")]
    public bool SoftwareNumbersUpgraded { get; set; }
    [JsonPropertyName("file_choice")]
    public string FileChoice { get; set; }
    [JsonPropertyName("max_level")]
    public int MaxLevel { get; set; }
    [JsonPropertyName("min_level")]
    public int MinLevel { get; set; }
    /// <summary>
    /// The JSON key is spelled payed_coins, and the attribute must keep that exact spelling or this
    /// count will no longer match incoming JSON.
    /// </summary>
    [JsonPropertyName("payed_coins")]
    public int PayedCoins { get; set; }
}
