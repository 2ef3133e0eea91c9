/*
 * Emits hand-placed muzzle particles on demand. On first use, once SevenGunMaterials has both
 * materials, Fire creates two child particle systems. Each shot then emits two gas puffs and one
 * spark. Their lifetime comes from SevenShotTiming.FlashLifetime of the gap between shots. The
 * systems never emit on their own; they are left playing only so that Emit calls simulate and
 * fade.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace GalbeZa
{
    /// Puffs of gas and a spark at the muzzle for each shot, lasting as long as
    /// the gap to the next one allows.
    public sealed class SevenMuzzleFlash : MonoBehaviour
    {
        ParticleSystem gas;
        ParticleSystem electric;

        ParticleSystem Create(string name, Material mat)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(transform, false);
            ParticleSystem system = holder.AddComponent<ParticleSystem>();
            // Stopped and cleared before configuring; Play is called again at the end.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = system.main;
            main.loop = true;
            main.playOnAwake = false;
            // Local space keeps the particles attached to the moving muzzle.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 24;
            main.startSpeed = 0f;

            ParticleSystem.EmissionModule emission = system.emission;
            // With emission and shape off, only Emit calls spawn particles, and each appears
            // exactly at its emit position.
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = false;

            /// Particles fade out over their life.
            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = system.colorOverLifetime;
            colorOverLifetime.enabled = true;
            Gradient fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            colorOverLifetime.color = fade;

            ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = mat;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            system.Play();
            return system;
        }

        internal void Fire(float shotGap)
        {
            // The materials load asynchronously. Until then Fire does nothing, and no systems are
            // created.
            if (!SevenGunMaterials.Gas || !SevenGunMaterials.Electric) return;
            if (!gas)
            {
                gas = Create("SevenMuzzleGas", SevenGunMaterials.Gas);
                electric = Create("SevenMuzzleElectric", SevenGunMaterials.Electric);
            }
            ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams
            {
                position = Vector3.zero,
                velocity = Vector3.back * 2f,
                startLifetime = SevenShotTiming.FlashLifetime(shotGap),
                startSize = 0.45f,
                startColor = new Color(1f, 0.58f, 0.16f, 0.9f),
                rotation = Random.Range(0f, 360f)
            };
            // The two gas puffs drift backward from the muzzle at 2 units per second in local
            // space.
            gas.Emit(emit, 2);

            // The spark reuses the same parameters, so it shares the gas lifetime; only velocity,
            // size, colour and rotation change.
            emit.velocity = Vector3.zero;
            emit.startSize = 0.5f;
            emit.startColor = new Color(1f, 0.8f, 0.45f, 1f);
            emit.rotation = Random.Range(0f, 360f);
            electric.Emit(emit, 1);
        }
    }
}
