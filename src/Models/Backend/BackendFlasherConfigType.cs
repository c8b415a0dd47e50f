/*
 * Maps a configuration object received as JSON onto typed properties, binding each snake_case key
 * through JsonPropertyName. The properties typed string? are annotated as nullable. The other
 * strings are declared non-null but still stay null when their key is missing, since the
 * serializer only fills the keys it finds.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend;
public class BackendFlasherConfigType
{

    [JsonPropertyName("lang")]
    public string Language { get; set; }
    [JsonPropertyName("notifications")]
    public bool Notifications { get; set; }
    [JsonPropertyName("dealer_flasher")]
    public bool DealerFlasher { get; set; }
    [JsonPropertyName("last_flashed_file")]
    public string? LastFlashedFile { get; set; }
    /// <summary>
    /// AllowedControllers is read from a JSON array, and an absent key leaves it null rather than
    /// an empty array, so code that iterates it has to check for null first.
    /// </summary>
    [JsonPropertyName("allowed_controllers")]
    public string[] AllowedControllers { get; set; }
    [JsonPropertyName("adjustable_launch_control")]
    public bool AdjustableLaunchControlAvailable { get; set; }
    [JsonPropertyName("datalog")]
    public bool DataloggingFeatureActive { get; set; }
    [JsonPropertyName("last_flashed_file_id")]
    public string? LastFlashedFileId { get; set; }
    [JsonPropertyName("ecu_detect_version")]
    public string EcuDetectVersion { get; set; }
    [JsonPropertyName("bt_debug")]
    public bool BluetoothDebugActive { get; set; }
    [JsonPropertyName("bt_debug_level")]
    public int BluetoothDebugLevel { get; set; }
    [JsonPropertyName("development_server")]
    public bool IsDevelopmentServer { get; set; }
    /// <summary>
    /// LastEventId is unsigned, so a negative JSON number for last_event_id fails to deserialize
    /// instead of wrapping around.
    /// </summary>
    [JsonPropertyName("last_event_id")]
    public uint LastEventId { get; set; }
    [JsonPropertyName("coin_system")]
    public bool CoinSystemActive { get; set; }
    [JsonPropertyName("coins_available")]
    public int CoinsAvailable { get; set; }
    [JsonPropertyName("customer_data")]
    public bool CustomerDataAvailable { get; set; }
    [JsonPropertyName("privacy_policy_accepted")]
    public bool PrivacyPolicyAccepted { get; set; }
    [JsonPropertyName("terms_link")]
    public string? TermsLink { get; set; }
    [JsonPropertyName("privacy_link")]
    public string? PrivacyPolicyLink { get; set; }
    [JsonPropertyName("firmware_version")]
    public string FirmwareVersion { get; set; }
    /// <summary>
    /// Several property names differ widely from their keys, such as UsbFirmwareUpdateOnly for
    /// usb_firmware_update, so search by the JSON key when tracing a field.
    /// </summary>
    [JsonPropertyName("usb_firmware_update")]
    public bool UsbFirmwareUpdateOnly { get; set; }
    [JsonPropertyName("fw_update_tool_url")]
    public string? LinkToUsbFirmwareUpdateTool { get; set; }
    [JsonPropertyName("firmware_link")]
    public string? FirmwareLink { get; set; }
    [JsonPropertyName("reset_rescuemode")]
    public bool ResetRescueMode { get; set; }
    [JsonPropertyName("bluetooth_console_session_key")]
    public string? BTConsoleSessionKey { get; set; }
    [JsonPropertyName("bluetooth_console_url")]
    public string? BTConsoleUrl { get; set; }
}
