namespace WelvaNia.Services.BLE
{
    internal static class BleServiceDataTypes
    {
        #region ble service operation

        /// <summary>
        /// Values start at 1, so the default value 0 matches no member.
        /// </summary>
        internal enum FlasherFileType
        {
            FLASH_FILE = 1,
            CONFIGURATION_FILE = 2,
            DIAGNOSTIC_LIST_FILE = 3
        }

        /// <summary>
        /// First byte of a packet written to the event characteristic.
        /// </summary>
        internal enum MessageType : byte
        {
            DATETIME_WRITE = 1,
            EVENT_REMOVE = 2
        }
        #endregion
    }
}
