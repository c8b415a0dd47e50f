/*
 * Declares asynchronous Bluetooth availability checks, each reporting a MAUI PermissionStatus.
 */
using Microsoft.Maui.ApplicationModel;

namespace WelvaNia.Services.BLE
{
    public interface IConnectivityService
    {
        public Task<PermissionStatus> CheckBluetoothState();

        public Task<PermissionStatus> RequestEnableBluetooth();
    }
}
