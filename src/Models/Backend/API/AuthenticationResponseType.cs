/*
 * Binds an authentication reply with optional access flags, a nested "response" object of three
 * string keys, and script information. The two non-nullable properties are still null when their
 * keys are absent.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API
{
    class AuthenticationResponseType
    {
        [JsonPropertyName("access")]
        public AccessResponseType? Access { get; set; }
        public class ResponseType
        {
            [JsonPropertyName("key1")]
            public string Key1 { get; set; }
            [JsonPropertyName("key2")]
            public string Key2 { get; set; }
            [JsonPropertyName("realkey")]
            public string RealKey { get; set; }
        }
        [JsonPropertyName("response")]
        public ResponseType Response { get; set; }
        [JsonPropertyName("script_information")]
        public ScriptInformationResponseType ScriptInformation { get; set; }
    }
}
