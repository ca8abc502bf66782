// Stand-in for BricsCAD's .NET API (Bricscad.ApplicationServices, Bricscad.EditorInput, Bricscad.Windows,
// Teigha.Runtime): documents, the editor's prompts and the palette set. No window opens: prompts answer from
// what the caller queued with Editor.QueueInput (the stand-in's user).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Bricscad.EditorInput;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace Bricscad.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new();
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public sealed class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document) => Document = document;
        public Document Document { get; }
    }

    /// <summary>The open drawings; <see cref="Add"/> opens a new one and makes it the active one.</summary>
    public sealed class DocumentCollection
    {
        private Document? _active;
        private int _count;

        public event DocumentCollectionEventHandler? DocumentActivated;
        public event DocumentCollectionEventHandler? DocumentToBeDestroyed;

        public Document? MdiActiveDocument
        {
            get => _active;
            set
            {
                _active = value;
                if (value != null) DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
            }
        }

        public Document Add(string templateFileName)
        {
            var doc = new Document($"Drawing{++_count}.dwg");
            MdiActiveDocument = doc;
            return doc;
        }

        /// <summary>The user closes the drawing: it is destroyed, and none is active when it was the active one.</summary>
        public void Close(Document doc)
        {
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            if (_active == doc) _active = null;
        }
    }

    public sealed class Document
    {
        internal Document(string name)
        {
            Name = name;
            Database = new Database(true, false);
            Editor = new Editor(this);
        }

        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }

        public event EventHandler? ImpliedSelectionChanged;

        public DocumentLock LockDocument() => new();

        internal void OnImpliedSelectionChanged() => ImpliedSelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public sealed class DocumentLock : IDisposable
    {
        /// <summary>
        /// Dispose does nothing here because nothing is ever locked; in BricsCAD, disposing the
        /// lock releases the document lock.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Bricscad.EditorInput
{
    public enum PromptStatus { None, OK, Cancel, Error }

    public abstract class PromptResult
    {
        public PromptStatus Status { get; internal init; }
    }

    public sealed class PromptSelectionResult : PromptResult
    {
        public SelectionSet? Value { get; internal init; }
    }

    public sealed class PromptEntityResult : PromptResult
    {
        public ObjectId ObjectId { get; internal init; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        public Point3d Value { get; internal init; }
    }

    public sealed class SelectionSet
    {
        private readonly ObjectId[] _ids;
        internal SelectionSet(ObjectId[] ids) => _ids = ids;
        public int Count => _ids.Length;
        public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
    }

    public sealed class SelectionFilter
    {
        public SelectionFilter(TypedValue[] value) => Values = value;
        internal TypedValue[] Values { get; }
    }

    public sealed class PromptEntityOptions
    {
        public PromptEntityOptions(string message) => Message = message;
        public string Message { get; set; }
    }

    public sealed class PromptPointOptions
    {
        public PromptPointOptions(string message) => Message = message;
        public string Message { get; set; }
    }

    /// <summary>The command line of a document: messages, the pickfirst selection and the prompts.</summary>
    public sealed class Editor
    {
        private readonly Bricscad.ApplicationServices.Document _doc;
        private readonly Queue<object?> _input = new();
        private ObjectId[] _implied = Array.Empty<ObjectId>();

        internal Editor(Bricscad.ApplicationServices.Document doc) => _doc = doc;

        public List<string> Messages { get; } = new();

        /// <summary>Stand-in only: the user's next answer to a prompt: an ObjectId picks an entity (GetEntity),
        /// a Point3d a point (GetPoint), null cancels. With nothing queued the user cancels.</summary>
        public void QueueInput(object? answer) => _input.Enqueue(answer);

        public void WriteMessage(string message, params object[] parameter) => Messages.Add(parameter.Length > 0 ? string.Format(message, parameter) : message);

        public PromptSelectionResult SelectImplied() => Selection(_implied.Where(id => !id.IsErased));

        public void SetImpliedSelection(ObjectId[] selectedObjects)
        {
            _implied = (ObjectId[])selectedObjects.Clone();
            _doc.OnImpliedSelectionChanged();
        }

        /// <summary>All entities of model space and the layouts that pass the filter (codes 0, 2 and 1001).</summary>
        public PromptSelectionResult SelectAll(SelectionFilter filter) =>
            Selection(_doc.Database.Blocks.Where(b => b.IsLayout).SelectMany(b => b.Entities).Where(e => filter.Values.All(tv => Passes(e, tv))).Select(e => e.ObjectId));

        /// <summary>
        /// The prompt message is ignored and the answer comes from the queue; BricsCAD shows the
        /// message and waits for the user's pick.
        /// </summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options) =>
            Next() is ObjectId id ? new() { Status = PromptStatus.OK, ObjectId = id } : new() { Status = PromptStatus.Cancel };

        public PromptPointResult GetPoint(PromptPointOptions options) =>
            Next() is Point3d p ? new() { Status = PromptStatus.OK, Value = p } : new() { Status = PromptStatus.Cancel };

        /// <summary>
        /// Regen does nothing here; BricsCAD regenerates the drawing's display.
        /// </summary>
        public void Regen() { }

        private object? Next() => _input.Count > 0 ? _input.Dequeue() : null;

        private static PromptSelectionResult Selection(IEnumerable<ObjectId> ids)
        {
            var array = ids.ToArray();
            return array.Length > 0
                ? new() { Status = PromptStatus.OK, Value = new SelectionSet(array) }
                : new() { Status = PromptStatus.Error };
        }

        /// <summary>
        /// Only codes 0, 2 and 1001 are handled, and any other code throws NotSupportedException;
        /// BricsCAD accepts many more DXF group codes in a filter.
        /// </summary>
        private static bool Passes(Entity e, TypedValue tv) => tv.TypeCode switch
        {
            0 => string.Equals(e.DxfName, (string)tv.Value, StringComparison.OrdinalIgnoreCase),
            2 => e is BlockReference br && string.Equals(br.Name, (string)tv.Value, StringComparison.OrdinalIgnoreCase),
            1001 => e.GetXDataForApplication((string)tv.Value) != null,
            _ => throw new NotSupportedException($"Filter code {tv.TypeCode}"),
        };
    }
}

namespace Bricscad.Windows
{
    [Flags]
    public enum DockSides { None = 0, Left = 1, Right = 2, Top = 4, Bottom = 8 }

    /// <summary>A dockable palette window; here it only keeps its state and palettes.</summary>
    public class PaletteSet
    {
        public PaletteSet(string name) => Name = name;

        public string Name { get; }
        public Size Size { get; set; }
        public Size MinimumSize { get; set; }
        public DockSides DockEnabled { get; set; }
        public DockSides Dock { get; set; }
        public int Opacity { get; set; } = 100;
        public bool KeepFocus { get; set; }
        public bool Visible { get; set; }
        public List<(string Name, System.Windows.Forms.Control Control)> Palettes { get; } = new();

        public void Add(string name, System.Windows.Forms.Control control) => Palettes.Add((name, control));

        /// <summary>
        /// Activate does nothing here; in BricsCAD it shows the palette at that index.
        /// </summary>
        public void Activate(int index) { }
    }
}

namespace Teigha.Runtime
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) => GlobalName = globalName;
        public string GlobalName { get; }
    }

    /// <summary>Names the class BricsCAD starts when it loads the assembly.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) => Type = type;
        public Type Type { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}
