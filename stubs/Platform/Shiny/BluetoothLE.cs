// Stands in for Shiny.BluetoothLE (the Shiny library's BLE client API), which no package registry
// reachable here serves. Only the types and calls that the app makes. The manager and the
// peripherals themselves live in Shiny.BluetoothLE.Intrastructure and pass every read, write and
// notification subscription on to a simulated device (see stubs/Platform/Flasher).
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Shiny.BluetoothLE.Intrastructure;

namespace Shiny.BluetoothLE
{
    /// <summary>Link state of a peripheral; the app casts it to its FlasherConnectionStateType.</summary>
    public enum ConnectionState
    {
        Disconnected = 0,
        Disconnecting = 1,
        Connected = 2,
        Connecting = 3
    }

    public record ScanConfig(params string[] ServiceUuids);

    public record ManufacturerData(byte[] Data);

    public record AdvertisementData(string? LocalName, ManufacturerData? ManufacturerData);

    public record ScanResult(IPeripheral Peripheral, AdvertisementData? AdvertisementData);

    public record BleServiceInfo(string Uuid);

    /// <summary>A characteristic as looked up on a connected peripheral; IsNotifying is the state at look-up.</summary>
    public record BleCharacteristicInfo(BleServiceInfo Service, string Uuid, bool IsNotifying);

    public record BleCharacteristicResult(byte[] Data);

    public record AndroidConnectionConfig(bool AutoConnect = true, Android.Bluetooth.GattConnectionPriority ConnectionPriority = Android.Bluetooth.GattConnectionPriority.Balanced);

    public interface IBleManager
    {
        bool IsScanning { get; }
        IObservable<AccessState> RequestAccess();
        IObservable<ScanResult> Scan(ScanConfig? config = null);
    }

    public interface IPeripheral
    {
        string Uuid { get; }
        string? Name { get; }
        int Mtu { get; }
        ConnectionState Status { get; }

        Task ConnectAsync(AndroidConnectionConfig? config = null, CancellationToken cancelToken = default);
        void CancelConnection();
        IObservable<ConnectionState> WhenStatusChanged();
        Task<IReadOnlyList<BleServiceInfo>> GetServicesAsync(CancellationToken cancelToken = default);
        IObservable<int> TryRequestMtu(int requestedSize);
        Task<int> TryRequestMtuAsync(int requestedSize);

        Task<BleCharacteristicInfo> GetCharacteristicAsync(string serviceUuid, string characteristicUuid);
        Task<BleCharacteristicResult> ReadCharacteristicAsync(string serviceUuid, string characteristicUuid, CancellationToken cancelToken = default, int timeoutMs = 3000);
        Task<BleCharacteristicResult> ReadCharacteristicAsync(BleCharacteristicInfo characteristic, CancellationToken cancelToken = default, int timeoutMs = 3000);
        Task<BleCharacteristicResult> WriteCharacteristicAsync(string serviceUuid, string characteristicUuid, byte[] data, bool withResponse = true, CancellationToken cancelToken = default, int timeoutMs = 3000);
        Task<BleCharacteristicResult> WriteCharacteristicAsync(BleCharacteristicInfo characteristic, byte[] data, bool withResponse = true, CancellationToken cancelToken = default, int timeoutMs = 3000);
        IObservable<BleCharacteristicResult> NotifyCharacteristic(string serviceUuid, string characteristicUuid, bool useIndicationsIfAvailable = true);
        IObservable<BleCharacteristicResult> NotifyCharacteristic(BleCharacteristicInfo characteristic, bool useIndicationsIfAvailable = true);
    }

    public static class PeripheralExtensions
    {
        /// <summary>True while the peripheral's link is up.</summary>
        public static bool IsConnected(this IPeripheral peripheral) => peripheral.Status == ConnectionState.Connected;

        /// <summary>MTU requests are an Android feature, and the app's host is Android.</summary>
        public static bool CanRequestMtu(this IPeripheral peripheral) => true;
    }

    /// <summary>Receives the adapter's state changes; registered through AddBluetoothLE.</summary>
    public abstract class BleDelegate
    {
        public virtual Task OnAdapterStateChanged(AccessState state) => Task.CompletedTask;
    }
}

namespace Shiny
{
    using Shiny.BluetoothLE;

    public static class BleServiceCollectionExtensions
    {
        /// <summary>Registers the BLE manager as a singleton and the app's delegate.</summary>
        public static IServiceCollection AddBluetoothLE<TDelegate>(this IServiceCollection services) where TDelegate : BleDelegate
        {
            services.AddSingleton<BleDelegate, TDelegate>();
            services.TryAddSingleton<IBleManager, BleManager>();
            return services;
        }
    }
}
