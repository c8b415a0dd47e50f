using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend;
/// <summary>
/// The "ecu_backup_data" part of the flasher configuration: whether a backup of the control unit
/// is held for this flasher, whether its VIN is a dummy one, and the backup itself.
/// </summary>
public class BackendEcuBackupDataType
{
    [JsonPropertyName("backup_available")]
    public bool BackupAvailable { get; set; }
    [JsonPropertyName("dummy_vin")]
    public bool DummyVin { get; set; }
    [JsonPropertyName("backup_data")]
    public string? BackupData { get; set; }
}
