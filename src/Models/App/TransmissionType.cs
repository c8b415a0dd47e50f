/*
 * Lists three transmission modes: REQUESTBYID, REQUESTBYADRESS and BROADCAST.
 */
namespace WelvaNia.Models.App
{
    public enum TransmissionType
    {
        REQUESTBYID,
        REQUESTBYADRESS,
        BROADCAST
    }
}
