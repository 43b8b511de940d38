using System;

namespace Pelrovia.InnerMinmus.RingShadows
{
    public struct D3
    {
        public double x, y, z;
        public D3(double a, double b, double c) { x = a; y = b; z = c; }
        public static D3 operator +(D3 a, D3 b) { return new D3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static D3 operator -(D3 a, D3 b) { return new D3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static D3 operator *(D3 a, double b) { return new D3(a.x * b, a.y * b, a.z * b); }
        public double Length { get { return Math.Sqrt(x * x + y * y + z * z); } }
        public static double Dot(D3 a, D3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static D3 Cross(D3 a, D3 b)
        { return new D3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
    }

    public static class EclipseMath
    {
        static double Clamp(double x) { return Math.Max(-1, Math.Min(1, x)); }

        public static double DiscVisible(double sunAngle, double bodyAngle, double separation)
        {
            double a = sunAngle, b = bodyAngle, d = Math.Abs(separation);
            if (a <= 0 || b <= 0 || d >= a + b) return 1;
            // One disc lies wholly inside the other. Example: a=2, b=1 gives 1 - 1/4 = 0.75
            // visible.
            if (d <= Math.Abs(a - b)) return b >= a ? 0 : Math.Max(0, 1 - (b * b) / (a * a));
            // Half-angles of the lens at each disc centre come from the law of cosines. Clamp
            // keeps Acos within its domain against rounding.
            double alpha = Math.Acos(Clamp((d * d + a * a - b * b) / (2 * d * a)));
            double beta = Math.Acos(Clamp((d * d + b * b - a * a) / (2 * d * b)));
            // This product is 16 times the squared area of the triangle made by the two centres
            // and an intersection point. Max(0, …) guards against small negative rounding.
            double kite = (-d + a + b) * (d + a - b) * (d - a + b) * (d + a + b);
            double overlap = a * a * alpha + b * b * beta - .5 * Math.Sqrt(Math.Max(0, kite));
            return Math.Max(0, Math.Min(1, 1 - overlap / (Math.PI * a * a)));
        }

        public static double Visible(D3 point, D3 sun, double sunRadius, D3 body, double bodyRadius)
        {
            D3 toSun = sun - point, toBody = body - point;
            double distanceSun = toSun.Length, distanceBody = toBody.Length;
            // No eclipse when the receiver is inside the sun, the body has no radius, the body is
            // farther than the sun, or the body lies behind the receiver.
            if (distanceSun <= sunRadius || bodyRadius <= 0 || distanceBody >= distanceSun || D3.Dot(toSun, toBody) <= 0)
                return 1;
            // Receivers inside the body are fully shadowed.
            if (distanceBody <= bodyRadius) return 0;
            double cross = D3.Cross(toSun, toBody).Length;
            // The sine of the separation is greater than the sum of the two sines, so the discs
            // cannot overlap and the full trigonometry is skipped.
            if (cross / (distanceSun * distanceBody) > sunRadius / distanceSun + bodyRadius / distanceBody) return 1;
            double separation = Math.Atan2(cross, D3.Dot(toSun, toBody));
            return DiscVisible(Math.Asin(Clamp(sunRadius / distanceSun)),
                Math.Asin(Clamp(bodyRadius / distanceBody)), separation);
        }
    }

    public static class CloudLightMath
    {
        public static double Luminance(D3 c)
        {
            return Math.Max(0, c.x) * .2126 + Math.Max(0, c.y) * .7152 + Math.Max(0, c.z) * .0722;
        }

        public static D3 Unit(D3 v)
        {
            double n = v.Length;
            return n > 1e-12 ? v * (1 / n) : new D3();
        }

        public static CloudLight Sample(RingEmitter[] emitters, D3 point, D3 up,
                                        GlowOccluder[] blockers, double exposure, double ceiling)
        {
            D3 colour = new D3(), weighted = new D3(), strongest = new D3();
            double total = 0, peak = 0, size;
            foreach (var e in emitters)
            {
                D3 toRing = Unit(e.Point - point);
                // Only emitters above the receiver's horizon count. Unlike Contribution, there is
                // no cosine weighting here.
                if (D3.Dot(toRing, up) <= 0) continue;
                var contribution = RingRadiance.Contribution(e, point, new D3(), false, blockers, -1);
                double weight = Luminance(contribution);
                colour += contribution;
                weighted += toRing * weight;
                total += weight;
                if (weight > peak) { peak = weight; strongest = toRing; }
            }
            colour *= Math.Max(0, exposure);
            size = Math.Max(colour.x, Math.Max(colour.y, colour.z));
            // The brightest channel is capped at ceiling and hue is kept. Example: (4,2,1) with
            // ceiling 2 becomes (2,1,0.5).
            if (size > ceiling && size > 0) colour *= Math.Max(0, ceiling) / size;
            return new CloudLight
            {
                Colour = colour,
                Direction = weighted.Length > total * 1e-6 ? Unit(weighted) : strongest,
                Spread = total > 0 ? Math.Max(0, Math.Min(1, 1 - weighted.Length / total)) : 0
            };
        }

        public static D3 CombineDirection(D3 nativeDirection, D3 nativeColour, CloudLight ring, out double fraction)
        {
            double nativeLuma = Luminance(nativeColour), ringLuma = Luminance(ring.Colour), total = nativeLuma + ringLuma;
            // This is the ring's share of the combined luminance, from 0 to 1. Example: sun 3,
            // ring 1 gives 0.25.
            fraction = total > 1e-15 ? ringLuma / total : 0;
            D3 blended = Unit(nativeDirection) * nativeLuma + ring.Direction * ringLuma;
            // An exactly opposed (ambiguous) pair falls back to the stronger source.
            return blended.Length < total * 1e-6 ? (ringLuma > nativeLuma ? ring.Direction : Unit(nativeDirection)) : Unit(blended);
        }

        // Blend the higher sun term toward isotropy bounded by the difference between
        // the measured color-weighted centroid and the single source direction.
        public static double Broaden(double asymmetry, double spread, double fraction)
        {
            // The cap on asymmetry drops from 0.85 at spread 0 to 0.25 at spread 1.
            double isotropic = Math.Max(.25, .85 - .6 * Math.Max(0, Math.Min(1, spread)));
            double bounded = Math.Sign(asymmetry) * Math.Min(Math.Abs(asymmetry), isotropic);
            // This is a linear interpolation by ring fraction. Example: asymmetry 0.9, spread 1,
            // fraction 0.5 gives 0.9 + (0.25 - 0.9) × 0.5 = 0.575.
            return asymmetry + (bounded - asymmetry) * Math.Max(0, Math.Min(1, fraction));
        }
    }

    public struct GlowOccluder
    {
        public D3 Point;
        public double Radius;
        public GlowOccluder(D3 p, double r) { Point = p; Radius = r; }
    }

    public static class RingRadiance
    {
        public static double SectorArea(double inner, double outer, int angular, double scale)
        {
            // This is one of `angular` equal sectors of the annulus. angular must be nonzero.
            return (outer * outer - inner * inner) * Math.PI / angular * scale;
        }

        // Cosine-weighted hemisphere projected solid angle divided by pi.
        public static double Lambert(double cosine)
        {
            double c = Math.Max(-1, Math.Min(1, cosine)), theta = Math.Acos(c);
            // This runs from 1 at a cosine of 1 down to 0 at a cosine of -1, and gives 1/π at a
            // cosine of 0.
            return (Math.Sin(theta) + (Math.PI - theta) * c) / Math.PI;
        }

        public static bool Blocked(D3 a, D3 b, GlowOccluder blocker)
        {
            if (blocker.Radius <= 0) return false;
            var d = b - a; double length = d.Length;
            if (length < .001) return false;
            var u = d * (1 / length);
            var m = a - blocker.Point;
            // The ray-sphere intersection is solved with u at unit length, so the roots are
            // distances along the segment from a.
            double signedOffset = -D3.Dot(m, u);
            double discriminant = blocker.Radius * blocker.Radius - D3.Dot(m, m) + signedOffset * signedOffset;
            if (discriminant <= 0) return false; // exact tangents do not shadow
            double root = Math.Sqrt(discriminant), tolerance = Math.Max(.1, length * 1e-8);
            // An intersection is needed strictly inside the segment, trimmed by the tolerance at
            // both ends, so spheres that touch an endpoint do not block it.
            return signedOffset + root > tolerance && signedOffset - root < length - tolerance;
        }

        public static D3 Sample(RingEmitter[] emitters, D3 receiver, D3 normal, bool surface,
                                     GlowOccluder[] blockers, int skip)
        {
            var total = new D3();
            foreach (var emitter in emitters) total += Contribution(emitter, receiver, normal, surface, blockers, skip);
            return total;
        }

        public static D3 Contribution(RingEmitter emitter, D3 receiver, D3 normal, bool surface,
                                           GlowOccluder[] blockers, int skip)
        {
            if (emitter.Radiance.x <= 0 && emitter.Radiance.y <= 0 && emitter.Radiance.z <= 0)
                return new D3();
            var direction = emitter.Point - receiver;
            double distanceSquared = D3.Dot(direction, direction);
            // Emitters within one unit are skipped, which keeps the inverse-square term from
            // blowing up.
            if (distanceSquared < 1) return new D3();
            var unit = direction * (1 / Math.Sqrt(distanceSquared));
            double receiverCosine = surface ? Math.Max(0, D3.Dot(normal, unit)) : 1;
            if (receiverCosine <= 0) return new D3();
            for (int i = 0; i < blockers.Length; i++)
                if (i != skip && Blocked(receiver, emitter.Point, blockers[i])) return new D3();
            // The ray is traced from the receiver to the ring.
            double emitterCosine = Lambert(D3.Dot(emitter.ToSun, unit * -1));
            return emitter.Radiance * (emitterCosine * receiverCosine / distanceSquared);
        }
    }
}
