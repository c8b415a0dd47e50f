/*
 * Binds a control unit table made of three arrays under "cu_par", "recovery_par" and
 * "datalog_par", each holding rows of a nested type. A missing key leaves its array null.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend
{
    public class CuTableType
    {

        /// <summary>
        /// Each row holds three controller ids plus controller type, ecu type, hw, can speed,
        /// protocol, seed level and flash sequence, all strings, so callers parse numeric fields
        /// such as can speed themselves.
        /// </summary>
        public class Cu_Par
        {
            [JsonPropertyName("controller_detect_id")]
            public string ControllerDetectId { get; set; }
            [JsonPropertyName("controller_path_id")]
            public string ControllerPathId { get; set; }
            [JsonPropertyName("controller_parameter_id")]
            public string ControllerParameterId { get; set; }
            [JsonPropertyName("controller_type")]
            public string ControllerType { get; set; }
            [JsonPropertyName("ecu_type")]
            public string EcuType { get; set; }
            [JsonPropertyName("hw")]
            public string HW { get; set; }
            [JsonPropertyName("canspeed")]
            public string CanSpeed { get; set; }
            [JsonPropertyName("protocol")]
            public string Protocol { get; set; }
            [JsonPropertyName("seed_level")]
            public string SeedLevel { get; set; }
            [JsonPropertyName("flash_sequence")]
            public string FlashSequence { get; set; }
        }
        /// <summary>
        /// Recovery parameters for can, com, ctrl, ecu, speed and type, all kept as strings.
        /// </summary>
        public class Recovery_Par
        {
            [JsonPropertyName("recovery_par_can")]
            public string RecoveryParCan { get; set; }
            [JsonPropertyName("recovery_par_com")]
            public string RecoveryParCom { get; set; }
            [JsonPropertyName("recovery_par_ctrl")]
            public string RecoveryParCtrl { get; set; }
            [JsonPropertyName("recovery_par_ecu")]
            public string RecoveryParEcu { get; set; }
            [JsonPropertyName("recovery_par_speed")]
            public string RecoveryParSpeed { get; set; }
            [JsonPropertyName("recovery_par_type")]
            public string RecoveryParType { get; set; }
        }
        /// <summary>
        /// The two flags read as false when absent, and the four strings are keyed by suffixes 0,
        /// 20, 40 and 60.
        /// </summary>
        public class Datalog_Par
        {
            [JsonPropertyName("sae_supp")]
            public bool SaeSupp { get; set; }
            [JsonPropertyName("sae_req_add")]
            public string SaeReqAdd { get; set; }
            [JsonPropertyName("fastmode")]
            public bool Fastmode { get; set; }
            [JsonPropertyName("app_sae_std_vsbl_0")]
            public string AppSaeStdVsb0 { get; set; }
            [JsonPropertyName("app_sae_std_vsb_20")]
            public string AppSaeStdVsb20 { get; set; }
            [JsonPropertyName("app_sae_std_vsb_40")]
            public string AppSaeStdVsb40 { get; set; }
            [JsonPropertyName("app_sae_std_vsb_60")]
            public string AppSaeStdVsb60 { get; set; }
        }

        /// <summary>
        /// Rows arrive as separate arrays, and nothing in this type links a CuPar row to a
        /// RecoveryPar or DataLogPar row by index or id.
        /// </summary>
        [JsonPropertyName("cu_par")]
        public Cu_Par[] CuPar { get; set; }
        [JsonPropertyName("recovery_par")]
        public Recovery_Par[] RecoveryPar { get; set; }
        [JsonPropertyName("datalog_par")]
        public Datalog_Par[] DataLogPar { get; set; }   
    }
}
