/*
 * Result codes returned when connecting to a flasher, with ERR_OK as value 0 and each failure
 * cause numbered after it in order.
 */
using WelvaNia.Services.BLE;

namespace WelvaNia.Models
{
    public enum FlasherErrorType
    {
        ERR_OK,
        ERR_CONNECTION_FAILED,
        ERR_FLASHER_DATA_NOT_READABLE,
        ERR_FLASHER_IS_NOT_ALLOWED,
        ERR_NO_CUSTOMER_DATA,
        ERR_PRIVACY_POLICY_NOT_ACCEPTED,
        ERR_OUTDATED_FIRMWARE,
        ERR_USB_FW_UPDATE_ONLY
    }
}
