/*
 * Tints the view red for the airport event through a global URP Volume whose colour-adjustments
 * profile is faded in by weight. Capture builds the volume and works out whether the main camera
 * will show it at all. Apply sets the weight. DrawFallback, called from an IMGUI callback, paints
 * a dark red screen overlay instead when the volume cannot show. Restore destroys what Capture
 * made, and Capture calls it first, so capturing again replaces the grade rather than stacking a
 * second one.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace PeakStalker
{
    // Red post-processing grade for the airport event, with an IMGUI tint when the camera renders no volumes.
    internal sealed class AirportColorGrade
    {
        private GameObject root;
        private Volume volume;
        private VolumeProfile profile;
        private bool fallback;
        /// <summary>
        /// Last Apply value, kept for the fallback overlay even when no volume exists.
        /// </summary>
        private float level;

        internal void Capture()
        {
            Restore();
            root = new GameObject("PeakStalker_AirportRedGrade");
            volume = root.AddComponent<Volume>();
            volume.isGlobal = true;
            // The high priority lets these overrides win over other global volumes; weight 0 keeps
            // the grade invisible until Apply.
            volume.priority = 10000f;
            volume.weight = 0f;
            profile = ScriptableObject.CreateInstance<VolumeProfile>();
            // Passing true marks every parameter as overridden, so the values set below take
            // effect.
            ColorAdjustments adjustments = profile.Add<ColorAdjustments>(true);
            adjustments.colorFilter.value = new Color(1f, 0.55f, 0.45f);
            adjustments.postExposure.value = -0.65f;
            adjustments.saturation.value = -10f;
            adjustments.contrast.value = 4f;
            volume.sharedProfile = profile;
            Camera camera = Camera.main;
            UniversalAdditionalCameraData cameraData = camera ? camera.GetComponent<UniversalAdditionalCameraData>() : null;
            if (cameraData)
            {
                // Put the volume on the first layer the camera actually reads volumes from.
                int mask = cameraData.volumeLayerMask.value;
                // The lowest set bit wins, e.g. mask 0b1010 gives layer 1; a zero mask leaves the
                // object on its default layer.
                for (int layer = 0; layer < 32; layer++)
                {
                    if ((mask & (1 << layer)) != 0)
                    {
                        root.layer = layer;
                        break;
                    }
                }
            }
            // Even when a layer is found, disabled post-processing means the volume shows nothing,
            // so the overlay is used.
            fallback = !cameraData || !cameraData.renderPostProcessing || cameraData.volumeLayerMask.value == 0;
        }

        internal void Apply(float progress)
        {
            level = progress;
            if (volume)
            {
                volume.weight = progress;
            }
        }

        internal void DrawFallback()
        {
            if (!fallback || level <= 0f)
            {
                return;
            }
            Color previous = GUI.color;
            // Alpha is level × 0.22, e.g. 0.11 at level 0.5.
            GUI.color = new Color(0.11f, 0.005f, 0.004f, level * 0.22f);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = previous;
        }

        internal void Restore()
        {
            level = 0f;
            if (root)
            {
                Object.Destroy(root);
            }
            if (profile)
            {
                // Components added to the profile are separate objects, so they are destroyed
                // before the profile.
                foreach (VolumeComponent component in profile.components)
                {
                    if (component)
                    {
                        Object.Destroy(component);
                    }
                }
                Object.Destroy(profile);
            }
            root = null;
            volume = null;
            profile = null;
            fallback = false;
        }
    }
}
