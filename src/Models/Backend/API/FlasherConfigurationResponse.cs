/*
 * Bundles the sections a flasher configuration reply may carry: flasher, recovery, standard id,
 * geo fence and ECU backup data. Each is nullable and stays null when its key is absent.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API
{
    class FlasherConfigurationResponse
    {
        [JsonPropertyName("access")]
        public AccessResponseType? Access { get; set; }
        /// <summary>
        /// The generic "response" key carries the flasher configuration itself.
        /// </summary>
        [JsonPropertyName("response")]
        public BackendFlasherConfigType? FlasherConfig { get; set; }
        [JsonPropertyName("recovery")]
        public BackendRecoveryConfigType? RecoveryConfig { get; set; }
        [JsonPropertyName("fidcfg")]
        public StandardIdConfigType? StandFullIdConfig { get; set; }
        [JsonPropertyName("geo_fence")]
        public BackendGeoFenceConfigType? GeoFenceConfig { get; set; }
        [JsonPropertyName("ecu_backup_data")]
        public BackendEcuBackupDataType? EcuBackupData { get; set; }
        [JsonPropertyName("script_information")]
        public ScriptInformationResponseType? ScriptInformation { get; set; }
        public ErrorResponseType? ErrorResponse { get; set; }
    }
}
