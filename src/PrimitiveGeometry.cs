/*
 * Builds two small fixed meshes as flat arrays of positions and triangle indices: a nine-sided
 * tube that narrows from radius 1 at y 0 to 0.72 at y 1 with capped ends, and a unit
 * latitude-longitude sphere.
 */
using System;

namespace PeakStalker;

/// <summary>Canonical analytic meshes.</summary>
internal static class PrimitiveGeometry
{
    /// <summary>
    /// Positions holds three floats per vertex, so vertex i sits at indices i*3 to i*3+2, and Point
    /// narrows the doubles to float.
    /// </summary>
    internal sealed class Data
    {
        internal float[] Positions;
        internal int[] Triangles;

        internal Data(int vertices, int indices)
        {
            Positions = new float[vertices * 3];
            Triangles = new int[indices];
        }

        internal void Point(int index, double x, double y, double z)
        {
            Positions[index * 3] = (float)x;
            Positions[index * 3 + 1] = (float)y;
            Positions[index * 3 + 2] = (float)z;
        }
    }

    internal static Data Tube()
    {
        // 9 bottom ring points, 9 top ring points and 2 cap centres make 20 vertices; 9 segments
        // of 12 indices make 108.
        Data data = new Data(20, 108);
        for (int i = 0; i < 9; i++)
        {
            double angle = i * Math.PI * 2.0 / 9.0;
            data.Point(i, Math.Cos(angle), 0.0, Math.Sin(angle));
            data.Point(i + 9, Math.Cos(angle) * 0.72, 1.0, Math.Sin(angle) * 0.72);
            int next = (i + 1) % 9;
            // Each segment writes two side triangles sharing the i+9 to next edge, then one
            // bottom-cap and one top-cap triangle fanned from the centres.
            int t = i * 12;
            data.Triangles[t] = i;
            data.Triangles[t + 1] = i + 9;
            data.Triangles[t + 2] = next;
            data.Triangles[t + 3] = next;
            data.Triangles[t + 4] = i + 9;
            data.Triangles[t + 5] = next + 9;
            data.Triangles[t + 6] = 18;
            data.Triangles[t + 7] = i;
            data.Triangles[t + 8] = next;
            data.Triangles[t + 9] = 19;
            data.Triangles[t + 10] = next + 9;
            data.Triangles[t + 11] = i + 9;
        }
        // The cap centres are written after the loop, but the loop has already referenced them as
        // indices 18 and 19.
        data.Point(18, 0, 0, 0);
        data.Point(19, 0, 1, 0);
        return data;
    }

    internal static Data Sphere()
    {
        // 9 rows of 13 points each, with longitude 12 repeating longitude 0 so the seam closes; 8
        // by 12 quads of 6 indices give 576.
        Data data = new Data(13 * 9, 8 * 12 * 6);
        for (int latitude = 0; latitude <= 8; latitude++)
            for (int longitude = 0; longitude <= 12; longitude++)
            {
                double theta = latitude * Math.PI / 8.0;
                double phi = longitude * Math.PI * 2.0 / 12.0;
                data.Point(latitude * 13 + longitude,
                    Math.Sin(theta) * Math.Cos(phi), Math.Cos(theta),
                    Math.Sin(theta) * Math.Sin(phi));
            }
        int t = 0;
        for (int latitude = 0; latitude < 8; latitude++)
            for (int longitude = 0; longitude < 12; longitude++)
            {
                int a = latitude * 13 + longitude;
                // b is the same longitude one row further down, so each quad is a, a+1, b+1, b
                // split into two triangles.
                int b = a + 12 + 1;
                data.Triangles[t++] = a; data.Triangles[t++] = a + 1; data.Triangles[t++] = b;
                data.Triangles[t++] = a + 1; data.Triangles[t++] = b + 1; data.Triangles[t++] = b;
            }
        return data;
    }
}
