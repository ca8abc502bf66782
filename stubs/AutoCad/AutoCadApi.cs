// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.*): only the members the plug-in calls, so that the
// AutoCAD start (KOJTOCAD, AutocadPaletteManager) builds here. It opens no window and hosts no drawing.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Marks a method as an AutoCAD command.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) => GlobalName = globalName;
        public string GlobalName { get; }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>The command line of a document; messages are kept in <see cref="Messages"/>.</summary>
    public sealed class Editor
    {
        public List<string> Messages { get; } = new();
        public void WriteMessage(string message) => Messages.Add(message);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class Document
    {
        public Autodesk.AutoCAD.EditorInput.Editor Editor { get; } = new();
    }

    public sealed class DocumentCollection
    {
        public Document? MdiActiveDocument { get; set; }
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new();
    }
}

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum DockSides { Left = 1, Right = 2 }

    [Flags]
    public enum PaletteSetStyles { ShowPropertiesMenu = 1, ShowAutoHideButton = 2, ShowCloseButton = 4 }

    /// <summary>A dockable palette window; here it only keeps its state and palettes.</summary>
    public class PaletteSet
    {
        private bool _visible;

        public PaletteSet(string name, Guid id)
        {
        }

        public PaletteSetStyles Style { get; set; }
        public Size Size { get; set; }
        public Size MinimumSize { get; set; }
        public DockSides DockEnabled { get; set; }
        public DockSides Dock { get; set; }
        public List<(string Name, System.Windows.Forms.Control Control)> Palettes { get; } = new();

        public event EventHandler? StateChanged;

        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Add(string name, System.Windows.Forms.Control control) => Palettes.Add((name, control));
    }
}
