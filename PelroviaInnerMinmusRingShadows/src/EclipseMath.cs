namespace Pelrovia.InnerMinmus.RingShadows {
using System;

// Pure shadow-sampling math for the ring shadows. Every vector is one 3D
// point/direction. Pure (no Unity/KSP references), so it is CLR-testable.
public static class EclipseMath
{
    private static double Clamp(double x) { return Math.Max(-1.0, Math.Min(1.0, x)); }

    // Angularly resolved extended-source occlusion. `sunAngle` and `bodyAngle`
    // are the apparent radii, `separation` the angle between the source
    // and shading body directions. Handles partial overlap, a completely
    // covering body, an annular transit, and disjoint discs.
    public static double DiscVisible(double sunAngle, double bodyAngle,
        double separation)
    {
        double s = sunAngle, b = bodyAngle, d = Math.Abs(separation);
        // A degenerate disc or disjoint discs leave the source fully visible.
        if (s <= 0.0 || b <= 0.0 || d >= s + b) { return 1.0; }
        if (d <= Math.Abs(s - b)) {
            // A body inside the source disc removes its area ratio. For example, a body half the
            // source's radius leaves 0.75 visible.
            return b >= s ? 0.0 : Math.Max(0.0, 1.0 - (b * b) / (s * s));
        }
        // Two-circle lens area on flat angular discs. Clamp keeps Acos inside its domain against
        // rounding.
        double a1 = Math.Acos(Clamp((d * d + s * s - b * b) / (2 * d * s)));
        double a2 = Math.Acos(Clamp((d * d + b * b - s * s) / (2 * d * b)));
        double tri = (-d + s + b) * (d + s - b) * (d - s + b) * (d + s + b);
        double x = s * s * a1 + b * b * a2 - 0.5 * Math.Sqrt(Math.Max(0.0, tri));
        return Math.Max(0.0, Math.Min(1.0, 1.0 - x / (Math.PI * s * s)));
    }

    // Visible fraction of the solar disc, 1 = unshadowed. Contributions may be
    // multiplied (two bodies can shadow at once).
    public static double Visible(D3 point, D3 sun, double sunRadius, D3 body, double bodyRadius)
    {
        D3 s = sun - point;
        D3 b = body - point;
        double ds = s.Length, db = b.Length;
        // Dot <= 0 means the body is on the far side of the point from the sun.
        if (ds <= sunRadius || bodyRadius <= 0.0 || db >= ds || D3.Dot(s, b) <= 0.0) {
            return 1.0;  // inside the sun's radius, no body, body farther, or body behind the point
        }
        if (db <= bodyRadius) {
            return 0.0;  // the point is inside the shadowing body -> in shadow
        }
        double cross = D3.Cross(s, b).Length;
        // A cheap reject: the sine of the separation is compared with the summed small-angle radii
        // before any Atan2 or Asin.
        if (cross / (ds * db) > sunRadius / ds + bodyRadius / db) {
            return 1.0;  // discs clearly apart
        }
        double separation = Math.Atan2(cross, D3.Dot(s, b));
        return DiscVisible(Math.Asin(Clamp(sunRadius / ds)),
            Math.Asin(Clamp(bodyRadius / db)), separation);
    }
}
}
