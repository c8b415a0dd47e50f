/*
 * Connects the app to one flasher over BLE and runs everything that follows on that link.
 * ConnectToFlasher reads the flasher's state, fetches its configuration from the backend and
 * starts a session only when every check passes. ReadFullIdData then builds the vehicle's
 * configuration, file lists and datalogging table, which flashing, trouble codes and live data
 * read back later. Backend calls go through Backend, and BLE work through Try; both report
 * failures to ErrorHandler and return a fallback instead of throwing. A per-connection
 * CompositeDisposable holds the event upload and debug-console subscriptions, and the database
 * keeps the rescue file and post-programming instructions between calls.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Serilog;
using Shiny;
using WelvaNia.Models;
using WelvaNia.Models.App;
using WelvaNia.Models.Backend;
using WelvaNia.Models.Backend.API;
using WelvaNia.Models.Common;
using WelvaNia.Models.Flasher;
using WelvaNia.Services.Backend;
using WelvaNia.Services.BLE;
using WelvaNia.Services.DiagnosticData;
using WelvaNia.Services.Internal;
using WelvaNia.Services.Public;
using static WelvaNia.Services.BLE.BleServiceDataTypes;
using Unit = System.Reactive.Unit;

namespace WelvaNia.Services;

/// <summary>
/// The façade that the app's pages call: it joins the BLE link to the flasher, the maker's backend,
/// live data and the local database. Backend calls carry the flasher's identity: its serial number
/// (from the state read at connect), this install's UUID, the app version and the platform.
/// </summary>
internal class FlasherService : IFlasherService
{
    /// <summary>
    /// Database key for the current file's post-programming instructions. FlashFileReactive saves
    /// them under it, or deletes it when the file has none, before the flash handler runs.
    /// </summary>
    private const string PostProgrammingInstructionsKey = "PostProgrammingInstructions";
    /// <summary>
    /// Database key of the last rescue file downloaded. DownloadRescueFileAndFlashReactive writes
    /// it and GetRescueFileFromDBAndFlashReactive reads it back, so a recovery can be repeated
    /// without the backend.
    /// </summary>
    private const string RescueFileKey = "RescueFile";

    private readonly IBleServiceShiny bleService;
    private readonly IBackendService backendService;
    private readonly IDiagnosticDataService diagnosticDataService;
    private readonly IBTDebugWebsocketClient btDebugWebsocketClient;
    /// <summary>
    /// Given to SpecialFunctionsService at construction. ReadFullIdData pushes each new
    /// VehicleConfig into it, including the empty one made for a vehicle the backend does not know.
    /// </summary>
    private readonly Subject<VehicleConfigResponseType> vehicleConfigSubject = new();

    /// <summary>
    /// Full-ID settings from the last configuration reply. When not null, ReadFullIdData serializes
    /// them to JSON and sends them with the full-ID read.
    /// </summary>
    private StandardIdConfigType? standFullIdConfig;
    /// <summary>
    /// ECU backup information from the configuration reply, or null when the reply had none or
    /// there was no reply.
    /// </summary>
    private BackendEcuBackupDataType? ecuBackupData;
    /// <summary>
    /// Interval in milliseconds passed to SetNotifyBTdebug. It starts at 2000 and is overwritten by
    /// the Timing of each successful debug-console backend reply; since it is read only in
    /// StartDebugConsole, a new value takes effect only at the next session.
    /// </summary>
    private int btDebugTiming = 2000;
    /// <summary>
    /// This connection's subscriptions; also held by CancelationService.DisposeAll, so a
    /// disconnect disposes them, and a new connect disposes the previous one's.
    /// </summary>
    private CompositeDisposable session = [];

    /// <summary>
    /// The connection-state subscription below is not added to a session, so it lasts as long as
    /// this service and raises the page events across connects.
    /// </summary>
    public FlasherService(IBleServiceShiny bleService, IBackendService backendService, IDiagnosticDataService diagnosticDataService,
                          IDatabaseService databaseService, IDeviceInfoService deviceInfoService, IErrorHandler errorHandler,
                          IBTDebugWebsocketClient btDebugWebsocketClient)
    {
        this.bleService = bleService;
        this.backendService = backendService;
        this.diagnosticDataService = diagnosticDataService;
        this.btDebugWebsocketClient = btDebugWebsocketClient;
        DataBaseService = databaseService;
        Deviceinfoservice = deviceInfoService;
        ErrorHandler = errorHandler;
        // SpecialFunctionsService gets the subject rather than this instance, so it sees a vehicle
        // configuration only when ReadFullIdData publishes one.
        SpecialFunctionsService = new SpecialFunctionsService(vehicleConfigSubject);
        bleService.FlasherConnectionStateSubject.Subscribe(ConnectionStateChanged);
    }

    public SpecialFunctionsService SpecialFunctionsService { get; }
    public IDeviceInfoService Deviceinfoservice { get; }
    public IDatabaseService DataBaseService { get; }
    public IErrorHandler ErrorHandler { get; }

    /// <summary>
    /// These pass the BLE service's subjects through unchanged, so a subscriber here receives the
    /// same stream as one on the BLE service.
    /// </summary>
    public ISubject<FlasherStateType> FlasherStateSubject => bleService.FlasherStateSubject;
    public ISubject<string> FlasherMsgSubject => bleService.FlasherMsgSubject;
    public ISubject<string> FlasherLEDSubject => bleService.FlasherLEDSubject;

    public event EventHandler? FlasherConnectionLost;
    public event EventHandler? FlasherDisconnected;
    public event EventHandler? SpecialFunctionListChanged;

    public ObservableCollection<FlasherBleDeviceShinyType> FlasherBleDevices => bleService.FlasherBleDevices;

    /// <summary>
    /// Set to null at each connect and then filled from the backend reply; it stays null when the
    /// reply carried no configuration. The null! initializer lets it read as non-null, so members
    /// that use it without a check rely on ConnectToFlasher having passed.
    /// </summary>
    public BackendFlasherConfigType FlasherConfiguration { get; private set; } = null!;
    public FlasherStateType FlasherState { get; private set; } = null!;
    /// <summary>
    /// Null until ReadFullIdData has run, and still null if the flasher returned no full ID.
    /// </summary>
    public FlasherFullIdType FullIdData { get; private set; } = null!;
    /// <summary>
    /// Replaced by ReadFullIdData with the backend's configuration, or with an empty one when the
    /// backend does not know the vehicle.
    /// </summary>
    public VehicleConfigResponseType VehicleConfig { get; private set; } = null!;
    public List<FlasherFileListResponse> FileLists { get; private set; } = [];
    public BindingList<BackendSpecialFunctionType> Special_func_list => SpecialFunctionsService.Special_func_list;
    public BackendRecoveryConfigType EcuRecoveryData { get; private set; } = null!;
    public FlashingStatus m_FlashingStatus => bleService.FlashingStatus;
    /// <summary>
    /// When true, a Connection_Lost state raises no FlasherConnectionLost event. Disconnect
    /// requests and firmware-update disconnects still raise FlasherDisconnected.
    /// </summary>
    public bool SupressConnectionLoss { get; set; }

    public bool GetSpecialFunctionsVisibility() => SpecialFunctionsService.GetSpecialFunctionsVisibility();

    public IObservable<UIControlElementsType> ExecuteSpecialFunction(IObservable<UIControlElementsType> Specialfunction, Subject<Unit> ContinueSubject) =>
        SpecialFunctionsService.ExecuteSpecialFunction(Specialfunction, ContinueSubject);

    /// <summary>
    /// Both flags read false while no backup data has been received, because comparing a null with
    /// true gives false.
    /// </summary>
    public bool IsEcuBackupDummyVIN => ecuBackupData?.DummyVin == true;
    public bool EcuBackupdataAvailable => ecuBackupData?.BackupAvailable == true;
    /// <summary>
    /// Returns the field as it is, so before a reply with backup data the result is null despite
    /// the non-null return type.
    /// </summary>
    public BackendEcuBackupDataType GetEcuBackupData() => ecuBackupData!;

    /// <summary>
    /// Empty until the flasher state is read, so backend calls made before that carry an empty
    /// serial number.
    /// </summary>
    private string Serial => FlasherState?.SerialNumber ?? string.Empty;
    private string UUID => Deviceinfoservice.GetUUID();
    private string AppVersion => Deviceinfoservice.GetAPPVersion();
    /// <summary>
    /// Prefers the VIN read from the vehicle, then the one in the backend's configuration, and
    /// otherwise uses an empty string.
    /// </summary>
    private string Vin => FullIdData?.Vin ?? VehicleConfig?.VIN ?? string.Empty;
    /// <summary>
    /// The protocol of the first parameter set of the first CU table entry. If VehicleConfig lacks
    /// either entry, the access throws; ReadDTCs and ClearDTCs read it inside their error handling,
    /// so that turns into a reported error.
    /// </summary>
    private string Protocol => VehicleConfig.CUTable[0].CuPar[0].Protocol;

    /// <summary>
    /// Maps two groups of states onto the two events; every other state is only logged.
    /// </summary>
    private void ConnectionStateChanged(FlasherConnectionStateType state)
    {
        Log.Debug($"Flasher connection state: {state}");
        if (state is FlasherConnectionStateType.DisconnectRequested or FlasherConnectionStateType.FWUpdateDisconnect)
            FlasherDisconnected?.Invoke(this, EventArgs.Empty);
        else if (state == FlasherConnectionStateType.Connection_Lost && !SupressConnectionLoss)
            FlasherConnectionLost?.Invoke(this, EventArgs.Empty);
    }

    #region Scan and connect

    /// <summary>
    /// An access state other than Available goes to the error handler as it is. An exception from
    /// the scan is reported in the same way and not rethrown.
    /// </summary>
    public async Task StartScanning()
    {
        try
        {
            var state = await bleService.StartScanningForFlasherBleDevices();
            if (state != AccessState.Available)
                await ErrorHandler.HandleError(state, true);
        }
        catch (Exception ex)
        {
            await ErrorHandler.HandleError(ex);
        }
    }

    public void StopScanning() => bleService.StopScanningForFlasherBleDevices();

    /// <summary>
    /// Connects, reads the flasher's state and its configuration from the backend, and checks them
    /// in the order of FlasherErrorType. Only ERR_OK starts the session (notifications, event
    /// upload, launch control, debug console); on any error the link is left as it is.
    /// </summary>
    public async Task<FlasherErrorType> ConnectToFlasher(FlasherBleDeviceShinyType FlasherBleDevice)
    {
        // Scanning stops and the previous session's subscriptions are disposed before connecting.
        // The state and configuration are cleared so that Serial and IsFirmwareUpdateAvailable do
        // not use the previous flasher's values while this one connects.
        StopScanning();
        session.Dispose();
        FlasherState = null!;
        FlasherConfiguration = null!;
        try
        {
            // If the connect throws, the exception is logged and the connect is refused as
            // ERR_CONNECTION_FAILED, with the state fields left null.
            await bleService.ConnectToFlasherBleDevice(FlasherBleDevice);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Connection to the flasher failed");
            return await Refuse(FlasherErrorType.ERR_CONNECTION_FAILED);
        }

        try
        {
            // A null state counts as unreadable. It is turned into an exception so that the same
            // catch refuses the connect with ERR_FLASHER_DATA_NOT_READABLE.
            FlasherState = await bleService.ReadFlasherData() ?? throw new InvalidDataException("The flasher sent no state");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Flasher state not readable");
            return await Refuse(FlasherErrorType.ERR_FLASHER_DATA_NOT_READABLE);
        }

        // A null reply, after an exception or when no reply came, leaves all four fields null, and
        // the chain below then gives ERR_FLASHER_IS_NOT_ALLOWED.
        var reply = await ReadFlasherConfiguration();
        FlasherConfiguration = reply?.FlasherConfig!;
        EcuRecoveryData = reply?.RecoveryConfig!;
        standFullIdConfig = reply?.StandFullIdConfig;
        ecuBackupData = reply?.EcuBackupData;

        // The first failing check wins. A flasher whose customer data is present but whose privacy
        // policy is not accepted and whose firmware is old gets ERR_PRIVACY_POLICY_NOT_ACCEPTED,
        // not a firmware error. An update gives ERR_USB_FW_UPDATE_ONLY when the configuration
        // allows only USB updates, and ERR_OUTDATED_FIRMWARE otherwise.
        var error = reply?.Access?.Flasher == false || FlasherConfiguration == null ? FlasherErrorType.ERR_FLASHER_IS_NOT_ALLOWED
            : !FlasherConfiguration.CustomerDataAvailable ? FlasherErrorType.ERR_NO_CUSTOMER_DATA
            : !FlasherConfiguration.PrivacyPolicyAccepted ? FlasherErrorType.ERR_PRIVACY_POLICY_NOT_ACCEPTED
            : IsFirmwareUpdateAvailable() ? (FlasherConfiguration.UsbFirmwareUpdateOnly ? FlasherErrorType.ERR_USB_FW_UPDATE_ONLY : FlasherErrorType.ERR_OUTDATED_FIRMWARE)
            : FlasherErrorType.ERR_OK;
        if (error != FlasherErrorType.ERR_OK)
            return await Refuse(error);

        // If the session fails to start, the error is reported, but the connect still returns
        // ERR_OK because the flasher already passed every check.
        try
        {
            await StartSession();
        }
        catch (Exception ex)
        {
            await ErrorHandler.HandleError(ex);
        }
        Log.Information($"Flasher {Serial} connected, firmware {FlasherState.FirmwareVersion}");
        return FlasherErrorType.ERR_OK;
    }

    /// <summary>
    /// Shows the refusal through the error handler and hands the same error back, so the caller's
    /// return value and the message match.
    /// </summary>
    private async Task<FlasherErrorType> Refuse(FlasherErrorType error)
    {
        await ErrorHandler.HandleError(new FlasherErrorInformationType { FlasherError = error }, true);
        return error;
    }

    /// <summary>
    /// Reads the configuration (BackendService authenticates before each call). A refusal
    /// (access.flasher false) is the caller's ERR_FLASHER_IS_NOT_ALLOWED, so only other failures
    /// are reported here.
    /// </summary>
    private async Task<FlasherConfigurationResponse?> ReadFlasherConfiguration()
    {
        try
        {
            // Item1 is the success flag and Item2 the reply. A failure is reported here unless the
            // reply explicitly refuses access, which is left to the caller. A failure with no
            // reply at all is reported with a null error response.
            var reply = await backendService.GetFlasherConfiguration(Serial, UUID, FlasherState.FirmwareVersion, AppVersion, Deviceinfoservice.GetPlatform());
            if (!reply.Item1 && reply.Item2?.Access?.Flasher != false)
                await ErrorHandler.HandleError(reply.Item2?.ErrorResponse!, true);
            // The reply is returned even after a failure, so the caller can read Access and the
            // other fields from it.
            return reply.Item2;
        }
        catch (Exception ex)
        {
            await ErrorHandler.HandleError(ex);
            return null;
        }
    }

    /// <summary>
    /// Reads FlasherConfiguration without a null check; ConnectToFlasher calls this only after the
    /// configuration passed its checks.
    /// </summary>
    private async Task StartSession()
    {
        // A new CompositeDisposable is needed each time because the previous one was disposed at
        // connect, and a disposed CompositeDisposable disposes anything added to it at once.
        session = [];
        CancelationService.DisposeAll.Add(session);

        // Subscribed before the notifications start, so an event stored on the flasher is not missed.
        session.Add(bleService.FlasherEventSubject.Subscribe(flasherEvent => _ = UploadFlasherEvent(flasherEvent)));
        // Message, LED and event notifications are switched on in this order, each awaited before
        // the next.
        await bleService.SetNotifyMessages(true);
        await bleService.SetNotifyLED(true);
        await bleService.SetNotifyEvents(true);
        bleService.SetNotifyLaunchControl(FlasherConfiguration.AdjustableLaunchControlAvailable);
        // The console starts only when debugging is active and a URL is given; a missing session
        // key is sent as an empty string.
        if (FlasherConfiguration.BluetoothDebugActive && !string.IsNullOrEmpty(FlasherConfiguration.BTConsoleUrl))
            await StartDebugConsole(FlasherConfiguration.BTConsoleUrl, FlasherConfiguration.BTConsoleSessionKey ?? string.Empty);
    }

    /// <summary>
    /// Each event goes to the backend and is deleted on the flasher once the backend stored it.
    /// </summary>
    private async Task UploadFlasherEvent(CommonEventDataType flasherEvent)
    {
        // Called fire-and-forget from the subscription, so each event is handled on its own and a
        // failure is reported without ending the subscription.
        try
        {
            var reply = await Backend(backendService.SendFlasherEventData(Serial, UUID, AppVersion, flasherEvent), reply => reply.ErrorResponse);
            // The event is deleted only when the call succeeded and the backend reports it stored;
            // otherwise it is not deleted here.
            if (reply.Item1 && reply.Item2.Stored)
                await bleService.DeleteFlasherEvent(flasherEvent);
        }
        catch (Exception ex)
        {
            await ErrorHandler.HandleError(ex);
        }
    }

    /// <summary>
    /// The debug console: each line the flasher notifies goes to the websocket and to the backend;
    /// a command from an admin on the websocket or in the backend's reply goes to the flasher.
    /// </summary>
    private async Task StartDebugConsole(string consoleUrl, string sessionKey)
    {
        // new Uri throws on a malformed URL. The exception rises through StartSession to
        // ConnectToFlasher, which reports it.
        await btDebugWebsocketClient.ConnectToWebsocket(new Uri(consoleUrl));
        // Because the disconnect is part of the session, disposing the session, whether on a new
        // connect or through DisposeAll, also closes the websocket.
        session.Add(Disposable.Create(btDebugWebsocketClient.DisconnectWebsocket));
        // Each command from the websocket is sent to the flasher fire-and-forget. An error on the
        // stream is only logged and ends this subscription.
        session.Add(btDebugWebsocketClient.WSReceiveObservable()
            .Subscribe(command => _ = SendConsoleCommand(command), ex => Log.Error(ex, "Debug console websocket closed")));
        // One line at a time: a websocket takes one send at a time.
        session.Add(bleService.SetNotifyBTdebug(btDebugTiming)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => Observable.FromAsync(() => ForwardDebugLine(line, sessionKey)))
            .Concat()
            .Subscribe(_ => { }, ex => Log.Error(ex, "Debug console notification ended")));
    }

    /// <summary>
    /// A websocket failure is logged and the backend still receives the line, so one failing
    /// channel does not stop the other.
    /// </summary>
    private async Task ForwardDebugLine(string line, string sessionKey)
    {
        try
        {
            await btDebugWebsocketClient.SendWSMessage(Serial, line, sessionKey);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Debug line not sent to the websocket");
        }
        var reply = await Backend(backendService.SendBTDebugConsole(Serial, UUID, FlasherState.FirmwareVersion, AppVersion, Deviceinfoservice.GetPlatform(), line),
                                  reply => reply.ErrorResponse);
        // A failed backend call is already reported by Backend, so the timing and any command are
        // skipped.
        if (!reply.Item1)
            return;
        // Stored for the next StartDebugConsole; the running notification keeps the interval it
        // was started with.
        btDebugTiming = reply.Item2.Timing;
        if (!string.IsNullOrWhiteSpace(reply.Item2.DbgCommand))
            await SendConsoleCommand(reply.Item2.DbgCommand);
    }

    /// <summary>
    /// Failures are reported, not thrown, so the fire-and-forget callers never leave an unobserved
    /// exception.
    /// </summary>
    private Task SendConsoleCommand(string command) => Try(() => bleService.SendConsoleCommandToFlasher(command));

    /// <summary>
    /// The websocket is closed in finally, so it is closed even when the BLE disconnect throws.
    /// </summary>
    public async Task DisconnectFromFlasherBleDevice()
    {
        try
        {
            await bleService.DisconnectFromFlasherBleDevice();
        }
        catch (Exception ex)
        {
            await ErrorHandler.HandleError(ex);
        }
        finally
        {
            btDebugWebsocketClient.DisconnectWebsocket();
        }
    }

    #endregion

    #region Firmware

    /// <summary>
    /// False while either version is unknown; true only when the backend's version is numerically
    /// higher. For example, configuration "1.16" against flasher "1.9" gives 1.16 &gt; 1.9, which
    /// is true. A version without a dot gets ".0", so "3" is read as 3.0. Anything unparsable,
    /// including null, becomes 0.0.
    /// </summary>
    public bool IsFirmwareUpdateAvailable() =>
        FlasherConfiguration != null && FlasherState != null && ParseVersion(FlasherConfiguration.FirmwareVersion) > ParseVersion(FlasherState.FirmwareVersion);

    /// <summary>
    /// "1.16" is newer than "1.12" (and than "1.9"): versions compare by number, not as text.
    /// </summary>
    private static Version ParseVersion(string? version) =>
        Version.TryParse(version?.Contains('.') == true ? version : version + ".0", out var parsed) ? parsed : new Version();

    /// <summary>
    /// Downloads the firmware version named in the configuration, passing a missing link as an
    /// empty string. A failed download, or one without data, is reported and nothing is sent to the
    /// flasher.
    /// </summary>
    public async Task ExecuteFirmwareUpdate(IProgress<double> UpdateProgress)
    {
        try
        {
            var download = await backendService.DownloadFirmwareFile(FlasherConfiguration.FirmwareVersion, FlasherConfiguration.FirmwareLink ?? string.Empty);
            if (!download.DownloadResult || download.FirmwareData == null)
            {
                await ErrorHandler.HandleError(download, true);
                return;
            }
            Log.Information($"Firmware {FlasherConfiguration.FirmwareVersion} downloaded ({download.FirmwareData.Length} bytes)");
            // Upload progress goes to UpdateProgress; an exception from the upload is reported
            // with the same flag as a failed download.
            await bleService.UploadFirmwareToFlasherReactive(download.FirmwareData, UpdateProgress);
        }
        catch (Exception ex)
        {
            await ErrorHandler.HandleError(ex, true);
        }
    }

    #endregion

    #region The vehicle

    /// <summary>
    /// Reads the full ID (after uploading the backend's full-ID settings as the flasher's
    /// configuration file, where given), then from the backend the vehicle's configuration, each
    /// control unit's file list and the datalogging table; refills the special functions.
    /// </summary>
    public async Task ReadFullIdData()
    {
        try
        {
            // The settings are sent as UTF-8 JSON bytes; without them the overload that takes no
            // settings is used.
            FullIdData = standFullIdConfig != null
                ? await bleService.ReadFullIdData(JsonSerializer.SerializeToUtf8Bytes(standFullIdConfig))
                : await bleService.ReadFullIdData();
            // A null full ID gives an empty control-unit list, so the backend is then asked with
            // an empty VIN and an empty controller type.
            var controlUnits = FullIdData?.CuResponses ?? [];
            Log.Information($"Full ID: VIN {FullIdData?.Vin}, {controlUnits.Count} control units");

            // Only the first control unit's controller type is sent with the VIN to identify the
            // vehicle.
            var vehicle = await Backend(backendService.GetFullId(Serial, UUID, FullIdData?.Vin ?? string.Empty, controlUnits.FirstOrDefault()?.ControllerType ?? string.Empty),
                                        reply => reply.ErrorResponse);
            // A vehicle the backend doesn't know gets an empty configuration, no files and no
            // special functions, so nothing of the previous vehicle is offered for it.
            VehicleConfig = vehicle.Item1 ? vehicle.Item2 : new VehicleConfigResponseType();

            var fileLists = new List<FlasherFileListResponse>();
            // File lists are fetched only for a vehicle the backend knows, with one call per
            // control unit. A failed list is skipped, so FileLists can be shorter than the
            // control-unit list.
            foreach (var controlUnit in vehicle.Item1 ? controlUnits : [])
            {
                var fileList = await Backend(backendService.GetFlasherFileList(Serial, UUID, AppVersion, controlUnit), reply => reply.ErrorResponse);
                if (fileList.Item1)
                    fileLists.Add(fileList.Item2);
            }
            FileLists = fileLists;

            // The datalogging table is read only for the first control unit, and only when the
            // backend knew the vehicle.
            if (vehicle.Item1 && controlUnits.Count != 0)
                await ReadDatalogTable(controlUnits[0]);

            // The subject and the event fire last, after VehicleConfig, FileLists and the
            // datalogging table are in place. If any step throws, neither fires, and the
            // properties keep whatever was assigned before the throw.
            vehicleConfigSubject.OnNext(VehicleConfig);
            SpecialFunctionListChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            await ErrorHandler.HandleError(ex);
        }
    }

    /// <summary>
    /// Each row of the backend's table becomes an AppDatalogTableType (its keys sit on the
    /// model's fields) with the units of its group from datalog_units. The hash is taken from the
    /// table as sent, so it is the same in every run and changes only with the table.
    /// </summary>
    private async Task ReadDatalogTable(FlasherFullIdType.ControllerFullIdType controlUnit)
    {
        // A failed reply, or a null or empty table, returns early and leaves AppDatalogTable and
        // its hash as the vehicle reply gave them.
        var reply = await Backend(backendService.RequestDataloggingTable(Serial, UUID, AppVersion, controlUnit), reply => reply.ErrorResponse);
        if (!reply.Item1 || reply.Item2.DataLogParameter is not { Count: > 0 } rows)
            return;
        var unitGroups = reply.Item2.DataLogUnits ?? [];
        // IncludeFields is needed because System.Text.Json skips public fields by default, and the
        // model's keys are fields.
        var options = new JsonSerializerOptions { IncludeFields = true };
        VehicleConfig.AppDatalogTable = rows.Select(row =>
        {
            // The row's Parameters are serialized and read back as the app model, so each key
            // lands on the model field of the same name.
            var item = JsonSerializer.SerializeToElement(row.Parameters).Deserialize<AppDatalogTableType>(options)!;
            // The whole first group that contains the row's UnitId is attached, converted by
            // ToUnit. A row whose id is in no group gets an empty array.
            item.Unit = unitGroups.FirstOrDefault(group => group.Any(unit => unit.DataLogUnitId == row.UnitId))?.Select(ToUnit).ToArray() ?? [];
            return item;
        }).ToList();
        // The rows and unit groups are serialized together and hashed with MD5; the hash's first
        // four bytes are read as a UInt32 in the machine's byte order.
        VehicleConfig.AppDatalogTableHash = BitConverter.ToUInt32(MD5.HashData(JsonSerializer.SerializeToUtf8Bytes(new { rows, unitGroups })));
        Log.Debug($"Datalog table: {rows.Count} rows, hash {VehicleConfig.AppDatalogTableHash:X8}");
    }

    /// <summary>
    /// Factor and offset are parsed with the invariant culture, so "0.1" reads as 0.1 under any
    /// device locale, and exponents such as "1e-3" are accepted. A malformed or null string throws,
    /// which ends ReadFullIdData through its catch.
    /// </summary>
    private static Models.App.Unit ToUnit(Datalog_Units unit) => new()
    {
        UnitName = unit.UnitName,
        U_factor = double.Parse(unit.UnitFactor, NumberStyles.Float, CultureInfo.InvariantCulture),
        U_offset = double.Parse(unit.UnitOffset, NumberStyles.Float, CultureInfo.InvariantCulture),
        U_adj_point = int.Parse(unit.UnitAdjustPoint, NumberStyles.Integer, CultureInfo.InvariantCulture),
    };

    public Task ScanForControlUnits() => Try(bleService.ScanForControlUnits);

    /// <summary>
    /// An empty or missing code list returns at once, without a backend call. Otherwise the codes
    /// go as one comma-separated string, so ["P0101","P0300"] is sent as "P0101,P0300".
    /// </summary>
    public async Task<List<BackendDTCType>> ReadDTCs()
    {
        try
        {
            var codes = (await bleService.ReadDtcs(Protocol))?.DTCs ?? [];
            if (codes.Count == 0)
                return [];
            var reply = await Backend(backendService.GetDtcDescription(Serial, UUID, AppVersion, Vin, string.Join(",", codes)), reply => reply.ErrorResponse);
            // Without the backend's descriptions the codes themselves are still the answer.
            return reply.Item2?.DtcList ?? codes.Select(code => new BackendDTCType { Code = code, Description = string.Empty }).ToList();
        }
        catch (Exception ex)
        {
            await ErrorHandler.HandleError(ex);
            return [];
        }
    }

    /// <summary>
    /// Returns the BLE service's answer, or the text "failed" after reporting an exception.
    /// </summary>
    public Task<string> ClearDTCs() => Try(() => bleService.ClearDtcs(Protocol), "failed");

    #endregion

    #region Backend services

    /// <summary>
    /// These send the flasher's identity and the arguments to the backend and return its tuple.
    /// Failures are already reported by Backend; after an exception Item1 is false and Item2 is
    /// default.
    /// </summary>
    public Task<Tuple<bool, ServerOnlineResponseType>> GetServerApiStatus() =>
        Backend(backendService.GetServerApiStatus(), reply => reply.ErrorResponse);

    public Task<Tuple<bool, CustomerDataResponse>> SendCustomerData(BackendCustomerDataType stCustomerData) =>
        Backend(backendService.SendCustomerData(Serial, UUID, stCustomerData), reply => reply.ErrorResponse);

    public Task<Tuple<bool, DeleteCustomerDataResponseType>> DeleteCustomerData(bool delete_confirmed = false) =>
        Backend(backendService.DeleteCustomerData(Serial, UUID, delete_confirmed), reply => reply.ErrorResponse);

    /// <summary>
    /// False also while no configuration has been read.
    /// </summary>
    public bool IsNotificationAvailable() => FlasherConfiguration?.Notifications == true;

    public async Task<List<NotificationResponse.NotificationContent>> GetFlasherNotifications()
    {
        var reply = await Backend(backendService.GetFlasherNotifications(Serial, UUID), reply => reply.ErrorResponse);
        // A failed call, or a reply without notifications, yields an empty list.
        return reply.Item2?.Notifications?.ToList() ?? [];
    }

    /// <summary>
    /// The acknowledge reply is itself the error response, so the selector returns it unchanged;
    /// the id is formatted with the invariant culture.
    /// </summary>
    public Task AcknowledgeNotification(NotificationResponse.NotificationContent notification) =>
        Backend(backendService.AcknowledgeNotification(Serial, UUID, notification.Id.ToString(CultureInfo.InvariantCulture)), reply => reply);

    public Task<Tuple<bool, BackendBackupEcuDataResponseType>> SendBackupEcuData(string strBackupECUdata, bool restored) =>
        Backend(backendService.SendBackupEcuData(Serial, UUID, AppVersion, Vin, strBackupECUdata, restored), reply => reply.ErrorResponse);

    public async Task<string> GetAdvertisements()
    {
        var reply = await Backend(backendService.GetAdvertisements(Serial, UUID), reply => reply.ErrorResponse);
        // An empty string stands for no advertisement, including after a failed call.
        return reply.Item2?.AdvertismentUrl ?? string.Empty;
    }

    /// <summary>
    /// Awaits a backend call and reports a failure: the reply's error response, or null (which
    /// ErrorHandler shows as a network fault) when no reply came.
    /// </summary>
    private async Task<Tuple<bool, T>> Backend<T>(Task<Tuple<bool, T>> call, Func<T, ErrorResponseType?> errorOf)
    {
        try
        {
            var reply = await call;
            // errorOf is called only on a non-null reply; a failed call without a reply hands null
            // to the error handler.
            if (!reply.Item1)
                await ErrorHandler.HandleError((reply.Item2 == null ? null : errorOf(reply.Item2))!, true);
            return reply;
        }
        catch (Exception ex)
        {
            await ErrorHandler.HandleError(ex);
            // Item2 is default here, which is null for reference types, so callers check Item1 or
            // use ?. before reading it.
            return new Tuple<bool, T>(false, default!);
        }
    }

    #endregion

    #region Flashing

    /// <summary>
    /// Falls back to the first table entry when no entry lists this controller type; with no table
    /// at all, cuTable is null.
    /// </summary>
    public IObservable<UIControlElementsType> DownloadFileAndFlashReactive(string id, BackendEcuDataType currentCU, Subject<Unit> ContinueSubject)
    {
        // The CU table entry of this control unit, else the vehicle's first one.
        var cuTable = VehicleConfig?.CUTable?.FirstOrDefault(entry => entry.CuPar?.Any(par => par.ControllerType == currentCU.ControllerType) == true)
                      ?? VehicleConfig?.CUTable?.FirstOrDefault();
        // The download sits in a lambda, so it starts only when the flash observable is
        // subscribed, and again on each new subscription.
        return FlashFileReactive(() => FileOf(backendService.GetFlasherFile(Serial, UUID, AppVersion, currentCU, id, cuTable!)), ContinueSubject, false);
    }

    public IObservable<UIControlElementsType> DownloadRescueFileAndFlashReactive(string id, BackendRecoveryConfigType RescueCU, Subject<Unit> ContinueSubject)
    {
        // The rescue file is saved before flashing, so it can be flashed again later without the
        // backend. A failed download saves nothing, and the job then fails for lack of a file.
        return FlashFileReactive(async () =>
        {
            var file = await FileOf(backendService.GetFlasherRescueFile(Serial, UUID, AppVersion, RescueCU, id));
            if (file != null)
                await DataBaseService.SaveObject(RescueFileKey, file);
            return file;
        }, ContinueSubject, true);
    }

    /// <summary>
    /// Flashes the rescue file that DownloadRescueFileAndFlashReactive kept, without the backend.
    /// </summary>
    public IObservable<UIControlElementsType> GetRescueFileFromDBAndFlashReactive(Subject<Unit> ContinueSubject)
    {
        return FlashFileReactive(async () =>
        {
            // A missing object, or one of another type, becomes null through the as cast. It is
            // reported here, and FlashFileReactive then fails the job.
            var file = await DataBaseService.GetDatabaseObject(RescueFileKey, typeof(BackendFlashFileType)) as BackendFlashFileType;
            if (file == null)
                await ErrorHandler.HandleError("No rescue file stored", true);
            return file;
        }, ContinueSubject, true);
    }

    public IObservable<UIControlElementsType> FlashHandlerReactive(Subject<Unit> ContinueSubject, bool recover = false) =>
        bleService.FlashHandlerReactive(ContinueSubject, recover);

    /// <summary>
    /// Reads the BLE service's status on each call rather than a stored copy.
    /// </summary>
    public bool IsFlashingActive() => m_FlashingStatus == FlashingStatus.FLASHING_IN_PROGRESS;

    /// <summary>
    /// Returns null on any failure, which Backend has already reported.
    /// </summary>
    private async Task<BackendFlashFileType?> FileOf(Task<Tuple<bool, FlasherFileResponse>> call)
    {
        var reply = await Backend(call, reply => reply.ErrorResponse);
        return reply.Item1 ? reply.Item2.FlashFile : null;
    }

    /// <summary>
    /// One flash job: get the file (getFile reports its own failure and gives null), show each
    /// pre-programming instruction and wait for ContinueSubject, keep the post-programming
    /// instructions for the flash handler, free the flasher's memory, upload the file with its
    /// progress, then follow the flash handler to its end.
    /// </summary>
    private IObservable<UIControlElementsType> FlashFileReactive(Func<Task<BackendFlashFileType?>> getFile, Subject<Unit> ContinueSubject, bool recover)
    {
        // Each subscription runs one job. The token is cancelled when the subscriber disposes,
        // which stops the waits for confirmation, upload and flash handler. When the body returns,
        // Observable.Create completes the sequence.
        return Observable.Create<UIControlElementsType>(async (observer, token) =>
        {
            try
            {
                // A null file becomes an exception, so the catch ends the sequence with OnError.
                var file = await getFile() ?? throw new InvalidOperationException("No flash file to flash");
                Log.Information($"Flash file {file.Id} ({(recover ? "recovery" : "regular")})");
                // One UI object is reused and changed for every notification, so a subscriber that
                // keeps a reference sees later values.
                var ui = new UIControlElementsType();

                // Each instruction shows the button and waits for one ContinueSubject value.
                // "#Ignition on##Press start#" splits into "Ignition on" and "Press start", so the
                // user confirms twice; empty entries are dropped.
                foreach (var instruction in SplitInstructions(file.PreProgrammingInstructions))
                {
                    ui.ProgressBarVisble = false;
                    ui.ButtonVisible = true;
                    ui.Message = "User Action necessary";
                    ui.ProgressStr = instruction;
                    // Listening before showing, so a confirmation given at once is not lost.
                    var confirmed = ContinueSubject.FirstAsync().ToTask(token);
                    observer.OnNext(ui);
                    await confirmed;
                }

                // The post-programming instructions are saved, or any stored ones are deleted so
                // that an earlier file's instructions do not reach this job's flash handler.
                if (!string.IsNullOrEmpty(file.PostProgrammingInstructions))
                    await DataBaseService.SaveObject(PostProgrammingInstructionsKey, file.PostProgrammingInstructions);
                else
                    await DataBaseService.DeleteObject(PostProgrammingInstructionsKey, string.Empty);

                ui.ButtonVisible = false;
                ui.ProgressBarVisble = true;
                ui.Message = "Uploading file";
                // The flasher's memory is freed and awaited before the upload starts.
                await bleService.FreeFlasherMemory();
                // The file arrives base64-encoded; malformed text makes Convert throw, and the job
                // errors. Progress is a fraction shown with one decimal, so 0.4567 is shown as
                // "45.7 %".
                await bleService.UploadFileToFlasherTrueReactive(Convert.FromBase64String(file.File), FlasherFileType.FLASH_FILE)
                    .Do(progress =>
                    {
                        ui.Progress = progress;
                        ui.ProgressStr = $"{progress * 100:0.0} %";
                        observer.OnNext(ui);
                    })
                    .LastOrDefaultAsync()
                    .ToTask(token);

                // Forwards every flash-handler update until that stream completes; an error from
                // it reaches the catch below.
                await bleService.FlashHandlerReactive(ContinueSubject, recover).ForEachAsync(observer.OnNext, token);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Flash job failed");
                observer.OnError(ex);
            }
        });
    }

    /// <summary>
    /// Instructions are "##"-separated with '#' around them: "#A##B#" gives "A" and "B".
    /// </summary>
    private static IEnumerable<string> SplitInstructions(string? instructions) =>
        (instructions ?? string.Empty).Split("##").Select(entry => entry.Replace("#", "").Trim()).Where(entry => entry.Length != 0);

    /// <summary>
    /// False while no recovery configuration has been received.
    /// </summary>
    public bool IsForceEcuRecovery() => EcuRecoveryData?.ForceRecovery == true;

    public Task ResetRecovery() => Try(bleService.ResetRecovery);

    public Task StartFlash_Debug() => Try(bleService.StartFlash);

    #endregion

    #region Flasher commands

    public Task SetLedBrightness(byte ledBrightness) => Try(() => bleService.SetLedBrightness(ledBrightness));

    public Task RebootFlasher() => Try(bleService.RebootFlasherBleDevice);

    /// <summary>
    /// On a failed read, LCState tells so (lcXMIT_ERR).
    /// </summary>
    public Task<FlasherLaunchControlType> GetLaunchControl() =>
        Try(bleService.GetLaunchControl, new FlasherLaunchControlType { LCState = LCState.lcXMIT_ERR });

    /// <summary>
    /// Not wrapped in Try, so a throw from the BLE service reaches the caller.
    /// </summary>
    public void SetLaunchControl(int rpm, int boost) => bleService.SetLaunchControl(rpm, boost);

    /// <summary>
    /// CanData is copied into an array; a throw from the BLE service is not caught here either.
    /// </summary>
    public Task<FlasherCustomCanMessageResponse> SendCustomCANMessage(int TxAddr, IEnumerable<byte> CanData, int RxAddr, bool WithResponse = false,
                                                                      CanMsgType CanMsgType = CanMsgType.USDT, int timeout_ms = 15000)
    {
        return bleService.SendCustomCANMessage(new FlasherCustomCanMessage
        {
            TxAddr = TxAddr,
            TxData = [.. CanData],
            RxAddr = RxAddr,
            Withresponse = WithResponse,
            CanMsgType = CanMsgType,
        }, timeout_ms);
    }

    public IObservable<FlasherCustomCanMessageResponse> SubscribeCANBroadcast(int RxAddr) => bleService.SubscribeCANBroadcast(RxAddr);

    /// <summary>
    /// Reports "connected" only when a state was read and the BLE link is up; missing values read
    /// "none" or "unknown".
    /// </summary>
    public string AATestMessage() =>
        $"Flasher {FlasherState?.SerialNumber ?? "none"}, firmware {FlasherState?.FirmwareVersion ?? "unknown"}, "
        + (FlasherState != null && bleService.IsFlasherConnected ? "connected" : "not connected")
        + $", {m_FlashingStatus}";

    /// <summary>
    /// Reports any exception and returns normally, so callers never see the work fail.
    /// </summary>
    private async Task Try(Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            await ErrorHandler.HandleError(ex);
        }
    }

    /// <summary>
    /// Returns onError after reporting, so each caller chooses its own fallback value.
    /// </summary>
    private async Task<T> Try<T>(Func<Task<T>> work, T onError)
    {
        try
        {
            return await work();
        }
        catch (Exception ex)
        {
            await ErrorHandler.HandleError(ex);
            return onError;
        }
    }

    #endregion

    #region Live data

    /// <summary>
    /// Passes this service and the current VehicleConfig, so the diagnostic data service works with
    /// the vehicle as it is at the call.
    /// </summary>
    public IObservable<UIControlElementsType> PollSupportedDataloggingItems(bool forcePolling = false) =>
        diagnosticDataService.PollSupportedDataloggingItems(VehicleConfig, this, forcePolling);

    public void EditDataloggingItems(bool restoredefaults = false) => diagnosticDataService.EditDataloggingItems(restoredefaults);

    /// <summary>
    /// False after a reported exception.
    /// </summary>
    public Task<bool> UpdateVisibleDatalogItems() => Try(diagnosticDataService.UpdateVisibleItems, false);

    public IObservable<BindingList<AppDatalogTableType>> DiagnosticData() => diagnosticDataService.DiagnosticData();

    #endregion

    #region Log files

    /// <summary>
    /// The app's log files (WelvaNia&lt;yyyyMMdd&gt;.log), oldest first by the date in their name,
    /// else by their last write.
    /// </summary>
    private static List<(FileInfo File, DateTime Date)> LogFiles() =>
        new DirectoryInfo(FileSystem.AppDataDirectory).GetFiles("*.log")
            .Select(file => (File: file, Date: Regex.Match(file.Name, @"\d{8}") is { Success: true } match
                                               && DateTime.TryParseExact(match.Value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                                               ? date : file.LastWriteTime))
            .OrderBy(log => log.Date).ThenBy(log => log.File.LastWriteTimeUtc)
            .ToList();

    /// <summary>
    /// Opened with FileShare.ReadWrite, since the logger keeps the file open for writing.
    /// </summary>
    private static async Task<string> ReadShared(string path)
    {
        // Disposing the reader also disposes the stream, when the method ends.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return await reader.ReadToEndAsync();
    }

    /// <summary>
    /// The newest file is the last after sorting. On an empty list, LastOrDefault gives a default
    /// tuple whose File is null, which leads to the FileNotFoundException.
    /// </summary>
    private static string NewestLogFile() =>
        LogFiles().LastOrDefault().File?.FullName ?? throw new FileNotFoundException($"No log file in {FileSystem.AppDataDirectory}");

    /// <summary>
    /// Both return an empty string, after reporting the error, when no log exists or reading fails.
    /// </summary>
    public Task<string> GetLastLogfile() => Try(() => Task.FromResult(NewestLogFile()), string.Empty);

    public Task<string> Readlogfile() => Try(() => ReadShared(NewestLogFile()), string.Empty);

    /// <summary>
    /// One upload per log file, with its date (yyyy-MM-dd) and content; progress counts files.
    /// </summary>
    public IObservable<UIControlElementsType> UploadLogFilesToBackend()
    {
        return Observable.Create<UIControlElementsType>(async (observer, token) =>
        {
            // Files are listed once per subscription, oldest first, and each is read and uploaded
            // only after the previous upload finished.
            var logFiles = LogFiles();
            var ui = new UIControlElementsType { ProgressBarVisble = true, Message = "Uploading log files" };
            // With no log files the loop does not run, and the sequence completes without any
            // progress notification.
            for (int i = 0; i < logFiles.Count; i++)
            {
                // Stops before the next file once the subscriber has disposed.
                token.ThrowIfCancellationRequested();
                var (file, date) = logFiles[i];
                var content = await ReadShared(file.FullName);
                var reply = await Backend(backendService.UploadAppLogFile(Serial, UUID, AppVersion, date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), content),
                                          reply => reply.ErrorResponse);
                // The first failed upload ends the sequence with an IOException naming the file.
                // Earlier files have already been uploaded, and later ones are not tried.
                if (!reply.Item1)
                {
                    observer.OnError(new IOException($"Upload of {file.Name} failed"));
                    return;
                }
                // Progress counts finished files: with 4 files, finishing the second gives 0.5 and
                // "2/4".
                ui.Progress = (double)(i + 1) / logFiles.Count;
                ui.ProgressStr = $"{i + 1}/{logFiles.Count}";
                observer.OnNext(ui);
            }
        });
    }

    #endregion
}
