// Stands in for CommunityToolkit.Maui.Core.Extensions.ColorConversionExtensions from the
// CommunityToolkit.Maui package, which no registry here serves. Only the channel setters the
// colour animations call.
namespace CommunityToolkit.Maui.Core.Extensions;

using Microsoft.Maui.Graphics;

public static class ColorConversionExtensions
{
    /// <summary>
    /// The same colour with red set to <paramref name="newR"/> (0 to 1); green, blue and alpha kept.
    /// </summary>
    public static Color WithRed(this Color baseColor, double newR)
    {
        ArgumentNullException.ThrowIfNull(baseColor);
        CheckChannel(newR, nameof(newR));
        return Color.FromRgba(newR, baseColor.Green, baseColor.Blue, baseColor.Alpha);
    }

    /// <summary>
    /// The same colour with green set to <paramref name="newG"/> (0 to 1); red, blue and alpha kept.
    /// </summary>
    public static Color WithGreen(this Color baseColor, double newG)
    {
        ArgumentNullException.ThrowIfNull(baseColor);
        CheckChannel(newG, nameof(newG));
        return Color.FromRgba(baseColor.Red, newG, baseColor.Blue, baseColor.Alpha);
    }

    /// <summary>
    /// The same colour with blue set to <paramref name="newB"/> (0 to 1); red, green and alpha kept.
    /// </summary>
    public static Color WithBlue(this Color baseColor, double newB)
    {
        ArgumentNullException.ThrowIfNull(baseColor);
        CheckChannel(newB, nameof(newB));
        return Color.FromRgba(baseColor.Red, baseColor.Green, newB, baseColor.Alpha);
    }

    static void CheckChannel(double value, string name)
    {
        if (value is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(name, value, "A colour channel goes from 0 to 1.");
        }
    }
}
