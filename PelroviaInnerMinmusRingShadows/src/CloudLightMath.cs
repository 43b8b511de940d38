namespace Pelrovia.InnerMinmus.RingShadows {
using System;

// Cloud-layer lighting. MunGlow's clouds receive their light only through
// _sunColor / _Sun_WorldSunDir, so per layer the bridge samples the ring light
// at the layer's altitude, lets MunGlow write its own state, and then replaces
// the colour/direction uniforms with the mix computed here. Pure helpers; no Unity.
public static class CloudLightMath
{
    // Native sunlight fades in over cos(sun, up) in [-0.2, -0.05].
    public const double NightStart = -0.05;
    /// <summary>
    /// NativeShare divides by NightStart - NightFull (0.15), so the two must stay distinct and
    /// ordered.
    /// </summary>
    public const double NightFull = -0.2;

    public static double Luminance(D3 c)
    {
        // These are Rec. 709 luminance weights. Negative channels are clamped so they cannot lower
        // a weight.
        return Math.Max(0.0, c.x) * 0.2126 + Math.Max(0.0, c.y) * 0.7152 + Math.Max(0.0, c.z) * 0.0722;
    }

    public static D3 Unit(D3 v)
    {
        double l = v.Length;
        // A zero vector yields zero rather than NaN; callers test Length against the same 1e-12.
        return l > 1e-12 ? v * (1.0 / l) : default(D3);
    }

    // The ring's usable light at a point: the above-horizon emitters' RingRadiance
    // (occluded), scaled by exposure and capped so no channel exceeds `ceiling`.
    // The direction is luminance-weighted over the contributors, falling back to
    // the strongest one; Spread grows as the contributions disagree in direction.
    public static CloudLight Sample(RingEmitter[] emitters, D3 point, D3 up,
        GlowOccluder[] blockers, double exposure, double ceiling)
    {
        var colour = default(D3);
        var weighted = default(D3);
        var strongest = default(D3);
        double total = 0, peak = 0;
        foreach (var e in emitters) {
            D3 dir = Unit(e.Point - point);
            // Only the sign is used, so `up` need not be unit length. Grazing emitters (dot = 0)
            // are skipped.
            if (D3.Dot(dir, up) <= 0.0) { continue; }   // below the local horizon
            D3 c = RingRadiance.Contribution(e, point, default(D3), false, blockers, -1);
            double l = Luminance(c);
            colour += c;
            weighted += dir * l;
            total += l;
            if (l > peak) { peak = l; strongest = dir; }
        }
        // Negative exposure is treated as zero.
        colour = colour * Math.Max(0.0, exposure);
        double m = Math.Max(colour.x, Math.Max(colour.y, colour.z));
        // Scaling all channels by one factor keeps the hue. For example, a peak of 4 with ceiling
        // 2 halves every channel.
        if (m > ceiling && m > 0.0) { colour = colour * (Math.Max(0.0, ceiling) / m); }
        // The cancellation test is relative to total luminance, so it does not depend on absolute
        // brightness.
        D3 direction = weighted.Length > total * 1e-6 ? Unit(weighted) : strongest;
        // This ratio is 1 when all contributors are aligned. Two equal perpendicular ones give
        // about 0.707, so Spread is about 0.293.
        double perfect = total > 0.0 ? weighted.Length / total : 0.0;
        return new CloudLight { Colour = colour, Direction = direction,
            Spread = total > 0.0 ? Math.Max(0.0, Math.Min(1.0, 1.0 - perfect)) : 0.0 };
    }

    // Share of the native sunlight kept at the layer: a smoothstep between
    // NightFull and NightStart of the sun's elevation cosine. Without a usable
    // up vector the native light is kept in full.
    public static double NativeShare(D3 nativeDirection, D3 up)
    {
        if (up.Length < 0.5) { return 1.0; }
        double cosine = D3.Dot(Unit(nativeDirection), Unit(up));
        if (double.IsNaN(cosine)) { return 1.0; }
        // For example, cosine -0.125 gives s = 0.075 / 0.15 = 0.5, and the smoothstep of that is
        // 0.5.
        double s = Math.Max(0.0, Math.Min(1.0, (cosine - NightFull) / (NightStart - NightFull)));
        return s * s * (3.0 - 2.0 * s);
    }

    // Combined native + ring light. Returns the combined direction; `colour` is
    // the summed light and `fraction` in [0,1] is the ring's share of the luminance.
    public static D3 Mix(D3 nativeDirection, D3 nativeColour, CloudLight ring,
        out D3 colour, out double fraction)
    {
        // A zero ring.Up makes NativeShare keep the native light in full.
        double share = NativeShare(nativeDirection, ring.Up);
        D3 nativeVisible = nativeColour * share;
        colour = nativeVisible + ring.Colour;
        return CombineDirection(nativeDirection, nativeVisible, ring, out fraction);
    }

    // The native and ring directions are summed as luminance-weighted vectors and
    // normalised; if they cancel, the brighter source's direction is used.
    public static D3 CombineDirection(D3 nativeDirection, D3 nativeColour,
        CloudLight ring, out double fraction)
    {
        double n = Luminance(nativeColour);
        double r = Luminance(ring.Colour);
        double t = n + r;
        // When both sources are dark, the fraction is 0, so Broaden leaves the asymmetry
        // unchanged.
        fraction = t > 1e-15 ? r / t : 0.0;
        D3 mix = Unit(nativeDirection) * n + ring.Direction * r;
        return mix.Length < t * 1e-6
            ? (r > n ? ring.Direction : Unit(nativeDirection))
            : Unit(mix);
    }

    // Broaden a phase asymmetry toward a spread-dependent limit; fades to identity
    // as fraction -> 0.
    public static double Broaden(double asymmetry, double spread, double fraction)
    {
        // The limit runs from 0.85 at spread 0 down to 0.25 at spread 1. It only shrinks the
        // magnitude and keeps the sign. For example, asymmetry 0.9 with spread 0.5 gives a limit
        // of 0.55; at fraction 0.5 the result is 0.725.
        double floor = Math.Max(0.25, 0.85 - 0.6 * Math.Max(0.0, Math.Min(1.0, spread)));
        double target = Math.Sign(asymmetry) * Math.Min(Math.Abs(asymmetry), floor);
        return asymmetry + (target - asymmetry) * Math.Max(0.0, Math.Min(1.0, fraction));
    }
}
}
