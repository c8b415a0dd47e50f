// Stands in for Android.Manifest.Permission from the Android API (Mono.Android), which exists
// only in the Android workload. The values are Android's own permission names.
namespace Android;

public static class Manifest
{
    public static class Permission
    {
        public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
        public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
        public const string Bluetooth = "android.permission.BLUETOOTH";
        public const string BluetoothAdmin = "android.permission.BLUETOOTH_ADMIN";
        public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
        public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
    }
}
