// Stand-in for the Revit host API's geometry (Autodesk.Revit.DB): points, vectors and bound lines,
// computed for real. Not the real API.
namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);
        public XYZ() : this(0, 0, 0) { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double this[int index] => index == 0 ? X : index == 1 ? Y : Z;
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ other) => (this - other).GetLength();
        public double DotProduct(XYZ other) => X * other.X + Y * other.Y + Z * other.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public XYZ Normalize() { double l = GetLength(); return l < 1e-12 ? Zero : this / l; }
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public XYZ Add(XYZ o) => this + o;
        public XYZ Subtract(XYZ o) => this - o;
        public XYZ Multiply(double f) => this * f;
        public XYZ Divide(double f) => this / f;
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsUnitLength() => Math.Abs(GetLength() - 1) < 1e-9;
        public bool IsAlmostEqualTo(XYZ o) => DistanceTo(o) < 1e-9;
        public bool IsAlmostEqualTo(XYZ o, double tolerance) => DistanceTo(o) < tolerance;
        public double AngleTo(XYZ o)
        {
            double c = DotProduct(o) / (GetLength() * o.GetLength());
            return Math.Acos(Math.Max(-1, Math.Min(1, c)));
        }
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double f) => new XYZ(a.X * f, a.Y * f, a.Z * f);
        public static XYZ operator *(double f, XYZ a) => a * f;
        public static XYZ operator /(XYZ a, double f) => new XYZ(a.X / f, a.Y / f, a.Z / f);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.######}, {1:0.######}, {2:0.######})", X, Y, Z);
    }

    public enum SetComparisonResult { Disjoint, Overlap, Subset, Superset, Equal }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; internal set; }
        public double Parameter { get; internal set; }
        public double Distance { get; internal set; }
    }

    public class IntersectionResultArray
    {
        private readonly List<IntersectionResult> _items = new();
        internal void Append(IntersectionResult r) => _items.Add(r);
        public int Size => _items.Count;
        public IntersectionResult get_Item(int index) => _items[index];
        public bool IsEmpty => _items.Count == 0;
    }

    public abstract class GeometryObject { }

    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
        public double ApproximateLength => Length;
        /// <summary>
        /// Always true here, although Revit curves can be unbound.
        /// </summary>
        public bool IsBound => true;
        public abstract Curve CreateTransformed(XYZ offset);
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public abstract IntersectionResult Project(XYZ point);
        public double Distance(XYZ point) => Project(point).Distance;
    }

    public class Line : Curve
    {
        private readonly XYZ _start;
        private readonly XYZ _end;
        private Line(XYZ start, XYZ end) { _start = start; _end = end; }

        public static Line CreateBound(XYZ start, XYZ end)
        {
            if (start.DistanceTo(end) < 1.0 / 256.0)
                throw new Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return new Line(start, end);
        }

        public XYZ Origin => _start;
        public XYZ Direction => (_end - _start).Normalize();
        public override double Length => _start.DistanceTo(_end);
        public override XYZ GetEndPoint(int index) => index == 0 ? _start : index == 1 ? _end : throw new ArgumentOutOfRangeException(nameof(index));
        public override Curve CreateTransformed(XYZ offset) => new Line(_start + offset, _end + offset);
        public override XYZ Evaluate(double parameter, bool normalized) => _start + (_end - _start) * (normalized ? parameter : parameter / Length);

        public override IntersectionResult Project(XYZ point)
        {
            double t = Math.Max(0, Math.Min(Length, (point - _start).DotProduct(Direction)));
            XYZ p = _start + Direction * t;
            return new IntersectionResult { XYZPoint = p, Parameter = t, Distance = p.DistanceTo(point) };
        }

        /// <summary>
        /// Only a pair of lines is tested, and any parallel pair, collinear or not, gives Disjoint,
        /// whereas Revit also reports collinear segments that overlap.
        /// </summary>
        public SetComparisonResult Intersect(Curve other, out IntersectionResultArray results)
        {
            results = new IntersectionResultArray();
            if (!(other is Line o)) return SetComparisonResult.Disjoint;
            XYZ d1 = _end - _start, d2 = o._end - o._start, r = _start - o._start;
            double a = d1.DotProduct(d1), e = d2.DotProduct(d2), b = d1.DotProduct(d2), c = d1.DotProduct(r), f = d2.DotProduct(r);
            double den = a * e - b * b;
            if (Math.Abs(den) < 1e-12) return SetComparisonResult.Disjoint;
            double s = (b * f - c * e) / den, t = (a * f - b * c) / den;
            if (s < -1e-9 || s > 1 + 1e-9 || t < -1e-9 || t > 1 + 1e-9) return SetComparisonResult.Disjoint;
            XYZ p1 = _start + d1 * s, p2 = o._start + d2 * t;
            if (p1.DistanceTo(p2) > 1e-6) return SetComparisonResult.Disjoint;
            results.Append(new IntersectionResult { XYZPoint = p1, Parameter = s * Math.Sqrt(a) });
            return SetComparisonResult.Overlap;
        }
    }

    public class Transform
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public static Transform Identity => new Transform();
        public XYZ OfPoint(XYZ p) => Origin + BasisX * p.X + BasisY * p.Y + BasisZ * p.Z;
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
    }
}
