/*
 * Samples a mesh onto a width-by-height grid indexed by UV. Each triangle is rasterised in UV
 * space, and each texel centre inside it gets a barycentric blend of vertex positions and a
 * renormalised blend of normals. Triangles crossing the u seam are unwrapped and their columns
 * wrapped, and later triangles overwrite earlier ones. Construction throws unless 80 percent of
 * texels are filled.
 */
using System;
using UnityEngine;

namespace Pelrovia.InnerMinmus.RingShadows
{
    internal sealed class SurfaceUvMap
    {
        public Vector3[] Points;
        public Vector3[] Normals;
        public bool[] Valid;

        public SurfaceUvMap(Mesh mesh, int width, int height)
        {
            Points = new Vector3[width * height];
            Normals = new Vector3[width * height];
            Valid = new bool[width * height];
            var vertices = mesh.vertices;
            var normals = mesh.normals;
            var uvs = mesh.uv;
            var triangles = mesh.triangles;
            // Positions, normals and UVs are indexed as parallel per-vertex arrays, so their
            // lengths must match.
            if (vertices.Length != normals.Length || vertices.Length != uvs.Length)
                throw new InvalidOperationException("surface UV/normal data unavailable");
            for (int triangle = 0; triangle < triangles.Length; triangle += 3)
            {
                int i0 = triangles[triangle], i1 = triangles[triangle + 1], i2 = triangles[triangle + 2];
                Vector2 uv0 = uvs[i0], uv1 = uvs[i1], uv2 = uvs[i2];
                // Unwraps seam crossings: with uv0.x 0.95 and uv1.x 0.05, the delta -0.9 becomes
                // 0.1, giving uv1.x 1.05.
                uv1.x = uv0.x + Wrap(uv1.x - uv0.x);
                uv2.x = uv0.x + Wrap(uv2.x - uv0.x);
                double denominator = (uv1.y - uv2.y) * (uv0.x - uv2.x) + (uv2.x - uv1.x) * (uv0.y - uv2.y);
                // Triangles with zero area in UV are skipped, since the barycentric weights divide
                // by this value.
                if (Math.Abs(denominator) < 1e-12) continue;
                // Columns stay unclamped because the index below wraps them; rows are clamped to
                // the grid.
                int minX = (int)Math.Floor(Math.Min(uv0.x, Math.Min(uv1.x, uv2.x)) * width);
                int maxX = (int)Math.Ceiling(Math.Max(uv0.x, Math.Max(uv1.x, uv2.x)) * width);
                int minY = Math.Max(0, (int)Math.Floor(Math.Min(uv0.y, Math.Min(uv1.y, uv2.y)) * height));
                int maxY = Math.Min(height - 1, (int)Math.Ceiling(Math.Max(uv0.y, Math.Max(uv1.y, uv2.y)) * height));
                for (int y = minY; y <= maxY; y++)
                    for (int x = minX; x <= maxX; x++)
                    {
                        double u = (x + 0.5) / width, v = (y + 0.5) / height;
                        double w0 = ((uv1.y - uv2.y) * (u - uv2.x) + (uv2.x - uv1.x) * (v - uv2.y)) / denominator;
                        double w1 = ((uv2.y - uv0.y) * (u - uv2.x) + (uv0.x - uv2.x) * (v - uv2.y)) / denominator;
                        double w2 = 1.0 - w0 - w1;
                        // The small tolerance keeps texels on a shared edge from being dropped by
                        // rounding.
                        if (w0 < -1e-6 || w1 < -1e-6 || w2 < -1e-6) continue;
                        // Wraps the column into range: with width 256, x 257 maps to 1 and x -1 to
                        // 255.
                        int index = y * width + ((x % width) + width) % width;
                        Points[index] = vertices[i0] * (float)w0 + vertices[i1] * (float)w1 + vertices[i2] * (float)w2;
                        Vector3 normal = normals[i0] * (float)w0 + normals[i1] * (float)w1 + normals[i2] * (float)w2;
                        Normals[index] = normal.normalized;
                        Valid[index] = true;
                    }
            }
            int covered = 0;
            foreach (var value in Valid) if (value) covered++;
            if (covered < Valid.Length * 0.8)
                throw new InvalidOperationException("surface UV coverage below 80 percent");
        }

        private static float Wrap(float x)
        {
            if (x > 0.5f) return x - 1f;
            if (x < -0.5f) return x + 1f;
            return x;
        }
    }
}
