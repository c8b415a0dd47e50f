// Stands in for Microsoft.Maui.Devices.HapticFeedback (MAUI Essentials), which throws
// NotImplementedInReferenceAssemblyException on plain net10.0. There is no vibration motor here:
// each performed kind is recorded in HapticFeedback.Performed for a test to see.
namespace Microsoft.Maui.Devices;

using Microsoft.Maui.ApplicationModel;

public static class HapticFeedback
{
    public static HapticFeedbackStandIn Default { get; } = new();

    /// <summary>
    /// Every kind performed, in order. Lock on the list to read it while the app may still add.
    /// </summary>
    public static IList<HapticFeedbackType> Performed { get; } = new List<HapticFeedbackType>();
}

/// <summary>
/// What HapticFeedback.Default answers.
/// </summary>
public sealed class HapticFeedbackStandIn
{
    /// <summary>
    /// True by default; a test may set false to play a phone without a vibration motor.
    /// </summary>
    public bool IsSupported { get; set; } = true;

    public void Perform(HapticFeedbackType type)
    {
        if (!IsSupported)
        {
            throw new FeatureNotSupportedException("Haptic feedback is not supported on this device.");
        }

        lock (HapticFeedback.Performed)
        {
            HapticFeedback.Performed.Add(type);
        }
    }
}
