/*
 * Generates a dome as flat arrays for a mesh: 11 rings of 96 vertices from the apex down to the
 * rim. Each vertex has three position floats and four colour floats, and neighbouring rings are
 * joined by two triangles per segment. Ring spacing and alpha come from hand-set tables that pack
 * the rings tightly near the rim.
 */
using System;

namespace GalbeZa
{
    /// <summary>Builds the vertex positions, colours and triangles of a dome mesh.</summary>
    internal static class SevenRimGeometry
    {
        internal const int Segments = 96;

        /// <summary>Rings of vertices from the top of the dome (phi 0) down to its rim (phi 1).</summary>
        internal static void Build(float radius, out float[] positions, out float[] colors, out int[] triangles)
        {
            // phi is the distance from the dome's axis as a fraction of the radius.
            float[] phis = { 0f, 0.18f, 0.42f, 0.64f, 0.8f, 0.9f, 0.95f, 0.975f, 0.988f, 0.996f, 1f };
            float[] alphas = { 0.065f, 0.065f, 0.075f, 0.095f, 0.13f, 0.22f, 0.36f, 0.76f, 0.9f, 0.74f, 0f };
            positions = new float[phis.Length * Segments * 3];
            colors = new float[phis.Length * Segments * 4];
            triangles = new int[(phis.Length - 1) * Segments * 6];

            for (int ring = 0; ring < phis.Length; ring++)
                for (int i = 0; i < Segments; i++)
                {
                    int v = ring * Segments + i;
                    double angle = i * Math.PI * 2.0 / Segments;
                    float phi = phis[ring];
                    // x and y trace a circle of radius phi * radius. Setting z to radius * sqrt(1
                    // - phi²) puts the point on the sphere, so phi 0 is the apex at height radius
                    // and phi 1 is the rim at height 0.
                    positions[v * 3] = (float)Math.Cos(angle) * phi * radius;
                    positions[v * 3 + 1] = (float)Math.Sin(angle) * phi * radius;
                    positions[v * 3 + 2] = (float)Math.Sqrt(Math.Max(0f, 1f - phi * phi)) * radius;

                    // theta is 0 up to phi 0.8 and rises linearly to 1 at the rim. At phi 0.9 it
                    // is 0.5, giving red 0.66, green 0.3 and blue 0.0725.
                    float theta = Math.Max(0f, (phi - 0.8f) / 0.2f);
                    colors[v * 4] = 1f - theta * 0.68f;
                    colors[v * 4 + 1] = 0.48f - theta * 0.36f;
                    colors[v * 4 + 2] = 0.12f - theta * 0.095f;
                    colors[v * 4 + 3] = alphas[ring];
                    // The four outermost rings, at phi 0.975 and above, take a fixed darker colour
                    // instead of the ramp.
                    if (phi >= 0.975f)
                    {
                        colors[v * 4] = 0.16f;
                        colors[v * 4 + 1] = 0.057f;
                        colors[v * 4 + 2] = 0.013f;
                    }

                    // The rim ring starts no quad.
                    if (ring == phis.Length - 1) continue;
                    // The modulo joins the last segment to vertex 0 of its ring, closing the band.
                    int next = (i + 1) % Segments;
                    int a = v, b = ring * Segments + next, c = (ring + 1) * Segments + i, d = (ring + 1) * Segments + next;
                    // Each quad a-b-d-c splits into triangles a,c,b and b,c,d. The 10 bands give
                    // 10 × 96 × 6 = 5760 indices.
                    int t = (ring * Segments + i) * 6;
                    triangles[t] = a; triangles[t + 1] = c; triangles[t + 2] = b;
                    triangles[t + 3] = b; triangles[t + 4] = c; triangles[t + 5] = d;
                }
        }
    }
}
