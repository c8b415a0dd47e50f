/*
 * Binds a datalogging parameter reply with unit rows, BackendDatalogTableType parameter rows,
 * access flags, script information and an error object.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API
{
    class DataloggingParameterResponse
    {
        [JsonPropertyName("access")]
        public AccessResponseType? Access { get; set; }
        /// <summary>
        /// This is an array of lists, so the JSON must be an array of arrays: [[u1,u2],[u3]] yields
        /// two lists, one holding two units and one holding a single unit.
        /// </summary>
        [JsonPropertyName("datalog_units")]
        public List<Datalog_Units>[]? DataLogUnits { get; set; }
        [JsonPropertyName("datalog_parameter")]
        public List<BackendDatalogTableType>? DataLogParameter { get; set; }
        [JsonPropertyName("script_information")]
        public ScriptInformationResponseType? ScriptInformation { get; set; }
        /// <summary>
        /// nameof fixes the key to the exact text "ErrorResponse", which a naming policy does not
        /// rename.
        /// </summary>
        [JsonPropertyName(nameof(ErrorResponse))]
        public ErrorResponseType? ErrorResponse { get; set; }
    }
}
