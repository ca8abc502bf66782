/*
 * Builds and shows the single BricsCAD palette that hosts the WPF panel inside a WinForms
 * ElementHost. The first call to Show creates the palette, host and control under a shared lock.
 * Every call then restores width, visibility and focus, stretches the height to the screen's
 * working area and records the open state in settings. Host colour changes are passed to the panel
 * as a theme, and the visible state can be saved again at shutdown.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Drawing;
using Bricscad.Windows;
using Pelvonia.Cad.Panel.Constants;
using Pelvonia.Cad.Panel.UI;
using Size = System.Drawing.Size;

namespace Pelvonia.Cad.Panel.CadConnectors.Bricscad;

internal static class BricscadPaletteManager
{
    /// <summary>
    /// Guards the three fields below, which are created together once and never cleared; IsVisible
    /// takes the same lock.
    /// </summary>
    private static readonly object Gate = new();
    private static PaletteSet? _palette;
    private static PelvoniaCadPanelControlWpf? _wpfControl;
    private static ElementHost? _host;

    private const int ExpandedWidth = 350;
    private const int ExpandedMinWidth = 350;
    private const int DefaultHeight = 600;
    public static void Show()
    {
        lock (Gate)
        {
            // The palette is built lazily on the first Show, and later calls reuse it.
            if (_palette == null)
            {
                // Set resource assembly for WPF controls
                if (Application.ResourceAssembly == null)
                {
                    // WPF resolves application resources through this assembly, so it is set only
                    // if no assembly has been set yet.
                    Application.ResourceAssembly = Assembly.GetExecutingAssembly();
                }

                _palette = new PaletteSet("pelvonia.cad");
                _palette.Size = new Size(ExpandedWidth, DefaultHeight);
                _palette.MinimumSize = new Size(ExpandedMinWidth, 0);
                _palette.DockEnabled = DockSides.Top | DockSides.Right;
                _palette.Dock = DockSides.Right;
                _palette.Opacity = 100;
                // Avoid flicker when BricsCAD steals focus on toolbar/PM clicks.
                _palette.KeepFocus = true;

                _wpfControl = new PelvoniaCadPanelControlWpf();
                _host = new ElementHost();
                _host.Dock = System.Windows.Forms.DockStyle.Fill;
                _host.Child = _wpfControl;
                _host.Visible = true;
                _host.Enabled = true;
                _host.AllowDrop = false;
                _host.BackColor = ColorConstants.BackgroundDarkSystemColor;
                _host.Margin = System.Windows.Forms.Padding.Empty;
                _host.Padding = System.Windows.Forms.Padding.Empty;
                _palette.Add("Subcodes", _host);

                // Apply BricsCAD theme based on host colors and react to BricsCAD theme changes.
                _host.BackColorChanged += (_, __) => TryApplyThemeFromHost();
                _host.ForeColorChanged += (_, __) => TryApplyThemeFromHost();
                // The colour events fire only on a change, so the theme is applied once here for
                // the starting colours.
                TryApplyThemeFromHost();
            }

            var size = _palette.Size;
            // Width is forced back to 350 on each Show while the height is kept; for example,
            // 500x700 becomes 350x700.
            if (size.Width != ExpandedWidth)
            {
                _palette.Size = new Size(ExpandedWidth, size.Height);
            }
            _palette.MinimumSize = new Size(ExpandedMinWidth, 0);
            _palette.KeepFocus = true;
            _palette.Visible = true;
            _palette.Opacity = 100;
            // Activates index 0, the "Subcodes" host added above.
            _palette.Activate(0);
            TryExpandPaletteHeightToWorkingArea();

            // BricsCAD ProcessMessages runs before the palette activates; defer so Address actually has focus.
            _ = _wpfControl?.Dispatcher?.BeginInvoke(
                new Action(() => _wpfControl?.FocusInitialField()),
                System.Windows.Threading.DispatcherPriority.Render);
            // Stores the palette as open on every Show, and PersistVisibilityOnShutdown later
            // overwrites this with the real visibility.
            PelvoniaCadSettingsStore.SetPaletteWasOpen(true);
        }
    }

    private static void TryExpandPaletteHeightToWorkingArea()
    {
        try
        {
            if (_palette == null)
                return;
            // Uses the screen that shows the host, falling back to the primary screen.
            var targetScreen = _host != null
                ? System.Windows.Forms.Screen.FromControl(_host)
                : System.Windows.Forms.Screen.PrimaryScreen;
            if (targetScreen == null)
                return;

            // The palette only grows: with a 1040-pixel working area, a 700-high palette becomes
            // 1040 high, and with a 500-pixel area the target is 600.
            var desiredHeight = Math.Max(DefaultHeight, targetScreen.WorkingArea.Height);
            var current = _palette.Size;
            if (current.Height >= desiredHeight)
                return;

            _palette.Size = new Size(current.Width, desiredHeight);
        }
        catch
        {
            // Best-effort sizing only.
        }
    }

    private static void TryApplyThemeFromHost()
    {
        if (_host == null || _wpfControl == null)
            return;

        try
        {
            // Copies each WinForms ARGB channel into a WPF colour, which is the type the panel's
            // theme method takes.
            var bg = System.Windows.Media.Color.FromArgb(_host.BackColor.A, _host.BackColor.R, _host.BackColor.G, _host.BackColor.B);
            var fg = System.Windows.Media.Color.FromArgb(_host.ForeColor.A, _host.ForeColor.R, _host.ForeColor.G, _host.ForeColor.B);
            _wpfControl.ApplyBricsCadTheme(bg, fg);
        }
        catch
        {
            // Best-effort theming only.
        }
    }

    public static bool IsVisible
    {
        get
        {
            lock (Gate)
            {
                // Reports false before the first Show, because the palette does not exist yet.
                return _palette != null && _palette.Visible;
            }
        }
    }

    /// <summary>Persists palette open/closed for BricsCAD reload (call from BricsCAD Terminate or other shutdown hooks).</summary>
    public static void PersistVisibilityOnShutdown()
    {
        try
        {
            PelvoniaCadSettingsStore.SetPaletteWasOpen(IsVisible);
        }
        catch
        {
            // Best-effort.
        }
    }
}
