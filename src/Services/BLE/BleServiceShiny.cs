/*
 * Manages one BLE link to a flasher peripheral through the Shiny BLE library. It scans for and
 * filters nearby devices, connects with MTU negotiation, sends ASCII commands to a command
 * characteristic, reads JSON state characteristics, and turns characteristic notifications into Rx
 * subjects that other code subscribes to. The peripheral chosen in ConnectToFlasherBleDevice is
 * stored in InstancePeripheral and used by later calls, so connecting comes first; the BLE version
 * copied at connect time selects read targets and firmware packet framing. Notification
 * subscriptions join the shared disposeAll container so one disconnect ends them together, and
 * long transfers watch the shared cancellation token. Firmware upload, file upload and the
 * flashing workflow report progress through a task or an observable.
 */
using WelvaNia.Models;
using WelvaNia.Models.App;
using WelvaNia.Models.Common;
using WelvaNia.Models.Flasher;
using WelvaNia.Services.Public;
using Microsoft.Maui.ApplicationModel;
using Serilog.Events;
using Shiny;
using Shiny.BluetoothLE;
using Shiny.BluetoothLE.Intrastructure;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Unit = System.Reactive.Unit;
using static WelvaNia.Services.BLE.BleServiceDataTypes;

namespace WelvaNia.Services.BLE;

/// <summary>
/// Provider service for interfacing with Shiny Ble library
/// </summary>
internal partial class BleServiceShiny : IBleServiceShiny
{
    /// <summary>
    /// True only while a disconnect is expected: set by DisconnectFromFlasherBleDevice and after a
    /// completed firmware upload, cleared after each connect. ConnectionState_Changed reads it to
    /// report a Disconnected event as requested rather than as a lost link.
    /// </summary>
    private bool m_bRequestDisconnect;
    /// <summary>
    /// Copied from the chosen device during connect. ReadFlasherData treats 1 separately, connect
    /// enables ABO notifications and the clock write from 10 upward, and firmware upload frames
    /// packets differently for 9 and below, 10 to 14, and 15 and above.
    /// </summary>
    private int m_BleVersion;
    private readonly Public.IDatabaseService m_databaseService;

    /// <summary>
    /// Get the device status of <see cref="Android.Bluetooth.BluetoothDevice"/> for the BLE device Flasher
    /// </summary>
    public bool IsFlasherConnected => InstancePeripheral?.IsConnected() == true;

    /// <summary>
    /// Observable list of all discovered flahser BLE devices
    /// </summary>
    public ObservableCollection<FlasherBleDeviceShinyType> FlasherBleDevices { get; private set; } = [];
    /// <summary>
    /// Requested during connect; if every try fails, one less (511) is tried once.
    /// </summary>
    private readonly UInt16 m_RequestMtuSize = 512;
    /// <summary>
    /// Upper bound on the firmware packet size. UploadFirmwareToFlasherReactive lowers
    /// m_NegotiatedMtuSize itself to this value, so the cap also holds for later transfers on the
    /// same connection.
    /// </summary>
    private readonly UInt16 m_MaxMtuForTransfer = 500;

    /// <summary>
    /// Holds the buffered scan stream; StartScanningForFlasherBleDevices disposes it before
    /// starting again, and StopScanningForFlasherBleDevices disposes and clears it.
    /// </summary>
    private IDisposable? m_ScanningSubscription = null;

    /// <summary>
    /// Get the flashing status
    /// </summary>
    public FlashingStatus FlashingStatus
    {

        // The getter returns the in-memory value; the stored one is read back once, when the
        // service is created (see the constructor), so a set is never undone by a stale read.
        get
        {
            return m_flashingStatus;
        }
        set
        {

            // The in-memory value is updated before the save starts, so the getter reports the new
            // status at once.
            m_flashingStatus = value;
            // The save runs on a discarded task, so the setter returns before the value is stored
            // and never waits on, or sees a failure of, SaveObject.
            _ = Task<Task>.Factory.StartNew(async () =>
            {
                // The key is the field name, the same key the constructor passes to
                // GetDatabaseObject, so a saved status is what the next instance restores.
                await m_databaseService.SaveObject(nameof(this.m_flashingStatus), value);
            });
        }
    }

    /// <summary>
    /// Goes through the property, so the status is persisted as well as set.
    /// </summary>
    public void SetFlashingstatus(FlashingStatus flashingStatus) => FlashingStatus = flashingStatus;
    private FlashingStatus m_flashingStatus;

    /// <summary>
    /// The value is replaced once an MTU is requested or read during connect.
    /// </summary>
    private int m_NegotiatedMtuSize = 20;

    /// <summary>
    /// Each of these holds one characteristic notification subscription, so a later call with false
    /// can dispose that one alone; the subscriptions are also added to disposeAll, which disconnect
    /// disposes in one step.
    /// </summary>
    private IDisposable? m_AboCharacteristicSubscription;
    private IDisposable? m_EventCharacteristicSubscription;
    private IDisposable? m_CommandCharacteristicSubscription;
    private IDisposable? m_FIDCharacteristicSubscription;
    private IDisposable? m_MsgCharacteristicSubscription;
    private IDisposable? m_LEDCharacteristicSubscription;
    private IDisposable? m_ConnectionStatusSubscription;
    private IDisposable? m_LaunchControlSubscription;
    /// <summary>
    /// Collects the text of event notifications that arrive in several chunks until a closing chunk
    /// lets the whole JSON be parsed; it is emptied when notifications are switched on or off,
    /// after each parse attempt, and on disconnect.
    /// </summary>
    private string m_FlasherEventCache = String.Empty;
    /// <summary>
    /// SetLaunchControl pushes requests here; they reach the device only while
    /// SetNotifyLaunchControl(true) holds a subscription.
    /// </summary>
    private Subject<FlasherLaunchControlType> LCSubject;
    /// <summary>
    /// Taken from CancelationService during connect and disposed on disconnect; subscriptions made
    /// with DisposedBy are registered here.
    /// </summary>
    private CompositeDisposable disposeAll;

    /// <summary>
    /// FlasherConnectionState
    /// <para><b>Throws:</b> <see cref="ArgumentNullException"/> on null</para>
    /// </summary>
    public ISubject<FlasherConnectionStateType> FlasherConnectionStateSubject
    {
        get => m_FlasherConnectionStateSubject;
        set => m_FlasherConnectionStateSubject = value ?? throw new ArgumentNullException(nameof(FlasherConnectionStateSubject));
    }
    /// <summary>
    /// The subjects are plain Rx subjects created in the constructor: they keep no history, so a
    /// subscriber only sees values pushed after it subscribed.
    /// </summary>
    private ISubject<FlasherConnectionStateType> m_FlasherConnectionStateSubject;

    /// <summary>
    /// FlasherEvent
    /// <para><b>Throws:</b> <see cref="ArgumentNullException"/> on null</para>
    /// </summary>
    public ISubject<CommonEventDataType> FlasherEventSubject
    {
        get => m_FlasherEventSubject;
        set => m_FlasherEventSubject = value ?? throw new ArgumentNullException(nameof(FlasherEventSubject));
    }
    private ISubject<CommonEventDataType> m_FlasherEventSubject;

    /// <summary>
    /// FlasherLED
    /// <para><b>Throws:</b> <see cref="ArgumentNullException"/> on null</para>
    /// </summary>
    public ISubject<string> FlasherLEDSubject
    {
        get => m_FlasherLEDSubject;
        set => m_FlasherLEDSubject = value ?? throw new ArgumentNullException(nameof(FlasherLEDSubject));
    }
    private ISubject<string> m_FlasherLEDSubject;

    /// <summary>
    /// Read from CancelationService on every access rather than cached, so each check follows
    /// whatever token source that service holds at that moment.
    /// </summary>
    private static CancellationToken CancelAllToken
    {
        get => CancelationService.CancellationTokenSource.Token;
    }
    /// <summary>
    /// FlasherCommand
    /// <para><b>Throws:</b> <see cref="ArgumentNullException"/> on null</para>
    /// </summary>
    public ISubject<string> FlasherCommandSubject
    {
        get => m_FlasherCommandSubject;
        set => m_FlasherCommandSubject = value ?? throw new ArgumentNullException(nameof(FlasherCommandSubject));
    }
    /// <summary>
    /// The constructor does not create this subject, so it stays null until a caller assigns one;
    /// SetNotifyCommand pushes through ?. and drops command notifications until then.
    /// </summary>
    private ISubject<string> m_FlasherCommandSubject;

    /// <summary>
    /// FlasherMsg
    /// <para><b>Throws:</b> <see cref="ArgumentNullException"/> on null</para>
    /// </summary>
    public ISubject<string> FlasherMsgSubject
    {
        get => m_FlasherMsgSubject;
        set => m_FlasherMsgSubject = value ?? throw new ArgumentNullException(nameof(FlasherMsgSubject));
    }
    private ISubject<string> m_FlasherMsgSubject;

    /// <summary>
    /// FlasherFID
    /// <para><b>Throws:</b> <see cref="ArgumentNullException"/> on null</para>
    /// </summary>
    public ISubject<FlasherFullIdType> FlasherFIDSubject
    {
        get => m_FlasherFIDSubject;
        set => m_FlasherFIDSubject = value ?? throw new ArgumentNullException(nameof(FlasherFIDSubject));
    }
    private ISubject<FlasherFullIdType> m_FlasherFIDSubject;

    /// <summary>
    /// FlasherState
    /// <para><b>Throws:</b> <see cref="ArgumentNullException"/> on null</para>
    /// </summary>
    public ISubject<FlasherStateType> FlasherStateSubject
    {
        get => m_FlasherStateSubject;
        set => m_FlasherStateSubject = value ?? throw new ArgumentNullException(nameof(FlasherStateSubject));
    }
    private ISubject<FlasherStateType> m_FlasherStateSubject;

    /// <summary>
    /// Set <see cref="IBleManager"/>
    ///  <para><b>Throws:</b> <see cref="ArgumentNullException"/> on null</para>
    /// </summary>
    private IBleManager InstanceBleManager
    {
        get => m_InstanceBleManager;
        set => m_InstanceBleManager = value ?? throw new ArgumentNullException(nameof(InstanceBleManager));
    }
    private IBleManager m_InstanceBleManager;

    /// <summary>
    /// Set <see cref="IPeripheral"/> instance
    ///  <para><b>Throws:</b> <see cref="ArgumentNullException"/> on null</para>
    /// </summary>
    private IPeripheral InstancePeripheral
    {
        get => m_InstancePeripheral;
        set => m_InstancePeripheral = value ?? throw new ArgumentNullException(nameof(InstancePeripheral));
    }
    private IPeripheral m_InstancePeripheral;

    /// <summary>
    /// Constructor for <see cref="BleServiceShiny"/>
    /// </summary>
    /// <param name="instanceBleManager">one intance for all</param>
    public BleServiceShiny(IBleManager instanceBleManager, Public.IDatabaseService databaseService)
    {
        // The InstanceBleManager setter throws ArgumentNullException for a null manager; the
        // database service is stored without a check.
        InstanceBleManager = instanceBleManager;
        this.m_databaseService = databaseService;
        // FlasherCommandSubject is not among the subjects created here.
        FlasherStateSubject = new Subject<FlasherStateType>();
        FlasherConnectionStateSubject = new Subject<FlasherConnectionStateType>();
        FlasherEventSubject = new Subject<CommonEventDataType>();
        this.FlasherFIDSubject = new Subject<FlasherFullIdType>();
        this.FlasherMsgSubject = new Subject<string>();
        this.FlasherLEDSubject = new Subject<string>();
        LCSubject = new Subject<FlasherLaunchControlType>();
        // The status kept from the last run (e.g. FLASHING_PROBLEM) is restored. A missing stored
        // value resets the field to NOT_FLASHING.
        _ = Task<Task>.Factory.StartNew(async () =>
        {
            // The database returns an object; the as-cast yields null both when nothing is stored
            // and when the stored object is not a FlashingStatus, and both cases take the
            // NOT_FLASHING branch.
            FlashingStatus? flashingstatus = await m_databaseService.GetDatabaseObject(nameof(m_flashingStatus), this.m_flashingStatus.GetType()) as FlashingStatus?;
            if (flashingstatus != null)
            {
                this.m_flashingStatus = (FlashingStatus)flashingstatus;
            }
            else
            {
                this.m_flashingStatus = FlashingStatus.NOT_FLASHING;
            }
        });
    }
    /// <summary>
    /// Translates Shiny link status into the flasher's connection state by numeric cast, so the two
    /// enums have to share values. Only Disconnected is forwarded; every other status is ignored.
    /// With m_bRequestDisconnect true the subject receives DisconnectRequested, otherwise
    /// Connection_Lost.
    /// </summary>
    private void ConnectionState_Changed(ConnectionState connectionState)
    {
        if (((FlasherConnectionStateType)connectionState).Equals(FlasherConnectionStateType.Disconnected))
        {
            if (this.m_bRequestDisconnect)
            {
                this.FlasherConnectionStateSubject?.OnNext(FlasherConnectionStateType.DisconnectRequested);
            }
            else
            {
                this.FlasherConnectionStateSubject?.OnNext(FlasherConnectionStateType.Connection_Lost);
            }

        }
    }

    /// <summary>
    /// Start scanning Ble Device and collect into list <see cref="FlasherBleDevices"/>
    /// </summary>
    /// <returns>
    /// The <see cref="AccessState"/> for BLE hardware
    /// </returns>
    public async Task<AccessState> StartScanningForFlasherBleDevices()
    {
        // Missing Bluetooth permission is requested, but the outcome of that request is not
        // checked here; RequestAccess below decides whether scanning can start.
        BlePermissionsService blePermissionsService = new();
        var bt = await blePermissionsService.CheckBluetoothPermissions();
        if (bt != PermissionStatus.Granted)
        {
            await blePermissionsService.RequestBluetoothPermissions();
        }


        // Any earlier scan is stopped first, even when no new scan starts below.
        m_ScanningSubscription?.Dispose();
        var status = await InstanceBleManager.RequestAccess();
        // Scanning starts only when BLE access is available and the manager is not already
        // scanning; otherwise the device list is left as it was and the access state is still
        // returned.
        if (status == AccessState.Available && !InstanceBleManager.IsScanning)
        {
            this.FlasherBleDevices.Clear();
            // Only peripherals advertising one of the flasher service UUIDs are reported.
            var config = new ScanConfig(ServiceUuids: [.. FlasherUuids.ALL_SERVICES]);
            // Results are batched per second. Rx time buffers also emit empty batches, so the
            // handler runs about once a second and the stale-device pruning in it runs even when
            // nothing is advertising.
            this.m_ScanningSubscription = InstanceBleManager
              .Scan(config)
              .Buffer(TimeSpan.FromSeconds(1))
              .Subscribe(this.FlasherBleDevicesScanResult);
        }

        // The caller gets the access state whether or not a new scan was started.
        return status;
    }

    /// <summary>
    /// Merges one batch of scan results into FlasherBleDevices. A peripheral already listed is
    /// updated in place. A peripheral new to the list is created once per batch: a second result
    /// for it in the same batch updates the entry already in templist. New entries are added only
    /// when their advertised name matches a filter chosen by the app's name, and any listed device
    /// unseen for five seconds or more is removed.
    /// </summary>
    void FlasherBleDevicesScanResult(IList<ScanResult> ListScanResults)
    {
        List<FlasherBleDeviceShinyType> templist = [];
        foreach (var ScanResult in ListScanResults)
        {
            // Matching uses the device type's Equals against the peripheral, not reference
            // equality between entries.
            var bleFlasher = FlasherBleDevices.FirstOrDefault(x => x.Equals(ScanResult.Peripheral));
            if (bleFlasher == null)
            {
                bleFlasher = templist.FirstOrDefault(x => x.Equals(ScanResult.Peripheral));
            }

            if (bleFlasher != null)
            {
                bleFlasher.Update(ScanResult);
            }
            else
            {
                bleFlasher = new FlasherBleDeviceShinyType(ScanResult.Peripheral);
                bleFlasher.Update(ScanResult);
                templist.Add(bleFlasher);
            }
        }
        // Each app name has its own set of accepted name substrings, compared case-insensitively;
        // for an unknown app name nothing is added. A rejected device is not kept, so it is tested
        // again in the next batch.
        if (templist.Count != 0)
        {
            foreach (var item in templist)
            {
                switch (AppInfo.Name)
                {
                    case "Vehicle Optimizer":
                        if (item.Name.Contains("Vehicle Optimizer", StringComparison.InvariantCultureIgnoreCase)
                            || item.Name.Contains("Speedloader", StringComparison.InvariantCultureIgnoreCase)
                            || item.Name.Contains("unfabricated", StringComparison.InvariantCultureIgnoreCase))
                            this.FlasherBleDevices.Add(item);
                    break;
                    case "CodeShooter":
                        if (item.Name.Contains("CodeShooter", StringComparison.InvariantCultureIgnoreCase)
                            || (item.Name.Contains("unfabricated", StringComparison.InvariantCultureIgnoreCase)))
                            this.FlasherBleDevices.Add(item);
                    break;
                    case "Speedloader":
                        if (item.Name.Contains("Vehicle Optimizer", StringComparison.InvariantCultureIgnoreCase)
                        || item.Name.Contains("Speedloader", StringComparison.InvariantCultureIgnoreCase)
                        || item.Name.Contains("unfabricated", StringComparison.InvariantCultureIgnoreCase))
                            this.FlasherBleDevices.Add(item);
                    break;
                    default:
                        break;
                }
            }
        }
        // Walking from the end keeps RemoveAt from shifting entries that are still to be checked.
        // With one-second batches, a device that stops advertising is dropped about five batches
        // after it was last seen.
        for (int i = FlasherBleDevices.Count - 1; i >= 0; i--)
        {
            {
                if (DateTime.UtcNow.Subtract(this.FlasherBleDevices[i].LastTimeSeen).TotalSeconds >= 5)
                {
                    FlasherBleDevices.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Stop scanning for Flasher devices
    /// </summary>
    public void StopScanningForFlasherBleDevices()
    {
        // Clearing the field makes the Dispose in the next scan start a no-op.
        this.m_ScanningSubscription?.Dispose();
        this.m_ScanningSubscription = null;
    }

    /// <summary>
    /// Connect to the specified Flasher device
    /// </summary>
    /// <param name="FlasherBleDevice">Device instance <see cref="FlasherBleDeviceShinyType"/></param>
    /// <returns>Task</returns>
    public async Task ConnectToFlasherBleDevice(FlasherBleDeviceShinyType FlasherBleDevice)
    {
        // The setter throws ArgumentNullException when the device has no peripheral. The
        // peripheral becomes the target of later calls before the connect attempt, so it stays set
        // even if the connect fails.
        this.InstancePeripheral = FlasherBleDevice.Peripheral;
        // The container is picked up before any subscription is made, so each subscription below
        // and in later notify calls joins it.
        this.disposeAll = CancelationService.DisposeAll;

        // The connect uses an Android connection config with high GATT priority and is abandoned
        // with a TimeoutException after ten seconds.
        await InstancePeripheral.ConnectAsync(new AndroidConnectionConfig(false, Android.Bluetooth.GattConnectionPriority.High)).WaitAsync(TimeSpan.FromSeconds(10));
        // Cleared after a successful connect so that a later drop is reported as Connection_Lost.
        this.m_bRequestDisconnect = false;
        this.m_ConnectionStatusSubscription?.Dispose();
        // Earlier status subscriptions are replaced, so each connect leaves one active.
        this.m_ConnectionStatusSubscription = this.InstancePeripheral.WhenStatusChanged().Subscribe(this.ConnectionState_Changed).DisposedBy(this.disposeAll);
        this.m_BleVersion = FlasherBleDevice.BleVersion;
        Serilog.Log.Debug("Discover BLE Services");
        // Services are discovered before the MTU request and before any characteristic is looked
        // up.
        await this.InstancePeripheral.GetServicesAsync();
        // Where the MTU can be requested, 512 is tried with a one-second timeout, and Retry(3)
        // allows three attempts in all. If all fail (flag 2), 511 is tried once with a two-second
        // timeout, and an exception there ends the connect. Where no request is possible, the
        // current MTU is taken as it is.
        if (InstancePeripheral.CanRequestMtu())
        {
            Serilog.Log.Debug("Request MTU");

            int flag = 0;
            try
            {
                this.m_NegotiatedMtuSize = await this.InstancePeripheral
                   .TryRequestMtu(this.m_RequestMtuSize)
                   .Timeout(TimeSpan.FromSeconds(1))
                   .Retry(3);
                flag = 1;
            }
            catch (Exception ex)
            {
                flag = 2;
            }

            if (flag == 2)
            {
                this.m_NegotiatedMtuSize = await this.InstancePeripheral
                .TryRequestMtu(this.m_RequestMtuSize - 1)
                .Timeout(TimeSpan.FromSeconds(2));
            }


        }
        else
        {
            this.m_NegotiatedMtuSize = InstancePeripheral.Mtu;
        }
        // Devices at version 10 or above get ABO notifications switched on and the current time
        // written as soon as the link is up.
        if (this.m_BleVersion >= 10)
        {
            await this.SetNotifyForceAbo(true);
            await SetFlasherEventDateTime();
        }

        return;
    }

    /// <summary>
    /// Request a certain MTU size for the channel
    /// </summary>
    /// <param name="u16MtuSzie">Size 1..512</param>
    /// <returns>Task</returns>
    public async Task RequestMtu(UInt16 u16MtuSzie)
    {
        // The negotiated size is not stored, so m_NegotiatedMtuSize keeps its value from connect.
        await this.InstancePeripheral
                   .TryRequestMtuAsync(u16MtuSzie);
    }

    /// <summary>
    /// Set the disconnect variable to true and dispose all subscriptions linked to <see cref="disposeAll"/>
    /// </summary>
    /// <returns>Task</returns>
    public async Task DisconnectFromFlasherBleDevice()
    {
        // The flag is set before the subscriptions are disposed; the status subscription goes with
        // them, so the requested disconnect is reported once the link is closed.
        this.m_bRequestDisconnect = true;
        // Disposing the container ends every notification subscription, including the status
        // subscription, and CancelAll stops any transfer or flash session that watches the shared
        // token; the one-second pause separates that from closing the link.
        this.disposeAll?.Dispose();
        CancelationService.CancelAll();
        await Task.Delay(1000);
        this.InstancePeripheral?.CancelConnection();
        this.FlasherConnectionStateSubject?.OnNext(FlasherConnectionStateType.DisconnectRequested);
        if (this.InstancePeripheral != null) Serilog.Log.Information("FLASHER " + this.InstancePeripheral?.Name + " DISCONNECTED!");
        // Stays zero until the next connect negotiates or reads an MTU again.
        this.m_NegotiatedMtuSize = 0;
        this.m_FlasherEventCache = "";
    }

    /// <summary>
    /// Write the current date and time to the flasher for the event time stamps
    /// </summary>
    /// <returns>Task</returns>
    public async Task SetFlasherEventDateTime()
    {
        Serilog.Log.Debug("Set Flasher Event DateTime");
        if (this.InstancePeripheral != null && this.InstancePeripheral.IsConnected())
        {
            // Seconds since the Unix epoch, truncated to 32 bits.
            UInt32 U32Datetimenow = (UInt32)(DateTimeOffset.Now.ToUnixTimeMilliseconds() / 1000);

            // The frame is five bytes: the DATETIME_WRITE type byte, then the seconds in
            // BitConverter byte order (little-endian on the usual Android targets). It is written
            // with response to the event characteristic.
            byte[] data = new byte[1 + 4];
            data[0] = (byte)MessageType.DATETIME_WRITE;
            Buffer.BlockCopy(BitConverter.GetBytes(U32Datetimenow), 0, data, 1, 4);
            Serilog.Log.Debug($"DateTime set: {U32Datetimenow}   --  {DateTimeOffset.Now.ToString()}");

            await this.InstancePeripheral.WriteCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_EVENT_CHARACTERISTIC, data, true, CancellationToken.None);
        }
    }

    /// <summary>
    /// Delete one Flasher Event from Flsher Event pool
    /// </summary>
    /// <param name="flasherEvent">The flasher event similar to <see cref="FlasherEventType"/></param>
    /// <returns>Task</returns>
    public async Task DeleteFlasherEvent(CommonEventDataType flasherEvent)
    {
        if (this.InstancePeripheral != null && this.InstancePeripheral.IsConnected())
        {
            try
            {
                // Nine-byte frame: EVENT_REMOVE type byte, EventId in bytes 1 to 4, then the first
                // two bytes of EventSubId's BitConverter form in bytes 5 and 6; bytes 7 and 8 stay
                // zero.
                byte[] data = new byte[1 + 4 + 4];
                data[0] = (byte)MessageType.EVENT_REMOVE;
                Buffer.BlockCopy(BitConverter.GetBytes(flasherEvent.EventId), 0, data, 1, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(flasherEvent.EventSubId), 0, data, 1 + 4, 2);
                await this.InstancePeripheral.WriteCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_EVENT_CHARACTERISTIC, data, true, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Write failures are logged and swallowed, so the caller cannot tell whether the
                // event was removed.
                Serilog.Log.Error(ex, "Exception Occured");
            }

        }
    }


    /// <summary>
    /// Read the <see cref="FlasherStateType"/> from the Flasher Device synchronously
    /// </summary>
    /// <returns>
    /// Task/> of <see cref="FlasherStateType"/>
    /// </returns>
    public async Task<FlasherStateType?> ReadFlasherData()
    {
        string strStateresult = "";
        Serilog.Log.Debug($"BLE VERSION IS: {this.m_BleVersion}");
        // Version 1 reads the force characteristic; every other version reads the ABO
        // characteristic. The 3000 argument is passed to each read.
        var databuf = this.m_BleVersion switch
        {
            // Version V1.01 or above
            1 => (await this.InstancePeripheral.ReadCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_FORCE_CHARACTERISTIC, CancellationToken.None , 3000)).Data,
            // Version V1.10 or above
            10 => (await this.InstancePeripheral.ReadCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_ABO_CHARACTERISTIC, CancellationToken.None, 3000)).Data,
            // anything else
            15 => (await this.InstancePeripheral.ReadCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_ABO_CHARACTERISTIC, CancellationToken.None, 3000)).Data,
            _ => (await this.InstancePeripheral.ReadCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_ABO_CHARACTERISTIC, CancellationToken.None, 3000)).Data,
        };
        // Trailing NUL padding in the characteristic value is stripped before JSON parsing;
        // invalid JSON makes Deserialize throw JsonException to the caller.
        strStateresult = Encoding.Default.GetString(databuf).Trim('\0');
        Serilog.Log.Debug("strTrimmedJsonString: " + strStateresult);
        return JsonSerializer.Deserialize<FlasherStateType>(strStateresult);
    }

    /// <summary>
    /// Reads the full identification of the connected control units from the FID characteristic.
    /// When the stored value lists no unit responses, a fresh scan is started and the first FID
    /// notification is taken instead, waiting at most ten seconds before a TimeoutException.
    /// </summary>
    public async Task<FlasherFullIdType> ReadFullIdData()
    {
        var FullIdCharacteristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.DATASERVICE_CU_FID_CHARACTERISTIC);

        var data = await this.InstancePeripheral.ReadCharacteristicAsync(FullIdCharacteristic);

        string strStateresult = Encoding.Default.GetString(data.Data).Trim('\0');

        Serilog.Log.Debug("FULL ID String from BLE CHAR: " + strStateresult);
        var flasherFullIdType = JsonSerializer.Deserialize<FlasherFullIdType>(strStateresult);
        if (flasherFullIdType.CuResponses == null)
        {
            // FID notifications are switched on before the scan command so that the scan's result
            // is routed to FlasherFIDSubject.
            await SetNotifyFullId(true);
            await this.ScanForControlUnits();
            flasherFullIdType = await this.FlasherFIDSubject
                .AsObservable()
                .FirstAsync()
                .Timeout(TimeSpan.FromSeconds(10));
            await SetNotifyFullId(false);
        }

        return flasherFullIdType;
    }

    /// <summary>
    /// Uploads the given configuration file, then scans and waits for an FID notification. Awaiting
    /// the upload observable waits until it completes and rethrows its error if it fails.
    /// </summary>
    public async Task<FlasherFullIdType?> ReadFullIdData(byte[] au8FIDConfigData)
    {
        await this.UploadFileToFlasherTrueReactive(au8FIDConfigData, FlasherFileType.CONFIGURATION_FILE);
        await Task.Delay(500);
        await SetNotifyFullId(true);
        await this.ScanForControlUnits();



        // If no notification arrives within 2.5 seconds, the parameterless ReadFullIdData runs
        // instead; FromAsync starts it only at that moment, and it may start its own scan.
        var flasherFullIdType = await this.FlasherFIDSubject
            .AsObservable()
            .FirstAsync()
            .Timeout(TimeSpan.FromSeconds(2.5), Observable.FromAsync(this.ReadFullIdData));
        await SetNotifyFullId(false);



        return flasherFullIdType;
    }


    /// <summary>
    /// Set the mask for <see cref="ResponseMask"/> for force value control
    /// </summary>
    /// <param name="strMask">Mask from <see cref="ResponseMask"/></param>
    /// <returns>Task</returns>
    public async Task SetForceCharacteristicMask(string strMask)
    {
        // Nothing is written when no peripheral is set. The mask goes out as the text "force:"
        // plus the mask, followed by a 75 ms pause before the method returns.
        if (this.InstancePeripheral != null)
        {
            var characteristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_COMMAND_CHARACTERISTIC);
            await this.InstancePeripheral.WriteCharacteristicAsync(characteristic, Encoding.Default.GetBytes("force:" + strMask));
            await Task.Delay(75);
        }

    }
    /// <summary>
    /// Same as SetForceCharacteristicMask but with the "abo:" prefix: no write without a
    /// peripheral, and a 75 ms pause after writing.
    /// </summary>
    public async Task SetAboCharacteristicMask(string strMask)
    {
        if (this.InstancePeripheral != null)
        {
            var characteristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_COMMAND_CHARACTERISTIC);
            await this.InstancePeripheral.WriteCharacteristicAsync(characteristic, Encoding.Default.GetBytes("abo:" + strMask));
            await Task.Delay(75);
        }

    }

    /// <summary>
    /// Set the LED brightness. Value from 1 (less bright) to 99 (max bright) 
    /// </summary>
    /// <param name="u8LedBrightness">Value 1..99</param>
    /// <returns>Task</returns>
    public async Task SetLedBrightness(byte u8LedBrightness)
    {
        var characteristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_COMMAND_CHARACTERISTIC);
        if (characteristic != null)
        {
            // Values above 99 are clamped, so 150 is sent as "sfBright:99"; values below 1 are
            // sent unchanged.
            if (u8LedBrightness > 99)
            {
                u8LedBrightness = 99;
            }
            await this.InstancePeripheral.WriteCharacteristicAsync(characteristic, Encoding.Default.GetBytes($"sfBright:{u8LedBrightness}"));
        }
    }
    /// <summary>
    /// Sends "fcFlash" on the command characteristic with response, passing 5000 as the timeout
    /// argument. FlashHandlerReactive calls it to begin a regular flash.
    /// </summary>
    public async Task StartFlash()
    {
        var characteristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_COMMAND_CHARACTERISTIC);
        if (characteristic != null)
        {
            await this.InstancePeripheral.WriteCharacteristicAsync(characteristic, Encoding.Default.GetBytes("fcFlash"),true ,CancellationToken.None, 5000);
        }
    }

    /// <summary>
    /// Send the command to ECU
    /// </summary>
    /// <param name="ControlUnitIdentification"><param>
    ///     "scan CU_Address" - Scan all detected ECUs or only specified ECUs for vehicles and protocols
    /// <list type="table">
    ///     <item>
    ///         <term><b>CU_Address</b></term>
    ///         <description>- address in 3 digit hex, e.g.: "0x7E0" (optional parameter limiting the scan to an ECU with that address) </description>
    ///     </item>
    /// </list>
    /// </param>
    /// <returns>Task</returns>
    public async Task ScanForSpecificControlUnits(string ControlUnitIdentification)
    {
        var characteristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_COMMAND_CHARACTERISTIC);
        if (characteristic != null)
        {
            // The text after the space limits the scan, for example "fcScan 0x7E0"; an empty
            // argument leaves "fcScan " with a trailing space.
            await this.InstancePeripheral.WriteCharacteristicAsync(characteristic, Encoding.Default.GetBytes("fcScan " + ControlUnitIdentification));
        }
    }

    /// <summary>
    /// Send free memory command to Flasher Device. The output of this process is the File System Ready event and the event contents will be the percentage number of how much memory is remaining
    /// <para>**Flashing operations should be performed after receiving the event rather than after sending the message</para>
    /// </summary>
    /// <returns>Task</returns>
    public async Task FreeFlasherMemory()
    {
        var characteristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_COMMAND_CHARACTERISTIC);
        if (characteristic != null)
        {
            // Written with response and 5000 as the timeout argument; the memory result arrives
            // later as an event, not from this write.
            await this.InstancePeripheral.WriteCharacteristicAsync(characteristic, Encoding.Default.GetBytes("sfErase"), true, CancellationToken.None, 5000);
        }
    }

    /// <summary>
    /// Read the DTCs from the connected Control Unts. This information can also be retrieved from fullid
    /// </summary>
    /// <param name="protocol">Protocol: "ui32HPCAN" for UI32 High Power CAN, "ui32HSCAN" for UI32 High Speed CAN, "IC_CANX" and "VEP_CANX" for IC / VEP CANX”where X =1,3, or 4, "MD_CAN1" for MD C-CAN</param>
    /// <returns>Task/> of <see cref="FlasherDTCListType"/></returns>
    public async Task<FlasherDTCListType> ReadDtcs(string protocol)
    {
        // Returned unchanged, as an empty list, when either characteristic is missing.
        FlasherDTCListType flasherDTCListType = new();
        var stateCmdCharateristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_COMMAND_CHARACTERISTIC);
        if (stateCmdCharateristic != null)
        {
            var diagDTCsCharacteristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.DIAGNOSTIC_SERVICE_UUID, FlasherUuids.DIAGNOSTIC_DTC_CHARACTERISTIC_UUID);
            if (diagDTCsCharacteristic != null)
            {
                // The request goes to the command characteristic, and the result is read from the
                // separate DTC characteristic after a fixed one-second pause.
                await this.InstancePeripheral.WriteCharacteristicAsync(stateCmdCharateristic, Encoding.Default.GetBytes("dcRdDTC:" + protocol));
                await Task.Delay(1000);
                var data = await this.InstancePeripheral.ReadCharacteristicAsync(diagDTCsCharacteristic);

                var strDTCResult = Encoding.Default.GetString(data.Data).Trim('\0');
                // A JSON value of null makes this return null rather than the empty list.
                flasherDTCListType = JsonSerializer.Deserialize<FlasherDTCListType>(strDTCResult);
            }
        }
        return flasherDTCListType;
    }

    /// <summary>
    /// Sends "dcClrDTC:" plus the protocol. The result is "successful" once the write completes and
    /// "failed" only when the command characteristic is missing; no reply from the flasher is read.
    /// </summary>
    public async Task<string> ClearDtcs(string protocol)
    {
        string result = "failed";
        var stateCmdCharateristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_COMMAND_CHARACTERISTIC);
        if (stateCmdCharateristic != null)
        {
            await this.InstancePeripheral.WriteCharacteristicAsync(stateCmdCharateristic, Encoding.Default.GetBytes("dcClrDTC:" + protocol));
            result = "successful";
        }
        return result;
    }

    /// <summary>
    /// Send reboot command
    /// </summary>
    /// <returns>Task</returns>
    public async Task RebootFlasherBleDevice()
    {
        var stateCmdCharateristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_COMMAND_CHARACTERISTIC);
        if (stateCmdCharateristic != null)
        {
            // A heartbeat goes first, then the reboot command 150 ms later. Both are written
            // without response, and each wait is abandoned when the shared token is cancelled.
            await this.InstancePeripheral.WriteCharacteristicAsync(stateCmdCharateristic, Encoding.Default.GetBytes("heartbeat!"),false)
                .WaitAsync(CancelAllToken)
                .ConfigureAwait(false);
            await Task.Delay(150);
           await this.InstancePeripheral.WriteCharacteristicAsync(stateCmdCharateristic, Encoding.Default.GetBytes("sfReboot!"),false)
                .WaitAsync(CancelAllToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends "fcReset" on the command characteristic; nothing is read back.
    /// </summary>
    public async Task ResetRecovery()
    {
        var characteristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_COMMAND_CHARACTERISTIC);
        if (characteristic != null)
        {
            await this.InstancePeripheral.WriteCharacteristicAsync(characteristic, Encoding.Default.GetBytes("fcReset"));
        }
    }

    /// <summary>
    /// Sends "fcRecover"; FlashHandlerReactive uses it instead of StartFlash when recover is true.
    /// </summary>
    public async Task StartRecovery()
    {
        var characteristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_COMMAND_CHARACTERISTIC);
        if (characteristic != null)
        {
            await this.InstancePeripheral.WriteCharacteristicAsync(characteristic, Encoding.Default.GetBytes("fcRecover"));
        }
    }

    /// <summary>
    /// Sends "sfRecover". The returned string is always empty, because no reply is read.
    /// </summary>
    public async Task<string> RecoverFlasher()
    {
        string result = "";
        var characteristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_COMMAND_CHARACTERISTIC);
        if (characteristic != null)
        {
            await this.InstancePeripheral.WriteCharacteristicAsync(characteristic, Encoding.Default.GetBytes("sfRecover"));
        }
        return result;
    }

    /// <summary>
    /// Sends "sfFab " followed by the given parameters. The returned string is always empty.
    /// </summary>
    public async Task<string> RecoverFlasherWithParameters(string parameters)
    {
        string result = "";
        var characteristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_COMMAND_CHARACTERISTIC);
        if (characteristic != null)
        {
            await this.InstancePeripheral.WriteCharacteristicAsync(characteristic, Encoding.Default.GetBytes("sfFab " + parameters));
        }
        return result;
    }

    /// <summary>
    /// Upload the update package for the Flasher itself (no controlunit)
    /// </summary>
    /// <param name="au8FirmwareData">The Fileframgent</param>
    /// <param name="UpdateProgress">the progress that is sent back</param>
    /// <returns>Task</returns>
    public async Task UploadFirmwareToFlasherReactive(byte[] au8FirmwareData, IProgress<double> UpdateProgress)
    {
        // Event notifications are switched off for the transfer and are not switched back on here;
        // a completed upload ends by announcing FWUpdateDisconnect.
        if (this.m_BleVersion >= 10)
        {
            await this.SetNotifyEvents(false);
        }
        // Logging is raised to Error for the transfer; the finally block sets it back to Debug,
        // whatever it was before.
        FlasherServiceProvider.SetLoggingLevel(LogEventLevel.Error);

        IDisposable? SubscribeFunctionDisposal = null;
        try
        {
            // The length, state and data characteristics all belong to the updater service.
            var UpdaterLengthCharacteristic = await this.InstancePeripheral?.GetCharacteristicAsync(FlasherUuids.UPDATER_SERVICE_UUID, FlasherUuids.UPDATER_LENGTH_CHARACTERISTIC_UUID);
            var UpdaterStateCharacteristic = await this.InstancePeripheral?.GetCharacteristicAsync(FlasherUuids.UPDATER_SERVICE_UUID, FlasherUuids.UPDATER_STATE_CHARACTERISTIC_UUID);
            var UpdaterByteCharacteristic = await this.InstancePeripheral?.GetCharacteristicAsync(FlasherUuids.UPDATER_SERVICE_UUID, FlasherUuids.UPDATER_BYTE_CHARACTERISTIC_UUID);

            // Set by a resend request from the flasher; for version 15 and above it is the block
            // from which a restarted write loop begins.
            short resendBlockNr = 0;

            // Cancelling this stops the running write loop when the flasher asks for a resend; the
            // handler then creates a new source for the loop it starts, and the old loop keeps its
            // own cancelled source.
            CancellationTokenSource breakloop = new();


            // Completed by whichever write loop reaches the end of the data without being
            // interrupted.
            TaskCompletionSource<bool> FWUFinished = new();
            TaskCompletionSource<bool> TCS_UpdaterStateResponded = new();
            // Handles updater state notifications. Any text containing "OK" confirms the length
            // header. "ERR:RESEND:AT:<hex>" stops the current loop and restarts writing from the
            // block in the fourth colon-separated field, read as hex, so "ERR:RESEND:AT:1A"
            // resumes at block 26. The OK test comes first, so a message containing both is taken
            // as an acknowledgement.
            async void StateNotificationHandler(string strStateresponse)
            {
                if (strStateresponse.Contains("OK", StringComparison.InvariantCultureIgnoreCase))
                {
                    TCS_UpdaterStateResponded.TrySetResult(true);
                }
                else if (strStateresponse.Contains("ERR:RESEND:AT:", StringComparison.InvariantCultureIgnoreCase))
                {
                    breakloop.Cancel();
                    var strResendBytes = strStateresponse.Split(':')[3];
                    resendBlockNr = Convert.ToInt16(strResendBytes, 16);
                    Serilog.Log.Error($"Resend Block {resendBlockNr}");
                    breakloop = new CancellationTokenSource();
                    await WriteBytesToFlasher(au8FirmwareData, UpdateProgress, UpdaterByteCharacteristic, resendBlockNr, breakloop).ConfigureAwait(false);
                }
            }

            // Sends the image as packets of m_NegotiatedMtuSize bytes, read when the loop starts,
            // so the capping below is already applied. Up to version 9, byte 0 holds the count of
            // data bytes that follow. From 10 to 14, packets carry only data. From 15, the first
            // two bytes hold the block number, high byte first, and the stream is positioned so
            // writing can resume at any block.
            async Task WriteBytesToFlasher(byte[] au8FirmwareData, IProgress<double> UpdateProgress, BleCharacteristicInfo UpdaterByteCharacteristic, short resendBlockNr, CancellationTokenSource breakloop)
            {
                var fileMemStream = new MemoryStream(au8FirmwareData);
                int s32PacketSize = this.m_NegotiatedMtuSize;
                int s32BytesRead = 0;
                int s32BytesSent = 0;
                int s32FileLength = 0;
                byte[] pkt = new byte[s32PacketSize];
                short s16BlockNr = 0;
                if (this.m_BleVersion > 9 && this.m_BleVersion <= 14)
                {
                    s32BytesRead = fileMemStream.Read(pkt, 0, pkt.Length);
                    s32BytesSent = s32BytesRead;
                    s32FileLength = Convert.ToInt32(fileMemStream.Length);
                }
                else if (this.m_BleVersion <= 9)
                {
                    s32BytesRead = fileMemStream.Read(pkt, 1, pkt.Length - 1);
                    pkt[0] = (byte)s32BytesRead;
                    s32BytesSent = s32BytesRead;
                    s32FileLength = Convert.ToInt32(fileMemStream.Length);
                }
                else if (this.m_BleVersion >= 15)
                {
                    if (resendBlockNr != 0)
                    {
                        s16BlockNr = resendBlockNr;
                    }
                    // Each block carries the packet size less two bytes of data. With 500-byte
                    // packets, block 3 starts at offset 1494, and the header bytes are 0 and 3.
                    fileMemStream.Position = s16BlockNr * (pkt.Length - 2);
                    s32BytesRead = fileMemStream.Read(pkt, 2, pkt.Length - 2);
                    pkt[0] = (byte)((s16BlockNr & 0xFF00) >> 8);
                    pkt[1] = (byte)(s16BlockNr & 0xFF);
                    // For a resumed loop the byte count includes all earlier blocks, so progress
                    // resumes where the resend starts rather than at zero.
                    s32BytesSent = s16BlockNr * (pkt.Length - 2) + s32BytesRead;
                    s32FileLength = Convert.ToInt32(fileMemStream.Length);
                }

                // The loop ends when a read returns no data or when either token is cancelled.
                while (s32BytesRead > 0 && !breakloop.IsCancellationRequested && !CancelAllToken.IsCancellationRequested)
                {
                    // A fixed 13 ms pause precedes each write without response.
                    await Task.Delay(13);
                    await this.InstancePeripheral.WriteCharacteristicAsync(UpdaterByteCharacteristic, pkt, false)
                        .WaitAsync(CancelAllToken)
                        .ConfigureAwait(false);

                    int s32Remaining = s32FileLength - s32BytesSent;
                    // Once fewer bytes are left than one packet carries (its size less the
                    // version's prefix), the buffer is shrunk so the last write carries only real
                    // data plus the prefix. With 1200 bytes and 500-byte packets (versions 10 to
                    // 14), 200 bytes remain after two writes, so the last packet is 200 bytes.
                    if (s32Remaining > 0 && s32Remaining < s32PacketSize - (this.m_BleVersion <= 9 ? 1 : this.m_BleVersion >= 15 ? 2 : 0))
                    {
                        Serilog.Log.Error($"Last Firmware Block Pos:{s32BytesSent} Remaining:{s32Remaining}");
                        if (this.m_BleVersion > 9 && this.m_BleVersion <= 14)
                        {
                            pkt = new byte[s32Remaining];
                        }
                        else if (this.m_BleVersion <= 9)
                        {
                            pkt = new byte[s32Remaining + 1];
                        }
                        else if (this.m_BleVersion >= 15)
                        {
                            pkt = new byte[s32Remaining + 2];
                        }
                    }

                    // Progress is the fraction of the image sent so far, 0 to 1.
                    UpdateProgress.Report((double)s32BytesSent / au8FirmwareData.Length);
                    // The block number counts packets and goes into the two-byte header of the
                    // next packet for version 15 and above.
                    s16BlockNr++;

                    if (this.m_BleVersion > 9 && this.m_BleVersion <= 14)
                    {
                        // Once the stream is exhausted, Read returns 0 and the loop ends before
                        // that empty packet is written; for version 9 and below its count byte
                        // becomes 0 but is never sent.
                        s32BytesRead = fileMemStream.Read(pkt, 0, pkt.Length);
                    }
                    else if (this.m_BleVersion <= 9)
                    {
                        s32BytesRead = fileMemStream.Read(pkt, 1, pkt.Length - 1);
                        pkt[0] = (byte)s32BytesRead;
                    }
                    else if (this.m_BleVersion >= 15)
                    {
                        s32BytesRead = fileMemStream.Read(pkt, 2, pkt.Length - 2);
                        pkt[0] = (byte)((s16BlockNr & 0xFF00) >> 8);
                        pkt[1] = (byte)(s16BlockNr & 0xFF);
                    }
                    s32BytesSent += s32BytesRead;
                    // Cancellation surfaces here as OperationCanceledException.
                    CancelAllToken.ThrowIfCancellationRequested();
                }

                // An interrupted loop leaves completion to the resend loop that replaced it.
                if (!breakloop.IsCancellationRequested)
                {
                    FWUFinished.TrySetResult(true);
                }
            }

            // A fresh source replaces the one made above. The state handler captures the variable,
            // not the object, so it completes this one.
            TCS_UpdaterStateResponded = new TaskCompletionSource<bool>();

            // Version 9 and below have no state notification to wait for. A fixed 2 s pause after
            // the length header stands in for its acknowledgement.
            if (this.m_BleVersion <= 9)
            {
                TCS_UpdaterStateResponded.TrySetResult(true);
            }
            else
            {
                // Notifications from the updater state characteristic are decoded as ASCII and
                // passed to the handler; the subscription is disposed in the finally block.
                var observable = this.InstancePeripheral.NotifyCharacteristic(UpdaterStateCharacteristic, true)
                    .Select(bleCharacteristicResult => Encoding.ASCII.GetString(bleCharacteristicResult.Data));
                SubscribeFunctionDisposal = observable.Subscribe(StateNotificationHandler).DisposedBy(disposeAll);
            }

            if (m_NegotiatedMtuSize > m_MaxMtuForTransfer)
            {
                m_NegotiatedMtuSize = m_MaxMtuForTransfer;
            }

            Stopwatch swTimingMeasurement = new();
            // The length header starts with the image length as four BitConverter bytes; a
            // version-specific tail follows. Up to version 9 the packet size is forced to 179, and
            // the tail is one byte with 178, the data per packet. From 10 to 14 the tail is 0, and
            // from 15 it is 1; both are followed by the two low bytes of the packet size. On a
            // little-endian host, a 500-byte packet gives the tail 1, 0xF4, 0x01 for version 15.
            List<byte> pktSize = BitConverter.GetBytes(au8FirmwareData.Length).ToList();
            if (this.m_BleVersion <= 9)
            {
                this.m_NegotiatedMtuSize = 179;
                pktSize.Add((byte)(m_NegotiatedMtuSize - 1));
            }
            else if (this.m_BleVersion > 9 && this.m_BleVersion <= 14)
            {
                pktSize.Add(0);
                List<byte> negotiatedMTUBytes = BitConverter.GetBytes(m_NegotiatedMtuSize).ToList();
                // Dropping the upper two bytes of the four-byte int leaves the low-order 16 bits
                // on a little-endian host.
                negotiatedMTUBytes.RemoveRange(2, 2);
                pktSize.AddRange(negotiatedMTUBytes);
            }
            else if (this.m_BleVersion > 14)
            {
                pktSize.Add(1);
                List<byte> negotiatedMTUBytes = BitConverter.GetBytes(m_NegotiatedMtuSize).ToList();
                negotiatedMTUBytes.RemoveRange(2, 2);
                pktSize.AddRange(negotiatedMTUBytes);
            }

            swTimingMeasurement.Restart();
            // The header is written with response; the shared token can abandon the wait.
            await this.InstancePeripheral.WriteCharacteristicAsync(UpdaterLengthCharacteristic, pktSize.ToArray(), true)
                .WaitAsync(CancelAllToken);
            if (this.m_BleVersion <= 9)
            {
                await Task.Delay(2000);
            }
            try
            {
                // Waits at most five seconds for the flasher's OK. A timeout logs and returns
                // early: the finally block still runs, but no FWUpdateDisconnect is announced.
                await TCS_UpdaterStateResponded.Task.WaitAsync(TimeSpan.FromSeconds(5));
            }
            catch (TimeoutException ex)
            {
                Serilog.Log.Error($"FW Update Timeout: " + ex.Message);
                return;
            }

            // The first loop starts at resendBlockNr, which is zero unless a resend request has
            // already arrived.
            await WriteBytesToFlasher(au8FirmwareData, UpdateProgress, UpdaterByteCharacteristic, resendBlockNr, breakloop).ConfigureAwait(false);

            // The wait ends when any loop finishes the data, or when the shared token is
            // cancelled.
            await FWUFinished.Task.WaitAsync(CancelAllToken);
            swTimingMeasurement.Stop();
            Serilog.Log.Error($"Firmware-Upload completed in: {swTimingMeasurement.ElapsedMilliseconds}ms");
            CancelAllToken.ThrowIfCancellationRequested();
        }
        catch (Exception ex)
        {
            // Any failure is logged and the method returns, so the disconnect flag and
            // FWUpdateDisconnect below are reached only after a completed upload.
            Serilog.Log.Error("Exception occured during Firmware Update" + ex.StackTrace, ex);
            return;
        }
        finally
        {
            FlasherServiceProvider.SetLoggingLevel(LogEventLevel.Debug);
            SubscribeFunctionDisposal?.Dispose();
        }
        // Setting the flag first makes the flasher's following link drop arrive as
        // DisconnectRequested from ConnectionState_Changed rather than as Connection_Lost.
        this.m_bRequestDisconnect = true;
        this.FlasherConnectionStateSubject?.OnNext(FlasherConnectionStateType.FWUpdateDisconnect);

    }



    /// <summary>
    /// Runs one flash or recovery session as a cold observable, so each subscription starts its own
    /// session. It sends the start command unless the flasher already reports a flash, follows
    /// progress from ABO notifications, and shows completion or problem prompts that wait for
    /// values on ContinueSubject. It ends after a control-unit rescan reports the link online. The
    /// same UIcontrol object is changed and re-emitted at each step, so observers receive one
    /// shared instance.
    /// </summary>
    public IObservable<UIControlElementsType> FlashHandlerReactive(Subject<Unit> ContinueSubject, bool recover = false)
    {
        UIControlElementsType UIcontrol = new() { ProgressBarVisble = true };
        return Observable.Create<UIControlElementsType>(async (IObserver<UIControlElementsType> observer) =>
        {
            // LED notifications stay on for the session and are switched off after it, on both the
            // normal and the error path.
            await SetNotifyLED(true);
            IDisposable? SubscribeFunctionDisposal = null;
            IDisposable? SubscribeFlasherMessagesDisposal = null;
            try
            {
                // Flasher messages from the message characteristic are shown in UIcontrol.Message
                // for the length of the session.
                var MsgCharacteristic = await this.InstancePeripheral
                    .GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_MSG_CHARACTERISTIC)
                    .WaitAsync(CancelAllToken);
                void FlasherMsgNotifyHandler(BleCharacteristicResult bleCharacteristicResult)
                {
                    var strResult = Encoding.Default.GetString(bleCharacteristicResult.Data).Trim('\0');
                    UIcontrol.Message = strResult;
                    Serilog.Log.Debug("Flasher Message(local flashhandler Instance): " + UIcontrol.Message);
                    observer.OnNext(UIcontrol);
                }

                if (MsgCharacteristic != null)
                {
                    SubscribeFlasherMessagesDisposal = this.InstancePeripheral.NotifyCharacteristic(MsgCharacteristic, true)
                        .Subscribe(FlasherMsgNotifyHandler)
                        .DisposedBy(disposeAll);
                }

                // A private subject fed by this session's ABO subscription, separate from
                // FlasherStateSubject, so the session's waits see only states that arrive after it
                // subscribed.
                var LocalAbo = new Subject<FlasherStateType>();
                var AboCharacteristic = await this.InstancePeripheral
                    .GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_ABO_CHARACTERISTIC)
                    .WaitAsync(CancelAllToken);

                void StatusNotifyHandler(BleCharacteristicResult bleCharacteristicResult)
                {
                    FlasherStateType state = JsonSerializer.Deserialize<FlasherStateType>(Encoding.Default.GetString(bleCharacteristicResult.Data).Trim('\0'));
                    Serilog.Log.Debug($"Flashing Progress: {state.Progress}");
                    LocalAbo.OnNext(state);
                }

                if (AboCharacteristic != null)
                {
                    SubscribeFunctionDisposal = this.InstancePeripheral.NotifyCharacteristic(AboCharacteristic, true)
                        .Subscribe(StatusNotifyHandler)
                        .DisposedBy(disposeAll);

                }

                // After a 250 ms pause, the current ABO value is read once to decide whether a
                // flash needs starting.
                await Task.Delay(250);
                var StateCharacteristic = await this.InstancePeripheral
                    .ReadCharacteristicAsync(AboCharacteristic)
                    .WaitAsync(CancelAllToken);
                FlasherStateType stAboFile = JsonSerializer.Deserialize<FlasherStateType>(Encoding.Default.GetString(StateCharacteristic.Data).Trim('\0'));

                // If the flasher already reports "Flashing Successful", the session goes straight
                // to the success steps.
                if (!stAboFile.ConnectionState.Equals("Flashing Successful"))
                {
                    // Captured before the status changes below; it decides whether a recovery is
                    // labelled as recovering the original file.
                    var fromproblem = this.FlashingStatus == FlashingStatus.FLASHING_PROBLEM;
                    // The start command is sent only when the flasher's state shows no flash
                    // running; otherwise the session just follows the running one.
                    if (!stAboFile.FlashingStatus)
                    {
                        Serilog.Log.Information("Start Flashing");
                        if (!recover)
                        {
                            this.FlashingStatus = FlashingStatus.FLASHING_IN_PROGRESS;
                            Serilog.Log.Information("Regular Flash");
                            await this.StartFlash().WaitAsync(CancelAllToken);
                        }
                        else
                        {
                            this.FlashingStatus = FlashingStatus.FLASHING_IN_PROGRESS;
                            Serilog.Log.Information("Recover");
                            await this.StartRecovery().WaitAsync(CancelAllToken);
                        }
                    }

                    // Maps each ABO state to a UI update. "flashing" sets an app-specific process
                    // label, "recovering" sets a recovery label and marks the session as a
                    // recovery, and "Flashing Successful" or "problem" set the final status.
                    // Progress 42 becomes 0.42 and the text "42.0 %". The mapping runs only while
                    // the await below is subscribed, once per notification.
                    var LocalStatusObservable = LocalAbo.Select((stAboFlash) =>
                    {
                        if (stAboFlash.ConnectionState.ToLowerInvariant().Equals("flashing"))
                        {
                            this.FlashingStatus = FlashingStatus.FLASHING_IN_PROGRESS;
                            switch (AppInfo.Name)
                            {
                                case "Vehicle Optimizer":
                                    UIcontrol.ProcessName = "Optimizing";
                                    break;
                                case "CodeShooter":
                                    UIcontrol.ProcessName = "Shooting";
                                    break;
                                case "Speedloader":
                                    UIcontrol.ProcessName = "Loading";
                                break;
                                default:
                                    break;
                            }

                        }
                        if (stAboFlash.ConnectionState.ToLowerInvariant().Equals("recovering"))
                        {
                            this.FlashingStatus = FlashingStatus.FLASHING_IN_PROGRESS;
                            if (fromproblem)
                            {
                                UIcontrol.ProcessName = "Recovering Original File";
                                recover = true;
                            }
                            else
                            {
                                UIcontrol.ProcessName = "Recovering";
                                recover = true;
                            }
                        }
                        if (stAboFlash.ConnectionState.Equals("Flashing Successful", StringComparison.InvariantCultureIgnoreCase))
                        {
                            this.FlashingStatus = FlashingStatus.FLASHING_SUCCESSFUL;
                        }
                        if (stAboFlash.ConnectionState.Equals("problem", StringComparison.InvariantCultureIgnoreCase))
                        {
                            this.FlashingStatus = FlashingStatus.FLASHING_PROBLEM;
                        }
                        UIcontrol.Progress = stAboFlash.Progress / 100.0;
                        UIcontrol.ProgressStr = string.Format("{0:0.0}", UIcontrol.Progress * 100).PadLeft(3) + " %";
                        observer.OnNext(UIcontrol);
                        return stAboFlash;
                    });
                    // Awaiting returns once the predicate is true; the predicate runs after the
                    // mapping above, so it sees the status just set. The wait ends at the first
                    // state after which FlashingStatus is not in progress, including success or
                    // problem, or at a state arriving after the shared token is cancelled.
                    await LocalStatusObservable.TakeUntil((stAboFlash) => // Wait for Progress 100% from the ECU
                    {
                        if (this.FlashingStatus == FlashingStatus.FLASHING_IN_PROGRESS)
                        {
                            return CancelAllToken.IsCancellationRequested;
                        }
                        return true;
                    });
                    await Task.Delay(500);
                }
                else
                {
                    this.FlashingStatus = FlashingStatus.FLASHING_SUCCESSFUL;
                }
                Serilog.Log.Debug("Flashing done -->> start evaluate post Flashing status");
                // Flasher messages stop here, so they no longer overwrite the prompts that follow.
                SubscribeFlasherMessagesDisposal?.Dispose();

                if (this.FlashingStatus == FlashingStatus.FLASHING_SUCCESSFUL)
                {
                    // Stored post-programming instructions are split on "##" with remaining '#'
                    // characters removed, so "#A##B#" yields "A" and "B". Each is shown with a
                    // button, and the next waits for a value on ContinueSubject; the entry is
                    // deleted afterwards, so it is shown only once.
                    var stringListObject = await this.m_databaseService.GetDatabaseObject("PostProgrammingInstructions", typeof(string));
                    var strPostStrings = stringListObject as string;
                    if (strPostStrings != null && !strPostStrings.Equals(String.Empty))
                    {
                        var strlist = strPostStrings.Split("##").Select(s => s.Replace("#", "")); //Cleanup
                        foreach (var postProgrammingEntry in strlist)
                        {
                            UIcontrol.ProgressBarVisble = false;
                            UIcontrol.ButtonVisible = true;
                            UIcontrol.Message = "User Action necessary";
                            UIcontrol.ProgressStr = postProgrammingEntry;
                            observer.OnNext(UIcontrol);
                            await ContinueSubject.FirstAsync();
                        }
                        UIcontrol.ProgressBarVisble = false;
                        UIcontrol.Message = "";
                        UIcontrol.ButtonVisible = true;
                        observer.OnNext(UIcontrol);
                        await this.m_databaseService.DeleteObject("PostProgrammingInstructions", strPostStrings);
                    }
                    // recover may have been set by a "recovering" state, so the wording follows
                    // what the flasher did, not only the argument.
                    if (!recover)
                    {
                        Serilog.Log.Information("Flashing Succesful!");
                        UIcontrol.ProgressStr = "Flashing Succesful!";
                    }
                    else
                    {
                        Serilog.Log.Information("Recovering Succesful!");
                        UIcontrol.ProgressStr = "Recovering Succesful!";
                    }
                    UIcontrol.ProgressBarVisble = false;
                    UIcontrol.Message = "";
                    UIcontrol.ButtonVisible = true;
                    observer.OnNext(UIcontrol);
                    await ContinueSubject.FirstAsync().ToTask().WaitAsync(CancelAllToken);
                    // Returns to NOT_FLASHING, and persists it, only after the user confirms the
                    // success message.
                    this.FlashingStatus = FlashingStatus.NOT_FLASHING;
                }
                else if (this.FlashingStatus == FlashingStatus.FLASHING_PROBLEM)
                {
                    // A problem leaves FLASHING_PROBLEM stored, so the next session's fromproblem
                    // check picks the original-file recovery label. Three prompts follow, each
                    // waiting for a value on ContinueSubject.
                    if (!recover)
                    {
                        Serilog.Log.Information("Flashing Problem!");
                        UIcontrol.ProgressStr = "Flashing Problem!";
                    }
                    else
                    {
                        Serilog.Log.Information("Recovering Problem!");
                        UIcontrol.ProgressStr = "Recovering Problem!";
                    }
                    UIcontrol.ProgressBarVisble = false;
                    UIcontrol.Message = "Please Turn Ignition OFF";
                    UIcontrol.ButtonVisible = true;
                    observer.OnNext(UIcontrol);
                    await ContinueSubject.FirstAsync().ToTask().WaitAsync(CancelAllToken);
                    UIcontrol.ProgressBarVisble = false;
                    UIcontrol.Message = "Please Turn Ignition ON";
                    UIcontrol.ButtonVisible = true;
                    observer.OnNext(UIcontrol);
                    await ContinueSubject.FirstAsync().ToTask().WaitAsync(CancelAllToken);
                    UIcontrol.ProgressBarVisble = false;
                    UIcontrol.Message = "A recovery with the ORIGINAL file will be performed automatically";
                    UIcontrol.ButtonVisible = true;
                    observer.OnNext(UIcontrol);
                    await ContinueSubject.FirstAsync().ToTask().WaitAsync(CancelAllToken);
                }
                Serilog.Log.Debug("ReScan!");
                // After either outcome the units are rescanned, and the session waits up to 20
                // seconds for an ABO state of "connected" or "online"; a timeout or cancellation
                // goes to the catch block as an error.
                await this.ScanForControlUnits().WaitAsync(CancelAllToken).ConfigureAwait(false);
                await LocalAbo.TakeUntil((stAboScan) =>
                {
                    return stAboScan.ConnectionState.Equals("connected", StringComparison.CurrentCultureIgnoreCase) || stAboScan.ConnectionState.Equals("online", StringComparison.CurrentCultureIgnoreCase);
                }).ToTask().WaitAsync(TimeSpan.FromSeconds(20), CancelAllToken);
                Serilog.Log.Debug("Connected");
                SubscribeFunctionDisposal?.Dispose();
                CancelAllToken.ThrowIfCancellationRequested();
            }

            catch (Exception ex)
            {
                // Errors reach the observer through OnError; the subscriptions are disposed here
                // because the normal path's disposals were skipped.
                observer.OnError(ex);
                observer.OnCompleted();
                SubscribeFunctionDisposal?.Dispose();
                SubscribeFlasherMessagesDisposal?.Dispose();
                Serilog.Log.Error("Flash Handler Exception Occured", ex);
            }
            await SetNotifyLED(false);
            observer.OnCompleted();
        });
    }


    /// <summary>
    /// Scan for one Control Unit
    /// </summary>
    /// <returns>Task</returns>
    public async Task ScanForControlUnits()
    {
        var characteristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_COMMAND_CHARACTERISTIC);
        if (characteristic != null)
        {
            Serilog.Log.Debug("Scan For Control units   fcScan");
            // "fcScan" with no address asks for a scan of all units; results arrive through
            // notifications that ReadFullIdData and FlashHandlerReactive listen for.
            await this.InstancePeripheral.WriteCharacteristicAsync(characteristic, Encoding.Default.GetBytes("fcScan"));
        }
    }

    /// <summary>
    /// Enables or disables Force & Abo Characteristic notifications
    /// </summary>
    /// <remarks>
    /// Current Force and Abo values will returned through subscribed Observable <see cref="FlasherStateSubject"/>. Notifications are being sent only if values are changed
    /// </remarks>
    /// <param name="bOn">true for Enabling, false for Disabling</param>
    /// <returns>
    /// <see cref="Task"/> object
    /// </returns>
    public async Task SetNotifyForceAbo(bool bOn)
    {
        // Nothing happens when no peripheral is connected.
        if (this.InstancePeripheral != null && this.InstancePeripheral.IsConnected())
        {
            var characteristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_ABO_CHARACTERISTIC);
            if (characteristic != null)
            {
                if (bOn)
                {
                    Serilog.Log.Debug("Enable Notifcations FORCE/ABO");
                    // The previous subscription is disposed before a new one is made, so repeated
                    // enabling keeps a single one.
                    this.m_AboCharacteristicSubscription?.Dispose();
                    this.m_AboCharacteristicSubscription = this.InstancePeripheral.NotifyCharacteristic(characteristic, true).Subscribe((bleCharacteristicResult) =>
                    {
                        // The first and last byte of each notification are dropped before JSON
                        // parsing: a 10-byte value is parsed from bytes 1 to 8.
                        string strStateresult = Encoding.ASCII.GetString(bleCharacteristicResult.Data, 1, bleCharacteristicResult.Data.Length - 2);
                        FlasherStateType flasherStateType = JsonSerializer.Deserialize<FlasherStateType>(strStateresult);
                        FlasherStateSubject?.OnNext(flasherStateType);
                    }).DisposedBy(disposeAll);
                }
                else
                {
                    this.m_AboCharacteristicSubscription?.Dispose();
                    this.m_AboCharacteristicSubscription = null;
                }
            }
        }
    }

    /// <summary>
    /// Enables or disables LED Characteristic notifications
    /// </summary>
    /// <remarks>
    /// Current LED states will be returned through subscribed Observable <see cref="FlasherLEDSubject"/>
    /// </remarks>
    /// <param name="bOn">true for Enabling, false for Disabling</param>
    /// <returns>
    /// <see cref="Task"/> object
    /// </returns>
    public async Task SetNotifyLED(bool bOn)
    {
        if (this.InstancePeripheral != null && this.InstancePeripheral.IsConnected())
        {
            BleCharacteristicInfo? characteristic = null;
            // A failed lookup is treated as a missing LED characteristic: the current subscription
            // is dropped and the method returns.
            try
            {
                characteristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_LED_CHARACTERISTIC);
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug($"LED CHaracteristic is null!");
                this.m_LEDCharacteristicSubscription?.Dispose();
                this.m_LEDCharacteristicSubscription = null;
                return;
            }
            Serilog.Log.Debug($"LED CHaracteristic-UUID {characteristic.Uuid}");

            if (characteristic != null)
            {
                Serilog.Log.Debug("LED CHaracteristic is not null");
                if (bOn)
                {
                    Serilog.Log.Debug("LED CHaracteristic bOn is set");
                    // When the characteristic already notifies, no new subscription is made and
                    // the field keeps the earlier one.
                    if (!characteristic.IsNotifying)
                    {
                        Serilog.Log.Debug("LED CHaracteristic is not Notifiying start subscription");
                        this.m_LEDCharacteristicSubscription = this.InstancePeripheral.NotifyCharacteristic(characteristic, true).Subscribe((bleCharacteristicResult) =>
                        {
                            var strReturn = Encoding.ASCII.GetString(bleCharacteristicResult.Data).Trim('\0').Trim();
                            FlasherLEDSubject?.OnNext(strReturn);
                        }).DisposedBy(disposeAll);
                    }
                    else
                    {
                        Serilog.Log.Debug("LED CHaracteristic is already Notifiying do nothing....PROBLEM");
                    }
                }
                else
                {
                    this.m_LEDCharacteristicSubscription?.Dispose();
                    this.m_LEDCharacteristicSubscription = null;
                }
            }
        }
    }


    public void SetNotifyLaunchControl(bool bOn)
    {
        // Throttle sends only the last launch-control request after 100 ms of quiet. Each call
        // replaces the one subscription to LCSubject, which exists only while bOn is true.
        this.m_LaunchControlSubscription?.Dispose();
        if (!bOn)
            return;
        this.m_LaunchControlSubscription = this.LCSubject.Throttle(TimeSpan.FromMilliseconds(100)).Subscribe(async (data) =>
        {
            // Each throttled request first reads the current settings to copy their Trac and Token
            // values, then writes five hex fields separated by commas. With a state value of 1,
            // RPM 4000, boost 150, Trac 2 and Token 0x1234, the text is "01,0FA0,0096,02,1234".
            var LCCharacteristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.LAUNCH_CTRL_SETTINGS_CHARACTERISTIC);
            var curLC = await GetLaunchControl();
            if (LCCharacteristic != null)
            {
                string strDataToStm = $"{((int)data.LCState):X2},{data.RPM:X4},{data.Boost:X4},{curLC.Trac:X2},{curLC.Token:X4}";
                Serilog.Log.Debug("Send LC data to Flasher: " + strDataToStm);
                await this.InstancePeripheral.WriteCharacteristicAsync(LCCharacteristic, Encoding.Default.GetBytes(strDataToStm), false);
            }

        }).DisposedBy(disposeAll);
    }
    /// <summary>
    /// Enables or disables Event Notifications
    /// </summary>
    /// <remarks>
    /// <para>The occuring Events will be send through the Subject FlasherEventsSubject</para>
    /// <para>Event Characteristic have to be enable when after establishing BLE connection schould send
    /// SetFlasherEventDateTime()</para>
    /// </remarks>
    /// <param name="bOn">true for enabling, false for disabling</param>
    /// <returns><see cref="Task"></see> object</returns>
    public async Task SetNotifyEvents(bool bOn)
    {
        if (this.InstancePeripheral != null && this.InstancePeripheral.IsConnected())
        {
            var characteristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_EVENT_CHARACTERISTIC);
            if (characteristic != null)
            {
                if (bOn)
                {
                    // Leftover text from an earlier session is discarded, so the first event
                    // starts with an empty cache.
                    this.m_FlasherEventCache = String.Empty;
                    Serilog.Log.Debug("Enable and Subscribe Notification of Flasher Events");
                    // Publish().RefCount() shares one underlying notification subscription among
                    // all subscribers of this pipeline.
                    m_EventCharacteristicSubscription = this.InstancePeripheral
                        .NotifyCharacteristic(characteristic, true)
                        .Publish().RefCount()
                        .Subscribe((bleCharacteristicResult) =>
                    {
                        if (bleCharacteristicResult != null && bleCharacteristicResult.Data.Length > 0)
                        {
                            // NUL and 0x04 characters are trimmed from the ends of each chunk
                            // before appending. For example, the chunks {"a":1, (ending in 0x04)
                            // and "b":2} build one JSON object that is parsed on the second chunk.
                            m_FlasherEventCache += Encoding.Default.GetString(bleCharacteristicResult.Data).Trim('\0', '\u0004').Trim();
                            var bytesRecieved = bleCharacteristicResult.Data;

                            // A chunk whose last byte is 0x04 is only appended to the cache, without
                            // that marker. Any other chunk is treated as the end of an event, and the
                            // cache is parsed as one JSON object.
                            if (bytesRecieved[bytesRecieved.Length - 1] != 0x04)
                            {
                                try
                                {
                                    var flasherEvent = JsonSerializer.Deserialize<CommonEventDataType>(m_FlasherEventCache);
                                    m_FlasherEventCache = String.Empty;
                                    Serilog.Log.Error("BT: Flasher Event occured");

                                    FlasherEventSubject?.OnNext(flasherEvent);
                                }
                                catch (Exception e)
                                {
                                    // The cache is also emptied when parsing fails, so a malformed
                                    // event does not spoil the next one.
                                    m_FlasherEventCache = String.Empty;
                                    Serilog.Log.Error("EVENT Exception occured: ", e);
                                }
                            }
                        }
                    }).DisposedBy(disposeAll);
                }
                else
                {
                    Serilog.Log.Debug("Disable and Unsubscribe Notification of Flasher Events");
                    m_FlasherEventCache = "";
                    this.m_EventCharacteristicSubscription?.Dispose();
                    this.m_EventCharacteristicSubscription = null;
                }
            }
        }
    }


    /// <summary>
    /// Returns a cold observable: debug notifications are enabled only when it is subscribed. Each
    /// notification becomes one line with a local timestamp, and an empty notification becomes an
    /// empty string.
    /// </summary>
    public IObservable<string> SetNotifyBTdebug(int timing = 2000)
    {
        return InstancePeripheral.NotifyCharacteristic(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_DEBUG_CHARACTERISTIC, true)
                        .Select((bleCharacteristicResult) =>
                    {
                        string strOutput = String.Empty;
                        if (bleCharacteristicResult != null && bleCharacteristicResult.Data.Length > 0)
                        {
                            strOutput += $"{DateTime.Now}  " + Encoding.Default.GetString(bleCharacteristicResult.Data).Trim('\0').Trim() + "\n";
                        }
                        return strOutput;
                    });
    }
    public async Task SetNotifyCommand(bool bOn)
    {

        if (this.InstancePeripheral != null && this.InstancePeripheral.IsConnected())
        {
            var characteristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_COMMAND_CHARACTERISTIC);
            if (characteristic != null)
            {
                if (bOn)
                {
                    // Each non-empty notification from the command characteristic is trimmed and
                    // forwarded as text.
                    this.m_CommandCharacteristicSubscription = this.InstancePeripheral.NotifyCharacteristic(characteristic, true).Subscribe((bleCharacteristicResult) =>
                    {
                        if (bleCharacteristicResult != null && bleCharacteristicResult.Data.Length > 0)
                        {
                            var strCommandResult = Encoding.Default.GetString(bleCharacteristicResult.Data).Trim('\0').Trim();

                            FlasherCommandSubject?.OnNext(strCommandResult);
                        }
                    }).DisposedBy(disposeAll);
                }
                else
                {
                    this.m_CommandCharacteristicSubscription?.Dispose();
                    this.m_CommandCharacteristicSubscription = null;
                }
            }
        }
    }

    public async Task SetNotifyFullId(bool bOn)
    {
        if (this.InstancePeripheral != null && this.InstancePeripheral.IsConnected())
        {
            var characteristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.DATASERVICE_CU_FID_CHARACTERISTIC);
            if (characteristic != null)
            {
                if (bOn)
                {
                    Serilog.Log.Debug("Enable notifcation of FID Characteristic");
                    // Each notification is parsed as one complete JSON object, with no chunking,
                    // and pushed to FlasherFIDSubject for ReadFullIdData to await.
                    m_FIDCharacteristicSubscription = this.InstancePeripheral.NotifyCharacteristic(characteristic, true).Subscribe((bleCharacteristicResult) =>
                    {
                        if (bleCharacteristicResult != null && bleCharacteristicResult.Data.Length > 0)
                        {
                            var flasherFullIdType = JsonSerializer.Deserialize<FlasherFullIdType>(Encoding.Default.GetString(bleCharacteristicResult.Data).Trim('\0').Trim());
                            FlasherFIDSubject?.OnNext(flasherFullIdType);
                        }
                    }).DisposedBy(disposeAll);
                }
                else
                {
                    Serilog.Log.Debug("Disable notifcation of FID Characteristic");
                    this.m_FIDCharacteristicSubscription?.Dispose();
                    this.m_FIDCharacteristicSubscription = null;
                }
            }
        }
    }

    public async Task SetNotifyMessages(bool bOn)
    {
        if (this.InstancePeripheral != null && this.InstancePeripheral.IsConnected())
        {
            var characteristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_MSG_CHARACTERISTIC);
            if (characteristic != null)
            {
                if (bOn)
                {
                    // This global message subscription runs separately from the per-session
                    // message handler in FlashHandlerReactive; both can be active at once.
                    this.m_MsgCharacteristicSubscription = this.InstancePeripheral.NotifyCharacteristic(characteristic, true).Subscribe((bleCharacteristicResult) =>
                    {
                        if (bleCharacteristicResult != null && bleCharacteristicResult.Data.Length > 0)
                        {
                            var strMsgResult = Encoding.Default.GetString(bleCharacteristicResult.Data).Trim('\0').Trim();
                            Serilog.Log.Debug("Flasher Message (global Instance): " + strMsgResult);
                            FlasherMsgSubject?.OnNext(strMsgResult);
                        }
                    }).DisposedBy(disposeAll);
                }
                else
                {
                    this.m_MsgCharacteristicSubscription?.Dispose();
                    this.m_MsgCharacteristicSubscription = null;
                }
            }
        }
    }

    public async Task<FlasherLaunchControlType> GetLaunchControl()
    {
        FlasherLaunchControlType lcdata = new();
        var characteristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.LAUNCH_CTRL_SETTINGS_CHARACTERISTIC);
        if (characteristic != null)
        {
            // The value holds five comma-separated hex fields in the same order
            // SetNotifyLaunchControl writes them: state, RPM, boost, Trac, Token.
            // "01,0FA0,0096,02,1234" gives RPM 4000 and boost 150; fewer than five fields makes
            // the indexing throw. Without the characteristic, a default object is returned.
            var databuf = (await this.InstancePeripheral.ReadCharacteristicAsync(characteristic,CancellationToken.None, 3000)).Data;
            var strData = Encoding.Default.GetString(databuf).Trim('\0');
            var values = strData.Split(',');
            lcdata.LCState = (LCState)Convert.ToInt32(values[0], 16);
            lcdata.RPM = Convert.ToInt32(values[1], 16);
            lcdata.Boost = Convert.ToInt32(values[2], 16);
            lcdata.Trac = Convert.ToInt32(values[3], 16);
            lcdata.Token = Convert.ToInt32(values[4], 16);
        }
        return lcdata;
    }





    /// <summary>
    /// Sends a file through the flash service as a cold observable of progress fractions. It writes
    /// a header of one file-type byte plus the four-byte length, then waits for the flasher's
    /// "OK:MTU[xx]:HS[yy]" reply. The data goes in handshake-sized blocks, each split into writes
    /// of at most the negotiated MTU, and each later block waits for "OK:SEND:PAYLOAD". The
    /// transfer ends on "DONE" or any "ERR". Event notifications are off for the transfer and
    /// switched on again at the end, also after a failure.
    /// </summary>
    public IObservable<double> UploadFileToFlasherTrueReactive(byte[] au8FileData, FlasherFileType FileType)
    {
        return Observable.Create<double>(async (IObserver<double> observer) =>
        {
            await this.SetNotifyEvents(false);
            FlasherServiceProvider.SetLoggingLevel(LogEventLevel.Error);
            IDisposable? maindisp = null;
            try
            {
                var FlashServiceLengthCharacteristic = await this.InstancePeripheral
                    .GetCharacteristicAsync(FlasherUuids.FLASHSERVICE_SERVICE_UUID, FlasherUuids.FLASHSERVICE_LENGTH_CHARACTERISTIC_UUID);
                var FlashServiceStateCharacteristic = await this.InstancePeripheral
                    .GetCharacteristicAsync(FlasherUuids.FLASHSERVICE_SERVICE_UUID, FlasherUuids.FLASHSERVICE_STATE_CHARACTERISTIC_UUID);
                var FlashServiceByteCharacteristic = await this.InstancePeripheral
                    .GetCharacteristicAsync(FlasherUuids.FLASHSERVICE_SERVICE_UUID, FlasherUuids.FLASHSERVICE_BYTE_CHARACTERISTIC_UUID);


                // The count is only logged: ceil(length / 179), so a 1000-byte file gives 6.
                Int32 s32PackageCount = au8FileData.Length / 179;


                if ((au8FileData.Length % 179) != 0)
                {
                    s32PackageCount++;
                }

                Serilog.Log.Error($"Filesize: {au8FileData.Length} " +
                                  $"in Packages {s32PackageCount}");


                short s16NegotiatedMTU = -1; //Yes, the MTU is a signed short with negative value as error. I.E. -1 is invalid
                int s32NegotiatedHandshake = -1;
                // Replaying the latest state keeps a reply that arrives between the header write
                // and the subscription below from being lost.
                ReplaySubject<string> State = new(1);
                void ResponseSubscribeHandler(BleCharacteristicResult bleCharacteristicResult)
                {
                    State.OnNext(Encoding.Default.GetString(bleCharacteristicResult.Data));
                }
                maindisp = this.InstancePeripheral.NotifyCharacteristic(FlashServiceStateCharacteristic, true)
                    .Subscribe(ResponseSubscribeHandler).DisposedBy(disposeAll);

                // Parses the MTU reply, which must contain exactly two numbers, or both values
                // stay -1. "OK:MTU[247]:HS[4096]" gives a data size of 235 per write and a
                // handshake block of 4096 bytes.
                void MtuResponseHandler(string strCharacteristicResult)
                {
                    Serilog.Log.Error("MTU-Response Recieved");
                    MatchCollection results = RegExpFilterDigits().Matches(strCharacteristicResult);
                    if (results.Count == 2)
                    {
                        if (short.TryParse(results[0].Value, out s16NegotiatedMTU))
                        {
                            s16NegotiatedMTU -= 12; //3 or 5 bytes for ATT and 8 bytes for handling packets  
                        }
                        else
                        {
                            s16NegotiatedMTU = -1;
                        }

                        if (!int.TryParse(results[1].Value, out s32NegotiatedHandshake))
                        {
                            s32NegotiatedHandshake = -1;
                        }
                    }
                }
                // The delay starts before the header is built, so at least 500 ms pass before the
                // header write.
                var waittask = Task.Delay(500);
                var pktSize = new List<byte>() { (byte)FileType };
                pktSize.AddRange(BitConverter.GetBytes(au8FileData.Length));
                var sw = new Stopwatch();
                await waittask;
                sw.Restart();

                Serilog.Log.Error($"Write MTU and Length");
                await this.InstancePeripheral
                    .WriteCharacteristicAsync(FlashServiceLengthCharacteristic, pktSize.ToArray(), true)
                    .WaitAsync(CancelAllToken).ConfigureAwait(false);  //send file size

                // Awaiting returns as soon as the first state containing "OK:MTU" arrives, after
                // the handler has stored both values.
                await State.Where((strCharacteristicResult) => // MTU Response:  OK:MTU[XX]:HS[YY] XX:MTU YY:HS
                                  {
                                      return strCharacteristicResult.Contains("OK:MTU");
                                  })
                                  .Do(MtuResponseHandler, (ex) =>
                                  {
                                      Serilog.Log.Error(ex, "MTU-Response Exception");
                                      throw ex;
                                  })
                                  .TakeUntil((strCharacteristicResult) =>
                                  {
                                      return strCharacteristicResult.Contains("OK:MTU");
                                  });
                Serilog.Log.Error($"negotiatd s16MTU: {s16NegotiatedMTU}");


                int s32BytesWritten = 0;
                int s32Offset = 0;
                int s32TempDataSize = 0;
                int s32HandshakeSize = 0;
                int s32HandShakeBytesWritten = 0;
                int debugcount = 0;

                // Sends one handshake block. Offset and total written carry over between calls;
                // the count within the block resets each time. With a 10000-byte file, handshake
                // 4096 and MTU 235, the first block is 17 writes of 235 bytes plus one of 101, and
                // the third block is 1808 bytes.
                async Task WriteDataLoop()
                {
                    if (s32BytesWritten < (au8FileData.Length))
                    {
                        if ((au8FileData.Length - s32BytesWritten) >= s32NegotiatedHandshake)
                        {
                            s32HandshakeSize = s32NegotiatedHandshake;
                        }
                        else
                        {
                            s32HandshakeSize = au8FileData.Length - s32BytesWritten;
                        }
                    }

                    s32HandShakeBytesWritten = 0;
                    while (s32HandShakeBytesWritten < s32HandshakeSize && !CancelAllToken.IsCancellationRequested)
                    {
                        if ((s32HandshakeSize - s32HandShakeBytesWritten) >= s16NegotiatedMTU)
                        {
                            s32TempDataSize = s16NegotiatedMTU;
                        }
                        else
                        {
                            s32TempDataSize = s32HandshakeSize - s32HandShakeBytesWritten;
                        }
                        byte[] outbuf = new byte[s32TempDataSize];

                        Array.Copy(au8FileData, s32Offset, outbuf, 0, s32TempDataSize);
                        if (debugcount == 0)
                        {
                            Serilog.Log.Error("Pre fist Message Send");
                        }
                        await this.InstancePeripheral
                            .WriteCharacteristicAsync(FlashServiceByteCharacteristic, outbuf, false)
                            .WaitAsync(CancelAllToken);
                        if (debugcount == 0)
                        {
                            Serilog.Log.Error("Post fist Message Send");
                        }
                        s32Offset += s32TempDataSize;
                        s32BytesWritten += s32TempDataSize;
                        s32HandShakeBytesWritten += s32TempDataSize;
                        CancelAllToken.ThrowIfCancellationRequested();
                        // Progress is reported after every write as bytes written over file
                        // length.
                        observer.OnNext((double)s32BytesWritten / au8FileData.Length);
                        debugcount++;
                    }
                }; //end of local function WriteDataLoop
                Serilog.Log.Error($"Start file upload");
                // The first block is sent without waiting for a payload acknowledgement; later
                // blocks follow each "OK:SEND:PAYLOAD".
                await WriteDataLoop().WaitAsync(CancelAllToken).ConfigureAwait(false);
                var transferError = false;
                // The async lambda is an async void action, so Do does not wait for a block to
                // finish writing before passing the state on to TakeUntil.
                await State.Do(async (strCharacteristicResult) => // each acknowledged handshake block triggers the next one
                {
                    if (strCharacteristicResult.Equals("OK:SEND:PAYLOAD"))
                    {
                        try
                        {
                            CancelAllToken.ThrowIfCancellationRequested();
                            await WriteDataLoop().WaitAsync(CancelAllToken);
                        }
                        catch (Exception e)
                        {
                            maindisp.Dispose();
                            observer.OnError(e);
                            Serilog.Log.Error(e, "Exception occured during file transfer");
                        }
                    }
                    if (strCharacteristicResult.Contains("ERR"))
                    {
                        transferError = true;
                        observer.OnError(new Exception("File Transfer Error: " + strCharacteristicResult));
                    }
                }).TakeUntil((strCharacteristicResult) => // if complete OK:DONE
                {
                    // transferError is set inside Do before this predicate runs, so an ERR state
                    // also ends the wait.
                    return strCharacteristicResult.Contains("DONE") | transferError;
                });
                maindisp.Dispose();
                sw.Stop();
                Serilog.Log.Error($"Flash-File Upload completed in: {sw.ElapsedMilliseconds}ms");
                CancelAllToken.ThrowIfCancellationRequested();
            }
            catch (Exception e)
            {
                maindisp?.Dispose();
                observer.OnError(e);
                Serilog.Log.Error(e, "Exception occured during file transfer");
            }
            // Runs after success and after a caught failure alike.
            await this.SetNotifyEvents(true);
            FlasherServiceProvider.SetLoggingLevel(LogEventLevel.Debug);
            observer.OnCompleted();
        });
    }

    /// <summary>
    /// Sends one custom CAN message as JSON to its characteristic. When a response is wanted, it
    /// returns the first reply whose RxAddr matches, or an empty response after timeout_ms. Logging
    /// is held at Error for the call and set back to Debug afterwards, including after an
    /// exception.
    /// </summary>
    public async Task<FlasherCustomCanMessageResponse> SendCustomCANMessage(FlasherCustomCanMessage msg, int timeout_ms)
    {
        var MsgResponse = new FlasherCustomCanMessageResponse();

        try
        {
            FlasherServiceProvider.SetLoggingLevel(LogEventLevel.Error);
            TaskCompletionSource done = new TaskCompletionSource();
            var characteristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.CUSTOM_CAN_MESSAGE_CHARACTERISTIC_UUID);
            var outbuf = JsonSerializer.SerializeToUtf8Bytes(msg);

            IDisposable? sub = null;
            if (msg.Withresponse)
            {


                // The reply subscription is made before the request is written, so a fast reply is
                // not missed.
                sub = this.InstancePeripheral.NotifyCharacteristic(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.CUSTOM_CAN_MESSAGE_CHARACTERISTIC_UUID, true)
                    .Where((bleCharacteristicResult => bleCharacteristicResult.Data.Length > 3))
                    .Select(bleCharacteristicResult =>
                    {
                        List<byte> notifiedbytes = bleCharacteristicResult.Data.ToList();
                        // When the second-to-last byte is not 125, the value 125 is inserted
                        // before the last byte before parsing: [.., x, y] becomes [.., x, 125, y].
                        if (bleCharacteristicResult.Data[bleCharacteristicResult.Data.Length - 2] != 125)
                        {
                            notifiedbytes.Insert(bleCharacteristicResult.Data.Length - 1, 125);
                        }
                        string strMsgResult = Encoding.Default.GetString([.. notifiedbytes]).Trim('\0').Trim();
                        return JsonSerializer.Deserialize<FlasherCustomCanMessageResponse>(strMsgResult);
                    })
                 .Where(resp => resp.RxAddr == msg.RxAddr)
                 .Take(1)
                 .Timeout(TimeSpan.FromMilliseconds(timeout_ms))
                 .Subscribe(next =>
                 {
                     MsgResponse = next;
                 }, err =>
                 {
                     // A timeout or error also completes done, so the caller never waits longer
                     // than timeout_ms. MsgResponse then stays the empty response.
                     done.SetResult();
                 }, () => done.SetResult());


            }

            await this.InstancePeripheral.WriteCharacteristicAsync(characteristic, outbuf, true)
                .ConfigureAwait(false);


            if (msg.Withresponse)
            {
                // Without a response wanted, the method returns right after the write with an
                // empty response.
                await done.Task.ConfigureAwait(false);
            }

            sub?.Dispose();

            FlasherServiceProvider.SetLoggingLevel(LogEventLevel.Debug);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Exception occured during Send Custom CanMessage");
            FlasherServiceProvider.SetLoggingLevel(LogEventLevel.Debug);
        }
        return MsgResponse;
    }


    /// <summary>
    /// Asks the flasher to broadcast frames for one receive address and returns the notifications
    /// for that address as parsed replies. The request goes out when this method is called, on a
    /// task that is not awaited, while notifications start only when the returned observable is
    /// subscribed. Notifications of three bytes or fewer and texts containing "txadr" are skipped.
    /// </summary>
    public IObservable<FlasherCustomCanMessageResponse> SubscribeCANBroadcast(int rxadr)
    {
        void CanBroadCastSubscription()
        {
            Serilog.Log.Debug($"Subscribing to can broadcast ID 0x{rxadr:X3}");
            Task.Factory.StartNew(async () =>
            {
                var canMessageCharacteristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.CUSTOM_CAN_MESSAGE_CHARACTERISTIC_UUID);

                var cmsg = new FlasherCustomCanMessage()
                {
                    RxAddr = rxadr,
                    CanMsgType = CanMsgType.BROADCAST
                };
                var bytarr = JsonSerializer.SerializeToUtf8Bytes(cmsg);
                await this.InstancePeripheral.WriteCharacteristicAsync(canMessageCharacteristic, bytarr).ConfigureAwait(false);

            });
        }
        CanBroadCastSubscription();

        return this.InstancePeripheral.NotifyCharacteristic(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.CUSTOM_CAN_MESSAGE_CHARACTERISTIC_UUID, true)
            .Where((bleCharacteristicResult) => bleCharacteristicResult.Data.Length > 3)
                    .Select((bleCharacteristicResult) => Encoding.Default.GetString(bleCharacteristicResult.Data).Trim('\0').Trim())
                    .Where((x) => (!x.Contains("txadr")))
                    .Select((strMsgResult) =>
                    {
                        return JsonSerializer.Deserialize<FlasherCustomCanMessageResponse>(strMsgResult);
                    })
                    .Where((msg)=>msg.RxAddr == rxadr);
    }
    /// <summary>
    /// The source generator builds this pattern at compile time; it matches each run of decimal
    /// digits and is used to read the MTU reply.
    /// </summary>
    [GeneratedRegex(@"\d+")]
    private static partial Regex RegExpFilterDigits();

    /// <summary>
    /// Writes a raw command to the debug characteristic, the one SetNotifyBTdebug listens to.
    /// </summary>
    public async Task SendConsoleCommandToFlasher(string command)
    {
        var debugCharateristic = await this.InstancePeripheral.GetCharacteristicAsync(FlasherUuids.STATESERVICE_BLE_SERVICE_UUID, FlasherUuids.STATESERVICE_DEBUG_CHARACTERISTIC);
        if (debugCharateristic != null)
        {
            Serilog.Log.Debug("Send Console Command: " + command);
            await this.InstancePeripheral.WriteCharacteristicAsync(debugCharateristic, Encoding.Default.GetBytes(command));
        }
    }



    /// <summary>
    /// Queues a pending launch-control request; it reaches the flasher only while
    /// SetNotifyLaunchControl(true) is active, and of quick successive calls only the last within
    /// the throttle window is sent.
    /// </summary>
    public void SetLaunchControl(int rpm, int boost)
    {
        LCSubject.OnNext(new FlasherLaunchControlType()
        {
            Boost = boost,
            RPM = rpm,
            LCState = LCState.lcPENDING,
        });
    }
}
