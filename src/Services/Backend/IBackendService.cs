/*
 * Declares the asynchronous calls the app makes to its backend server. They cover API status,
 * authentication, flasher configuration, firmware download, customer data, vehicle full-ID lookup,
 * flash and rescue files, DTC descriptions, notifications, event data, datalogging tables, ECU
 * backups, debug console output, log uploads and advertisements. Nearly every call identifies the
 * caller by flasher number and UUID, and most also send the application version. Results come back
 * as a Tuple of a bool and a typed response; DownloadFirmwareFile is the only one that returns its
 * response type directly.
 */
using WelvaNia.Models.Backend;
using WelvaNia.Models.Backend.API;
using WelvaNia.Models.Common;
using WelvaNia.Models.Flasher;

namespace WelvaNia.Services.Backend
{

    /// <summary>
    /// The Interface for the backend service
    /// </summary>
    internal interface IBackendService
    {
        /// <summary>
        /// Takes no parameters, unlike every other call in this interface.
        /// </summary>
        public Task<Tuple<bool, ServerOnlineResponseType>> GetServerApiStatus();

        public Task<Tuple<bool, ErrorResponseType>> RequestAuthentication(string strFlasherNumber, string UUID);

        /// <summary>
        /// Sends the firmware version, app version and platform string along with the flasher
        /// identity.
        /// </summary>
        public Task<Tuple<bool, FlasherConfigurationResponse>> GetFlasherConfiguration(string strFlasherNumber, string strUUID, string strFlasherFirmwareVersion, string strApplicationVersion, string platform);
        /// <summary>
        /// Identifies the firmware by both an id and a link, and unlike the other calls sends no
        /// flasher number or UUID.
        /// </summary>
        public Task<FirmwareDownloadResponseType> DownloadFirmwareFile(string strFirmwareId, string strFirmwareLink);

        public Task<Tuple<bool, CustomerDataResponse>> SendCustomerData(string strFlasherNumber, string strUUID, BackendCustomerDataType stCustomerData);
        /// <summary>
        /// confirmed defaults to false, so a caller must pass true explicitly to send a confirmed
        /// deletion.
        /// </summary>
        public Task<Tuple<bool, DeleteCustomerDataResponseType>> DeleteCustomerData(string strFlasherNumber, string strUUID, bool confirmed = false);

        /// <summary>
        /// Looks up a vehicle configuration by VIN and controller type; it returns the same
        /// VehicleConfigResponseType that IDiagnosticDataService.PollSupportedDataloggingItems
        /// takes.
        /// </summary>
        public Task<Tuple<bool, VehicleConfigResponseType>> GetFullId(string    strFlasherNumber,
                                                                      string    strUUID,
                                                                      string    strFlasherVin,
                                                                      string    strControllerType);


        /// <summary>
        /// Takes FlasherFullIdType.ControllerFullIdType, which is nested in the FlasherFullIdType
        /// that IBleServiceShiny.ReadFullIdData returns, so controller data read from the flasher
        /// matches this parameter type.
        /// </summary>
        public Task<Tuple<bool, FlasherFileListResponse>> GetFlasherFileList(   string                                          strFlasherNumber,
                                                                                string                                          strUUID,
                                                                                string                                          strApplicationVersion,
                                                                                FlasherFullIdType.ControllerFullIdType   stFlasherEcuData);
        /// <summary>
        /// Unlike the file list call, this takes the ECU data as BackendEcuDataType, together with
        /// a flash file id and a CuTableType parameter.
        /// </summary>
        public Task<Tuple<bool, FlasherFileResponse>> GetFlasherFile(   string                  strFlasherNumber,
                                                                        string                  strUUID,
                                                                        string                  strApplicationVersion,
                                                                        BackendEcuDataType      stFlasherEcuData,
                                                                        string                  strFlashFileId,
                                                                        CuTableType             cupar);

        /// <summary>
        /// Rescue files are requested with a BackendRecoveryConfigType instead of ECU data, and
        /// they return the same FlasherFileResponse as normal flash files.
        /// </summary>
        public Task<Tuple<bool, FlasherFileResponse>> GetFlasherRescueFile(   string                       strFlasherNumber,
                                                                              string                       strUUID,
                                                                              string                       strApplicationVersion,
                                                                              BackendRecoveryConfigType    stFlasherRecoveryEcuData,
                                                                              string                       strFlashFileId);



        /// <summary>
        /// The DTC list is sent as a single string, together with the VIN.
        /// </summary>
        public Task<Tuple<bool, BackendDTCListResponsetype>> GetDtcDescription( string strFlasherNumber,
                                                                                string strUUID,
                                                                                string strApplicationVersion,
                                                                                string strFlasherVin,
                                                                                string stDTClist);

        public Task<Tuple<bool, NotificationResponse>>      GetFlasherNotifications(string strFlasherNumber, string strUUID);
        /// <summary>
        /// Takes the notification id as a string and returns the shared ErrorResponseType, as
        /// RequestAuthentication does.
        /// </summary>
        public Task<Tuple<bool, ErrorResponseType>>         AcknowledgeNotification(string strFlasherNumber, string strUUID, string strNotificationId);


        /// <summary>
        /// Sends one CommonEventDataType, the same type that IBleServiceShiny publishes on
        /// FlasherEventSubject and passes to DeleteFlasherEvent.
        /// </summary>
        public Task<Tuple<bool, EventDataResponseType>> SendFlasherEventData(   string              strFlasherNumber,
                                                                                string              strUUID,
                                                                                string              strApplicationVersion,
                                                                                CommonEventDataType stCommonEventData);

        /// <summary>
        /// Requests a datalogging table for one controller, using the same nested full-ID type as
        /// GetFlasherFileList.
        /// </summary>
        public Task<Tuple<bool, DataloggingParameterResponse>> RequestDataloggingTable( string                                      strFlasherNumber,
                                                                                        string                                      strUUID,
                                                                                        string                                      strApplicationVersion,
                                                                                        FlasherFullIdType.ControllerFullIdType      stFlasherEcuData);

        /// <summary>
        /// The backup is passed as JSON text that is already serialized, with the restored flag
        /// sent alongside it.
        /// </summary>
        public Task<Tuple<bool, BackendBackupEcuDataResponseType>> SendBackupEcuData(   string              strFlasherNumber,
                                                                                        string              strUUID,
                                                                                        string              strApplicationVersion,
                                                                                        string              strFlasherVin,
                                                                                        string              strjsonbackupdata,
                                                                                        bool                restored);

        /// <summary>
        /// Identifies the device by serialNumber and also sends the firmware version and platform
        /// with the debug output text.
        /// </summary>
        public Task<Tuple<bool, BackendBTConsoleResponse>> SendBTDebugConsole ( string serialNumber,
                                                                                string strUUID,
                                                                                string firmwareVersion,
                                                                                string strApplicationVersion,
                                                                                string platform,
                                                                                string dbgoutput);

        /// <summary>
        /// Both the log date and the log content are passed as strings.
        /// </summary>
        public Task<Tuple<bool, BackendAppLogUploadResponseType>> UploadAppLogFile(  string              strFlasherNumber,
                                                                                string              strUUID,
                                                                                string              strApplicationVersion,
                                                                                string              date,
                                                                                string              logContent);

        /// <summary>
        /// tags is optional and defaults to an empty string.
        /// </summary>
        public Task<Tuple<bool,BackendAdvertisementResponse>> GetAdvertisements(string strFlasherNumber, string strUUID, string tags = "");


    }
}
