/*
 * Holds frozen WPF brushes for the panel's dark theme, plus one System.Drawing colour that matches
 * the background for Windows Forms hosts.
 */
using System.Windows.Media;

namespace Pelvonia.Cad.Panel.Constants;

/// <summary>
/// Colours of the panel (dark CAD theme).
/// </summary>
internal static class ColorConstants
{
    public static readonly Brush BackgroundDarkBrush = Frozen(45, 49, 53);
    public static readonly Brush ForegroundLightBrush = Frozen(211, 211, 211);
    public static readonly Brush ForegroundDisabledBrush = Frozen(128, 128, 128);
    public static readonly Brush StatusSuccessBrush = Frozen(74, 158, 47);
    public static readonly Brush StatusErrorBrush = Frozen(231, 76, 60);
    public static readonly Brush ButtonGrayBrush = Frozen(128, 128, 128);
    public static readonly Brush ButtonPinkBrush = Frozen(255, 120, 180);
    public static readonly Brush ButtonRedBrush = Frozen(231, 76, 60);
    public static readonly Brush ButtonGreenBrush = Frozen(100, 200, 100);

    /// <summary>BackgroundDarkBrush for Windows Forms hosts (ElementHost).</summary>
    public static readonly System.Drawing.Color BackgroundDarkSystemColor = System.Drawing.Color.FromArgb(45, 49, 53);

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes the shared static brush read-only, so it can be used from any thread and
        // no consumer can change it for the others.
        brush.Freeze();
        return brush;
    }
}
