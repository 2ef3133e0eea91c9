/*
 * Wraps one NativeAudio voice in a component. Begin creates the voice and adds it to a live-voice
 * count shared by all instances. Update feeds the voice each frame with per-channel gains, which
 * come from SevenSpatialAudio.Gains when the sound is spatial and are scaled by Gain. The
 * component destroys itself when the voice reports it has finished or when any call throws.
 * Release disposes the voice and takes it off the count.
 */
using System;
using UnityEngine;

namespace GalbeZa
{
    /// Owns one playing Seven sound and releases it when it ends or is destroyed.
    public sealed class SevenAudioPlayback : MonoBehaviour
    {
        /// <summary>
        /// Voices created and not yet released, across all instances.
        /// </summary>
        internal static int ActiveVoices;
        NativeAudio playback;
        bool counted;
        /// When set, distance and left/right gains are worked out every frame so
        /// the sound is heard where its object is.
        bool spatial;

        internal float Gain = 1f;

        internal void Begin(SevenAssets.Sound sound, float volume, bool loop, bool spatial,
            float left, float right)
        {
            this.spatial = spatial;
            try
            {
                playback = new NativeAudio(sound.pcm, sound.channels, sound.rate, volume, loop,
                    left, right);
                // The count changes only after the constructor succeeds, so a throwing constructor
                // never adds to it.
                ActiveVoices++;
                counted = true;
            }
            catch (Exception exception)
            {
                SevenAssets.Log.LogError(exception.Message);
                // This removes the component only, not its GameObject.
                Destroy(this);
            }
        }

        void Update()
        {
            // Playback is null before Begin and after Release, so Update does nothing then.
            if (playback == null) return;
            if (playback.Finished)
            {
                Destroy(this);
                return;
            }
            float distanceRight = 1f;
            float distanceLeft = 1f;
            if (spatial)
                SevenSpatialAudio.Gains(transform.position, out distanceLeft, out distanceRight);
            try
            {
                playback.Pump(distanceLeft * Gain, distanceRight * Gain);
            }
            catch (Exception exception)
            {
                SevenAssets.Log.LogError(exception.Message);
                Destroy(this);
            }
        }

        void OnDisable() => Release();
        void OnDestroy() => Release();

        void Release()
        {
            playback?.Dispose();
            playback = null;
            // Release runs from both OnDisable and OnDestroy; this flag keeps the count from
            // dropping twice for one voice.
            if (!counted) return;
            ActiveVoices--;
            counted = false;
        }
    }
}
