// Stand-in for the AutoCAD .NET API, which is AutoCAD's own and can't be had here. It holds the
// types and members that the plug-in, the example host and the tests call, working in memory:
// a drawing database of objects with handles, transactions, entities and an editor that reads the
// user's answers from standard input. Nothing is drawn. This file: the geometry.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }

        public double GetDistanceTo(Point2d point) => Math.Sqrt((X - point.X) * (X - point.X) + (Y - point.Y) * (Y - point.Y));

        internal Point2d TransformBy(Matrix3d matrix)
        {
            var point = new Point3d(X, Y, 0).TransformBy(matrix);
            return new Point2d(point.X, point.Y);
        }
    }

    public struct Point3d
    {
        public static readonly Point3d Origin = new Point3d(0, 0, 0);

        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public Point3d TransformBy(Matrix3d matrix)
        {
            return new Point3d(
                matrix[0, 0] * X + matrix[0, 1] * Y + matrix[0, 2] * Z + matrix[0, 3],
                matrix[1, 0] * X + matrix[1, 1] * Y + matrix[1, 2] * Z + matrix[1, 3],
                matrix[2, 0] * X + matrix[2, 1] * Y + matrix[2, 2] * Z + matrix[2, 3]);
        }

        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static Point3d operator +(Point3d a, Vector3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    }

    public struct Vector3d
    {
        public static readonly Vector3d XAxis = new Vector3d(1, 0, 0);
        public static readonly Vector3d YAxis = new Vector3d(0, 1, 0);
        public static readonly Vector3d ZAxis = new Vector3d(0, 0, 1);

        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public Vector3d GetNormal() => this * (1 / Length);

        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

        public Vector3d RotateBy(double angle, Vector3d axis) => TransformBy(Matrix3d.Rotation(angle, axis, Point3d.Origin));

        public Vector3d TransformBy(Matrix3d matrix) => new Point3d(X, Y, Z).TransformBy(matrix) - new Point3d(0, 0, 0).TransformBy(matrix);

        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static Vector3d operator *(Vector3d a, double factor) => new Vector3d(a.X * factor, a.Y * factor, a.Z * factor);

        public static Vector3d operator -(Vector3d a) => a * -1;
    }

    /// <summary>
    /// A 4x4 transform acting on column vectors. default(Matrix3d) is the zero matrix.
    /// </summary>
    public struct Matrix3d
    {
        private readonly double[] cells;

        public Matrix3d(double[] cells)
        {
            this.cells = (double[])cells.Clone();
        }

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        public double this[int row, int column] => cells == null ? 0 : cells[row * 4 + column];

        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        /// <summary>
        /// Turns by the angle about the axis through the center, counterclockwise when the axis
        /// points at the viewer.
        /// </summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var rotation = new Matrix3d(new double[]
            {
                t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
                t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
                t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0,
                0, 0, 0, 1,
            });
            return Displacement(center.GetAsVector()) * rotation * Displacement(-center.GetAsVector());
        }

        /// <summary>
        /// From the plane of the normal to the world, by the arbitrary axis rule of DXF.
        /// </summary>
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            var n = normal.GetNormal();
            var x = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis.CrossProduct(n) : Vector3d.ZAxis.CrossProduct(n)).GetNormal();
            var y = n.CrossProduct(x).GetNormal();
            return new Matrix3d(new double[] { x.X, y.X, n.X, 0, x.Y, y.Y, n.Y, 0, x.Z, y.Z, n.Z, 0, 0, 0, 0, 1 });
        }

        /// <summary>
        /// The product leftSide * this: this transform first, then the other.
        /// </summary>
        public Matrix3d PreMultiplyBy(Matrix3d leftSide) => leftSide * this;

        public bool IsEqualTo(Matrix3d other)
        {
            for (int i = 0; i < 16; i++)
            {
                if (Math.Abs(this[i / 4, i % 4] - other[i / 4, i % 4]) > 1e-10)
                {
                    return false;
                }
            }
            return true;
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var product = new double[16];
            for (int row = 0; row < 4; row++)
            {
                for (int column = 0; column < 4; column++)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        product[row * 4 + column] += a[row, k] * b[k, column];
                    }
                }
            }
            return new Matrix3d(product);
        }

        /// <summary>
        /// In this stub every cell is compared exactly, so two products that differ only by
        /// rounding are unequal. AutoCAD's operator compares within the global tolerance, much as
        /// IsEqualTo does here.
        /// </summary>
        public static bool operator ==(Matrix3d a, Matrix3d b) => Enumerable.Range(0, 16).All(i => a[i / 4, i % 4] == b[i / 4, i % 4]);

        public static bool operator !=(Matrix3d a, Matrix3d b) => !(a == b);

        public override bool Equals(object obj) => obj is Matrix3d other && this == other;

        public override int GetHashCode()
        {
            var matrix = this;
            return Enumerable.Range(0, 16).Aggregate(17, (hash, i) => hash * 31 + matrix[i / 4, i % 4].GetHashCode());
        }
    }

    public struct CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            Origin = origin;
            Xaxis = xAxis;
            Yaxis = yAxis;
        }

        public Point3d Origin { get; }

        public Vector3d Xaxis { get; }

        public Vector3d Yaxis { get; }
    }

    public class Point3dCollection : List<Point3d>
    {
    }

    /// <summary>
    /// A 2D curve over a parameter range.
    /// </summary>
    public abstract class Curve2d
    {
        public abstract Point2d EvaluatePoint(double parameter);

        public abstract double StartParameter { get; }

        public abstract double EndParameter { get; }

        public abstract double GetLength(double fromParameter, double toParameter);

        /// <summary>
        /// Points at equal steps of the parameter, both ends included.
        /// </summary>
        public Point2d[] GetSamplePoints(int numSample)
        {
            return Enumerable.Range(0, numSample)
                .Select(i => EvaluatePoint(StartParameter + (EndParameter - StartParameter) * i / (numSample - 1)))
                .ToArray();
        }

        internal abstract Curve2d TransformBy(Matrix3d matrix);
    }

    /// <summary>
    /// Its parameter runs from 0 at the start point to 1 at the end point.
    /// </summary>
    public class LineSegment2d : Curve2d
    {
        public LineSegment2d(Point2d startPoint, Point2d endPoint)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }

        public Point2d StartPoint { get; }

        public Point2d EndPoint { get; }

        public override double StartParameter => 0;

        public override double EndParameter => 1;

        public override Point2d EvaluatePoint(double parameter) => new Point2d(StartPoint.X + (EndPoint.X - StartPoint.X) * parameter, StartPoint.Y + (EndPoint.Y - StartPoint.Y) * parameter);

        public override double GetLength(double fromParameter, double toParameter) => StartPoint.GetDistanceTo(EndPoint) * Math.Abs(toParameter - fromParameter);

        internal override Curve2d TransformBy(Matrix3d matrix) => new LineSegment2d(StartPoint.TransformBy(matrix), EndPoint.TransformBy(matrix));
    }

    /// <summary>
    /// A counterclockwise arc. Its parameter is the angle in radians, from the start angle to the
    /// end angle.
    /// </summary>
    public class CircularArc2d : Curve2d
    {
        public CircularArc2d(Point2d center, double radius, double startAngle, double endAngle)
        {
            Center = center;
            Radius = radius;
            StartAngle = startAngle;
            EndAngle = endAngle < startAngle ? endAngle + 2 * Math.PI : endAngle;
        }

        public Point2d Center { get; }

        public double Radius { get; }

        public double StartAngle { get; }

        public double EndAngle { get; }

        public override double StartParameter => StartAngle;

        public override double EndParameter => EndAngle;

        public override Point2d EvaluatePoint(double parameter) => new Point2d(Center.X + Radius * Math.Cos(parameter), Center.Y + Radius * Math.Sin(parameter));

        public override double GetLength(double fromParameter, double toParameter) => Radius * Math.Abs(toParameter - fromParameter);

        /// <summary>
        /// In this stub only the turn and length of the transformed X axis carry over to the arc. A
        /// mirroring transform therefore still yields a counterclockwise arc with shifted angles,
        /// not the reflected arc. AutoCAD transforms the arc's geometry itself.
        /// </summary>
        internal override Curve2d TransformBy(Matrix3d matrix)
        {
            var xAxis = Vector3d.XAxis.TransformBy(matrix);
            double turn = Math.Atan2(xAxis.Y, xAxis.X);
            return new CircularArc2d(Center.TransformBy(matrix), Radius * xAxis.Length, StartAngle + turn, EndAngle + turn);
        }
    }

    public class Curve2dCollection : List<Curve2d>
    {
    }
}
