// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): the curves (Line, Arc, Circle,
// Polyline, Polyline2d, Polyline3d, Ray, Xline) and Region, computed for real in plan (XY; Z is carried).
// Not Autodesk's code; written from the public API's names and meaning.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Poly2dType { SimplePoly, FitCurvePoly, QuadSplinePoly, CubicSplinePoly }

    public enum Poly3dType { SimplePoly, QuadSplinePoly, CubicSplinePoly }

    /// <summary>
    /// One straight or circular stretch of a curve over the parameter range [P0, P1]; inside it the
    /// parameter runs linearly with the length (so on an arc, with the swept angle).
    /// </summary>
    internal struct CurvePiece
    {
        public double P0, P1;
        public Point3d A, B;            // ends
        public Point3d C;               // arc: centre, radius, start angle, signed sweep (0 = straight)
        public double R, A0, Sweep;

        public static CurvePiece Straight(Point3d a, Point3d b, double p0, double p1) =>
            new CurvePiece { A = a, B = b, P0 = p0, P1 = p1 };

        public static CurvePiece Circular(Point3d c, double r, double a0, double sweep, double p0, double p1)
        {
            var pc = new CurvePiece { C = c, R = r, A0 = a0, Sweep = sweep, P0 = p0, P1 = p1 };
            pc.A = pc.At(0);
            pc.B = pc.At(1);
            return pc;
        }

        /// <summary>The segment a → b of a polyline: a bulge is tan(sweep/4), positive counter-clockwise.</summary>
        public static CurvePiece Bulged(Point3d a, Point3d b, double bulge, double p0, double p1)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, chord = Math.Sqrt(dx * dx + dy * dy);
            if (bulge == 0 || chord == 0) return Straight(a, b, p0, p1);
            // The centre lies on the chord's perpendicular bisector, (1-b²)/(2b) half-chords to the left.
            double k = (1 - bulge * bulge) / (4 * bulge);
            var c = new Point3d((a.X + b.X) / 2 - dy * k, (a.Y + b.Y) / 2 + dx * k, a.Z);
            var pc = Circular(c, c.DistanceTo(a), Math.Atan2(a.Y - c.Y, a.X - c.X), 4 * Math.Atan(bulge), p0, p1);
            pc.A = a;
            pc.B = b;
            return pc;
        }

        public bool IsArc => Sweep != 0;
        public double Length => IsArc ? R * Math.Abs(Sweep) : A.DistanceTo(B);

        public Point3d At(double t)
        {
            if (!IsArc) return A + (B - A) * t;
            double a = A0 + Sweep * t;
            return new Point3d(C.X + R * Math.Cos(a), C.Y + R * Math.Sin(a), C.Z);
        }

        /// <summary>d(point)/d(parameter).</summary>
        public Vector3d Derivative(double t)
        {
            double span = P1 - P0 != 0 ? P1 - P0 : 1;
            if (!IsArc) return (B - A) / span;
            double a = A0 + Sweep * t;
            return new Vector3d(-Math.Sin(a), Math.Cos(a), 0) * (R * Sweep / span);
        }

        /// <summary>The ends, plus every point where an arc crosses an axis direction.</summary>
        public IEnumerable<Point3d> ExtremePoints()
        {
            yield return A;
            yield return B;
            if (!IsArc) yield break;
            double lo = Math.Min(A0, A0 + Sweep), hi = Math.Max(A0, A0 + Sweep), q = Math.PI / 2;
            for (double k = Math.Ceiling(lo / q); k * q <= hi; k++)
                yield return new Point3d(C.X + R * Math.Cos(k * q), C.Y + R * Math.Sin(k * q), C.Z);
        }

        /// <summary>Distance in plan from p to this piece.</summary>
        public double DistanceTo(Point3d p)
        {
            if (IsArc)
            {
                double d = Math.Atan2(p.Y - C.Y, p.X - C.X) - A0;
                if (Sweep < 0) d = -d;
                d -= 2 * Math.PI * Math.Floor(d / (2 * Math.PI));
                if (d <= Math.Abs(Sweep))
                    return Math.Abs(Math.Sqrt((p.X - C.X) * (p.X - C.X) + (p.Y - C.Y) * (p.Y - C.Y)) - R);
                return Math.Min(Plan(p, A), Plan(p, B));
            }
            double ex = B.X - A.X, ey = B.Y - A.Y, l2 = ex * ex + ey * ey;
            double t = l2 > 0 ? Math.Max(0, Math.Min(1, ((p.X - A.X) * ex + (p.Y - A.Y) * ey) / l2)) : 0;
            return Plan(p, A + (B - A) * t);
        }

        private static double Plan(Point3d p, Point3d q) => Math.Sqrt((p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y));
    }

    /// <summary>
    /// A curve answers every query from its pieces (<see cref="Pieces"/>); curves without pieces (Ray,
    /// Xline, fitted polylines) refuse the queries with NotApplicable and have no bounds.
    /// </summary>
    public abstract class Curve : Entity
    {
        internal virtual List<CurvePiece> Pieces() => null;

        private List<CurvePiece> Need()
        {
            var ps = Pieces();
            if (ps == null || ps.Count == 0) throw new Exception(ErrorStatus.NotApplicable);
            return ps;
        }

        public double StartParam => Need()[0].P0;
        public double EndParam => Need().Last().P1;
        public Point3d StartPoint => Need()[0].A;
        public Point3d EndPoint => Need().Last().B;
        public virtual bool Closed { get { return false; } set { throw new Exception(ErrorStatus.NotApplicable); } }

        /// <summary>The piece holding param (the later one at a shared end) and the fraction t in it;
        /// a parameter outside [StartParam, EndParam] throws InvalidInput.</summary>
        private static int Locate(List<CurvePiece> ps, double param, out double t)
        {
            double p0 = ps[0].P0, p1 = ps.Last().P1, eps = 1e-9 * Math.Max(1, Math.Max(Math.Abs(p0), Math.Abs(p1)));
            if (double.IsNaN(param) || param < p0 - eps || param > p1 + eps) throw new Exception(ErrorStatus.InvalidInput);
            int i = 0;
            while (i < ps.Count - 1 && param >= ps[i].P1) i++;
            var pc = ps[i];
            t = pc.P1 > pc.P0 ? Math.Max(0, Math.Min(1, (param - pc.P0) / (pc.P1 - pc.P0))) : 0;
            return i;
        }

        public Point3d GetPointAtParameter(double param)
        {
            var ps = Need();
            int i = Locate(ps, param, out double t);
            return ps[i].At(t);
        }

        public Vector3d GetFirstDerivative(double param)
        {
            var ps = Need();
            int i = Locate(ps, param, out double t);
            return ps[i].Derivative(t);
        }

        public double GetDistanceAtParameter(double param)
        {
            var ps = Need();
            int i = Locate(ps, param, out double t);
            return ps.Take(i).Sum(p => p.Length) + t * ps[i].Length;
        }

        /// <summary>Distances outside [0, length] throw InvalidInput.</summary>
        public double GetParameterAtDistance(double dist)
        {
            var ps = Need();
            double total = ps.Sum(p => p.Length), eps = 1e-9 * Math.Max(1, total), acc = 0;
            if (double.IsNaN(dist) || dist < -eps || dist > total + eps) throw new Exception(ErrorStatus.InvalidInput);
            for (int i = 0; ; i++)
            {
                var pc = ps[i];
                double len = pc.Length;
                if (dist <= acc + len || i == ps.Count - 1)
                {
                    double t = len > 0 ? Math.Max(0, Math.Min(1, (dist - acc) / len)) : 0;
                    return pc.P0 + t * (pc.P1 - pc.P0);
                }
                acc += len;
            }
        }

        public Point3d GetPointAtDist(double dist) => GetPointAtParameter(GetParameterAtDistance(dist));

        /// <summary>The true extents, arcs included where they cross an axis direction.</summary>
        public override Extents3d? Bounds
        {
            get
            {
                var ps = Pieces();
                if (ps == null || ps.Count == 0) return null;
                var pts = ps.SelectMany(p => p.ExtremePoints()).ToList();
                return new Extents3d(new Point3d(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)),
                    new Point3d(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));
            }
        }

        internal override double PickDistance(Point3d wcsPoint)
        {
            var ps = Pieces();
            return ps == null || ps.Count == 0 ? base.PickDistance(wcsPoint) : ps.Min(p => p.DistanceTo(wcsPoint));
        }

        /// <summary>The sign of the transform's determinant in plan: negative for a mirror.</summary>
        internal static bool Mirrors(Matrix3d m) => m[0, 0] * m[1, 1] - m[0, 1] * m[1, 0] < 0;

        /// <summary>
        /// Transforms polyline vertices; an arc segment keeps its shape only under a uniform-scale
        /// orthogonal transform, and a mirror turns it the other way round.
        /// </summary>
        internal static void TransformVertices(List<Point3d> pts, List<double> bulges, Matrix3d m)
        {
            if (bulges != null && bulges.Any(b => b != 0))
            {
                if (!m.IsUniscaledOrtho()) throw new Exception(ErrorStatus.CannotScaleNonUniformly);
                if (Mirrors(m))
                    for (int i = 0; i < bulges.Count; i++) bulges[i] = -bulges[i];
            }
            for (int i = 0; i < pts.Count; i++) pts[i] = pts[i].TransformBy(m);
        }

        /// <summary>Segment i runs vertex i → i+1 over parameters [i, i+1]; closed adds the last → first one.</summary>
        internal static List<CurvePiece> Chain(IList<Point3d> pts, IList<double> bulges, bool closed)
        {
            var ps = new List<CurvePiece>();
            int n = pts.Count, segs = closed ? n : n - 1;
            for (int i = 0; i < segs; i++)
                ps.Add(CurvePiece.Bulged(pts[i], pts[(i + 1) % n], bulges != null && i < bulges.Count ? bulges[i] : 0, i, i + 1));
            if (n == 1 && !closed) ps.Add(CurvePiece.Straight(pts[0], pts[0], 0, 0));
            return ps;
        }
    }

    /// <summary>A line segment; the parameter is the distance from the start.</summary>
    public class Line : Curve
    {
        private Point3d start, end;

        public Line() { }
        public Line(Point3d pointer1, Point3d pointer2) { start = pointer1; end = pointer2; }

        internal override List<CurvePiece> Pieces() => new List<CurvePiece> { CurvePiece.Straight(start, end, 0, start.DistanceTo(end)) };

        public override void TransformBy(Matrix3d transform)
        {
            start = start.TransformBy(transform);
            end = end.TransformBy(transform);
        }

        internal override string DxfName => "LINE";
    }

    /// <summary>A full circle in the XY plane; the parameter is the angle from the X axis, 0..2π.</summary>
    public class Circle : Curve
    {
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Radius = radius; }

        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public override bool Closed => true;

        internal override List<CurvePiece> Pieces() => new List<CurvePiece> { CurvePiece.Circular(Center, Radius, 0, 2 * Math.PI, 0, 2 * Math.PI) };

        public override void TransformBy(Matrix3d transform)
        {
            if (!transform.IsUniscaledOrtho()) throw new Exception(ErrorStatus.CannotScaleNonUniformly);
            Center = Center.TransformBy(transform);
            Radius *= transform.CoordinateSystem3d.Xaxis.Length;
        }

        internal override string DxfName => "CIRCLE";
    }

    /// <summary>
    /// A counter-clockwise arc in the XY plane. Angles are kept in [0, 2π); the parameter is the
    /// angle, from StartAngle to EndAngle unwrapped past it (so EndParam > StartParam).
    /// </summary>
    public class Arc : Curve
    {
        private double startAngle, endAngle;

        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle)
        {
            Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle;
        }

        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get => startAngle; set => startAngle = Wrap(value); }
        public double EndAngle { get => endAngle; set => endAngle = Wrap(value); }

        private static double Wrap(double a) => a - 2 * Math.PI * Math.Floor(a / (2 * Math.PI));

        internal override List<CurvePiece> Pieces()
        {
            double end = endAngle > startAngle ? endAngle : endAngle + 2 * Math.PI;
            return new List<CurvePiece> { CurvePiece.Circular(Center, Radius, startAngle, end - startAngle, startAngle, end) };
        }

        public override void TransformBy(Matrix3d transform)
        {
            if (!transform.IsUniscaledOrtho()) throw new Exception(ErrorStatus.CannotScaleNonUniformly);
            Point3d s = StartPoint.TransformBy(transform), e = EndPoint.TransformBy(transform);
            Center = Center.TransformBy(transform);
            Radius *= transform.CoordinateSystem3d.Xaxis.Length;
            // A mirror reverses the sweep, so the counter-clockwise arc now runs from the old end to the old start.
            if (Mirrors(transform)) { var tmp = s; s = e; e = tmp; }
            StartAngle = Math.Atan2(s.Y - Center.Y, s.X - Center.X);
            EndAngle = Math.Atan2(e.Y - Center.Y, e.X - Center.X);
        }

        internal override string DxfName => "ARC";
    }

    /// <summary>
    /// A lightweight polyline (LWPOLYLINE): 2D vertices at one elevation, a bulge per segment
    /// (tan of a quarter of the swept angle, positive counter-clockwise); parameter i at vertex i.
    /// </summary>
    public class Polyline : Curve
    {
        private List<Point2d> verts = new List<Point2d>();
        private List<double> bulges = new List<double>();

        public override bool Closed { get; set; }
        public double Elevation { get; set; }
        public int NumberOfVertices => verts.Count;

        /// <summary>Widths are not kept: nothing the stand-in draws or measures uses them.</summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            verts.Insert(index, pt);
            bulges.Insert(index, bulge);
        }

        public Point3d GetPoint3dAt(int index) => new Point3d(verts[index].X, verts[index].Y, Elevation);
        public double GetBulgeAt(int index) => bulges[index];

        private List<Point3d> Points3d() => verts.Select(v => new Point3d(v.X, v.Y, Elevation)).ToList();

        internal override List<CurvePiece> Pieces() => Chain(Points3d(), bulges, Closed);

        /// <summary>The vertices stay in a plane parallel to XY: the new elevation is that of the first one.</summary>
        public override void TransformBy(Matrix3d transform)
        {
            var pts = Points3d();
            TransformVertices(pts, bulges, transform);
            verts = pts.Select(p => new Point2d(p.X, p.Y)).ToList();
            Elevation = pts.Count > 0 ? pts[0].Z : new Point3d(0, 0, Elevation).TransformBy(transform).Z;
        }

        public override object Clone()
        {
            var c = (Polyline)base.Clone();
            c.verts = new List<Point2d>(verts);
            c.bulges = new List<double>(bulges);
            return c;
        }

        internal override string DxfName => "LWPOLYLINE";
    }

    /// <summary>An old-style 2D polyline; only SimplePoly has geometry here (fitted types answer NotApplicable).</summary>
    public class Polyline2d : Curve
    {
        private List<Point3d> verts;
        private List<double> bulges;

        public Polyline2d(Poly2dType type, Point3dCollection vertices, double elevation, bool closed,
            double startWidth, double endWidth, DoubleCollection bulges)
        {
            PolyType = type;
            verts = vertices.Select(p => new Point3d(p.X, p.Y, elevation)).ToList();
            this.bulges = bulges == null ? new List<double>() : new List<double>(bulges);
            Closed = closed;
        }

        public Poly2dType PolyType { get; }
        public override bool Closed { get; set; }

        internal override List<CurvePiece> Pieces() => PolyType == Poly2dType.SimplePoly ? Chain(verts, bulges, Closed) : null;

        public override void TransformBy(Matrix3d transform) => TransformVertices(verts, bulges, transform);

        public override object Clone()
        {
            var c = (Polyline2d)base.Clone();
            c.verts = new List<Point3d>(verts);
            c.bulges = new List<double>(bulges);
            return c;
        }

        internal override string DxfName => "POLYLINE";
    }

    /// <summary>A 3D polyline of straight segments; only SimplePoly has geometry here.</summary>
    public class Polyline3d : Curve
    {
        private List<Point3d> verts;

        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        {
            PolyType = type;
            verts = new List<Point3d>(vertices);
            Closed = closed;
        }

        public Poly3dType PolyType { get; }
        public override bool Closed { get; set; }

        internal override List<CurvePiece> Pieces() => PolyType == Poly3dType.SimplePoly ? Chain(verts, null, Closed) : null;

        public override void TransformBy(Matrix3d transform) => TransformVertices(verts, null, transform);

        public override object Clone()
        {
            var c = (Polyline3d)base.Clone();
            c.verts = new List<Point3d>(verts);
            return c;
        }

        internal override string DxfName => "POLYLINE";
    }

    /// <summary>A half-infinite line: no length and no bounds; the plug-in only recognises it, to leave it out.</summary>
    public class Ray : Curve
    {
        internal override string DxfName => "RAY";
    }

    /// <summary>An infinite construction line, likewise only recognised.</summary>
    public class Xline : Curve
    {
        internal override string DxfName => "XLINE";
    }

    /// <summary>A bounded planar area, held as the closed curve that bounds it.</summary>
    public class Region : Entity
    {
        private Curve boundary;

        /// <summary>One region per closed curve of the set (closed flag, or ends that meet); other curves are left out.</summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curves)
        {
            var res = new DBObjectCollection();
            foreach (var o in curves)
            {
                var c = o as Curve;
                var ps = c?.Pieces();
                if (ps == null || ps.Count == 0 || !(c.Closed || c.StartPoint.IsEqualTo(c.EndPoint))) continue;
                res.Add(new Region { boundary = (Curve)c.Clone() });
            }
            return res;
        }

        /// <summary>Adds a copy of the boundary curve.</summary>
        public void Explode(DBObjectCollection entitySet) => entitySet.Add((Curve)boundary.Clone());

        public override Extents3d? Bounds => boundary.Bounds;

        public override void TransformBy(Matrix3d transform) => boundary.TransformBy(transform);

        internal override double PickDistance(Point3d wcsPoint) => boundary.PickDistance(wcsPoint);

        public override object Clone()
        {
            var r = (Region)base.Clone();
            r.boundary = (Curve)boundary.Clone();
            return r;
        }

        internal override string DxfName => "REGION";
    }
}
