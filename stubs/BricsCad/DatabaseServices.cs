// Stand-in for BricsCAD's .NET API (Teigha.DatabaseServices, Teigha.Geometry): a drawing held in memory with handles,
// XData, symbol tables and transactions. SaveAs/ReadDwgFile write and read the stand-in's own JSON form of a drawing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Teigha.Geometry;

namespace Teigha.Geometry
{
    public readonly record struct Point3d(double X, double Y, double Z)
    {
        public Point3d TransformBy(Matrix3d leftSide) => new(X + leftSide.Offset.X, Y + leftSide.Offset.Y, Z + leftSide.Offset.Z);
    }

    public readonly record struct Vector3d(double X, double Y, double Z);

    public readonly record struct Extents3d(Point3d MinPoint, Point3d MaxPoint)
    {
        internal static Extents3d Of(Point3d a, Point3d b) =>
            new(new Point3d(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)), new Point3d(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)));

        internal Extents3d Union(Extents3d other) => new(Of(MinPoint, other.MinPoint).MinPoint, Of(MaxPoint, other.MaxPoint).MaxPoint);

        internal Extents3d TransformBy(Matrix3d transform) => new(MinPoint.TransformBy(transform), MaxPoint.TransformBy(transform));
    }

    /// <summary>A transformation; the stand-in knows displacements only.</summary>
    public readonly struct Matrix3d
    {
        private Matrix3d(Vector3d offset) => Offset = offset;
        internal Vector3d Offset { get; }
        public static Matrix3d Displacement(Vector3d vector) => new(vector);
    }
}

namespace Teigha.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite, ForNotify }
    public enum FileOpenMode { OpenForReadAndReadShare, OpenForReadAndWriteNoShare, OpenForReadAndAllShare }
    public enum DwgVersion { Current }

    public readonly struct Handle
    {
        public Handle(long value) => Value = value;
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public readonly struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(DBObject obj) => Object = obj;
        internal DBObject? Object { get; }
        public static ObjectId Null => default;
        public bool IsNull => Object == null;
        public bool IsErased => Object?.IsErased ?? false;
        public Handle Handle => Object?.Handle ?? default;
        public bool Equals(ObjectId other) => ReferenceEquals(Object, other.Object);
        public override bool Equals(object? obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => Object?.GetHashCode() ?? 0;
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
    }

    public readonly struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; }
        public object Value { get; }
    }

    public sealed class ResultBuffer : IEnumerable, IDisposable
    {
        private readonly List<TypedValue> _values;
        public ResultBuffer(params TypedValue[] values) => _values = values.ToList();
        public void Add(TypedValue value) => _values.Add(value);
        public TypedValue[] AsArray() => _values.ToArray();
        public IEnumerator GetEnumerator() => _values.GetEnumerator();
        public void Dispose() { }

        /// <summary>The sections of an XData buffer: each 1001 value (application name) and the values after it.</summary>
        internal IEnumerable<(string App, TypedValue[] Values)> Sections()
        {
            string? app = null;
            var values = new List<TypedValue>();
            foreach (var tv in _values)
            {
                if (tv.TypeCode != 1001) { values.Add(tv); continue; }
                if (app != null) yield return (app, values.ToArray());
                app = (string)tv.Value;
                values.Clear();
            }
            if (app != null) yield return (app, values.ToArray());
        }
    }

    /// <summary>An object of a drawing. Once in a database it is written only while open for write.</summary>
    public abstract class DBObject : IDisposable
    {
        private readonly List<(string App, TypedValue[] Values)> _xdata = new();
        private Field? _field;
        internal bool Writable = true;
        internal bool Closed;

        public ObjectId ObjectId { get; private set; }
        public Handle Handle { get; private set; }
        public ObjectId OwnerId { get; private set; }
        public Database? Database { get; private set; }
        public bool IsErased { get; private set; }
        public bool HasFields => _field != null;

        /// <summary>Setting replaces the XData of each application in the buffer; an application with no values loses its XData.</summary>
        public ResultBuffer? XData
        {
            get => _xdata.Count == 0 ? null : new ResultBuffer(_xdata.SelectMany(x => x.Values.Prepend(new TypedValue(1001, x.App))).ToArray());
            set
            {
                AssertWrite();
                foreach (var (app, values) in value?.Sections() ?? Enumerable.Empty<(string, TypedValue[])>())
                {
                    if (Database != null && !Database.RegApps.Has(app)) throw new InvalidOperationException("eRegappIdNotFound");
                    SetXData(app, values);
                }
            }
        }

        public ResultBuffer? GetXDataForApplication(string applicationName)
        {
            var section = _xdata.FirstOrDefault(x => string.Equals(x.App, applicationName, StringComparison.OrdinalIgnoreCase));
            return section.App == null ? null : new ResultBuffer(section.Values.Prepend(new TypedValue(1001, section.App)).ToArray());
        }

        public void UpgradeOpen() => Writable = true;

        public ObjectId SetField(Field field)
        {
            AssertWrite();
            _field = field;
            Database?.Register(field, ObjectId);
            return field.ObjectId;
        }

        public void Erase()
        {
            AssertWrite();
            OnErase();
        }

        public void Dispose() { }

        internal virtual void OnErase() => IsErased = true;

        internal void AssertWrite()
        {
            if (!Writable) throw new InvalidOperationException("eNotOpenForWrite");
        }

        internal void SetXData(string app, TypedValue[] values)
        {
            _xdata.RemoveAll(x => string.Equals(x.App, app, StringComparison.OrdinalIgnoreCase));
            if (values.Length > 0) _xdata.Add((app, values));
        }

        internal void Attach(Database db, ObjectId ownerId, long handle)
        {
            Database = db;
            OwnerId = ownerId;
            Handle = new Handle(handle);
            ObjectId = new ObjectId(this);
        }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        private string _name = "";

        public string Name
        {
            get => _name;
            set
            {
                AssertWrite();
                if (OwnerId.Object is SymbolTable table && table.Find(value) is { } other && other != this)
                    throw new InvalidOperationException("eDuplicateRecordName");
                _name = value;
            }
        }
    }

    public sealed class LayerTableRecord : SymbolTableRecord { }

    public sealed class RegAppTableRecord : SymbolTableRecord { }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        internal readonly List<Entity> Items = new();

        public static string ModelSpace => "*Model_Space";
        public static string PaperSpace => "*Paper_Space";
        public bool IsLayout { get; internal set; }
        public bool IsAnonymous => Name.StartsWith('*') && !IsLayout;
        internal IEnumerable<Entity> Entities => Items.Where(e => !e.IsErased);

        public ObjectId AppendEntity(Entity entity)
        {
            AssertWrite();
            return Append(entity);
        }

        public IEnumerator GetEnumerator() => Entities.Select(e => e.ObjectId).ToList().GetEnumerator();

        internal ObjectId Append(Entity entity)
        {
            Database!.Register(entity, ObjectId);
            Items.Add(entity);
            return entity.ObjectId;
        }

        internal override void OnErase()
        {
            base.OnErase();
            foreach (var e in Entities.ToList()) e.OnErase();
        }
    }

    public abstract class SymbolTable : DBObject, IEnumerable
    {
        internal readonly List<SymbolTableRecord> Records = new();

        public ObjectId this[string key] => Find(key)?.ObjectId ?? throw new InvalidOperationException("eKeyNotFound");

        public bool Has(string key) => Find(key) != null;

        public ObjectId Add(SymbolTableRecord value)
        {
            AssertWrite();
            return AddRecord(value);
        }

        public IEnumerator GetEnumerator() => Records.Where(r => !r.IsErased).Select(r => r.ObjectId).ToList().GetEnumerator();

        internal SymbolTableRecord? Find(string name) =>
            Records.FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        internal ObjectId AddRecord(SymbolTableRecord record)
        {
            if (Has(record.Name)) throw new InvalidOperationException("eDuplicateRecordName");
            Database!.Register(record, ObjectId);
            Records.Add(record);
            return record.ObjectId;
        }
    }

    public sealed class BlockTable : SymbolTable { }

    public sealed class LayerTable : SymbolTable { }

    public sealed class RegAppTable : SymbolTable { }

    /// <summary>A field (its code is kept, not evaluated).</summary>
    public sealed class Field : DBObject
    {
        public Field(string value) => Value = value;
        public string Value { get; }
    }

    public sealed class Layout : DBObject
    {
        private readonly int _tabOrder;

        public string LayoutName { get; internal set; } = "";
        public bool ModelType { get; internal init; }

        /// <summary>Read only while open: once its transaction has ended, the layout is closed.</summary>
        public int TabOrder { get => Closed ? throw new InvalidOperationException("eNotOpenForRead") : _tabOrder; internal init => _tabOrder = value; }
        public ObjectId BlockTableRecordId { get; internal init; }
    }

    public readonly struct DBDictionaryEntry
    {
        internal DBDictionaryEntry(string key, ObjectId value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public ObjectId Value { get; }
    }

    /// <summary>Named objects (enumerates DBDictionaryEntry); here the layout dictionary.</summary>
    public sealed class DBDictionary : DBObject, IEnumerable
    {
        internal readonly Dictionary<string, ObjectId> Entries = new(StringComparer.OrdinalIgnoreCase);
        public int Count => Entries.Count;
        public bool Contains(string entryName) => Entries.ContainsKey(entryName);
        public ObjectId GetAt(string entryName) => Entries.TryGetValue(entryName, out var id) ? id : throw new InvalidOperationException("eKeyNotFound");
        public IEnumerator GetEnumerator() => Entries.Select(e => new DBDictionaryEntry(e.Key, e.Value)).ToList().GetEnumerator();
    }

    public delegate void LayoutEventHandler(object sender, LayoutEventArgs e);

    public sealed class LayoutEventArgs : EventArgs
    {
        internal LayoutEventArgs(string name, ObjectId id)
        {
            Name = name;
            Id = id;
        }

        public string Name { get; }
        public ObjectId Id { get; }
    }

    /// <summary>The layouts of the active drawing.</summary>
    public sealed class LayoutManager
    {
        private LayoutManager() { }

        public static LayoutManager Current { get; } = new();

        public event LayoutEventHandler? LayoutSwitched;

        public string CurrentLayout
        {
            get => ((Layout)Db.CurrentLayoutId.Object!).LayoutName;
            set
            {
                var id = Existing(value);
                if (id == Db.CurrentLayoutId) return;
                Db.CurrentLayoutId = id;
                LayoutSwitched?.Invoke(this, new LayoutEventArgs(((Layout)id.Object!).LayoutName, id));
            }
        }

        private static Database Db => Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Database
            ?? throw new InvalidOperationException("eNoDatabase");

        public bool LayoutExists(string name) => Db.Layouts.Contains(name);

        public ObjectId GetLayoutId(string name) => Db.Layouts.Entries.TryGetValue(name, out var id) ? id : ObjectId.Null;

        /// <summary>A new layout with its own paper space block, last in tab order.</summary>
        public ObjectId CreateLayout(string newName)
        {
            if (LayoutExists(newName)) throw new InvalidOperationException("eDuplicateKey");
            return Db.AddLayout(newName, false);
        }

        public void DeleteLayout(string name)
        {
            var id = Existing(name);
            var layout = (Layout)id.Object!;
            if (layout.ModelType) throw new InvalidOperationException("eInvalidInput");
            if (id == Db.CurrentLayoutId) CurrentLayout = "Model";
            layout.BlockTableRecordId.Object!.OnErase();
            layout.OnErase();
            Db.Layouts.Entries.Remove(name);
        }

        public void RenameLayout(string oldName, string newName)
        {
            var id = Existing(oldName);
            if (GetLayoutId(newName) is { IsNull: false } other && other != id) throw new InvalidOperationException("eDuplicateKey");
            Db.Layouts.Entries.Remove(oldName);
            Db.Layouts.Entries[newName] = id;
            ((Layout)id.Object!).LayoutName = newName;
        }

        private ObjectId Existing(string name) => GetLayoutId(name) is { IsNull: false } id ? id : throw new InvalidOperationException("eKeyNotFound");
    }

    public sealed class TransactionManager
    {
        public Transaction StartTransaction() => new();
    }

    /// <summary>Opens objects for read or write; at its end they are closed again. It keeps no undo.</summary>
    public sealed class Transaction : IDisposable
    {
        private readonly HashSet<DBObject> _opened = new();

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            var obj = id.Object ?? throw new InvalidOperationException("eNullObjectId");
            if (obj.IsErased) throw new InvalidOperationException("eWasErased");
            if (_opened.Add(obj)) obj.Writable = false;
            obj.Closed = false;
            if (mode == OpenMode.ForWrite) obj.Writable = true;
            return obj;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add) _opened.Add(obj);
        }

        /// <summary>
        /// Commit does nothing, and Dispose keeps every change. A transaction disposed without
        /// Commit is therefore not rolled back here, unlike in BricsCAD, which aborts it.
        /// </summary>
        public void Commit() { }

        public void Dispose()
        {
            foreach (var obj in _opened) (obj.Writable, obj.Closed) = (false, true);
        }
    }

    /// <summary>A drawing: block table (model space, paper space, block definitions), layers, registered applications.</summary>
    public sealed class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> _objects = new();
        private readonly BlockTable _blocks = new();
        private readonly LayerTable _layers = new();
        private long _nextHandle = 0x20;

        /// <summary>Model space and one paper space layout ("Layout1"), layer 0.</summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            // Both constructor arguments are ignored, and the default drawing is always built; in
            // BricsCAD, passing false for buildDefaultDrawing gives an empty database meant to be
            // filled by ReadDwgFile.
            foreach (var obj in new DBObject[] { _blocks, _layers, RegApps, Layouts }) Register(obj, ObjectId.Null);
            _layers.AddRecord(new LayerTableRecord { Name = "0" });
            RegApps.AddRecord(new RegAppTableRecord { Name = "ACAD" });
            CurrentLayoutId = AddLayout("Model", true);
            AddLayout("Layout1", false);
            Close(0);
        }

        public ObjectId BlockTableId => _blocks.ObjectId;
        public ObjectId LayerTableId => _layers.ObjectId;
        public ObjectId RegAppTableId => RegApps.ObjectId;
        public ObjectId LayoutDictionaryId => Layouts.ObjectId;
        public ObjectId CurrentSpaceId => ((Layout)CurrentLayoutId.Object!).BlockTableRecordId;
        public string Filename { get; private set; } = "";
        public TransactionManager TransactionManager { get; } = new();

        internal RegAppTable RegApps { get; } = new();
        internal DBDictionary Layouts { get; } = new();
        internal ObjectId CurrentLayoutId { get; set; }
        internal IEnumerable<BlockTableRecord> Blocks => _blocks.Records.Where(r => !r.IsErased).Cast<BlockTableRecord>();

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            id = _objects.TryGetValue(handle.Value, out var obj) ? obj.ObjectId : ObjectId.Null;
            return !id.IsNull;
        }

        /// <summary>Defines block <paramref name="blockName"/> from the model space of <paramref name="dataBase"/>,
        /// with the block definitions it holds that this drawing lacks.</summary>
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            if (_blocks.Has(blockName)) throw new InvalidOperationException("eDuplicateRecordName");
            bool IsModel(BlockFile b) => string.Equals(b.Name, BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase);
            Load(dataBase.Save().Where(b => IsModel(b) || !_blocks.Has(b.Name)).Select(b => IsModel(b) ? b with { Name = blockName } : b).ToList());
            return _blocks[blockName];
        }

        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            Load(JsonSerializer.Deserialize<List<BlockFile>>(File.ReadAllText(fileName)) ?? new());
            Filename = fileName;
        }

        /// <summary>Writes model space and the block definitions in the stand-in's JSON form.</summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            File.WriteAllText(fileName, JsonSerializer.Serialize(Save()));
            Filename = fileName;
        }

        /// <summary>
        /// Dispose does nothing here; in BricsCAD it releases the database.
        /// </summary>
        public void Dispose() { }

        internal void Register(DBObject obj, ObjectId ownerId)
        {
            obj.Attach(this, ownerId, _nextHandle);
            _objects[_nextHandle++] = obj;
            if (obj is BlockReference br)
                foreach (var attribute in br.AttributeCollection.Items.Where(a => a.Database == null)) Register(attribute, obj.ObjectId);
        }

        internal ObjectId BlockId(string name) => _blocks[name];

        /// <summary>Adds a layout and its space block (*Model_Space, else the first free *Paper_Space name).</summary>
        internal ObjectId AddLayout(string name, bool model)
        {
            long first = _nextHandle;
            string blockName = model ? BlockTableRecord.ModelSpace : BlockTableRecord.PaperSpace;
            for (int n = 0; _blocks.Has(blockName); n++) blockName = BlockTableRecord.PaperSpace + n;
            var block = new BlockTableRecord { Name = blockName, IsLayout = true };
            _blocks.AddRecord(block);
            var layout = new Layout { LayoutName = name, ModelType = model, TabOrder = Layouts.Count, BlockTableRecordId = block.ObjectId };
            Register(layout, Layouts.ObjectId);
            Layouts.Entries[name] = layout.ObjectId;
            Close(first);
            return layout.ObjectId;
        }

        internal void EnsureRegApp(string app)
        {
            if (!RegApps.Has(app)) RegApps.AddRecord(new RegAppTableRecord { Name = app });
        }

        private List<BlockFile> Save() => Blocks
            .Where(b => !b.IsLayout || string.Equals(b.Name, BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase))
            .Select(b => new BlockFile(b.Name, b.Entities.Select(e => e.Save()).ToList()))
            .ToList();

        private void Load(List<BlockFile> blocks)
        {
            long first = _nextHandle;
            foreach (var b in blocks.Where(b => !_blocks.Has(b.Name))) _blocks.AddRecord(new BlockTableRecord { Name = b.Name });
            foreach (var b in blocks)
            {
                var btr = (BlockTableRecord)_blocks.Find(b.Name)!;
                foreach (var e in b.Entities) btr.Append(Entity.Load(e, this));
            }
            Close(first);
        }

        private void Close(long firstHandle)
        {
            foreach (var obj in _objects.Values.Where(o => o.Handle.Value >= firstHandle)) obj.Writable = false;
        }
    }
}
