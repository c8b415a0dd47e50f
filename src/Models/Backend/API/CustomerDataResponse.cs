using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API
{
    /// <summary>
    /// Reply to sending customer data: the data as the server stored it.
    /// </summary>
    public class CustomerDataResponse
    {
        [JsonPropertyName("access")]
        public AccessResponseType? Access { get; set; }
        [JsonPropertyName("response")]
        public BackendCustomerDataType? CustomerData { get; set; }
        [JsonPropertyName("script_information")]
        public ScriptInformationResponseType? ScriptInformation { get; set; }
        public ErrorResponseType? ErrorResponse { get; set; }
    }
}
