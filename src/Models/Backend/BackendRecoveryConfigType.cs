/*
 * Recovery section of a flasher configuration. It holds a force flag plus strings for vehicle id,
 * vin, seed, controller type, ecu, hw, sw1 to sw9, a file id and three controller ids; every value
 * other than the flag is a string.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend
{
    public class BackendRecoveryConfigType
    {
        /// <summary>
        /// This defaults to false when the key is absent.
        /// </summary>
        [JsonPropertyName("force_recovery")]
        public bool ForceRecovery { get; set; }
        [JsonPropertyName("recovery_vehicle_id")]
        public string RecoveryVehicleId { get; set; }
        [JsonPropertyName("recovery_vin")]
        public string RecoveryVin { get; set; }
        /// <summary>
        /// The seed arrives twice as text, once from a hex key and once from a dec key, and nothing
        /// here checks that the two agree.
        /// </summary>
        [JsonPropertyName("recovery_seed_hex")]
        public string RecoverySeedHex { get; set; }
        [JsonPropertyName("recovery_seed_dec")]
        public string RecoverySeedDec { get; set; }
        [JsonPropertyName("recovery_controller_type")]
        public string RecoveryControllerType { get; set; }
        [JsonPropertyName("recovery_ecu")]
        public string RecoveryEcu { get; set; }
        [JsonPropertyName("recovery_hw")]
        public string RecoveryHw { get; set; }
        /// <summary>
        /// These are nine separate properties rather than an array, so code that walks them must
        /// name each one, and a missing key leaves that slot null.
        /// </summary>
        [JsonPropertyName("recovery_sw1")]
        public string RecoverySw1 { get; set; }
        [JsonPropertyName("recovery_sw2")]
        public string RecoverySw2 { get; set; }
        [JsonPropertyName("recovery_sw3")]
        public string RecoverySw3 { get; set; }
        [JsonPropertyName("recovery_sw4")]
        public string RecoverySw4 { get; set; }
        [JsonPropertyName("recovery_sw5")]
        public string RecoverySw5 { get; set; }
        [JsonPropertyName("recovery_sw6")]
        public string RecoverySw6 { get; set; }
        [JsonPropertyName("recovery_sw7")]
        public string RecoverySw7 { get; set; }
        [JsonPropertyName("recovery_sw8")]
        public string RecoverySw8 { get; set; }
        [JsonPropertyName("recovery_sw9")]
        public string RecoverySw9 { get; set; }
        [JsonPropertyName("recovery_file_id")]
        public string RecoveryFileId { get; set; }
        /// <summary>
        /// These three keys use the same names as the ones in CuTableType.Cu_Par.
        /// </summary>
        [JsonPropertyName("controller_detect_id")]
        public string ControllerDetectId { get; set; }
        [JsonPropertyName("controller_parameter_id")]
        public string ControllerParameterId { get; set; }
        [JsonPropertyName("controller_path_id")]
        public string ControllerPathId { get; set; }
    }
}
