// Part of the STAND-IN for the maker's backend server (see BackendStandIn.cs): the endpoint paths
// that it serves.
namespace BackendSimulator;

/// <summary>
/// The backend's endpoint paths and the authentication header, written as the app's
/// BackendService (src/Services/Backend/BackendService.cs) writes them.
/// </summary>
public static class BackendPaths
{
    public const string AuthenticationHeader = "X-Auth-Key";

    /// <summary>
    /// GetDtcDescription sends the fault codes as one string joined by this separator.
    /// </summary>
    public const string DtcSeparator = ",";

    public const string ServerStatus = "/api/v1/status";
    public const string Authentication = "/api/v1/auth";
    public const string FlasherConfiguration = "/api/v1/flasher/configuration";
    public const string CustomerData = "/api/v1/flasher/customer";
    public const string DeleteCustomerData = "/api/v1/flasher/customer/delete";
    public const string Notifications = "/api/v1/flasher/notifications";
    public const string AcknowledgeNotification = "/api/v1/flasher/notifications/acknowledge";
    public const string EventData = "/api/v1/flasher/events";
    public const string BTDebugConsole = "/api/v1/flasher/console";
    public const string FullId = "/api/v1/vehicle/fullid";
    public const string DtcDescription = "/api/v1/vehicle/dtc";
    public const string DataloggingTable = "/api/v1/vehicle/datalog";
    public const string BackupEcuData = "/api/v1/vehicle/backup";
    public const string FileList = "/api/v1/files/list";
    public const string FlasherFile = "/api/v1/files/file";
    public const string RescueFile = "/api/v1/files/rescue";
    public const string AppLogUpload = "/api/v1/app/log";
    public const string Advertisements = "/api/v1/app/advertisements";

    // Addresses the stand-in hands out, built from its own base address.
    public const string Firmware = "/firmware";
    public const string AdPage = "/ads";
    public const string ConsoleWebSocket = "/ws/console";
}
