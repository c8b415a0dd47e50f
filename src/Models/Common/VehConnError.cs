/*
 * Enumerates vehicle connection outcomes; ERR_OK is zero and each later value counts up by one.
 */
namespace Models.Common
{
    enum VehConnError
    {
        ERR_OK = 0,
        ERR_NO_VIN,
        ERR_MAGIC_CANAM_VIN,
        ERR_NO_LOCAL_VEH_CONFIG_FOUND_IN_DB,
        ERR_VEH_CONFIG_IS_NULL,
        ERR_NO_FILES,
        ERR_ECU_DATA_MISSING,
        ERR_INVALID_FULL_ID_DATA,
        ERR_UNKNOWN
    }
}
