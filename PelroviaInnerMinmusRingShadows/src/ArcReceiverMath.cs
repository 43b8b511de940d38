namespace Pelrovia.InnerMinmus.RingShadows {
using System;

// Deterministic arc-bin emission for the directional ring receiver. Each arc bin
// holds the summed RingRadiance colour of its emitters. Emitters are stored angle-major
// with `radial` consecutive samples per angle, so the angular cell is emitter / radial
// modulo angular; each arc's colour and occlusion-weighted direction accumulate once,
// O(emitters), independent of table size.
public static class ArcReceiverMath
{
    public static ArcBin[] AccumulateBins(RingEmitter[] emitters, D3 point,
        GlowOccluder[] blockers, int angular, int radial, int bins, double exposure)
    {
        // A negative bin count gives an empty array instead of throwing; every early return still
        // yields `bins` zeroed bins.
        var result = new ArcBin[Math.Max(0, bins)];
        if (result.Length == 0 || angular <= 0 || radial <= 0 || emitters == null) {
            return result;
        }
        for (int i = 0; i < emitters.Length; i++) {
            int a = (i / radial) % angular;
            // Integer scaling maps angular cells onto bins evenly: angular=12, bins=4 puts cells
            // 0-2 in bin 0, 3-5 in bin 1, and so on. The clamps below only catch out-of-range
            // products.
            int b = a * bins / angular;
            if (b >= bins) {
                b = bins - 1;
            }
            if (b < 0) {
                b = 0;
            }
            // Exposure is applied before the luminance weight is taken, so the weights follow the
            // exposed light.
            D3 c = RingRadiance.Contribution(emitters[i], point, default(D3), false, blockers, -1)
                * exposure;
            D3 offset = emitters[i].Point - point;
            double offsetLength = offset.Length;
            double weight = CloudLightMath.Luminance(c);
            result[b].Colour = result[b].Colour + c;
            result[b].Weight += weight;
            // Emitters within one unit of the point add colour and weight but no direction, which
            // avoids dividing by a near-zero length. Direction stays an unnormalised,
            // weight-scaled sum.
            if (offsetLength > 1.0) {
                result[b].Direction = result[b].Direction + offset * (weight / offsetLength);
            }
        }
        return result;
    }

    // Exponential follower for the baked light grid. `tau`/`dt` in the same unit
    // (>0). Zero/negative time constant is an instant snap.
    public static double SmoothFactor(double dt, double tau)
    {
        // Tau is tested first, so a snap wins even when dt <= 0.
        if (tau <= 0.0) { return 1.0; }
        if (dt <= 0.0) { return 0.0; }
        // For example, dt = tau gives 1 - e^-1, about 0.632 of the way to the target.
        return Math.Max(0.0, Math.Min(1.0, 1.0 - Math.Exp(-dt / tau)));
    }

    // Colour is interpolated in linear light.
    public static D3 SmoothColour(D3 previous, D3 target, double t)
    {
        return previous + (target - previous) * Math.Max(0.0, Math.Min(1.0, t));
    }

    // Normalised linear interpolation of a direction. When the blend cancels out,
    // the target direction is used, or the previous one if the target is zero.
    public static D3 SmoothDirection(D3 previous, D3 target, double t)
    {
        D3 blended = previous + (target - previous) * Math.Max(0.0, Math.Min(1.0, t));
        double l = blended.Length;
        // The 1e-12 threshold matches Unit, so a cancelled blend never yields NaN.
        if (l > 1e-12) { return blended * (1.0 / l); }
        if (CloudLightMath.Unit(target).Length > 1e-12) { return CloudLightMath.Unit(target); }
        return CloudLightMath.Unit(previous);
    }
}

}
