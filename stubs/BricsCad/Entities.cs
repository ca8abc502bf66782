// Stand-in for BricsCAD's .NET API (Teigha.DatabaseServices): the entities the plug-in reads and writes (lines, texts,
// MText, block references with attribute references, attribute definitions) and their form in the stand-in's files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Teigha.Geometry;

namespace Teigha.DatabaseServices
{
    internal sealed record EntityFile(string Type, string Layer, Point3d P, Point3d Q = default, string? Text = null, string? Tag = null,
        double H = 0, string? Block = null, List<EntityFile>? Attributes = null, List<string[]>? XData = null);

    internal sealed record BlockFile(string Name, List<EntityFile> Entities);

    public abstract class Entity : DBObject
    {
        private string _layer = "0";

        public string Layer
        {
            get => _layer;
            set
            {
                AssertWrite();
                _layer = value;
            }
        }

        public ObjectId BlockId => OwnerId;
        public abstract Extents3d GeometricExtents { get; }

        internal abstract string DxfName { get; }

        public void TransformBy(Matrix3d transform)
        {
            AssertWrite();
            Move(transform);
        }

        internal abstract void Move(Matrix3d transform);

        internal virtual EntityFile Save() => new(GetType().Name, Layer, default,
            XData: XData?.AsArray().Select(tv => new[] { tv.TypeCode.ToString(CultureInfo.InvariantCulture), Convert.ToString(tv.Value, CultureInfo.InvariantCulture) ?? "" }).ToList());

        internal static Entity Load(EntityFile f, Database db)
        {
            Entity e = f.Type switch
            {
                nameof(Line) => new Line(f.P, f.Q),
                nameof(MText) => new MText { Location = f.P, Contents = f.Text ?? "", TextHeight = f.H },
                nameof(DBText) => new DBText { Position = f.P, TextString = f.Text ?? "", Height = f.H },
                nameof(AttributeDefinition) => new AttributeDefinition { Position = f.P, TextString = f.Text ?? "", Height = f.H, Tag = f.Tag ?? "" },
                nameof(AttributeReference) => new AttributeReference { Position = f.P, TextString = f.Text ?? "", Height = f.H, Tag = f.Tag ?? "" },
                nameof(BlockReference) => new BlockReference(f.P, db.BlockId(f.Block!)),
                _ => throw new NotSupportedException(f.Type),
            };
            e._layer = f.Layer;
            foreach (var a in f.Attributes ?? new()) ((BlockReference)e).AttributeCollection.Items.Add((AttributeReference)Load(a, db));
            var rows = (f.XData ?? new()).Select(r => new TypedValue(int.Parse(r[0], CultureInfo.InvariantCulture), r[1])).ToArray();
            foreach (var (app, values) in new ResultBuffer(rows).Sections())
            {
                db.EnsureRegApp(app);
                e.SetXData(app, values);
            }
            return e;
        }
    }

    public sealed class Line : Entity
    {
        public Line() { }

        public Line(Point3d pointer1, Point3d pointer2)
        {
            StartPoint = pointer1;
            EndPoint = pointer2;
        }

        /// <summary>
        /// Unlike Layer, these setters skip the write check, so the points change even on an entity
        /// not opened for write, where BricsCAD throws; Position, Location and Contents below do
        /// the same.
        /// </summary>
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
        public override Extents3d GeometricExtents => Extents3d.Of(StartPoint, EndPoint);
        internal override string DxfName => "LINE";

        internal override void Move(Matrix3d transform)
        {
            StartPoint = StartPoint.TransformBy(transform);
            EndPoint = EndPoint.TransformBy(transform);
        }

        internal override EntityFile Save() => base.Save() with { P = StartPoint, Q = EndPoint };
    }

    public class DBText : Entity
    {
        private string _text = "";

        public Point3d Position { get; set; }
        public double Height { get; set; } = 2.5;

        public string TextString
        {
            get => _text;
            set
            {
                AssertWrite();
                _text = value;
            }
        }

        /// <summary>Each character is taken as 0.6 of the height wide.</summary>
        public override Extents3d GeometricExtents => Extents3d.Of(Position, new Point3d(Position.X + 0.6 * Height * TextString.Length, Position.Y + Height, Position.Z));
        internal override string DxfName => "TEXT";
        internal override void Move(Matrix3d transform) => Position = Position.TransformBy(transform);
        internal override EntityFile Save() => base.Save() with { P = Position, Text = TextString, H = Height };
    }

    public sealed class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        internal override string DxfName => "ATTDEF";
        internal override EntityFile Save() => base.Save() with { Tag = Tag };
    }

    public sealed class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        internal override string DxfName => "ATTRIB";

        /// <summary>
        /// Copies only tag, text, height, layer and position; BricsCAD also carries over the
        /// definition's other text properties, such as style and alignment.
        /// </summary>
        public void SetAttributeFromBlock(AttributeDefinition attributeDefinition, Matrix3d transform)
        {
            Tag = attributeDefinition.Tag;
            TextString = attributeDefinition.TextString;
            Height = attributeDefinition.Height;
            Layer = attributeDefinition.Layer;
            Position = attributeDefinition.Position.TransformBy(transform);
        }

        internal override EntityFile Save() => base.Save() with { Tag = Tag };
    }

    public sealed class MText : Entity
    {
        public Point3d Location { get; set; }
        public string Contents { get; set; } = "";
        public double TextHeight { get; set; } = 2.5;
        /// <summary>
        /// The box here has no width and only reaches down one text height, whereas BricsCAD
        /// measures the laid-out contents.
        /// </summary>
        public override Extents3d GeometricExtents => Extents3d.Of(Location, new Point3d(Location.X, Location.Y - TextHeight, Location.Z));
        internal override string DxfName => "MTEXT";
        internal override void Move(Matrix3d transform) => Location = Location.TransformBy(transform);
        internal override EntityFile Save() => base.Save() with { P = Location, Text = Contents, H = TextHeight };
    }

    public sealed class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
            AttributeCollection = new AttributeCollection(this);
        }

        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; }
        public string Name => ((BlockTableRecord)BlockTableRecord.Object!).Name;
        public AttributeCollection AttributeCollection { get; }
        /// <summary>
        /// Only a move to Position; in BricsCAD this transform also holds the reference's scale,
        /// rotation and normal.
        /// </summary>
        public Matrix3d BlockTransform => Matrix3d.Displacement(new Vector3d(Position.X, Position.Y, Position.Z));
        internal override string DxfName => "INSERT";

        /// <summary>The block's entities (attribute definitions aside) at this position, and the attribute references.</summary>
        public override Extents3d GeometricExtents =>
            ((BlockTableRecord)BlockTableRecord.Object!).Entities.Where(e => e is not AttributeDefinition).Select(e => e.GeometricExtents.TransformBy(BlockTransform))
                .Concat(AttributeCollection.Live.Select(a => a.GeometricExtents))
                .DefaultIfEmpty(Extents3d.Of(Position, Position)).Aggregate((all, box) => all.Union(box));

        internal override void Move(Matrix3d transform)
        {
            Position = Position.TransformBy(transform);
            foreach (var a in AttributeCollection.Live) a.Move(transform);
        }

        internal override EntityFile Save() => base.Save() with
        {
            P = Position,
            Block = Name,
            Attributes = AttributeCollection.Live.Select(a => a.Save()).ToList(),
        };

        internal override void OnErase()
        {
            base.OnErase();
            foreach (var a in AttributeCollection.Live.ToList()) a.OnErase();
        }
    }

    /// <summary>The attribute references of a block reference (enumerates their ObjectIds).</summary>
    public sealed class AttributeCollection : IEnumerable
    {
        private readonly BlockReference _owner;
        internal readonly List<AttributeReference> Items = new();

        internal AttributeCollection(BlockReference owner) => _owner = owner;

        public int Count => Live.Count();
        internal IEnumerable<AttributeReference> Live => Items.Where(a => !a.IsErased);

        public ObjectId AppendAttribute(AttributeReference attributeToAdd)
        {
            _owner.AssertWrite();
            Items.Add(attributeToAdd);
            _owner.Database?.Register(attributeToAdd, _owner.ObjectId);
            return attributeToAdd.ObjectId;
        }

        public IEnumerator GetEnumerator() => Live.Select(a => a.ObjectId).ToList().GetEnumerator();
    }
}
