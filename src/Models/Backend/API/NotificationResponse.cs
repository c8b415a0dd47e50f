/*
 * Binds a notification reply with optional access flags and an array of entries, each holding an
 * integer id, text and a shown value.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API
{
    public class NotificationResponse
    {
        public class NotificationContent
        {
            [JsonPropertyName("id")]
            public int Id { get; set; }
            [JsonPropertyName("notification")]
            public string Notification { get; set; }
            /// <summary>
            /// This is typed string, so under default options a JSON true or false here fails to
            /// bind.
            /// </summary>
            [JsonPropertyName("shown")]
            public string Shown { get; set; }
        }
        [JsonPropertyName("access")]
        public AccessResponseType? Access { get; set; }
        [JsonPropertyName("notifications")]
        public NotificationContent[] Notifications { get; set; }
        /// <summary>
        /// This reply has no script information, and the error object binds by property name.
        /// </summary>
        public ErrorResponseType ErrorResponse { get; set; }
    }
}
