/*
 * Creates a dockable AutoCAD palette once, then shows, hides or toggles it. The palette hosts the
 * WPF panel control through a Windows Forms ElementHost. Static fields hold the single palette
 * set, control and host, and one lock serializes Show, Hide and the visibility query. Each Show,
 * Hide and palette state change writes whether the palette is open to the settings store, and
 * PersistVisibilityOnShutdown lets callers write that flag on demand.
 */
using Autodesk.AutoCAD.Windows;
using Pelvonia.Cad.Panel.Constants;
using Pelvonia.Cad.Panel.UI;
using System;
using System.Drawing;
using System.Reflection;
using System.Windows;
using System.Windows.Forms.Integration;
using Size = System.Drawing.Size;

namespace Pelvonia.Cad.Panel.CadConnectors.Autocad
{
    /// <summary>
    /// Manages the AutoCAD palette host for PelvoniaCadPanelControlWpf.
    /// </summary>
    internal static class AutocadPaletteManager
    {
        /// <summary>
        /// Lock shared by Show, Hide and IsVisible, so creation and visibility changes do not
        /// interleave.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// Constant identifier passed to the PaletteSet constructor together with its name.
        /// </summary>
        private static readonly Guid PaletteSetGuid = new Guid("A1B2C3D4-E5F6-4789-ABCD-EF0123456789");

        private static PaletteSet _paletteSet;
        private static PelvoniaCadPanelControlWpf _panelControl;
        private static ElementHost _elementHost;

        /// <summary>
        /// Show forces this width on every call. Because the minimum width is the same 350, the
        /// palette cannot be narrowed below it.
        /// </summary>
        private const int ExpandedWidth = 350;
        private const int ExpandedMinWidth = 350;
        private const int DefaultHeight = 600;

        public static void Show()
        {
            lock (Gate)
            {
                // The palette, control and host are built only on the first Show. Later calls
                // reuse them, so the panel control keeps its state across hide and show.
                if (_paletteSet == null)
                {
                    // WPF allows ResourceAssembly to be set only once and throws on a second set,
                    // hence the null check. Pointing it at this assembly lets WPF resource lookups
                    // resolve here.
                    if (Application.ResourceAssembly == null)
                    {
                        Application.ResourceAssembly = Assembly.GetExecutingAssembly();
                    }

                    _paletteSet = new PaletteSet("pelvonia.cad", PaletteSetGuid);
                    _paletteSet.Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton;
                    _paletteSet.Size = new Size(ExpandedWidth, DefaultHeight);
                    _paletteSet.MinimumSize = new Size(ExpandedMinWidth, 0);
                    _paletteSet.DockEnabled = DockSides.Left | DockSides.Right;
                    _paletteSet.Dock = DockSides.Right;

                    _panelControl = new PelvoniaCadPanelControlWpf();

                    // The ElementHost places the WPF control inside the palette's Windows Forms
                    // surface. Dock Fill and zero margins make it cover the whole palette.
                    _elementHost = new ElementHost
                    {
                        Dock = System.Windows.Forms.DockStyle.Fill,
                        Child = _panelControl,
                        Visible = true,
                        Enabled = true,
                        AllowDrop = false,
                        BackColor = ColorConstants.BackgroundDarkSystemColor,
                        Margin = System.Windows.Forms.Padding.Empty,
                        Padding = System.Windows.Forms.Padding.Empty
                    };

                    _paletteSet.Add("pelvonia.cad", _elementHost);

                    // The handler is attached inside the creation block, so it is registered once
                    // no matter how often Show runs.
                    _paletteSet.StateChanged += (s, e) => PersistVisibility();
                }

                // Only the width is reset. A palette the user left at 500 by 800 comes back as 350
                // by 800.
                var currentSize = _paletteSet.Size;
                if (currentSize.Width != ExpandedWidth)
                {
                    _paletteSet.Size = new Size(ExpandedWidth, currentSize.Height);
                }
                _paletteSet.MinimumSize = new Size(ExpandedMinWidth, 0);

                _paletteSet.Visible = true;
                // Runs after Visible is set, so the stored flag records the palette as open.
                PersistVisibility();
            }
        }

        public static void Hide()
        {
            lock (Gate)
            {
                if (_paletteSet != null)
                {
                    _paletteSet.Visible = false;
                    PersistVisibility();
                }
            }
        }

        public static void Toggle()
        {
            // A palette never created counts as hidden, so the first Toggle creates and shows it.
            if (_paletteSet == null || !_paletteSet.Visible)
                Show();
            else
                Hide();
        }

        private static void PersistVisibility()
        {
            try
            {
                // A missing palette is stored as not open. Any exception from the settings store
                // is discarded, so saving never interrupts a show, hide or state change.
                PelvoniaCadSettingsStore.SetPaletteWasOpen(_paletteSet?.Visible ?? false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Persists the current palette visibility immediately.
        /// </summary>
        public static void PersistVisibilityOnShutdown()
        {
            PersistVisibility();
        }

        public static bool IsVisible
        {
            get
            {
                lock (Gate)
                {
                    // False before the first Show, because no palette set exists yet.
                    return _paletteSet != null && _paletteSet.Visible;
                }
            }
        }
    }
}
