/*
 * Declares an asynchronous check and request of Bluetooth permissions, each returning a
 * PermissionStatus.
 */
namespace WelvaNia
{
    internal interface IBlePermissionsService
    {
        Task<PermissionStatus> CheckBluetoothPermissions();
        Task<PermissionStatus> RequestBluetoothPermissions();
    }
}
