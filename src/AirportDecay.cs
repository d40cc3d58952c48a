/*
 * Turns the scenery around a point into flesh for the airport event and dims and reddens the
 * lights, keeping enough state to put the scene back. Capture records the ambient, reflection and
 * fog settings and the nearby lights. It then builds two transparent Lit materials, a wet tissue
 * and a rawer copy, each bound to its own FleshSurface, and adds a child overlay renderer over up
 * to 600 eligible mesh renderers in range. Apply drives both surfaces with the decay progress, and
 * ApplyLighting blends the lights and ambient toward red; neither does anything before Capture.
 * Restore undoes all of it in one pass.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PeakStalker
{
    // Lays tissue overlays over nearby airport scenery and reddens the lights, restoring everything afterwards.
    internal sealed class AirportDecay
    {
        private Material tissue;
        private Material rawTissue;
        /// <summary>
        /// Guards Apply, ApplyLighting and Restore; the saved settings fields below only hold
        /// originals while this is true.
        /// </summary>
        private bool captured;
        private float ambientIntensity;
        private float reflectionIntensity;
        private float fogDensity;
        private Color ambientLight;
        private Color fogColor;
        private AmbientMode ambientMode;
        private bool fog;
        /// <summary>
        /// Every GameObject created by Capture; its count also enforces the overlay cap.
        /// </summary>
        private readonly List<GameObject> overlays = new List<GameObject>();
        private readonly List<Lamp> lamps = new List<Lamp>();
        private readonly FleshSurface flesh = new FleshSurface();
        private readonly FleshSurface visceral = new FleshSurface();
        /// <summary>
        /// Only meshes built by ProjectedTissueMesh are added, never the scenery's shared meshes,
        /// so destroying them in Restore is limited to objects made here.
        /// </summary>
        private readonly List<Mesh> projected = new List<Mesh>();

        internal void Capture(Vector3 center, IList<Renderer> excluded)
        {
            if (captured)
            {
                // Restoring first keeps a second Capture from saving already-modified lights and
                // settings as the originals.
                Restore();
            }
            captured = true;
            ambientIntensity = RenderSettings.ambientIntensity;
            reflectionIntensity = RenderSettings.reflectionIntensity;
            ambientLight = RenderSettings.ambientLight;
            ambientMode = RenderSettings.ambientMode;
            fog = RenderSettings.fog;
            fogDensity = RenderSettings.fogDensity;
            fogColor = RenderSettings.fogColor;
            try
            {
                foreach (Light light in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                {
                    if (light && light.enabled)
                    {
                        // Directional lights are taken at any distance; other lights only within
                        // 65 units of the centre.
                        if (light.type == LightType.Directional || Vector3.Distance(light.transform.position, center) < 65f)
                        {
                            // The saved intensity, state and colour are what ApplyLighting blends
                            // from and what Restore writes back.
                            lamps.Add(new Lamp { light = light, intensity = light.intensity, enabled = light.enabled, color = light.color });
                        }
                    }
                }
                Shader shader = Shader.Find("Universal Render Pipeline/Lit");
                if (!shader)
                {
                    // This throw is inside the try, so the catch below undoes the lights already
                    // recorded before rethrowing.
                    throw new Exception("Airport flesh overlay shader unavailable");
                }
                tissue = new Material(shader);
                tissue.name = "PeakStalker_WetAirportTissue";
                // These settings make the Lit material a transparent surface that does not write
                // depth, so the overlay draws over the original surface instead of replacing it.
                tissue.SetFloat("_Surface", 1f);
                tissue.SetFloat("_SrcBlend", 5f);
                tissue.SetFloat("_DstBlend", 10f);
                tissue.SetFloat("_ZWrite", 0f);
                tissue.SetFloat("_ZTest", 4f);
                tissue.SetFloat("_Smoothness", 0.72f);
                tissue.SetFloat("_BumpScale", 0.65f);
                tissue.SetColor("_BaseColor", Color.white);
                tissue.SetOverrideTag("RenderType", "Transparent");
                tissue.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                tissue.renderQueue = 3000;
                flesh.Prepare(false);
                flesh.BindOverlay(tissue);
                // Copies tissue with all settings so far, then makes it glossier and more bumped
                // for the raw overlay.
                rawTissue = new Material(tissue);
                rawTissue.name = "PeakStalker_RawBlisteredTissue";
                rawTissue.SetFloat("_Smoothness", 0.88f);
                rawTissue.SetFloat("_BumpScale", 0.95f);
                visceral.Prepare(true);
                visceral.BindOverlay(rawTissue);
                MeshRenderer[] renderers = Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None);
                // Nearest scenery first, so the overlay cap is spent around the centre.
                Array.Sort(renderers, (a, b) =>
                    (a.bounds.center - center).sqrMagnitude.CompareTo((b.bounds.center - center).sqrMagnitude));
                foreach (MeshRenderer renderer in renderers)
                {
                    if (!WorldSurfaceFilter.Eligible(renderer))
                        continue;
                    // This is the same bounds-centre distance the sort used, so once it exceeds
                    // 150 every later renderer does too.
                    if (Vector3.Distance(renderer.bounds.center, center) > 150f || excluded.Contains(renderer))
                        continue;
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (!filter || !filter.sharedMesh)
                        continue;
                    // primary ends true only if every material passes MaterialEligible, secondary
                    // only if every material passes SecondaryEligible; a renderer with no
                    // materials keeps both true.
                    bool primary = true;
                    bool secondary = true;
                    foreach (Material material in renderer.sharedMaterials)
                    {
                        if (!WorldSurfaceFilter.MaterialEligible(material))
                        {
                            primary = false;
                        }
                        if (!WorldSurfaceFilter.SecondaryEligible(material))
                        {
                            secondary = false;
                        }
                    }
                    if (!primary && !secondary)
                        continue;
                    Vector3 size = renderer.bounds.size;
                    float smallest = Mathf.Min(size.x, Mathf.Min(size.y, size.z));
                    float largest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                    float middle = size.x + size.y + size.z - smallest - largest;
                    // raw selects the projected mesh and rawTissue. Example: bounds 10×4×0.5 give
                    // smallest 0.5, middle 4 and largest 10; middle exceeds 3 and 0.5 is under 4 ×
                    // 0.25 = 1, so this flat slab is raw. Meshes without a first UV channel, or
                    // with any material failing the primary test, are raw too.
                    bool raw = !primary || (middle > 3f && smallest < middle * 0.25f) || !filter.sharedMesh.HasVertexAttribute(VertexAttribute.TexCoord0);
                    // Stops before a 601st overlay is created.
                    if (overlays.Count >= 600)
                    {
                        break;
                    }
                    Mesh mesh = filter.sharedMesh;
                    if (raw)
                    {
                        try
                        {
                            // If projection throws, mesh is still the scenery's shared mesh while
                            // raw stays true, so the overlay uses rawTissue on the original mesh.
                            mesh = ProjectedTissueMesh.Build(mesh, renderer.transform);
                            projected.Add(mesh);
                        }
                        catch (Exception e)
                        {
                            Debug.LogWarning("Tissue projection fallback for " + renderer.name + ": " + e.Message);
                        }
                    }
                    GameObject overlay = new GameObject("PeakStalker_AirportFleshLayer");
                    overlays.Add(overlay);
                    // Same layer and a local identity transform under the source, so the overlay
                    // covers the mesh exactly and moves with it.
                    overlay.layer = renderer.gameObject.layer;
                    overlay.transform.SetParent(renderer.transform, false);
                    overlay.AddComponent<MeshFilter>().sharedMesh = mesh;
                    MeshRenderer overlayRenderer = overlay.AddComponent<MeshRenderer>();
                    // One slot per sub-mesh so every sub-mesh of the overlay is drawn.
                    Material[] materials = new Material[mesh.subMeshCount];
                    for (int i = 0; i < materials.Length; i++)
                    {
                        materials[i] = raw ? rawTissue : tissue;
                    }
                    overlayRenderer.sharedMaterials = materials;
                    overlayRenderer.shadowCastingMode = ShadowCastingMode.Off;
                    overlayRenderer.receiveShadows = true;
                }
                Debug.Log("Airport flesh: " + overlays.Count + " scenery overlays, original materials retained.");
            }
            catch
            {
                // Any failure undoes the partial capture and rethrows, leaving captured false.
                Restore();
                throw;
            }
        }

        internal void Apply(float progress, bool lightsOut, bool roomDecay)
        {
            if (captured)
            {
                // Progress is clamped to 0–1; without roomDecay both surfaces are driven to 0
                // rather than left at their last value.
                float amount = roomDecay ? Mathf.Clamp01(progress) : 0f;
                flesh.Apply(amount);
                visceral.Apply(amount);
            }
        }

        internal void ApplyLighting(float progress, bool lightsOut)
        {
            if (!captured)
            {
                return;
            }
            // dim reaches 1 at two thirds of progress, e.g. progress 0.4 gives SmoothStep of 0.6,
            // which is 0.648. With lightsOut false, dim is 0 and each lamp goes back to its saved
            // values.
            float dim = lightsOut ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(progress * 1.5f)) : 0f;
            foreach (Lamp lamp in lamps)
            {
                if (lamp.light)
                {
                    // At full dim a light keeps 65% of its saved intensity; its saved enabled
                    // state is reapplied on every call.
                    lamp.light.intensity = lamp.intensity * (1f - dim * 0.35f);
                    lamp.light.color = Color.Lerp(lamp.color, new Color(0.8f, 0.25f, 0.16f), dim);
                    lamp.light.enabled = lamp.enabled;
                }
            }
            // Ambient changes only while dim is above 0; Restore is what puts the saved ambient
            // back.
            if (lightsOut && dim > 0f)
            {
                // Flat mode makes ambientLight the ambient colour, so the red blend below shows.
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientIntensity = Mathf.Lerp(ambientIntensity, 0.4f, dim);
                RenderSettings.ambientLight = Color.Lerp(ambientLight, new Color(0.32f, 0.12f, 0.09f), dim);
                RenderSettings.reflectionIntensity = reflectionIntensity * (1f - dim * 0.4f);
            }
        }

        internal void Restore()
        {
            if (!captured)
            {
                return;
            }
            foreach (Lamp lamp in lamps)
            {
                if (lamp.light)
                {
                    lamp.light.intensity = lamp.intensity;
                    lamp.light.enabled = lamp.enabled;
                    lamp.light.color = lamp.color;
                }
            }
            foreach (GameObject overlay in overlays)
            {
                if (overlay)
                {
                    // Destroy takes effect at the end of the frame, so deactivating hides the
                    // overlay at once.
                    overlay.SetActive(false);
                    Object.Destroy(overlay);
                }
            }
            overlays.Clear();
            if (tissue)
            {
                Object.Destroy(tissue);
            }
            tissue = null;
            flesh.Restore();
            if (rawTissue)
            {
                Object.Destroy(rawTissue);
            }
            rawTissue = null;
            visceral.Restore();
            foreach (Mesh mesh in projected)
            {
                if (mesh)
                {
                    Object.Destroy(mesh);
                }
            }
            projected.Clear();
            RenderSettings.ambientIntensity = ambientIntensity;
            RenderSettings.ambientLight = ambientLight;
            RenderSettings.ambientMode = ambientMode;
            RenderSettings.reflectionIntensity = reflectionIntensity;
            RenderSettings.fog = fog;
            RenderSettings.fogDensity = fogDensity;
            RenderSettings.fogColor = fogColor;
            lamps.Clear();
            captured = false;
        }

        /// <summary>
        /// Snapshot of one light taken in Capture.
        /// </summary>
        private sealed class Lamp
        {
            internal Light light;
            internal float intensity;
            internal bool enabled;
            internal Color color;
        }
    }
}
