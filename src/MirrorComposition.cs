using UnityEngine;

namespace PeakStalker;

// Blends the rendered apparition over the image, leaving player pixels alone.
// Visibility ramps up but never reaches fully opaque.
static class MirrorComposition
{
    internal static void Composite(Color32[] image, Color32[] monster, bool[] players, float progress)
    {
        // Nothing shows until progress .22, full strength at .87, capped at 87% opacity.
        float visibility = Mathf.SmoothStep(0, 1, Mathf.Clamp01((progress - .22f) / .65f)) * .87f;
        for (int i = 0; i < image.Length; i++)
        {
            // Player pixels and empty monster pixels keep the image colour.
            if (players[i] || monster[i].a == 0 || visibility == 0) continue;
            var c = image[i];
            var m = monster[i];
            image[i] = new Color32(
                (byte)(c.r + (m.r - c.r) * visibility), (byte)(c.g + (m.g - c.g) * visibility),
                (byte)(c.b + (m.b - c.b) * visibility), c.a);
        }
    }
}
