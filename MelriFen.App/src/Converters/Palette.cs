using System.Windows.Media;

namespace MelriFen.App.Converters;

/// <summary>The app's score colours.</summary>
public static class Palette
{
    private static readonly Color Red = Color.FromRgb(0xD1, 0x34, 0x38);
    private static readonly Color Amber = Color.FromRgb(0xE8, 0xA3, 0x17);
    private static readonly Color Green = Color.FromRgb(0x10, 0x7C, 0x10);

    /// <summary>
    /// A ramp from red at 0 through amber at 50 to green at 100; scores outside 0–100 take the
    /// end colours.
    /// </summary>
    public static Brush ForScore(int score)
    {
        double t = Math.Clamp(score, 0, 100) / 50.0;
        var color = t <= 1 ? Blend(Red, Amber, t) : Blend(Amber, Green, t - 1);
        var brush = new SolidColorBrush(color);
        // Frozen brushes can be shared across threads and cost nothing to keep.
        brush.Freeze();
        return brush;
    }

    private static Color Blend(Color from, Color to, double t) => Color.FromRgb(
        (byte)(from.R + (to.R - from.R) * t),
        (byte)(from.G + (to.G - from.G) * t),
        (byte)(from.B + (to.B - from.B) * t));
}
