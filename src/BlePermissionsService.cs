/*
 * Declares the Android Bluetooth and location permissions that the app needs at runtime, and wraps
 * checking and requesting them. Both methods pass this class as the permission type to the MAUI
 * Permissions API, which reads RequiredPermissions. If either call throws, the error is shown in
 * an alert through the current Shell, and the method returns Unknown instead of rethrowing.
 */
using Android;
using Microsoft.Maui.ApplicationModel;

namespace WelvaNia
{
    public class BlePermissionsService : Permissions.BasePlatformPermission, IBlePermissionsService
    {
        /// <summary>
        /// Every entry is marked as runtime, so all six are checked and requested together. A new
        /// array is built on each read.
        /// </summary>
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions => new (string androidPermission, bool isRuntime)[]
        {
            (Manifest.Permission.Bluetooth, true),
            (Manifest.Permission.BluetoothAdmin, true),
            (Manifest.Permission.BluetoothScan, true),
            (Manifest.Permission.BluetoothConnect, true),
            (Manifest.Permission.AccessFineLocation, true),
            (Manifest.Permission.AccessCoarseLocation, true)
        };

        /// <summary>
        /// Check if the app has BluetoothLE permissions.
        /// </summary>
        /// <returns></returns>
        public async Task<PermissionStatus> CheckBluetoothPermissions()
        {
            // Stays Unknown when the check throws, so callers get Unknown rather than an
            // exception.
            var status = PermissionStatus.Unknown;
            try
            {
                status = await Permissions.CheckStatusAsync<WelvaNia.BlePermissionsService>();
            }
            catch (Exception ex)
            {
                await Shell.Current.DisplayAlert("Unable to check Bluetooth LE permissions", ex.Message + ".", "OK");
            }
            return status;
        }

        /// <summary>
        /// Try to get the BluetoothLE permissions.
        /// </summary>
        /// <returns></returns>
        public async Task<PermissionStatus> RequestBluetoothPermissions()
        {
            var status = PermissionStatus.Unknown;
            try
            {
                // Uses the same permission set as the check, so a later check reflects this
                // request's outcome.
                status = await Permissions.RequestAsync<BlePermissionsService>();
            }
            catch (Exception ex)
            {
                await Shell.Current.DisplayAlert("Unable to request Bluetooth LE permissions", ex.Message + ".", "OK");
            }
            return status;
        }
    }
}
