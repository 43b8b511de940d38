namespace Pelrovia.InnerMinmus.RingShadows {
// Shared spatial extinction for cloud-plane and extended-ocean rows. Each
// eligible body's disc factor is evaluated per sample and the factors multiply,
// so a double Mun+Minmus shadow keeps its penumbra.
public static class LightGrid
{
    // Fills `samples` from the outer radius to the inner one with
    // 1 - strength * (1 - floor) * (1 - visible).
    public static void BuildRow(double[] samples, D3 origin, D3 direction,
        double inner, double outer, D3 sun, double sunRadius,
        D3 mun, double munRadius, D3 minmus, double minmusRadius,
        double strength, double floor)
    {
        for (int i = 0; i < samples.Length; i++) {
            // Index 0 is the outer radius and the last index is the inner one.
            double r = outer - (outer - inner) * i / (samples.Length - 1);
            D3 p = origin + direction * r;
            double visible = 1.0;
            if (munRadius > 0.0) {
                // The factors multiply, so two half-visible discs give 0.25.
                visible *= EclipseMath.Visible(p, sun, sunRadius, mun, munRadius);
            }
            if (minmusRadius > 0.0) {
                visible *= EclipseMath.Visible(p, sun, sunRadius, minmus, minmusRadius);
            }
            // For example, strength 1 and floor 0.2 give 0.2 at full shadow and 1 when unshadowed.
            samples[i] = 1.0 - strength * (1.0 - floor) * (1.0 - visible);
        }
    }

    // Linear screen coordinate -> outer-edge-first table index/coordinate.
    public static double Interpolate(double[] samples, int pixel, int width)
    {
        double f = (double)pixel * (samples.Length - 1) / (width - 1);
        int i = (int)f;
        // A pixel at or past the last table coordinate returns the inner-edge sample.
        if (i >= samples.Length - 1) { return samples[samples.Length - 1]; }
        double t = f - i;
        return samples[i] + (samples[i + 1] - samples[i]) * t;
    }
}
}
