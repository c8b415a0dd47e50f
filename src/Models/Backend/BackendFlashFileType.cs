/*
 * Holds the full record of one flash file as exchanged in JSON, with each snake_case key bound to
 * a property by JsonPropertyName. Besides the descriptive fields it shares with the list entry, it
 * carries nine numbered software slots, seed and key strings, a hash, the file content as a
 * string, and pre and post instruction texts. Nothing here checks or transforms values, so absent
 * keys leave strings null, bools false and ints zero.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend;
public class BackendFlashFileType
{

    [JsonPropertyName("id")]
    public string Id { get; set; }
    [JsonPropertyName("hw")]
    public string Hw { get; set; }
    [JsonPropertyName("customer_title")]
    public string CustomerTitle { get; set; }
    [JsonPropertyName("customer_description")]
    public string CustomerDescription { get; set; }
    [JsonPropertyName("controller_type")]
    public string ControllerType { get; set; }
    [JsonPropertyName("tcm_flash_request")]
    public bool TcmFlashRequest { get; set; }
    [JsonPropertyName("version")]
    public string Version { get; set; }
    /// <summary>
    /// Sw1 through Sw9 are separate properties, each tied to its own numbered key, so a tenth slot
    /// would need both a new property and a new attribute.
    /// </summary>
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
    [JsonPropertyName("seed_5byte")]
    public string Seed_5Byte { get; set; }
    [JsonPropertyName("key_5byte")]
    public string Key_5Byte { get; set; }
    [JsonPropertyName("seed")]
    public string Seed { get; set; }
    [JsonPropertyName("key")]
    public string Key { get; set; }
    [JsonPropertyName("ecu_type")]
    public string EcuType { get; set; }
    [JsonPropertyName("uploader")]
    public string Uploader { get; set; }
    [JsonPropertyName("seller")]
    public string Seller { get; set; }
    [JsonPropertyName("hash")]
    public string Hash { get; set; }
    [JsonPropertyName("file")]
    public string File { get; set; }
    [JsonPropertyName("lzss")]
    public bool Lzss { get; set; }
    [JsonPropertyName("python_encryption")]
    public string PythonEncryption { get; set; }
    [JsonPropertyName("file_tags")]
    public string FileTags { get; set; }
    /// <summary>
    /// The JSON keys pre_instructions and post_instructions are shorter than these property names,
    /// so search by key when tracing the data.
    /// </summary>
    [JsonPropertyName("pre_instructions")]
    public string PreProgrammingInstructions { get; set; }
    [JsonPropertyName("post_instructions")]
    public string PostProgrammingInstructions { get; set; }
    /// <summary>
    /// Timestamp and ExpireDate are 32-bit ints, so a JSON number outside the int range, or one
    /// with a fractional part, makes deserialization throw.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public int Timestamp { get; set; }
    [JsonPropertyName("expire_date")]
    public int ExpireDate { get; set; }
    [JsonPropertyName("max_flash_count")]
    public int MaxFlashCount { get; set; }
    [JsonPropertyName("file_coins")]
    public int FileCoins { get; set; }

}
