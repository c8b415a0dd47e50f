/*
 * Binds a customer data deletion reply with three strings whose property names repeat their JSON
 * keys, plus script information and an error object bound by property name.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API
{
    public class DeleteCustomerDataResponseType
    {
        [JsonPropertyName("ipf_db_status")]
        public string ipf_db_status { get; set; }
        [JsonPropertyName("ipf_fz_status")]
        public string ipf_fz_status { get; set; }
        [JsonPropertyName("customer_information")]
        public string customer_information { get; set; }
        public ScriptInformationResponseType? ScriptInformation { get; set; }
        public ErrorResponseType? ErrorResponse { get; set; }
    }
}
