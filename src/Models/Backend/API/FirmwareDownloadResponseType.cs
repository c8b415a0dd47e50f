/*
 * Result holder for a firmware download, with a success flag, the bytes if any, and an error code
 * and message.
 */
using Serilog;

namespace WelvaNia.Models.Backend.API
{
    class FirmwareDownloadResponseType
    {
        public bool DownloadResult { get; set; }
        public byte[]? FirmwareData { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
