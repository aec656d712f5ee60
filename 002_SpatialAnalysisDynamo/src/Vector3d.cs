using System;
using Autodesk.DesignScript.Runtime;

namespace SpatialAnalysisDynamo
{
    /// <summary>
    /// A plain 3D vector or point in the units of its caller (feet on the Revit side). Operators
    /// return new objects, so a vector is never changed by arithmetic.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    public class Vector3d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Vector3d() { }
        public Vector3d(double x, double y) { X = x; Y = y; }
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }

        /// <summary>Distance rounded to the given number of digits.</summary>
        public double DistanceTo(Vector3d other, int digits)
        {
            return Math.Round((this - other).Length, digits);
        }

        /// <summary>Plan distance to (x, y), ignoring Z, rounded to the given number of digits.</summary>
        public double DistanceTo(double x, double y, int digits)
        {
            return Math.Round(Math.Sqrt((X - x) * (X - x) + (Y - y) * (Y - y)), digits);
        }

        /// <summary>True when every coordinate differs by at most the tolerance.</summary>
        public bool IsSimilarTo(Vector3d other, double tolerance)
        {
            return Math.Abs(X - other.X) <= tolerance && Math.Abs(Y - other.Y) <= tolerance && Math.Abs(Z - other.Z) <= tolerance;
        }

        public Vector3d Absolute() { return new Vector3d(Math.Abs(X), Math.Abs(Y), Math.Abs(Z)); }

        public Vector3d CrossProduct(Vector3d o) { return new Vector3d(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X); }

        public double DotProduct(Vector3d o) { return X * o.X + Y * o.Y + Z * o.Z; }

        /// <summary>A unit vector of the same direction; the zero vector stays zero.</summary>
        public Vector3d Normalize2()
        {
            double l = Length;
            return l == 0 ? new Vector3d() : this * (1.0 / l);
        }

        public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vector3d operator *(Vector3d a, double d) { return new Vector3d(a.X * d, a.Y * d, a.Z * d); }

        public static bool operator ==(Vector3d a, Vector3d b)
        {
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return ReferenceEquals(a, b);
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        }
        public static bool operator !=(Vector3d a, Vector3d b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Vector3d v && this == v; }
        public override int GetHashCode() { return X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919); }
    }
}
