/*
 * Projects a model stored as an embedded binary resource into a width by height Color32 buffer,
 * placed by origin, rotation and scale and seen through the camera's viewport. Build reads the
 * stream in order, skipping blocks it does not draw. It hands each triangle, with its averaged
 * vertex lighting, to DrawTriangle, which keeps the nearest surface per pixel. Uncovered pixels
 * keep alpha 0, and covered ones get alpha 255.
 */
using System.IO;
using UnityEngine;

namespace PeakStalker;

static class MirrorApparition
{
    // Rasterize the vertex-coloured model from the embedded resource into a
    // depth-tested pixel buffer as seen by the given camera.
    internal static Color32[] Build(Camera camera, Vector3 origin, Quaternion rotation,
        float scale, int width, int height)
    {
        var pixels = new Color32[width * height];
        var depth = new float[pixels.Length];
        for (int i = 0; i < depth.Length; i++) depth[i] = float.PositiveInfinity;
        using (var r = new BinaryReader(typeof(MirrorApparition).Assembly
            .GetManifestResourceStream("PeakStalker.Mimic.model")))
        {
            if (r.ReadInt32() != 0x34534D50) throw new System.InvalidOperationException("Invalid apparition model");
            int colours = r.ReadInt32();
            // Colour entries are skipped: each is a length-prefixed byte block plus 12 bytes.
            for (int i = 0; i < colours; i++) { r.ReadBytes(r.ReadInt32()); r.ReadBytes(12); }
            int materials = r.ReadInt32();
            var palette = new Color[materials];
            // The Int32 after each RGB entry is read and discarded.
            for (int i = 0; i < materials; i++) { palette[i] = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); r.ReadInt32(); }
            int parts = r.ReadInt32();
            for (int p = 0; p < parts; p++)
            {
                int count = r.ReadInt32();
                var project = new Vector3[count]; var lit = new float[count];
                for (int i = 0; i < count; i++) project[i] = camera.WorldToViewportPoint(origin + rotation * (V(r) * scale));
                // Fixed light direction: a normal pointing straight at it gives 0.32 + 0.6 = 0.92,
                // and one facing away keeps the 0.32 floor.
                for (int i = 0; i < count; i++) { Vector3 n = rotation * V(r); lit[i] = .32f + .6f * Mathf.Max(0, Vector3.Dot(n, new Vector3(-.3f, .7f, .6f).normalized)); }
                r.ReadBytes(count * 40);
                int sets = r.ReadInt32();
                for (int set = 0; set < sets; set++)
                {
                    var colour = palette[r.ReadInt32()]; int triangles = r.ReadInt32();
                    // triangles counts indices, hence the step of 3.
                    for (int i = 0; i < triangles; i += 3)
                    {
                        int ia = r.ReadInt32(), ib = r.ReadInt32(), ic = r.ReadInt32();
                        Vector3 a = project[ia], b = project[ib], c = project[ic];
                        // Viewport z is distance in front of the camera, so a triangle with any
                        // vertex at 0.01 or closer is dropped whole, not clipped.
                        if (a.z <= .01f || b.z <= .01f || c.z <= .01f) continue;
                        a.x = a.x * width; a.y = a.y * height; b.x = b.x * width; b.y = b.y * height; c.x = c.x * width; c.y = c.y * height;
                        DrawTriangle(pixels, depth, width, height, a, b, c, colour, (lit[ia] + lit[ib] + lit[ic]) / 3);
                    }
                }
            }
        }
        return pixels;
    }
    static Vector3 V(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
    static float Edge(Vector3 a, Vector3 b, float x, float y) { return (x - a.x) * (b.y - a.y) - (y - a.y) * (b.x - a.x); }
    static void DrawTriangle(Color32[] pixels, float[] depth, int w, int h, Vector3 a, Vector3 b, Vector3 c, Color color, float light)
    {
        if (float.IsNaN(a.x) || float.IsInfinity(a.x) || float.IsNaN(b.x) || float.IsInfinity(b.x) || float.IsNaN(c.x) || float.IsInfinity(c.x)) return;
        // area is twice the signed area; slivers under 0.02 are skipped, which keeps the weight
        // divisions finite.
        float area = Edge(a, b, c.x, c.y); if (Mathf.Abs(area) < .02f) return;
        int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))), 0, w - 1), maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))), 0, w - 1);
        int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))), 0, h - 1), maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))), 0, h - 1);
        for (int y = minY; y <= maxY; y++) for (int x = minX; x <= maxX; x++)
        {
            // Dividing by the signed area makes all weights non-negative inside for either
            // winding, so back faces are drawn too.
            float wa = Edge(b, c, x + .5f, y + .5f) / area, wb = Edge(c, a, x + .5f, y + .5f) / area, wc = 1 - wa - wb;
            if (wa < 0 || wb < 0 || wc < 0) continue;
            float d = wa * a.z + wb * b.z + wc * c.z;
            int index = y * w + x; if (d >= depth[index]) continue; depth[index] = d;
            // Palette colour times the triangle's mean light, truncated: red 0.5 at light 0.92
            // gives byte 117.
            pixels[index] = new Color32((byte)Mathf.Clamp(color.r * light * 255, 0, 255), (byte)Mathf.Clamp(color.g * light * 255, 0, 255), (byte)Mathf.Clamp(color.b * light * 255, 0, 255), 255);
        }
    }
}
