/*
 * Computes reflected ring light: each emitter point adds its radiance to a receiver, scaled by a
 * Lambert emitter term, the receiver cosine for surfaces and the inverse square of the distance.
 * An emitter adds nothing if any sphere in the blocker list lies across the segment between the
 * two points.
 */
using System;

namespace Pelrovia.InnerMinmus.RingShadows
{
    public struct GlowOccluder
    {
        public D3 Point;
        public double Radius;
        public GlowOccluder(D3 p, double r) { Point = p; Radius = r; }
    }

    public static class RingRadiance
    {
        /// <summary>
        /// Area of one of angular equal sectors of an annulus, times scale. For example, inner 1,
        /// outer 2, angular 6 and scale 1 give 3π/6 ≈ 1.571.
        /// </summary>
        public static double SectorArea(double inner, double outer, int angular, double scale)
        {
            return (outer * outer - inner * inner) * Math.PI / angular * scale;
        }

        // Cosine-weighted hemisphere projected solid angle divided by pi.
        public static double Lambert(double cosine)
        {
            // Clamping keeps Acos defined. A cosine of 1 gives 1, 0 gives 1/π, and -1 gives 0.
            double c = Math.Max(-1, Math.Min(1, cosine)), theta = Math.Acos(c);
            return (Math.Sin(theta) + (Math.PI - theta) * c) / Math.PI;
        }

        public static bool Blocked(D3 a, D3 b, GlowOccluder blocker)
        {
            if (blocker.Radius <= 0) return false;
            var d = b - a; double length = d.Length;
            if (length < .001) return false;
            var u = d * (1 / length);
            var m = a - blocker.Point;
            // Ray-sphere test along the unit direction u from a: the two intersections lie at
            // signedOffset ± root along the ray.
            double signedOffset = -D3.Dot(m, u);
            double discriminant = blocker.Radius * blocker.Radius - D3.Dot(m, m) + signedOffset * signedOffset;
            if (discriminant <= 0) return false; // exact tangents do not shadow
            double root = Math.Sqrt(discriminant), tolerance = Math.Max(.1, length * 1e-8);
            // The sphere shadows only if its chord overlaps the segment shortened by the tolerance
            // at both ends, so a sphere that merely touches an endpoint does not block.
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
            // Emitters closer than distance 1 contribute nothing, which avoids dividing by a
            // near-zero squared distance.
            if (distanceSquared < 1) return new D3();
            var unit = direction * (1 / Math.Sqrt(distanceSquared));
            double receiverCosine = surface ? Math.Max(0, D3.Dot(normal, unit)) : 1;
            if (receiverCosine <= 0) return new D3();
            // The blocker at index skip is ignored; an out-of-range index such as -1 tests every
            // blocker.
            for (int i = 0; i < blockers.Length; i++)
                if (i != skip && Blocked(receiver, emitter.Point, blockers[i])) return new D3();
            // The ray is traced from the receiver to the ring.
            double emitterCosine = Lambert(D3.Dot(emitter.ToSun, unit * -1));
            return emitter.Radiance * (emitterCosine * receiverCosine / distanceSquared);
        }
    }
}
