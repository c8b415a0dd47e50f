using Shiny.BluetoothLE;

namespace WelvaNia.Models.Flasher
{
    /// <summary>
    /// A flasher found by the BLE scan. Its name and BLE version come from the advertisement: the
    /// first byte of the manufacturer data is the BLE version.
    /// </summary>
    public class FlasherBleDeviceShinyType
    {
        public FlasherBleDeviceShinyType(IPeripheral peripheral)
        {
            Peripheral = peripheral;
            Name = peripheral.Name ?? string.Empty;
        }

        public IPeripheral Peripheral { get; }
        public string Name { get; private set; }
        public int BleVersion { get; private set; }
        public DateTime LastTimeSeen { get; private set; }

        public void Update(ScanResult scanResult)
        {
            Name = scanResult.AdvertisementData?.LocalName ?? scanResult.Peripheral.Name ?? Name;
            var manufacturerData = scanResult.AdvertisementData?.ManufacturerData?.Data;
            if (manufacturerData is { Length: > 0 })
            {
                BleVersion = manufacturerData[0];
            }
            LastTimeSeen = DateTime.UtcNow;
        }

        /// <summary>
        /// Equal to the same device, given as a peripheral or as another entry.
        /// </summary>
        public override bool Equals(object? obj) => obj switch
        {
            IPeripheral peripheral => peripheral.Uuid == Peripheral.Uuid,
            FlasherBleDeviceShinyType device => device.Peripheral.Uuid == Peripheral.Uuid,
            _ => false
        };

        public override int GetHashCode() => Peripheral.Uuid.GetHashCode();
    }
}
