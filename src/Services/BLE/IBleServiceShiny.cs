/*
 * Declares the contract for talking to a flasher device over Bluetooth LE through the Shiny
 * library. Discovered devices are exposed as an observable collection. Flasher state, connection
 * changes, events, full-ID data, messages and LED output are published on subjects that callers
 * can subscribe to or replace. Most operations are awaitable tasks, while streaming work such as
 * file upload, CAN broadcast and the flash handler is returned as observables.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Subjects;
using WelvaNia.Models;
using WelvaNia.Models.App;
using WelvaNia.Models.Common;
using WelvaNia.Models.Flasher;
using Shiny;
using Shiny.BluetoothLE;
using static WelvaNia.Services.BLE.BleServiceDataTypes;
using Unit = System.Reactive.Unit;

namespace WelvaNia.Services.BLE;

/// <summary>
/// IBleService is the Interface for the Flasher BLE communication using SHINY BLE Services.
/// </summary>
internal interface IBleServiceShiny
{
    public ObservableCollection<FlasherBleDeviceShinyType> FlasherBleDevices { get; }
    public ISubject<FlasherStateType> FlasherStateSubject { get; set; }
    public ISubject<FlasherConnectionStateType> FlasherConnectionStateSubject { get; set; }
    public ISubject<CommonEventDataType> FlasherEventSubject { get; set; }
    public ISubject<FlasherFullIdType> FlasherFIDSubject { get; set; }
    public ISubject<string> FlasherMsgSubject { get; set; }
    public ISubject<string> FlasherLEDSubject { get; set; }

    /// <summary>
    /// Can be set directly or through SetFlashingstatus below.
    /// </summary>
    public FlashingStatus FlashingStatus { get; set; }

    public void SetFlashingstatus(FlashingStatus flashingStatus);
        
    /// <summary>
    /// Returns Shiny's AccessState rather than a device list; FlasherBleDevices is the only device
    /// collection exposed here.
    /// </summary>
    public Task<AccessState> StartScanningForFlasherBleDevices();

    public void StopScanningForFlasherBleDevices();

    public Task ConnectToFlasherBleDevice(FlasherBleDeviceShinyType FlasherBleDevice);

    public Task DisconnectFromFlasherBleDevice();

    public Task<FlasherStateType> ReadFlasherData();

    public Task SetForceCharacteristicMask(string strMask);
    public Task SetAboCharacteristicMask(string strMask);

    public Task SetNotifyEvents(bool bOn);
    public Task SetNotifyMessages(bool bOn);

    public Task SetNotifyLED(bool bOn);

    public Task DeleteFlasherEvent(CommonEventDataType flasherEvent);

    public Task<FlasherFullIdType> ReadFullIdData();
    /// <summary>
    /// This overload also takes raw FID configuration bytes.
    /// </summary>
    public Task<FlasherFullIdType> ReadFullIdData(byte[] au8FIDConfigData);

    public Task<FlasherDTCListType> ReadDtcs(string protocol);

    public Task<string> ClearDtcs(string protocol);
    public bool IsFlasherConnected { get; }

    public Task SetLedBrightness(byte u8LedBrightness);

    public Task RebootFlasherBleDevice();

    public Task ResetRecovery();

    public Task StartFlash();

    public Task<FlasherLaunchControlType> GetLaunchControl();

    public Task ScanForControlUnits();

    /// <summary>
    /// Reports progress through the supplied IProgress&lt;double&gt;, whereas
    /// UploadFileToFlasherTrueReactive below returns progress as an observable.
    /// </summary>
    public Task UploadFirmwareToFlasherReactive(byte[] au8FirmwareData, IProgress<double> UpdateProgress);

    public Task RequestMtu(ushort u16MtuSize);

    public Task<FlasherCustomCanMessageResponse> SendCustomCANMessage(FlasherCustomCanMessage msg, int timeout_ms);

    public void SetNotifyLaunchControl(bool bOn);

    /// <summary>
    /// Takes a receive address and returns a stream of responses, instead of the single awaited
    /// reply that SendCustomCANMessage gives.
    /// </summary>
    public IObservable<FlasherCustomCanMessageResponse> SubscribeCANBroadcast(int rxadr);

    public IObservable<string> SetNotifyBTdebug(int timing);

    public Task SendConsoleCommandToFlasher(string command);

    public IObservable<double> UploadFileToFlasherTrueReactive(byte[] au8FileData, FlasherFileType FileType);

    /// <summary>
    /// The caller creates and owns ContinueSubject; recover defaults to false, and UI element
    /// updates come back as an observable.
    /// </summary>
    public IObservable<UIControlElementsType> FlashHandlerReactive(Subject<Unit> ContinueSubject, bool recover = false);

    public Task FreeFlasherMemory();

    public void SetLaunchControl(int rpm, int boost);
}
