// Stands in for Microsoft.Maui.Devices.DeviceDisplay (MAUI Essentials), which answers an empty
// display (all zeros) on plain net10.0. This one answers a common phone display.
namespace Microsoft.Maui.Devices;

public static class DeviceDisplay
{
    public static DeviceDisplayStandIn Current { get; } = new();
}

/// <summary>
/// What DeviceDisplay.Current answers.
/// </summary>
public sealed class DeviceDisplayStandIn
{
    /// <summary>
    /// 1080 x 2400 pixels at density 2.625 (420 dpi), portrait, 60 Hz; a test may set another.
    /// </summary>
    public DisplayInfo MainDisplayInfo { get; set; } =
        new(1080, 2400, 2.625, DisplayOrientation.Portrait, DisplayRotation.Rotation0, 60f);
}
