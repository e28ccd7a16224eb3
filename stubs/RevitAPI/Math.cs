// Stand-in for the Revit API (RevitAPI.dll), which only Revit ships: points, vectors and transforms.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Points, vectors and face parameters are values with only getters, while Transform has
    /// settable basis vectors and origin. OfPoint adds the origin and OfVector does not.
    /// </summary>
    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double s) => new XYZ(a.X * s, a.Y * s, a.Z * s);
        public static XYZ operator /(XYZ a, double s) => new XYZ(a.X / s, a.Y / s, a.Z / s);

        public double GetLength() => Math.Sqrt(DotProduct(this));
        public XYZ Normalize() => this / GetLength();
        public double DotProduct(XYZ v) => X * v.X + Y * v.Y + Z * v.Z;
        public XYZ CrossProduct(XYZ v) => new XYZ(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double DistanceTo(XYZ p) => (this - p).GetLength();
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    /// <summary>
    /// Affine transform: three basis vectors (the columns of the rotation) and an origin.
    /// </summary>
    public class Transform
    {
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public XYZ Origin { get; set; } = XYZ.Zero;

        public static Transform Identity => new Transform();

        public static Transform CreateTranslation(XYZ vector) => new Transform { Origin = vector };

        /// <summary>Rotation by angle (radians, right hand) about an axis through point.</summary>
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ u = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            // Rodrigues' formula applied to each basis vector
            Func<XYZ, XYZ> rotate = v => v * c + u.CrossProduct(v) * s + u * (u.DotProduct(v) * (1 - c));
            var rotation = new Transform { BasisX = rotate(XYZ.BasisX), BasisY = rotate(XYZ.BasisY), BasisZ = rotate(XYZ.BasisZ) };
            rotation.Origin = point - rotation.OfVector(point);
            return rotation;
        }

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

        /// <summary>This transform applied after the given one.</summary>
        public Transform Multiply(Transform right)
        {
            return new Transform
            {
                BasisX = OfVector(right.BasisX),
                BasisY = OfVector(right.BasisY),
                BasisZ = OfVector(right.BasisZ),
                Origin = OfPoint(right.Origin)
            };
        }
    }
}
