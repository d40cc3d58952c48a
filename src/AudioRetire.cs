/*
 * Lets a sound finish fading after its owner is gone. Fade detaches the root, keeps it across
 * scene loads, attaches this component and records each child source's volume. Update lowers those
 * volumes along a SmoothStep curve and then destroys the root, and OnDestroy destroys the clips
 * handed over.
 */
using UnityEngine;

namespace PeakStalker
{
    // Fades out every audio source under a detached root, then destroys it together with the clips it owns.
    public sealed class AudioRetire : MonoBehaviour
    {
        private AudioSource[] sources;
        private float[] volumes;
        private AudioClip[] clips;
        private float started;
        private float duration;

        internal static void Fade(GameObject root, float seconds, params AudioClip[] owned)
        {
            if (!root)
            {
                return;
            }
            // Detaching and keeping the root across loads stops a destroyed parent or a scene
            // change from cutting the fade short.
            root.transform.SetParent(null, true);
            Object.DontDestroyOnLoad(root);
            AudioRetire retire = root.AddComponent<AudioRetire>();
            retire.sources = root.GetComponentsInChildren<AudioSource>();
            retire.volumes = new float[retire.sources.Length];
            for (int i = 0; i < retire.sources.Length; i++)
            {
                retire.volumes[i] = retire.sources[i].volume;
            }
            retire.clips = owned;
            // Unscaled time keeps the fade running while Time.timeScale is 0.
            retire.started = Time.unscaledTime;
            // The 0.1 s floor keeps Update from dividing by zero.
            retire.duration = Mathf.Max(0.1f, seconds);
        }

        private void Update()
        {
            float progress = Mathf.Clamp01((Time.unscaledTime - started) / duration);
            // e.g. halfway through, progress 0.5 gives gain 0.5; gain reaches 0 when progress hits
            // 1.
            float gain = 1f - Mathf.SmoothStep(0f, 1f, progress);
            for (int i = 0; i < sources.Length; i++)
            {
                if (sources[i])
                {
                    sources[i].volume = volumes[i] * gain;
                }
            }
            if (progress >= 1f)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Runs however the object is destroyed, so the owned clips go with it.
        /// </summary>
        private void OnDestroy()
        {
            if (clips != null)
            {
                foreach (AudioClip owned in clips)
                {
                    if (owned)
                    {
                        Destroy(owned);
                    }
                }
            }
        }
    }
}
