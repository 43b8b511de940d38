/*
 * Double-precision 3-vector with componentwise add and subtract, scaling by a scalar, Euclidean
 * length, dot product and cross product. It is a value type, so each operator returns a new D3 and
 * default(D3) is the zero vector.
 */
namespace Pelrovia.InnerMinmus.RingShadows {
using System;

// Double-precision 3-vector. Deliberately local to the add-on: Unity's Vector3/Vector4
// are single precision.
public struct D3
{
    public double x, y, z;
    public D3(double a, double b, double c) { x = a; y = b; z = c; }

    public static D3 operator +(D3 a, D3 b) { return new D3(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static D3 operator -(D3 a, D3 b) { return new D3(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static D3 operator *(D3 a, double b) { return new D3(a.x * b, a.y * b, a.z * b); }

    public double Length { get { return Math.Sqrt(x * x + y * y + z * z); } }
    public static double Dot(D3 a, D3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
    public static D3 Cross(D3 a, D3 b) {
        return new D3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }
}
}
