/*
 * Plays a looping non-positional heartbeat during the airport event, scaled by a configurable
 * volume. Initialize must run before Apply, which multiplies the config value by the level. Begin
 * replaces any earlier source with a new, silent one under the given transform. Restore hands the
 * source to AudioRetire for a 2.5 s fade that also disposes of the clip.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace PeakStalker
{
    // Looping heartbeat ambience during the airport event.
    internal sealed class AirportSoundscape
    {
        private ConfigEntry<float> volume;
        private GameObject root;
        private AudioSource source;
        private AudioClip clip;

        internal void Initialize(ConfigFile config)
        {
            volume = config.Bind(
                "Audio",
                "AirportAmbienceVolume",
                0.38f,
                new ConfigDescription("Supplied heartbeat ambience during the airport event.", new AcceptableValueRange<float>(0f, 1f)));
        }

        internal void Begin(Transform parent)
        {
            Restore();
            root = new GameObject("PeakStalker_AirportAmbience");
            root.transform.SetParent(parent, false);
            source = root.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            // spatialBlend 0 makes the source fully 2D, so loudness does not depend on listener
            // position.
            source.spatialBlend = 0f;
            source.priority = 48;
            clip = HorrorAudio.Clip(HorrorAudio.Ambience(), "Supplied airport heartbeat ambience");
            source.clip = clip;
            // It starts playing at zero volume so Apply only has to change the volume.
            source.volume = 0f;
            source.Play();
        }

        internal void Apply(float level)
        {
            if (source)
            {
                // e.g. config 0.38 at level 0.5 gives 0.19.
                source.volume = volume.Value * level;
            }
        }

        internal void Restore()
        {
            // Without a root the clip has no fade to wait for and is destroyed here.
            if (root)
            {
                AudioRetire.Fade(root, 2.5f, clip);
            }
            else if (clip)
            {
                Object.Destroy(clip);
            }
            root = null;
            source = null;
            clip = null;
        }
    }
}
