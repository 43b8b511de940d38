/*
 * Works out what fraction of the sun's disk a nearer body hides from one viewpoint, and turns that
 * fraction into a light multiplier. The vector overload reduces positions and radii to angular
 * radii and an angular separation, then hands them to the angular overload, which measures the
 * overlap of two circles. Channel scales a transmission by the visible fraction, can add a faint
 * umbral glow, and returns no less than Floor for finite input.
 */
using System;

namespace Pelrovia.InnerMinmus
{
    internal static class LocalEclipseMath
    {
        /// <summary>
        /// Lowest value Channel returns for finite input, so even a total eclipse never darkens a
        /// channel to zero.
        /// </summary>
        internal const double Floor = 0.002;
        internal const double UmbraGlow = 0.08;

        internal static double Coverage(double separation, double sunAngle, double casterAngle)
        {
            if (!RedTransitionMath.Finite(separation) ||
                !RedTransitionMath.Finite(sunAngle) ||
                !RedTransitionMath.Finite(casterAngle) ||
                sunAngle <= 0 || casterAngle <= 0)
            {
                return 0;
            }

            var s = Math.Abs(separation);
            if (s >= sunAngle + casterAngle)
            {
                return 0;
            }

            // One disk lies inside the other. A caster of 0.5 over a sun of 1 hides 0.25 of it.
            // Since s equals zero only here, later divisions by s are safe.
            if (s <= Math.Abs(casterAngle - sunAngle))
            {
                return casterAngle >= sunAngle ? 1 : casterAngle * casterAngle / (sunAngle * sunAngle);
            }

            // Alpha and beta are half-angles of the shared chord seen from each centre; clamping
            // keeps rounding from pushing Acos outside its domain.
            var alpha = Math.Acos(RedTransitionMath.Clamp(
                (s * s + sunAngle * sunAngle - casterAngle * casterAngle) / (2 * s * sunAngle), -1, 1));
            var beta = Math.Acos(RedTransitionMath.Clamp(
                (s * s + casterAngle * casterAngle - sunAngle * sunAngle) / (2 * s * casterAngle), -1, 1));
            // Lens area is two circular sectors minus the quadrilateral between the centres and
            // the chord ends; Max stops rounding from giving a negative root.
            var area = sunAngle * sunAngle * alpha + casterAngle * casterAngle * beta -
                       0.5 * Math.Sqrt(Math.Max(0, (-s + sunAngle + casterAngle) * (s + sunAngle - casterAngle) *
                                                   (s - sunAngle + casterAngle) * (s + sunAngle + casterAngle)));
            return RedTransitionMath.Clamp(area / (Math.PI * sunAngle * sunAngle), 0, 1);
        }

        internal static double Coverage(RedVector toSun, RedVector toCaster, double sunRadius,
            double casterRadius)
        {
            var sunDistance = toSun.Length;
            var casterDistance = toCaster.Length;
            // A viewpoint inside either body, or a caster no nearer than the sun, gives no
            // eclipse.
            if (!RedTransitionMath.Finite(sunDistance) ||
                !RedTransitionMath.Finite(casterDistance) ||
                sunDistance <= sunRadius ||
                casterDistance <= casterRadius ||
                casterDistance >= sunDistance ||
                sunRadius <= 0 ||
                casterRadius <= 0)
            {
                return 0;
            }

            var dot = toSun.X * toCaster.X + toSun.Y * toCaster.Y + toSun.Z * toCaster.Z;
            // A caster 90 degrees or more from the sun direction cannot overlap it.
            if (dot <= 0)
            {
                return 0;
            }

            var cx = toSun.Y * toCaster.Z - toSun.Z * toCaster.Y;
            var cy = toSun.Z * toCaster.X - toSun.X * toCaster.Z;
            var cz = toSun.X * toCaster.Y - toSun.Y * toCaster.X;
            // Atan2 of the cross-product length and the dot product stays accurate for tiny
            // angles.
            var separation = Math.Atan2(Math.Sqrt(cx * cx + cy * cy + cz * cz), dot);
            return Coverage(separation, Math.Asin(sunRadius / sunDistance),
                Math.Asin(casterRadius / casterDistance));
        }

        internal static double Channel(double transmission, double visible, double umbral)
        {
            if (!RedTransitionMath.Finite(umbral))
            {
                umbral = 0;
            }

            // With visible 0 and umbral 1, glow is 0.08.
            var glow = Math.Min(1, RedTransitionMath.Clamp(visible, 0, 1) +
                                   UmbraGlow * RedTransitionMath.Clamp(umbral, 0, 1));
            return Channel(transmission, glow);
        }

        internal static double Channel(double transmission, double visible)
        {
            // Non-finite input leaves the channel unchanged at 1.
            if (!RedTransitionMath.Finite(transmission) || !RedTransitionMath.Finite(visible))
            {
                return 1;
            }

            // Transmission 0.5 with visible 0.1 gives 0.05; visible 0 gives Floor.
            return Math.Max(Floor,
                RedTransitionMath.Clamp(transmission, 0, 1) *
                RedTransitionMath.Clamp(visible, 0, 1));
        }
    }
}
