/*
 * Corrupt fills output from source pixel by pixel, driven by progress clamped to 0..1 and by a
 * boolean mask that Triangle fills from screen-space triangles. Masked pixels sample a
 * horizontally displaced column and fade toward a crack-patterned red-to-gold tone. Unmasked
 * pixels are copied unless decayRoom asks for whole-screen darkening. Triangle only sets mask
 * entries and never clears them.
 */
using UnityEngine;

namespace PeakStalker;

static class MirrorImage
{
    internal static void Corrupt(Color32[] source, Color32[] output, bool[] mask, int width, int height, float progress, bool reduceMotion, bool decayRoom = false)
    {
        progress = Mathf.Clamp01(progress);
        // At full progress, a 1000-pixel-wide image gets an offset scale of 14 pixels;
        // reduceMotion keeps it at 0.
        float shift = reduceMotion ? 0 : progress * width * .014f;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int i = y * width + x;
                // Distorted pixels sample from a horizontally displaced column.
                float swing = shift * (float)(System.Math.Sin(y * .043) + .35 * System.Math.Sin(y * .113));
                // swing depends only on y, so whole rows slide by at most 1.35 times shift,
                // clamped to the image.
                int sourceX = Mathf.Clamp((int)System.Math.Round(x + swing), 0, width - 1);
                int sourceIndex = y * width + sourceX;
                // Checking the source too widens the masked region along the displacement wave.
                bool masked = mask[i] || mask[sourceIndex];
                if (progress <= 0) { output[i] = source[i]; continue; }
                if (!masked)
                {
                    Color32 original = source[i];
                    if (!decayRoom) { output[i] = original; continue; }
                    // Whole-screen decay: structural fracture, darkening and a
                    // shift towards red.
                    float faultWave = (float)(.5 + .25 * System.Math.Sin(x * .032 + System.Math.Sin(y * .023) * 3) + .25 * System.Math.Sin(y * .048 + x * .015));
                    // Low-wave areas fracture first: at progress 0.5, fault is positive only where
                    // faultWave is under about 0.89.
                    float fault = Mathf.Clamp01(progress * 1.6f - faultWave * .9f);
                    // Tears are narrow bands where the sine nears zero; multiplying by width keeps
                    // them thin on wide images.
                    float tear = Mathf.Max(0, 1 - Mathf.Abs((float)System.Math.Sin(x * .066 + System.Math.Sin(y * .031) * 3.5)) * width * .12f) * progress;
                    float darkness = (1 - progress * .55f) * (1 - tear * .7f);
                    output[i] = new Color32((byte)Mathf.Clamp((original.r * (1 - fault * .48f) + 22 * fault) * darkness, 0, 255),
                        (byte)Mathf.Clamp(original.g * (1 - fault * .8f) * darkness, 0, 255),
                        (byte)Mathf.Clamp(original.b * (1 - fault * .9f) * darkness, 0, 255), 255);
                    continue;
                }

                Color32 revealed = source[sourceIndex];
                // Integer multiplication wraps in the default unchecked context; hashing column
                // and row gives grain that stays the same each frame.
                uint hash = (uint)(sourceX * 374761393 + y * 668265263);
                hash = (hash ^ (hash >> 13)) * 1274126177u; hash ^= hash >> 16;
                float grain = (hash & 255) / 255f;
                float diagonalCrack = (float)(.5 + .25 * System.Math.Sin(sourceX * .061 + System.Math.Sin(y * .047) * 2) + .25 * System.Math.Sin(y * .081 + sourceX * .023));
                float thinCrack = Mathf.Pow(Mathf.Max(0, 1 - Mathf.Abs((float)System.Math.Sin(sourceX * .117 + System.Math.Sin(y * .036) * 2.7)) * .15f * width), 2);
                // At progress 1, fracture is at least 0.9, since diagonalCrack stays within 0 to
                // 1.
                float fracture = Mathf.Clamp01(progress * 1.5f - diagonalCrack * .6f);
                float luma = (revealed.r * .3f + revealed.g * .59f + revealed.b * .11f) / 255f;
                float brightness = .18f + luma * .36f + grain * .07f;
                // Blend between a dark red (0.32,0.012,0.021) and a gold
                // (0.71,0.545,0.32) by the revealed pixel's brightness.
                float heat = .18f + luma * .82f;
                float environmentR = Mathf.Lerp(.32f, .71f, heat), environmentG = Mathf.Lerp(.012f, .545f, heat),
                    environmentB = Mathf.Lerp(.021f, .32f, heat);
                // Thin cracks darken by up to 65% at full progress.
                float shadow = 1 - progress * thinCrack * .65f;
                // fracture blends the displaced pixel toward the tinted brightness, and shadow
                // then dims the result.
                output[i] = new Color32((byte)Mathf.Clamp((revealed.r * (1 - fracture) + 255 * brightness * fracture * environmentR) * shadow, 0, 255),
                    (byte)Mathf.Clamp((revealed.g * (1 - fracture) + 255 * brightness * fracture * environmentG) * shadow, 0, 255),
                    (byte)Mathf.Clamp((revealed.b * (1 - fracture) + 255 * brightness * fracture * environmentB) * shadow, 0, 255), 255);
            }
    }
    internal static void Triangle(bool[] mask, int width, int height, Vector2 a, Vector2 b, Vector2 c)
    {
        // Slivers whose doubled area is under 0.01 are ignored.
        float area = Edge(a, b, c); if (Mathf.Abs(area) < .01f) return;
        int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))), 0, width - 1), maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))), 0, width - 1);
        int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))), 0, height - 1), maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))), 0, height - 1);
        for (int y = minY; y <= maxY; y++) for (int x = minX; x <= maxX; x++)
        {
            Vector2 p = new Vector2(x + .5f, y + .5f);
            float wa = Edge(a, b, p), wb = Edge(b, c, p), wc = Edge(c, a, p);
            // A pixel centre where all three edge values share a sign is inside for either
            // winding, and a value of exactly 0 counts as inside.
            if ((wa >= 0 && wb >= 0 && wc >= 0) || (wa <= 0 && wb <= 0 && wc <= 0)) mask[y * width + x] = true;
        }
    }
    static float Edge(Vector2 a, Vector2 b, Vector2 p) { return (p.x - a.x) * (b.y - a.y) - (p.y - a.y) * (b.x - a.x); }
}
