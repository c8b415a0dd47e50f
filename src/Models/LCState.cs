namespace WelvaNia.Models
{
    public enum LCState
    {
        /// <summary>
        /// lcOK, lcPENDING and lcWAIT_RESPONSE take 0 to 2. The error states are pinned at 251 to
        /// 255, so every value fits in one byte.
        /// </summary>
        lcOK,
        lcPENDING,          /* Transaction pending, transcation layer fully operable */
        lcWAIT_RESPONSE,    /* Transaction ok, waiting for target (ECU) response */
        lcTIMEOUT = 251,    /* Timeout during transaction */
        lcXMIT_ERR = 252,   /* Internal transmitt error */
        lcNOECU = 253,      /* Communication with ECU not possible or not germitted */
        lcINVALID_RESPONSE = 254,
        lcINIT = 255       /*This is the power on state */
    }
}
