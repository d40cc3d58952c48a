/*
 * Builds a tiling 128 by 128 flesh pattern and blends it, pixel by pixel, over the base textures
 * of bound materials as progress goes from 0 to 1. Prepare computes the pattern, per-pixel spread
 * thresholds and a matching normal map, so it must run before Bind, BindOverlay or Apply. Bind and
 * BindOverlay register materials, with one CPU copy per distinct source texture. Apply swaps
 * materials to the generated textures and rewrites every layer and the normal map; at progress 0
 * it puts the original textures, bump maps and normal-map keyword back. Restore destroys the
 * generated textures and forgets all bindings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakStalker {
    internal sealed class FleshSurface {
        /// <summary>
        /// CPU copy of one source texture: its original pixels, the blended frame, and the texture
        /// that frame is written to. Overlay layers ignore the source and carry flesh color with
        /// the weight as alpha.
        /// </summary>
        sealed class Layer {
            internal Texture2D texture;
            internal Color32[] original, frame;
            internal bool overlay;
        }
        /// <summary>
        /// One material slot, with the original texture, bump map and _NORMALMAP state recorded for
        /// putting back at progress 0.
        /// </summary>
        sealed class Binding {
            internal Material material;
            internal string property;
            internal Texture original, bump;
            internal Layer layer;
            internal bool normalKeyword;
        }
        const int Size = 128;
        readonly Dictionary<Texture, Layer> cache = new Dictionary<Texture, Layer>();
        readonly List<Layer> layers = new List<Layer>();
        readonly List<Binding> bindings = new List<Binding>();
        Layer blank;
        Color32[] flesh, normalFull, normalFrame;
        float[] spread, weights;
        Texture2D normal;
        internal void Prepare(bool visceral = false) {
            flesh = new Color32[Size * Size];
            spread = new float[flesh.Length];
            weights = new float[flesh.Length];
            var heights = new float[flesh.Length];
            for (int y = 0; y < Size; y++) {
                for (int x = 0; x < Size; x++) {
                    // a and b span one full turn across the tile and every frequency is a whole
                    // number, so each term matches at opposite edges and the pattern tiles under
                    // Repeat wrapping.
                    float a = (float)(x * Math.PI * 2 / Size);
                    float b = (float)(y * Math.PI * 2 / Size);
                    float ax = a + (float)Math.Sin(b * 2f + Math.Sin(a * 3f)) * .35f;
                    float by = b + (float)Math.Sin(a * 3f + Math.Sin(b * 2f)) * .32f;
                    float main = (float)(Math.Sin(ax * 5f + Math.Sin(by * 3f) * 2 + Math.Sin(ax * 2f - by) * 1.2) * Math.Sin(by * 4f + ax));
                    // reach lies in 0..1, so spread (reach * .65) lies in 0..0.65 and sets how
                    // late each pixel turns.
                    float reach = (float)(0.5 + 0.25 * Math.Sin(a * 2f + Math.Sin(b * 2f)) + 0.25 * Math.Sin(b * 3f - a));
                    float grain = (float)(Math.Sin(a * 27f + b * 19f) * Math.Sin(b * 23f - a * 13f));
                    float pore = Mathf.Pow(Mathf.Max(0, 1f - Mathf.Abs((float)Math.Sin(a * 4f + Math.Sin(b * 3f) * 1.7)) * 15f), 2);
                    float capillary = Mathf.Pow(Mathf.Max(0, 1f - Mathf.Abs((float)Math.Sin(b * 7f + Math.Sin(a * 2f) * 2)) * 23f), 2) * reach;
                    float ridge = Mathf.Pow(Mathf.Max(0, main), 3);
                    float vessel = Mathf.Max(pore, capillary);
                    int i = y * Size + x;
                    spread[i] = reach * .65f;
                    heights[i] = ridge * .55f + reach * .17f + grain * .006f - vessel * .14f;
                    flesh[i] = new Color32((byte)Mathf.Clamp(135 + reach * 65 + ridge * 24 - vessel * 72 + grain * 7, 0, 255), (byte)Mathf.Clamp(27 + reach * 29 + ridge * 12 - vessel * 24 + grain * 4, 0, 255), (byte)Mathf.Clamp(35 + reach * 25 + ridge * 8 - vessel * 17 + grain * 3, 0, 255), 255);
                    // The visceral variant replaces the height and color just computed but keeps
                    // spread.
                    if (visceral) {
                        float court = Mathf.Pow(Mathf.Max(0, (float)(Math.Cos(ax * 3f + Math.Sin(by * 2f)) * Math.Cos(by * 4f + Math.Sin(ax)))), 2f);
                        float node = Mathf.Clamp01(vessel * 1.6f);
                        heights[i] = court * .8f + ridge * .24f - node * .24f + grain * .008f;
                        flesh[i] = new Color32((byte)Mathf.Clamp(150 + court * 75 + reach * 22 - node * 95, 0, 255), (byte)Mathf.Clamp(21 + court * 61 + reach * 12 - node * 18, 0, 255), (byte)Mathf.Clamp(43 + court * 24 + reach * 16 - node * 21, 0, 255), 255);
                    }
                }
            }
            normalFull = new Color32[flesh.Length];
            normalFrame = new Color32[flesh.Length];
            for (int y = 0; y < Size; y++) {
                for (int x = 0; x < Size; x++) {
                    // Central differences with wrap-around neighbours keep the normals seamless at
                    // the tile edges.
                    float dx = (heights[y * Size + (x + 1) % Size] - heights[y * Size + (x - 1 + Size) % Size]) * 2.5f;
                    float dy = (heights[(y + 1) % Size * Size + x] - heights[(y - 1 + Size) % Size * Size + x]) * 2.5f;
                    var n = new Vector3(-dx, -dy, 1).normalized;
                    byte r = (byte)(128 + n.x * 127), g = (byte)(128 + n.y * 127), b = (byte)(128 + n.z * 127);
                    // x goes to alpha, y to green, z to blue, and red is fixed at 255. A flat spot
                    // gives n = (0,0,1) and stores (255,128,255,128).
                    normalFull[y * Size + x] = new Color32(255, g, b, r);
                }
            }
            // The last argument makes the texture linear, so the encoded vectors get no sRGB
            // conversion.
            normal = new Texture2D(Size, Size, TextureFormat.RGBA32, true, true) { name = "PeakStalker_FleshNormals", wrapMode = TextureWrapMode.Repeat };
            Apply(0f);
        }
        internal bool Bind(Material material, Material original) {
            // The target property comes from the new material and the source texture from the same
            // kind of slot on original; a material with neither slot is not bound.
            string property = material.HasProperty("_BaseMap") ? "_BaseMap" : material.HasProperty("_MainTex") ? "_MainTex" : null;
            if (property == null)
                return false;
            var texture = original.HasProperty("_BaseMap") ? original.GetTexture("_BaseMap") : original.HasProperty("_MainTex") ? original.GetTexture("_MainTex") : null;
            // A RenderTexture source is refused and the material is left unbound.
            if (texture is RenderTexture)
                return false;
            Layer layer;
            if (texture) {
                // Materials sharing one source texture share one Layer, so each texture is sampled
                // and blended once per Apply. Materials without a texture use a shared all-white
                // layer. Nothing changes on the material until the next Apply.
                if (!cache.TryGetValue(texture, out layer)) {
                    layer = Create(texture);
                    cache.Add(texture, layer);
                }
            } else {
                if (blank == null)
                    blank = Create(null);
                layer = blank;
            }
            bindings.Add(new Binding {
                material = material,
                property = property,
                original = texture,
                layer = layer,
                bump = original.HasProperty("_BumpMap") ? original.GetTexture("_BumpMap") : null,
                normalKeyword = original.IsKeywordEnabled("_NORMALMAP")
            });
            return true;
        }
        internal void BindOverlay(Material material) {
            if (blank == null)
                blank = Create(null);
            // Marks the shared blank layer, which also serves Bind's textureless materials, so
            // Apply writes flesh color with the blend weight as alpha into it.
            blank.overlay = true;
            material.SetTexture("_BaseMap", blank.texture);
            material.SetTexture("_BumpMap", normal);
            material.EnableKeyword("_NORMALMAP");
            Apply(0f);
        }
        Layer Create(Texture source) {
            var layer = new Layer();
            layer.original = new Color32[Size * Size];
            if (source) {
                // Scales the source to 128x128 through a temporary render target and reads it back
                // to get its pixels; the finally block restores the active render target and frees
                // the temporaries even if reading fails.
                var previous = RenderTexture.active;
                RenderTexture render = RenderTexture.GetTemporary(Size, Size, 0, RenderTextureFormat.ARGB32);
                Texture2D read = null;
                try {
                    Graphics.Blit(source, render);
                    RenderTexture.active = render;
                    read = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                    read.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                    read.Apply(false, false);
                    layer.original = read.GetPixels32();
                } finally {
                    RenderTexture.active = previous;
                    RenderTexture.ReleaseTemporary(render);
                    if (read)
                        UnityEngine.Object.Destroy(read);
                }
            } else {
                for (int i = 0; i < layer.original.Length; i++)
                    layer.original[i] = new Color32(255, 255, 255, 255);
            }
            layer.frame = (Color32[])layer.original.Clone();
            // Keeps the source's wrap mode; the generated texture has mipmaps, which Write
            // rebuilds.
            layer.texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true) { name = "PeakStalker_SpreadingFlesh", wrapMode = source ? source.wrapMode : TextureWrapMode.Repeat };
            Write(layer.texture, layer.frame);
            layers.Add(layer);
            return layer;
        }
        internal void Apply(float progress) {
            if (normal == null)
                return;
            progress = Mathf.Clamp01(progress);
            foreach (var binding in bindings) {
                if (!binding.material)
                    continue;
                // Any progress above zero shows the generated textures; exactly zero restores what
                // Bind recorded.
                binding.material.SetTexture(binding.property, progress > 0f ? binding.layer.texture : binding.original);
                if (binding.material.HasProperty("_BumpMap")) {
                    binding.material.SetTexture("_BumpMap", progress > 0f ? normal : binding.bump);
                    if (progress > 0f || binding.normalKeyword)
                        binding.material.EnableKeyword("_NORMALMAP");
                    else
                        binding.material.DisableKeyword("_NORMALMAP");
                }
            }
            for (int i = 0; i < weights.Length; i++)
                weights[i] = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((progress - spread[i]) * 3f + progress * .25f));
            foreach (var layer in layers) {
                for (int i = 0; i < flesh.Length; i++) {
                    float weight = weights[i];
                    var source = layer.original[i];
                    var raw = flesh[i];
                    // Normal layers blend their color toward flesh and keep their own alpha;
                    // overlays keep the flesh color and fade in through alpha.
                    layer.frame[i] = layer.overlay
                        ? new Color32(raw.r, raw.g, raw.b, (byte)(weight * 255))
                        : new Color32((byte)(source.r + (raw.r - source.r) * weight), (byte)(source.g + (raw.g - source.g) * weight), (byte)(source.b + (raw.b - source.b) * weight), source.a);
                }
                Write(layer.texture, layer.frame);
            }
            for (int i = 0; i < normalFull.Length; i++) {
                var raw = normalFull[i];
                // Blends from the flat normal (green 128, blue 255, alpha 128) to the full one by
                // progress, so the bumps grow in with the flesh.
                normalFrame[i] = new Color32(255, (byte)(128 + (raw.g - 128) * progress), (byte)(255 + (raw.b - 255) * progress), (byte)(128 + (raw.a - 128) * progress));
            }
            Write(normal, normalFrame);
        }
        static void Write(Texture2D texture, Color32[] pixels) {
            // Looks up the Color32[] overload of SetPixels32 by reflection on each call;
            // Apply(true, false) rebuilds mipmaps and keeps the pixels readable.
            var method = typeof(Texture2D).GetMethod("SetPixels32", new[] { typeof(Color32[]) });
            method.Invoke(texture, new object[] { pixels });
            texture.Apply(true, false);
        }
        internal void Restore() {
            // Materials are not touched here. With normal cleared, Apply returns at once until
            // Prepare runs again.
            bindings.Clear();
            foreach (var layer in layers)
                if (layer.texture)
                    UnityEngine.Object.Destroy(layer.texture);
            layers.Clear();
            cache.Clear();
            blank = null;
            if (normal)
                UnityEngine.Object.Destroy(normal);
            normal = null;
        }
    }
}
