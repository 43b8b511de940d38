/*
 * Computes how much of the sun's apparent disc a spherical body hides as seen from a point, using
 * double-precision vectors. Evaluate turns positions and radii into the angular radii of both
 * discs and the angle between their centres, DiscCovered turns these into the covered fraction of
 * the sun's disc, and Classify labels the result. An optional check reports whether the sun is
 * above the observer's local horizon.
 */
using System;
using UnityEngine;

namespace Pelrovia.InnerMinmus.EclipseScience {
    public struct D3 {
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

    public enum EclipseKind { None, Partial, Total, Annular }

    public struct EclipseState {
        public EclipseKind Kind;
        public double Obscuration;  // 0..1 of Kerbol's area covered
        public bool HorizonOk;      // sun above the observer's local horizon
    }

    public static class EclipseGeometry {

        private static double Clamp(double v) { return Math.Max(-1.0, Math.Min(1.0, v)); }

        /// <summary>
        /// A near-zero vector becomes the zero vector, so a zero local up makes the horizon dot
        /// product 0 and the check fail.
        /// </summary>
        private static D3 Unit(D3 v) { double n = v.Length; return n > 1e-12 ? v * (1.0 / n) : new D3(); }

        // Covered fraction of the sun's apparent disc (Montenbruck & Pfleger). 1 = total.
        public static double DiscCovered(double sunAngle, double bodyAngle, double separation) {
            // Treats the angular radii as flat circles: separated discs give 0, and when one lies
            // inside the other the result is 1 or the area ratio; for example a = 0.01 and b =
            // 0.005 give 0.25.
            double a = sunAngle, b = bodyAngle, c = Math.Abs(separation);
            if (a <= 0 || b <= 0 || c >= a + b) return 0;
            if (c <= Math.Abs(a - b)) return b >= a ? 1.0 : Math.Max(0, Math.Min(1, (b * b) / (a * a)));
            // alpha and beta are the half-angles of the overlap lens seen from each disc's centre;
            // the lens area divided by the sun's area πa² is the covered fraction.
            double alpha = Math.Acos(Clamp((c * c + a * a - b * b) / (2 * c * a)));
            double beta = Math.Acos(Clamp((c * c + b * b - a * a) / (2 * c * b)));
            double root = (-c + a + b) * (c + a - b) * (c - a + b) * (c + a + b);
            double covered = a * a * alpha + b * b * beta - 0.5 * Math.Sqrt(Math.Max(0, root));
            return Math.Max(0, Math.Min(1, covered / (Math.PI * a * a)));
        }

        public static EclipseKind Classify(double sunAngle, double bodyAngle,
            double separation, double covered) {
            if (covered <= 1e-9) return EclipseKind.None;
            // Only a disc lying fully inside the other counts as central: a larger occluder gives
            // Total and a smaller one gives Annular.
            if (Math.Abs(separation) <= Math.Abs(sunAngle - bodyAngle)) {
                return bodyAngle >= sunAngle ? EclipseKind.Total : EclipseKind.Annular;
            }
            return EclipseKind.Partial;
        }

        public static EclipseState Evaluate(D3 point, D3 sun, double sunRadius,
            D3 occluder, double occluderRadius, D3 localUp, bool checkHorizon) {
            // HorizonOk stays true when no horizon check is asked for.
            var state = new EclipseState { Kind = EclipseKind.None, Obscuration = 0, HorizonOk = true };
            var toSun = sun - point;
            var toBody = occluder - point;
            double d = toSun.Length, bodyDistance = toBody.Length;
            if (checkHorizon)
                state.HorizonOk = localUp.Length > 1e-9 && D3.Dot(Unit(toSun), Unit(localUp)) > 0;
            // The observer must be outside the sun, with the occluder between it and the sun.
            if (d <= sunRadius || occluderRadius <= 0 || bodyDistance >= d
                || D3.Dot(toSun, toBody) <= 0) return state;
            double cross = D3.Cross(toSun, toBody).Length;
            double sunAngle = Math.Asin(Clamp(sunRadius / d));
            double bodyAngle = Math.Asin(Clamp(occluderRadius / bodyDistance));
            // cross/(d·bodyDistance) is the sine of the separation, and the sine never exceeds the
            // angle, so exceeding the sum of the radii rejects the pair without atan2.
            if (cross / (d * bodyDistance) > sunAngle + bodyAngle) return state;
            // atan2 of the cross and dot products keeps small separations accurate.
            double separation = Math.Atan2(cross, D3.Dot(toSun, toBody));
            double covered = DiscCovered(sunAngle, bodyAngle, separation);
            state.Obscuration = covered;
            state.Kind = Classify(sunAngle, bodyAngle, separation, covered);
            return state;
        }
    }
}
