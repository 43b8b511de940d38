/*
 * Rasterizes a mesh into a UV grid of surface points and normals, samples eclipse light along a
 * line and interpolates it across pixels, caches one lookup per geometry object, and records
 * original state before writing overrides so it can be put back. The four types share no state,
 * and each is driven by its caller.
 */
using System;
using UnityEngine;

namespace Pelrovia.InnerMinmus.RingShadows {
    internal sealed class SurfaceUvMap {
        /// <summary>
        /// The three arrays are row-major with index y * width + x. Texels that no triangle covers
        /// keep Valid false and zero vectors.
        /// </summary>
        public Vector3[] Points;
        public Vector3[] Normals;
        public bool[] Valid;

        public SurfaceUvMap(Mesh mesh, int width, int height) {
            this.Points = new Vector3[width * height];
            this.Normals = new Vector3[width * height];
            this.Valid = new bool[width * height];
            Vector3[] mv = mesh.vertices, mn = mesh.normals; Vector2[] uv = mesh.uv;
            int[] tris = mesh.triangles;
            // Each vertex needs exactly one normal and one UV, because the same index reads all
            // three arrays.
            if (mv.Length != mn.Length || mv.Length != uv.Length) throw new InvalidOperationException("surface UV/normal data unavailable");
            for (int t = 0; t < tris.Length; t += 3) {
                int ai = tris[t], bi = tris[t + 1], ci = tris[t + 2];
                Vector2 a = uv[ai], b = uv[bi], c = uv[ci];
                // Moves b and c to within half a texture width of a, so a triangle crossing the
                // seam stays narrow. For example, a.x 0.95 and b.x 0.05 gives b.x = 0.95 +
                // Wrap(-0.9) = 1.05.
                b.x = a.x + Wrap(b.x - a.x); c.x = a.x + Wrap(c.x - a.x);
                double denom = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
                // Triangles with zero UV area have no barycentric solution, so they are skipped.
                if (Math.Abs(denom) < 1e-12) continue;
                // The x range is not clamped and may run below 0 or past width after wrapping. The
                // index step below folds it back, while y is clamped to the grid.
                int ux0 = (int)Math.Floor(Math.Min(a.x, Math.Min(b.x, c.x)) * width);
                int ux1 = (int)Math.Ceiling(Math.Max(a.x, Math.Max(b.x, c.x)) * width);
                int uy0 = Math.Max(0, (int)Math.Floor(Math.Min(a.y, Math.Min(b.y, c.y)) * height));
                int uy1 = Math.Min(height - 1, (int)Math.Ceiling(Math.Max(a.y, Math.Max(b.y, c.y)) * height));
                for (int y = uy0; y <= uy1; y++) {
                    for (int x = ux0; x <= ux1; x++) {
                        double px = (x + 0.5) / width, py = (y + 0.5) / height;
                        double wa = ((b.y - c.y) * (px - c.x) + (c.x - b.x) * (py - c.y)) / denom;
                        double wb = ((c.y - a.y) * (px - c.x) + (a.x - c.x) * (py - c.y)) / denom;
                        double wc = 1 - wa - wb;
                        // The small tolerance lets texel centres on shared edges count. Where
                        // triangles overlap, the later triangle overwrites the earlier one.
                        if (wa < -1e-6 || wb < -1e-6 || wc < -1e-6) continue;
                        // Folds any column into 0..width-1, including negative ones. For example,
                        // x = -1 with width 8 gives (-1 + 8) % 8 = 7.
                        int i = y * width + ((x % width) + width) % width;
                        Points[i] = mv[ai] * (float)wa + mv[bi] * (float)wb + mv[ci] * (float)wc;
                        Normals[i] = (mn[ai] * (float)wa + mn[bi] * (float)wb + mn[ci] * (float)wc).normalized;
                        Valid[i] = true;
                    }
                }
            }
            int valid = 0; foreach (bool v in Valid) if (v) valid++;
            // Coverage counts only texels hit by some triangle and must reach 80 percent of the
            // grid.
            if (valid < Valid.Length * 0.8) throw new InvalidOperationException("surface UV coverage below 80 percent");
        }

        private static float Wrap(float x) { return x > 0.5f ? x - 1f : x < -0.5f ? x + 1f : x; }
    }

    // Lookup retention and publication must be one step.
    public sealed class ReceiverRevision<TGeometry, TLookup> where TGeometry : class where TLookup : class {
        public TGeometry Geometry { get; private set; }
        public TLookup Lookup { get; private set; }
        public bool TryUpdate(TGeometry geometry, Func<TGeometry, TLookup> build, out Exception error) {
            error = null;
            if (geometry == null) return false;
            // The == here compares references, so the same geometry object with a built lookup
            // returns at once without calling build.
            if (geometry == Geometry && Lookup != null) return true;
            // Both properties are set only after build succeeds. A null result or an exception
            // keeps the previous pair, and only an exception fills error.
            try { TLookup next = build(geometry); if (next == null) return false; Geometry = geometry; Lookup = next; return true; }
            catch (Exception e) { error = e; return false; }
        }
    }

    public static class LightGrid {
        public static void BuildRow(double[] samples, D3 origin, D3 direction, double inner, double outer, D3 sun, double sunRadius, D3 mun, double munRadius, D3 minmus, double minmusRadius, double strength, double floor) {
            for (int i = 0; i < samples.Length; i++) {
                // Index 0 samples at outer and the last index at inner. At least two samples are
                // needed for the step.
                double u = outer - (outer - inner) * i / (samples.Length - 1);
                D3 p = origin + direction * u;
                double v = 1;
                if (munRadius > 0) v *= EclipseMath.Visible(p, sun, sunRadius, mun, munRadius);
                if (minmusRadius > 0) v *= EclipseMath.Visible(p, sun, sunRadius, minmus, minmusRadius);
                // With strength 1 and floor 0.2, v = 0 gives 0.2, v = 0.5 gives 0.6 and v = 1
                // gives 1.
                samples[i] = 1 - strength * (1 - floor) * (1 - v);
            }
        }

        public static double Interpolate(double[] samples, int pixel, int width) {
            // Maps pixels 0..width-1 onto sample indices. For example, 5 samples, width 9 and
            // pixel 3 give u = 1.5, the midpoint of samples 1 and 2.
            double u = pixel * (samples.Length - 1.0) / (width - 1);
            int i = (int)u; if (i >= samples.Length - 1) return samples[samples.Length - 1];
            double f = u - i; return samples[i] + (samples[i + 1] - samples[i]) * f;
        }
    }

    // Owns overrides so every path restores captured values exactly.
    public sealed class RenderOverrides<T, S> {
        private readonly Action<T, S> restore;
        private readonly System.Collections.Generic.Dictionary<T, S> saved = new System.Collections.Generic.Dictionary<T, S>();
        public RenderOverrides(Action<T, S> restoreState) { this.restore = restoreState; }
        public bool Contains(T key) { return saved.ContainsKey(key); }
        /// <summary>
        /// Restoring first means capture reads the original state, not an earlier override.
        /// </summary>
        public void Apply(T key, Func<T, S> capture, Action<T> write) { Restore(key); saved.Add(key, capture(key)); write(key); }
        /// <summary>
        /// The entry is removed only after the callback returns. If restore throws, the key stays
        /// saved.
        /// </summary>
        public void Restore(T key) { S state; if (!saved.TryGetValue(key, out state)) return; restore(key, state); saved.Remove(key); }
        public void RestoreAll() {
            Exception first = null;
            // Iterates a copy because Restore removes keys. It keeps going past failures and
            // rethrows the first one.
            foreach (T key in new System.Collections.Generic.List<T>(saved.Keys)) { try { Restore(key); } catch (Exception ex) { if (first == null) first = ex; } }
            if (first != null) throw first;
        }
    }
}
