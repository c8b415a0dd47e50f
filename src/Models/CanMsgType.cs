namespace WelvaNia.Models
{
    public enum CanMsgType
    {
        IDLE = 0,
        USDT = 1,       // 11 bit SID, CAN2.0A
        UUDT = 2,       // 11 bit SID, CAN2.0A
        J1939 = 3,      // 29 bit EID, CAN2.0B //Only partial supported at the moment
        /// <summary>
        /// Value 4 is unused; BROADCAST is pinned at 5.
        /// </summary>
        BROADCAST = 5   // Same as USDT but no receive expected.
    }
}
