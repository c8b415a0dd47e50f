/*
 * Follows a flash run from idle through progress to success, problem or failure.
 */
namespace WelvaNia.Models
{
    public enum FlashingStatus
    {
        NOT_FLASHING,
        FLASHING_IN_PROGRESS,
        FLASHING_SUCCESSFUL,
        FLASHING_PROBLEM,
        FLASHING_FAILED
    }
}
