// Stands in for Android.Bluetooth.GattConnectionPriority from the Android API (Mono.Android),
// which exists only in the Android workload. The values are Android's BluetoothGatt
// CONNECTION_PRIORITY_* constants.
namespace Android.Bluetooth;

public enum GattConnectionPriority
{
    Balanced = 0,
    High = 1,
}
