/*
 * Describes one entry of a flash file list as read from JSON, with each property bound to its
 * snake_case key and no logic of its own.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend;
public class BackendFlashFileListType
{
    /// <summary>
    /// The JSON key is id but the property is FileId, so code and JSON use different names for the
    /// same value.
    /// </summary>
    [JsonPropertyName("id")]
    public string FileId { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; }

    [JsonPropertyName("customer_title")]
    public string CustomerTitle { get; set; } = string.Empty;

    [JsonPropertyName("controller_type")]
    public string ControllerType { get; set; }

    [JsonPropertyName("tcm_flash_request")]
    public bool TcmFlashRequest { get; set; }

    [JsonPropertyName("version")]
    public string Version { get; set; }

    /// <summary>
    /// Uploader and Seller are ints here but strings in the detailed flash file type, so with
    /// default serializer options a quoted JSON value for these keys fails to deserialize.
    /// </summary>
    [JsonPropertyName("uploader")]
    public int Uploader { get; set; }

    [JsonPropertyName("seller")]
    public int Seller { get; set; }

    [JsonPropertyName("level")]
    public int Level { get; set; }

    [JsonPropertyName("expire_date")]
    public int ExpireDate { get; set; }

    [JsonPropertyName("max_flash_count")]
    public int MaxFlashCount { get; set; }

    [JsonPropertyName("file_coins")]
    public int FileCoins { get; set; }

    [JsonPropertyName("special_file")]
    public bool SpecialFile { get; set; }

    [JsonPropertyName("option_tags")]
    public string OptionTags { get; set; }

    /// <summary>
    /// Both credential strings default to empty, so an entry without these keys gives empty text
    /// instead of null.
    /// </summary>
    [JsonPropertyName("matched_credentials")]
    public string MatchedCredentials { get; set; } = string.Empty;

    [JsonPropertyName("missing_credentials")]
    public string MissingCredentials { get; set; } = string.Empty;
}
