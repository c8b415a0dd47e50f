/*
 * Flasher connection states; the first six take values 0 to 5, and Connection_Lost is 255.
 */
namespace WelvaNia.Models.Flasher
{
    internal enum FlasherConnectionStateType
    {
        Disconnected,
        Disconnecting,
        Connected,
        Connecting,
        DisconnectRequested,
        FWUpdateDisconnect,
        Connection_Lost = 255
    }
}
