using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend;
/// <summary>
/// The customer data that the app sends for a flasher, with the customer's acceptance of the
/// privacy policy.
/// </summary>
public class BackendCustomerDataType
{
    [JsonPropertyName("name")]
    public string Name { get; set; }
    [JsonPropertyName("email")]
    public string Email { get; set; }
    [JsonPropertyName("phone")]
    public string? Phone { get; set; }
    [JsonPropertyName("country")]
    public string? Country { get; set; }
    [JsonPropertyName("privacy_policy_accepted")]
    public bool PrivacyPolicyAccepted { get; set; }
}
