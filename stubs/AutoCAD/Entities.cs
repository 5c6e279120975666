// Stand-in for the AutoCAD .NET API (see Geometry.cs). This file: blocks, entities and the other
// objects of a drawing, each keeping what it is given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class Entity : DBObject
    {
        public abstract void TransformBy(Matrix3d transform);

        public Entity GetTransformedCopy(Matrix3d transform)
        {
            var copy = (Entity)Copy();
            copy.TransformBy(transform);
            return copy;
        }
    }

    public abstract class Curve : Entity
    {
        public abstract double Area { get; }

        public abstract Point3d GetPointAtDist(double distance);
    }

    /// <summary>
    /// A piece of a boundary: a straight segment, or an arc about Center from StartAngle turning
    /// by Sweep radians (counterclockwise when positive).
    /// </summary>
    internal struct Segment
    {
        public Point2d Start;
        public Point2d End;
        public Point2d Center;
        public double Radius;
        public double StartAngle;
        public double Sweep;

        public bool IsArc => Sweep != 0;

        public double Length => IsArc ? Radius * Math.Abs(Sweep) : Start.GetDistanceTo(End);

        /// <summary>
        /// The segment from start to end whose bulge is the tangent of a quarter of its angle.
        /// </summary>
        public static Segment FromBulge(Point2d start, Point2d end, double bulge)
        {
            var segment = new Segment { Start = start, End = end };
            if (bulge != 0)
            {
                double chord = start.GetDistanceTo(end);
                segment.Sweep = 4 * Math.Atan(bulge);
                segment.Radius = chord / (2 * Math.Abs(Math.Sin(segment.Sweep / 2)));
                double offset = chord / (2 * Math.Tan(segment.Sweep / 2));
                segment.Center = new Point2d((start.X + end.X) / 2 - (end.Y - start.Y) / chord * offset, (start.Y + end.Y) / 2 + (end.X - start.X) / chord * offset);
                segment.StartAngle = Math.Atan2(start.Y - segment.Center.Y, start.X - segment.Center.X);
            }
            return segment;
        }

        public static Segment FromCurve(Curve2d curve)
        {
            if (curve is CircularArc2d arc)
            {
                return new Segment { Start = arc.EvaluatePoint(arc.StartAngle), End = arc.EvaluatePoint(arc.EndAngle), Center = arc.Center, Radius = arc.Radius, StartAngle = arc.StartAngle, Sweep = arc.EndAngle - arc.StartAngle };
            }
            return new Segment { Start = curve.EvaluatePoint(curve.StartParameter), End = curve.EvaluatePoint(curve.EndParameter) };
        }

        public Point2d PointAt(double distance)
        {
            if (IsArc)
            {
                double angle = StartAngle + Math.Sign(Sweep) * distance / Radius;
                return new Point2d(Center.X + Radius * Math.Cos(angle), Center.Y + Radius * Math.Sin(angle));
            }
            double t = Length == 0 ? 0 : distance / Length;
            return new Point2d(Start.X + (End.X - Start.X) * t, Start.Y + (End.Y - Start.Y) * t);
        }

        /// <summary>
        /// The distance along the segment to the point, or -1 when the point is not on it.
        /// </summary>
        public double DistanceTo(Point2d point)
        {
            double tolerance = 1e-9 * (1 + Length);
            if (IsArc)
            {
                if (Math.Abs(point.GetDistanceTo(Center) - Radius) > tolerance)
                {
                    return -1;
                }
                double turn = (Math.Atan2(point.Y - Center.Y, point.X - Center.X) - StartAngle) * Math.Sign(Sweep);
                turn = (turn % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
                return turn * Radius <= Length + tolerance ? turn * Radius : point.GetDistanceTo(Start) <= tolerance ? 0 : -1;
            }
            double along = Start.GetDistanceTo(point);
            return Math.Abs(along + point.GetDistanceTo(End) - Length) <= tolerance ? along : -1;
        }

        /// <summary>
        /// Half the integral of x dy - y dx along the segment; summed over a closed boundary it
        /// gives the signed area.
        /// </summary>
        public double AreaTerm()
        {
            if (!IsArc)
            {
                return (Start.X * End.Y - End.X * Start.Y) / 2;
            }
            double endAngle = StartAngle + Sweep;
            return (Radius * Radius * Sweep + Radius * (Center.X * (Math.Sin(endAngle) - Math.Sin(StartAngle)) - Center.Y * (Math.Cos(endAngle) - Math.Cos(StartAngle)))) / 2;
        }

        /// <summary>
        /// The segments between the vertices in turn, and back to the first when closed.
        /// </summary>
        public static IEnumerable<Segment> Chain(IList<BulgeVertex> vertices, bool closed)
        {
            return Enumerable.Range(0, closed ? vertices.Count : vertices.Count - 1)
                .Select(i => FromBulge(vertices[i].Vertex, vertices[(i + 1) % vertices.Count].Vertex, vertices[i].Bulge));
        }

        public static double Area(IEnumerable<Segment> boundary) => Math.Abs(boundary.Sum(s => s.AreaTerm()));
    }

    public class Polyline : Curve
    {
        private List<BulgeVertex> vertices = new List<BulgeVertex>();

        public bool Closed { get; set; }

        public int NumberOfVertices => vertices.Count;

        public double Length => Segments.Sum(s => s.Length);

        public override double Area => Segment.Area(Segments);

        /// <summary>
        /// One segment a vertex when closed, else one fewer.
        /// </summary>
        internal IEnumerable<Segment> Segments => Segment.Chain(vertices, Closed);

        /// <summary>
        /// The start and end widths are dropped in this stub, so every vertex has zero width.
        /// AutoCAD keeps them per vertex, and GetStartWidthAt and GetEndWidthAt read them back.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            vertices.Insert(index, new BulgeVertex(pt, bulge));
        }

        public void SetPointAt(int index, Point2d pt)
        {
            vertices[index] = new BulgeVertex(pt, vertices[index].Bulge);
        }

        public double GetBulgeAt(int index) => vertices[index].Bulge;

        public override void TransformBy(Matrix3d transform)
        {
            vertices = vertices.Select(v => v.TransformBy(transform)).ToList();
        }

        /// <summary>
        /// In this stub the point is the stored 2D vertex with Z set to 0. AutoCAD gives the point
        /// in world coordinates, taking the polyline's elevation and normal into account.
        /// </summary>
        public Point3d GetPoint3dAt(int value) => new Point3d(vertices[value].Vertex.X, vertices[value].Vertex.Y, 0);

        public double GetDistAtPoint(Point3d point)
        {
            double walked = 0;
            foreach (var segment in Segments)
            {
                double along = segment.DistanceTo(new Point2d(point.X, point.Y));
                if (along >= 0)
                {
                    return walked + along;
                }
                walked += segment.Length;
            }
            throw new Runtime.Exception("eInvalidInput");
        }

        public override Point3d GetPointAtDist(double distance)
        {
            foreach (var segment in Segments)
            {
                if (distance <= segment.Length)
                {
                    var point = segment.PointAt(distance);
                    return new Point3d(point.X, point.Y, 0);
                }
                distance -= segment.Length;
            }
            throw new Runtime.Exception("eInvalidInput");
        }

        internal override DBObject Copy()
        {
            var copy = (Polyline)base.Copy();
            copy.vertices = new List<BulgeVertex>(vertices);
            return copy;
        }
    }

    public class Circle : Curve
    {
        public Circle()
        {
        }

        public Circle(Point3d center, Vector3d normal, double radius)
        {
            Center = center;
            Normal = normal;
            Radius = radius;
        }

        public Point3d Center { get; set; }

        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        public double Radius { get; set; }

        public override double Area => Math.PI * Radius * Radius;

        /// <summary>
        /// Only the center and the radius follow the transform in this stub. Normal stays as it
        /// was, and the radius scales by how far the transform stretches the X axis. AutoCAD also
        /// turns the normal, and it refuses a transform that does not scale evenly.
        /// </summary>
        public override void TransformBy(Matrix3d transform)
        {
            Center = Center.TransformBy(transform);
            Radius *= Vector3d.XAxis.TransformBy(transform).Length;
        }

        /// <summary>
        /// In this stub the point is measured in the world XY plane from angle zero, and Normal is
        /// ignored. AutoCAD measures along the circle in the circle's own plane.
        /// </summary>
        public override Point3d GetPointAtDist(double distance) => Center + new Vector3d(Radius * Math.Cos(distance / Radius), Radius * Math.Sin(distance / Radius), 0);
    }

    public class Line : Curve
    {
        public Line(Point3d pointer1, Point3d pointer2)
        {
            StartPoint = pointer1;
            EndPoint = pointer2;
        }

        public Point3d StartPoint { get; set; }

        public Point3d EndPoint { get; set; }

        public override double Area => 0;

        public override void TransformBy(Matrix3d transform)
        {
            StartPoint = StartPoint.TransformBy(transform);
            EndPoint = EndPoint.TransformBy(transform);
        }

        /// <summary>
        /// In this stub a distance below zero or past the end gives a point on the line extended
        /// beyond its ends. AutoCAD throws for a distance outside the curve.
        /// </summary>
        public override Point3d GetPointAtDist(double distance) => StartPoint + (EndPoint - StartPoint).GetNormal() * distance;
    }

    public struct BulgeVertex
    {
        public BulgeVertex(Point2d vertex, double bulge)
        {
            Vertex = vertex;
            Bulge = bulge;
        }

        public Point2d Vertex { get; }

        public double Bulge { get; }

        internal BulgeVertex TransformBy(Matrix3d matrix) => new BulgeVertex(Vertex.TransformBy(matrix), Bulge);
    }

    public class BulgeVertexCollection : List<BulgeVertex>
    {
    }

    /// <summary>
    /// A closed boundary of a hatch: either a polyline or a chain of edges.
    /// </summary>
    public class HatchLoop
    {
        public HatchLoop(BulgeVertexCollection polyline)
        {
            Polyline = polyline;
        }

        public HatchLoop(Curve2dCollection curves)
        {
            Curves = curves;
        }

        public BulgeVertexCollection Polyline { get; }

        public Curve2dCollection Curves { get; }

        internal IEnumerable<Segment> Segments => Polyline != null ? Segment.Chain(Polyline, true) : Curves.Select(Segment.FromCurve);

        internal HatchLoop TransformBy(Matrix3d matrix)
        {
            if (Polyline != null)
            {
                var moved = new BulgeVertexCollection();
                moved.AddRange(Polyline.Select(v => v.TransformBy(matrix)));
                return new HatchLoop(moved);
            }
            var curves = new Curve2dCollection();
            curves.AddRange(Curves.Select(c => c.TransformBy(matrix)));
            return new HatchLoop(curves);
        }
    }

    public class Hatch : Entity
    {
        private List<HatchLoop> loops = new List<HatchLoop>();

        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        public bool Associative { get; set; }

        public int NumberOfLoops => loops.Count;

        /// <summary>
        /// The first loop's area less that of the others, its holes.
        /// </summary>
        public double Area => loops.Count == 0 ? 0 : Segment.Area(loops[0].Segments) - loops.Skip(1).Sum(l => Segment.Area(l.Segments));

        public void AppendLoop(HatchLoop hatchLoop)
        {
            loops.Add(hatchLoop);
        }

        public HatchLoop GetLoopAt(int loopIndex) => loops[loopIndex];

        /// <summary>
        /// Does nothing in this stub. AutoCAD computes the hatch's pattern lines from its loops
        /// here.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines)
        {
        }

        public override void TransformBy(Matrix3d transform)
        {
            loops = loops.Select(l => l.TransformBy(transform)).ToList();
        }

        internal override DBObject Copy()
        {
            var copy = (Hatch)base.Copy();
            copy.loops = new List<HatchLoop>(loops);
            return copy;
        }
    }

    public class BlockTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly Dictionary<string, ObjectId> records = new Dictionary<string, ObjectId>();

        /// <summary>
        /// A name that is not in the table throws KeyNotFoundException in this stub. AutoCAD throws
        /// its own exception with eKeyNotFound.
        /// </summary>
        public ObjectId this[string key] => records[key];

        public bool Has(string key) => records.ContainsKey(key);

        /// <summary>
        /// A name already in the table is silently replaced in this stub. AutoCAD refuses a
        /// duplicate record name.
        /// </summary>
        public ObjectId Add(BlockTableRecord value)
        {
            return records[value.Name] = Database.Add(value, Id);
        }

        public IEnumerator<ObjectId> GetEnumerator() => records.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockTableRecord : DBObject, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        private readonly List<Entity> contents = new List<Entity>();
        private DrawOrderTable drawOrder;

        public string Name { get; set; }

        public Point3d Origin { get; set; }

        /// <summary>
        /// Set for a block that is an external reference: its contents are that drawing's model
        /// space.
        /// </summary>
        public Database XrefDatabase { get; set; }

        public ObjectId DrawOrderTableId
        {
            get
            {
                if (drawOrder == null)
                {
                    drawOrder = new DrawOrderTable(this);
                    Database.Add(drawOrder, Id);
                }
                return drawOrder.Id;
            }
        }

        internal override IEnumerable<DBObject> OwnedObjects => contents;

        /// <summary>
        /// Before the block joins a database, the entity waits to join with it and the id is null.
        /// </summary>
        public ObjectId AppendEntity(Entity entity)
        {
            contents.Add(entity);
            return Database == null ? ObjectId.Null : Database.Add(entity, Id);
        }

        /// <summary>
        /// Erased entities are skipped, as in AutoCAD, which yields them only when asked to.
        /// </summary>
        public IEnumerator<ObjectId> GetEnumerator()
        {
            var source = XrefDatabase == null ? this : (BlockTableRecord)XrefDatabase.Find(XrefDatabase.CurrentSpaceId.Handle.Value);
            return source.contents.Where(e => !e.IsErased).Select(e => e.ObjectId).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockReference : Entity
    {
        private Matrix3d transform;

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            BlockTableRecord = blockTableRecord;
            transform = Matrix3d.Displacement(position - Definition.Origin);
        }

        public ObjectId BlockTableRecord { get; }

        public string Name => Definition.Name;

        /// <summary>
        /// Where the block's origin lands.
        /// </summary>
        public Point3d Position
        {
            get => Definition.Origin.TransformBy(transform);
            set => transform = Matrix3d.Displacement(value - Position) * transform;
        }

        public Matrix3d BlockTransform => transform;

        public Matrix3d CompoundObjectTransform => transform;

        private BlockTableRecord Definition => (BlockTableRecord)BlockTableRecord.Database.Find(BlockTableRecord.Handle.Value);

        public override void TransformBy(Matrix3d transform)
        {
            this.transform = transform * this.transform;
        }
    }

    public class DrawOrderTable : DBObject
    {
        private readonly BlockTableRecord block;
        private readonly List<ObjectId> bottom = new List<ObjectId>();

        internal DrawOrderTable(BlockTableRecord block)
        {
            this.block = block;
        }

        public void MoveToBottom(ObjectIdCollection objectIds)
        {
            bottom.RemoveAll(objectIds.Contains);
            bottom.InsertRange(0, objectIds);
        }

        /// <summary>
        /// The block's entities from the bottom up.
        /// </summary>
        public ObjectIdCollection GetFullDrawOrder()
        {
            var order = new ObjectIdCollection();
            order.AddRange(bottom.Concat(block.Where(id => !bottom.Contains(id))));
            return order;
        }
    }

    public class DBDictionary : DBObject
    {
        private readonly Dictionary<string, ObjectId> entries = new Dictionary<string, ObjectId>();

        public bool Contains(string entryName) => entries.TryGetValue(entryName, out var id) && !id.IsErased;

        /// <summary>
        /// A missing entry throws KeyNotFoundException in this stub. AutoCAD throws its own
        /// exception with eKeyNotFound.
        /// </summary>
        public ObjectId GetAt(string entryName) => entries[entryName];

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            return entries[searchKey] = Database.Add(newValue, Id);
        }
    }

    public class RasterImageDef : DBObject
    {
        public string SourceFileName { get; set; }

        public static ObjectId GetImageDictionary(Database database) => database.ImageDictionaryId;

        public static ObjectId CreateImageDictionary(Database database)
        {
            return database.ImageDictionaryId = database.Add(new DBDictionary(), ObjectId.Null);
        }

        /// <summary>
        /// Reads the image file, which must exist.
        /// </summary>
        public void Load()
        {
            // The bytes are read and dropped, so here the call only shows that the file can be
            // read, failing with the System.IO exception if not. AutoCAD loads the image data for
            // display.
            File.ReadAllBytes(SourceFileName);
        }
    }

    public class RasterImage : Entity
    {
        public ObjectId ImageDefId { get; set; }

        public CoordinateSystem3d Orientation { get; set; }

        public double Rotation { get; set; }

        public RasterImageDef ImageDef { get; private set; }

        /// <summary>
        /// Nothing here reacts to an image's definition.
        /// </summary>
        public static void EnableReactors(bool enable)
        {
        }

        public override void TransformBy(Matrix3d transform)
        {
            Orientation = new CoordinateSystem3d(Orientation.Origin.TransformBy(transform), Orientation.Xaxis.TransformBy(transform), Orientation.Yaxis.TransformBy(transform));
        }

        public void AssociateRasterDef(RasterImageDef imageDef)
        {
            ImageDef = imageDef;
        }
    }

    public class PolygonMeshVertex : Entity
    {
        public PolygonMeshVertex(Point3d position)
        {
            Position = position;
        }

        public Point3d Position { get; set; }

        public override void TransformBy(Matrix3d transform)
        {
            Position = Position.TransformBy(transform);
        }
    }

    public class PolygonMesh : Entity, IEnumerable<ObjectId>
    {
        private readonly List<PolygonMeshVertex> vertices = new List<PolygonMeshVertex>();

        public short MSize { get; set; }

        public short NSize { get; set; }

        public ObjectId AppendVertex(PolygonMeshVertex vertexToAppend)
        {
            vertices.Add(vertexToAppend);
            return Database.Add(vertexToAppend, Id);
        }

        public override void TransformBy(Matrix3d transform)
        {
            vertices.ForEach(v => v.TransformBy(transform));
        }

        public IEnumerator<ObjectId> GetEnumerator() => vertices.Select(v => v.ObjectId).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
