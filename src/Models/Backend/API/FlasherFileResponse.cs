/*
 * Binds a single flash file reply with access flags, the BackendFlashFileType under "response",
 * five optional debug strings, script information and an error object bound by property name.
 */
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API
{
    class FlasherFileResponse
    {
        /// <summary>
        /// Every field is a nullable string, so a reply without "debug_information", or with only
        /// some of its keys, leaves the missing fields null.
        /// </summary>
        public class DebugInformationType
        {
            [JsonPropertyName("py_input_file")]
            public string? PyInputFile { get; set; }
            [JsonPropertyName("py_output_file")]
            public string? PyOutputFile { get; set; }
            [JsonPropertyName("lzss_input_file")]
            public string? LzssInputFile { get; set; }
            [JsonPropertyName("lzss_output_file")]
            public string? LzssOutputFile { get; set; }
            /// <summary>
            /// The C# name differs from its JSON key, so search by the key text when matching
            /// backend output.
            /// </summary>
            [JsonPropertyName("output_file_to_codeshooter")]
            public string? OutputFileToBTFlasher { get; set; }
        }
        [JsonPropertyName("access")]
        public AccessResponseType? Access { get; set; }
        [JsonPropertyName("response")]
        public BackendFlashFileType? FlashFile { get; set; }
        [JsonPropertyName("debug_information")]
        public DebugInformationType? DebugInformation { get; set; }
        [JsonPropertyName("script_information")]
        public ScriptInformationResponseType? ScriptInformation { get; set; }
        public ErrorResponseType? ErrorResponse { get; set; }

    }
}
