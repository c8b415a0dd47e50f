/*
 * Binds a data log upload reply with access flags, a status with an error list, the record's id
 * and file id, and script and error objects.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API
{
    class DataLogUploadResponse
    {
        /// <summary>
        /// No property in this type has a key attribute, so each binds by its C# name under the
        /// serializer's naming options.
        /// </summary>
        public AccessResponseType? Access { get; set; }
        public class StatusType
        {
            public string? Status { get; set; }
            public string[]? Errors { get; set; }
        }
        public class ResponseType
        {
            public int Id { get; set; }
            public string? FileId { get; set; }
        }
        public StatusType? Status { get; set; }
        public ResponseType? Response { get; set; }
        public ScriptInformationResponseType? ScriptInformation { get; set; }
        public ErrorResponseType? ErrorResponse { get; set; }
    }
}
