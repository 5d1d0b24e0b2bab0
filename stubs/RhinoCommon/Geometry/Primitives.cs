// Part of the stand-in for Rhino (RhinoCommon): points, vectors, planes, transforms, lines, intervals, boxes.
using System;

namespace Rhino.Geometry {
    public partial struct Point3d {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Point3d p) { X = p.X; Y = p.Y; Z = p.Z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d p) => (this - p).Length;
        public void Transform(Transform xf) { this = xf * this; }
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d p, Point3d q) => new Vector3d(p.X - q.X, p.Y - q.Y, p.Z - q.Z);
        public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);
    }

    public partial struct Point2d {
        public double X, Y;
        public Point2d(double x, double y) { X = x; Y = y; }
    }

    public partial struct Vector3d {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Vector3d v) { X = v.X; Y = v.Y; Z = v.Z; }
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool Unitize() {
            double l = Length;
            if (l <= 1e-300 || double.IsNaN(l)) return false;
            X /= l; Y /= l; Z /= l; return true;
        }
        public bool Reverse() { X = -X; Y = -Y; Z = -Z; return true; }
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d v, double s) => new Vector3d(v.X * s, v.Y * s, v.Z * s);
        public static Vector3d operator *(double s, Vector3d v) => v * s;
        public static Vector3d operator /(Vector3d v, double s) => new Vector3d(v.X / s, v.Y / s, v.Z / s);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
        public static explicit operator Point3d(Vector3d v) => new Point3d(v.X, v.Y, v.Z);
    }

    public partial struct Plane {
        public Point3d Origin;
        public Vector3d XAxis, YAxis;
        /// <summary>
        /// ZAxis is internal here, so code outside this assembly can read the normal only through
        /// Normal; in RhinoCommon, ZAxis is a public property that can be read and set.
        /// </summary>
        internal Vector3d ZAxis;
        public Vector3d Normal => ZAxis;
        // Orthonormalises: X unitised, Y made perpendicular to X, Normal = X x Y.
        public Plane(Point3d origin, Vector3d xAxis, Vector3d yAxis) {
            Origin = origin;
            var x = xAxis; x.Unitize();
            var y = yAxis - (yAxis * x) * x; y.Unitize();
            XAxis = x; YAxis = y; ZAxis = Vector3d.CrossProduct(x, y); ZAxis.Unitize();
        }
        // Picks an X axis perpendicular to the normal.
        public Plane(Point3d origin, Vector3d normal) {
            Origin = origin;
            var n = normal; n.Unitize();
            var helper = Math.Abs(n.Z) < 0.9 ? new Vector3d(0, 0, 1) : new Vector3d(1, 0, 0);
            var x = Vector3d.CrossProduct(helper, n); x.Unitize();
            XAxis = x; YAxis = Vector3d.CrossProduct(n, x); YAxis.Unitize(); ZAxis = n;
        }
        public Plane(Plane other) { this = other; }
        public static Plane WorldXY => new Plane(Point3d.Origin, new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));
        /// <summary>
        /// This is internal in this stub; RhinoCommon's Plane.PointAt(u, v) is public.
        /// </summary>
        internal Point3d PointAt(double u, double v) => Origin + u * XAxis + v * YAxis;
        public Point3d ClosestPoint(Point3d p) => p - ((p - Origin) * ZAxis) * ZAxis;
    }

    public partial struct Transform {
        // Row-major 4x4 (row r, column c); points are column vectors.
        double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;
        double[,] ToArray() => new[,] { { M00, M01, M02, M03 }, { M10, M11, M12, M13 }, { M20, M21, M22, M23 }, { M30, M31, M32, M33 } };
        static Transform FromArray(double[,] a) => new Transform {
            M00 = a[0, 0], M01 = a[0, 1], M02 = a[0, 2], M03 = a[0, 3], M10 = a[1, 0], M11 = a[1, 1], M12 = a[1, 2], M13 = a[1, 3],
            M20 = a[2, 0], M21 = a[2, 1], M22 = a[2, 2], M23 = a[2, 3], M30 = a[3, 0], M31 = a[3, 1], M32 = a[3, 2], M33 = a[3, 3] };
        /// <summary>
        /// This indexer is private and set-only, and the M00 to M33 entries are private fields.
        /// RhinoCommon exposes both the indexer and M00 to M33 publicly for reading and writing.
        /// </summary>
        double this[int row, int column] {
            set { var a = ToArray(); a[row, column] = value; this = FromArray(a); }
        }
        /// <summary>
        /// This diagonal constructor is private here, so callers can get a diagonal transform only
        /// through Identity; in RhinoCommon, Transform(double) is public.
        /// </summary>
        Transform(double diagonal) : this() { M00 = M11 = M22 = M33 = diagonal; }
        public static Transform Identity => new Transform(1);
        public static Transform Translation(Vector3d v) {
            var t = Identity; t.M03 = v.X; t.M13 = v.Y; t.M23 = v.Z; return t;
        }
        // Right-handed rotation by angle (radians) about axis through centre (Rodrigues).
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter) {
            var a = rotationAxis; a.Unitize();
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), k = 1 - c;
            var r = Identity;
            r.M00 = c + a.X * a.X * k; r.M01 = a.X * a.Y * k - a.Z * s; r.M02 = a.X * a.Z * k + a.Y * s;
            r.M10 = a.Y * a.X * k + a.Z * s; r.M11 = c + a.Y * a.Y * k; r.M12 = a.Y * a.Z * k - a.X * s;
            r.M20 = a.Z * a.X * k - a.Y * s; r.M21 = a.Z * a.Y * k + a.X * s; r.M22 = c + a.Z * a.Z * k;
            var o = (Vector3d)rotationCenter;
            return Translation(o) * r * Translation(-o);
        }
        // a*b: b is applied first.
        public static Transform Multiply(Transform a, Transform b) => a * b;
        // Projects onto the plane along its normal.
        public static Transform PlanarProjection(Plane plane) {
            var n = plane.ZAxis; var t = Identity;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++) t[i, j] = (i == j ? 1 : 0) - Comp(n, i) * Comp(n, j);
            double d = (Vector3d)plane.Origin * n;
            for (int i = 0; i < 3; i++) t[i, 3] = d * Comp(n, i);
            return t;
        }
        // Maps the origin and axes of plane 'from' onto those of plane 'to'.
        public static Transform PlaneToPlane(Plane from, Plane to) {
            // rows = from's axes (world -> from coordinates), columns = to's axes (to coordinates -> world)
            var toLocal = Identity; var toWorld = Identity;
            Vector3d[] fa = { from.XAxis, from.YAxis, from.ZAxis }, ta = { to.XAxis, to.YAxis, to.ZAxis };
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++) { toLocal[i, j] = Comp(fa[i], j); toWorld[j, i] = Comp(ta[i], j); }
            return Translation((Vector3d)to.Origin) * toWorld * toLocal * Translation(-(Vector3d)from.Origin);
        }
        static double Comp(Vector3d v, int i) => i == 0 ? v.X : i == 1 ? v.Y : v.Z;
        public static Transform operator *(Transform a, Transform b) {
            double[,] x = a.ToArray(), y = b.ToArray(), r = new double[4, 4];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++) for (int k = 0; k < 4; k++) r[i, j] += x[i, k] * y[k, j];
            return FromArray(r);
        }
        public static Point3d operator *(Transform t, Point3d p) {
            double x = t.M00 * p.X + t.M01 * p.Y + t.M02 * p.Z + t.M03;
            double y = t.M10 * p.X + t.M11 * p.Y + t.M12 * p.Z + t.M13;
            double z = t.M20 * p.X + t.M21 * p.Y + t.M22 * p.Z + t.M23;
            double w = t.M30 * p.X + t.M31 * p.Y + t.M32 * p.Z + t.M33;
            if (w != 1 && w != 0) { x /= w; y /= w; z /= w; }
            return new Point3d(x, y, z);
        }
        public static Vector3d operator *(Transform t, Vector3d v) => new Vector3d(
            t.M00 * v.X + t.M01 * v.Y + t.M02 * v.Z, t.M10 * v.X + t.M11 * v.Y + t.M12 * v.Z, t.M20 * v.X + t.M21 * v.Y + t.M22 * v.Z);
    }

    public partial struct Line {
        public Point3d From, To;
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Vector3d Direction => To - From;
        public double Length => From.DistanceTo(To);
        public Point3d PointAt(double t) => From + t * (To - From);
        // Unbounded: the parameter of the foot of the perpendicular from p.
        public double ClosestParameter(Point3d p) {
            var d = Direction; double l2 = d * d;
            return l2 <= 0 ? 0 : ((p - From) * d) / l2;
        }
        /// <summary>
        /// This is internal in this stub; RhinoCommon's Line.ClosestPoint(Point3d, bool) is public.
        /// </summary>
        internal Point3d ClosestPoint(Point3d p, bool limitToFiniteSegment) {
            double t = ClosestParameter(p);
            if (limitToFiniteSegment) t = Math.Max(0, Math.Min(1, t));
            return PointAt(t);
        }
    }

    public partial struct Interval {
        public double T0, T1;
        /// <summary>
        /// This constructor is internal here, so code outside this assembly can only set T0 and T1
        /// directly; in RhinoCommon, Interval(t0, t1) is public.
        /// </summary>
        internal Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double Mid => (T0 + T1) / 2;
    }

    public partial struct BoundingBox {
        public Point3d Min, Max;
        /// <summary>
        /// This constructor is private here, so a box can only start as Empty and grow through
        /// Union or Inflate; in RhinoCommon, BoundingBox(min, max) is public.
        /// </summary>
        BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 1, 1), new Point3d(-1, -1, -1));
        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public void Union(BoundingBox other) {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
            Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
        }
        /// <summary>
        /// This is internal in this stub; RhinoCommon's BoundingBox.Union(Point3d) is public.
        /// </summary>
        internal void Union(Point3d p) => Union(new BoundingBox(p, p));
        public void Inflate(double amount) {
            if (!IsValid) return;
            var d = new Vector3d(amount, amount, amount); Min -= d; Max += d;
        }
        public bool Contains(Point3d p) => IsValid &&
            p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y && p.Z >= Min.Z && p.Z <= Max.Z;
    }
}
