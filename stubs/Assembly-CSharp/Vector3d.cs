// Stand-in for the game's Vector3d: a double-precision vector (world positions of bodies and vessels).
using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// A double-precision 3D vector with componentwise arithmetic and exact equality; normalized gives
/// zero below magnitude 1e-15, and implicit conversions narrow to or widen from Unity's float
/// Vector3.
/// </summary>
public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3d zero { get { return new Vector3d(0, 0, 0); } }
    public double magnitude { get { return Math.Sqrt(x * x + y * y + z * z); } }
    public Vector3d normalized { get { double m = magnitude; return m > 1e-15 ? this / m : zero; } }
    public static double Dot(Vector3d a, Vector3d b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
    public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3d operator -(Vector3d a) { return new Vector3d(-a.x, -a.y, -a.z); }
    public static Vector3d operator *(Vector3d a, double d) { return new Vector3d(a.x * d, a.y * d, a.z * d); }
    public static Vector3d operator *(double d, Vector3d a) { return a * d; }
    public static Vector3d operator /(Vector3d a, double d) { return new Vector3d(a.x / d, a.y / d, a.z / d); }
    public static bool operator ==(Vector3d a, Vector3d b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
    public static bool operator !=(Vector3d a, Vector3d b) { return !(a == b); }
    public override bool Equals(object o) { return o is Vector3d v && v == this; }
    public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2); }
    public static implicit operator Vector3(Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }
    public static implicit operator Vector3d(Vector3 v) { return new Vector3d(v.x, v.y, v.z); }
    public override string ToString()
    {
        return string.Format(CultureInfo.InvariantCulture, "[{0}, {1}, {2}]", x, y, z);
    }
}
