using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GalbeZa
{
    /// Runtime inputs for the falloff curve: where the listener is and which
    /// side of the camera the source sits on.
    internal static class SevenSpatialAudio
    {
        internal const float Inaudible = 0.005f;

        /// Gains for a source heard with a listener: distance falloff multiplies
        /// both channels (silent at the cutoff), and a source off to one side
        /// shifts the mix toward its own side of the screen. The pan is computed
        /// in the camera's own frame -- not from world axes -- so the image tracks
        /// where the source actually is when the player looks around.
        internal static void Gains(Vector3 source, out float left, out float right)
        {
            left = right = 1f;
            Transform listener = null;
            Vector3 from;
            CharacterBody body;
            float pan;
            try
            {
                IReadOnlyList<CameraRigController> rigs = CameraRigController.readOnlyInstancesList;
                if (rigs != null)
                    foreach (CameraRigController rig in rigs)
                        if (rig && rig.sceneCam && rig.localUserViewer != null)
                        { listener = rig.sceneCam.transform; break; }
            }
            catch { }
            // Without a rig that has a local viewer, including when reading the rig list throws,
            // the main camera is the listener.
            if (!listener && Camera.main) listener = Camera.main.transform;
            // Distance is measured from the local player's body when there is one, else from the
            // camera. The pan always uses the camera.
            body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            if (body) from = body.corePosition;
            else if (listener) from = listener.position;
            else return;  // no listener yet: leave the raw sample untouched
            float distance = Vector3.Distance(from, source);
            pan = 0f;
            if (listener)
            {
                Vector3 local = listener.InverseTransformDirection(source - listener.position);
                // Pan is the sine of the horizontal bearing in camera space. A source 3 m right
                // and 4 m ahead gives 3/5 = 0.6.
                float across = Mathf.Sqrt(local.x * local.x + local.z * local.z);
                // Height is left out, so a source almost straight above or below (under 0.01
                // across) stays centred.
                if (across > 0.01f) pan = local.x / across;
            }
            SevenSpatialRules.Gains(distance, pan, out left, out right);
        }
    }

    internal static class SevenSpatialRules
    {
        /// The pan depth is modest: enough to tell which side the source is on,
        /// not enough to leave one ear starved.
        internal const float FullVolumeRadius = 10f;
        internal const float SilentRadius = 70f;
        internal const float PanDepth = 0.55f;

        /// Quadratic falloff from full volume at the full-volume radius to silence
        /// at the silent radius.
        internal static float Attenuation(float distance)
        {
            if (distance <= FullVolumeRadius) return 1f;
            // Example: at 40 m, t = 30/60 = 0.5 and the level is 0.25. At 70 m or beyond it is 0.
            float t = Mathf.Clamp01((distance - FullVolumeRadius) / (SilentRadius - FullVolumeRadius));
            return (1f - t) * (1f - t);
        }

        /// pan: -1 = the source is to the camera's left, +1 = to its right.
        internal static void Gains(float distance, float pan, out float left, out float right)
        {
            float level = Attenuation(distance);
            pan = Mathf.Clamp(pan, -1f, 1f);
            /// Depth grows with distance: centred within two metres, fully panned
            /// from eight metres on.
            pan *= Mathf.Clamp01((distance - 2f) / 6f);
            // Only the ear away from the source is cut. With pan 1, right stays at level and left
            // drops to 0.45 × level.
            left = level * (1f - PanDepth * Mathf.Max(0f, pan));
            right = level * (1f - PanDepth * Mathf.Max(0f, -pan));
        }
    }
}
