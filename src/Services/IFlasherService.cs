/*
 * Declares the contract of the service that drives a flasher device: scanning and connecting,
 * reading its identity and configuration, flashing and recovering control units, diagnostics,
 * custom CAN traffic, datalogging and backend calls. State, message and LED updates flow out
 * through subjects and events. Long operations return observables of UIControlElementsType and
 * take a ContinueSubject from the caller. Unit here is the reactive Unit through an alias, because
 * WelvaNia.Models.App, which is also imported, defines its own Unit class.
 */
using WelvaNia.Models;
using WelvaNia.Models.App;
using WelvaNia.Models.Backend;
using WelvaNia.Models.Backend.API;
using WelvaNia.Models.Flasher;
using WelvaNia.Services.Public;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Subjects;
using Unit = System.Reactive.Unit;

namespace WelvaNia.Services
{
    public interface IFlasherService
    {
        // Business logics
        SpecialFunctionsService SpecialFunctionsService { get; }
        IDeviceInfoService Deviceinfoservice { get; }
        IDatabaseService DataBaseService { get; }
        IErrorHandler ErrorHandler { get; }

        /// <summary>
        /// ISubject lets the implementation push values while callers subscribe to the same stream.
        /// </summary>
        ISubject<FlasherStateType> FlasherStateSubject { get; }
        ISubject<string> FlasherMsgSubject { get; }
        ISubject<string> FlasherLEDSubject { get; }

        event EventHandler FlasherConnectionLost;
        event EventHandler FlasherDisconnected;
        event EventHandler SpecialFunctionListChanged;

        /// <summary>
        /// ObservableCollection raises change notifications on additions and removals, so a list
        /// bound to it follows them.
        /// </summary>
        ObservableCollection<FlasherBleDeviceShinyType> FlasherBleDevices { get; }

        Task StartScanning();
        void StopScanning();
        /// <summary>
        /// Returns the outcome as a FlasherErrorType value rather than a bool.
        /// </summary>
        Task<FlasherErrorType> ConnectToFlasher(FlasherBleDeviceShinyType FlasherBleDevice);
        Task ExecuteFirmwareUpdate(IProgress<double> UpdateProgress);

        BackendFlasherConfigType FlasherConfiguration { get; }
        FlasherStateType FlasherState { get; }
        FlasherFullIdType FullIdData { get; }
        VehicleConfigResponseType VehicleConfig { get; }
        List<FlasherFileListResponse> FileLists { get; }
        /// <summary>
        /// BindingList raises its own ListChanged on edits, separate from the
        /// SpecialFunctionListChanged event.
        /// </summary>
        BindingList<BackendSpecialFunctionType> Special_func_list { get; }

        Task DisconnectFromFlasherBleDevice();
        Task ReadFullIdData();
        /// <summary>
        /// These backend calls return a Tuple pairing a bool in Item1 with the response object in
        /// Item2.
        /// </summary>
        Task<Tuple<bool, ServerOnlineResponseType>> GetServerApiStatus();
        Task<Tuple<bool, CustomerDataResponse>> SendCustomerData(BackendCustomerDataType stCustomerData);
        /// <summary>
        /// delete_confirmed defaults to false, so a bare call passes no confirmation.
        /// </summary>
        Task<Tuple<bool, DeleteCustomerDataResponseType>> DeleteCustomerData(bool delete_confirmed = false);
        /// <summary>
        /// The caller owns ContinueSubject and can push a Unit into it while the returned sequence
        /// of UI snapshots runs.
        /// </summary>
        IObservable<UIControlElementsType> DownloadFileAndFlashReactive(string id, BackendEcuDataType currentCU, Subject<Unit> ContinueSubject);
        IObservable<UIControlElementsType> DownloadRescueFileAndFlashReactive(string id, BackendRecoveryConfigType RescueCU, Subject<Unit> ContinueSubject);
        IObservable<UIControlElementsType> GetRescueFileFromDBAndFlashReactive(Subject<Unit> ContinueSubject);
        IObservable<UIControlElementsType> FlashHandlerReactive(Subject<Unit> ContinueSubject, bool recover = false);
        bool IsFirmwareUpdateAvailable();
        Task SetLedBrightness(byte ledBrightness);
        Task<List<BackendDTCType>> ReadDTCs();
        Task<string> ClearDTCs();
        bool IsNotificationAvailable();
        Task<List<NotificationResponse.NotificationContent>> GetFlasherNotifications();
        Task AcknowledgeNotification(NotificationResponse.NotificationContent notification);

        Task RebootFlasher();
        Task ResetRecovery();

        IObservable<UIControlElementsType> PollSupportedDataloggingItems(bool forcePolling = false);
        Task<FlasherLaunchControlType> GetLaunchControl();
        void SetLaunchControl(int rpm, int boost);
        bool GetSpecialFunctionsVisibility();
        Task StartFlash_Debug();


        /// <summary>
        /// With the defaults, no response is awaited, USDT framing is used and the timeout is 15000
        /// ms, that is 15 seconds. Per CanMsgType, USDT uses an 11 bit identifier and J1939 a 29
        /// bit one.
        /// </summary>
        Task<FlasherCustomCanMessageResponse> SendCustomCANMessage(int TxAddr, IEnumerable<byte> CanData, int RxAddr, bool WithResponse = false, CanMsgType CanMsgType = CanMsgType.USDT, int timeout_ms = 15000);
        /// <summary>
        /// Returns an observable of messages received on RxAddr rather than a single reply.
        /// </summary>
        IObservable<FlasherCustomCanMessageResponse> SubscribeCANBroadcast(int RxAddr);

        void EditDataloggingItems(bool restoredefaults = false);
        Task<bool> UpdateVisibleDatalogItems();
        Task<string> Readlogfile();

        bool IsForceEcuRecovery();

        FlashingStatus m_FlashingStatus { get; }
        bool IsEcuBackupDummyVIN { get; }
        bool EcuBackupdataAvailable { get; }
        Task ScanForControlUnits();
        /// <summary>
        /// Declared internal, so these members are reachable through the interface only inside the
        /// declaring assembly.
        /// </summary>
        internal BackendEcuBackupDataType GetEcuBackupData();
        /// <summary>
        /// Takes the special function's own observable plus a ContinueSubject and returns an
        /// observable of the same element type.
        /// </summary>
        IObservable<UIControlElementsType> ExecuteSpecialFunction(IObservable<UIControlElementsType> Specialfunction, Subject<Unit> ContinueSubject);
        internal Task<Tuple<bool, BackendBackupEcuDataResponseType>> SendBackupEcuData(string strBackupECUdata, bool restored);
        internal BackendRecoveryConfigType EcuRecoveryData { get; }

        Task<string> GetLastLogfile();
        IObservable<UIControlElementsType> UploadLogFilesToBackend();
        Task<string> GetAdvertisements();

        bool IsFlashingActive();
        IObservable<BindingList<AppDatalogTableType>> DiagnosticData();
        string AATestMessage();
        /// <summary>
        /// The only settable property of the interface; every other property is get-only.
        /// </summary>
        bool SupressConnectionLoss { get; set; }
    }
}
