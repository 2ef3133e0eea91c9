/*
 * Creates a temporary effect object at a body's feet with three particle systems (dust, debris,
 * sparks) and a point light that flashes at the start. Begin builds it and tints it with the
 * body's skin; the slide state then feeds SetSpeed, which Update turns into emission rates, and
 * calls End, which stops emission and destroys the object a little later. The object follows the
 * feet until it ends or the body disappears.
 */
using RoR2;
using UnityEngine;

namespace GalbeZa;

/// <summary>
/// Slide effects at the feet: low dust, small debris, blue sparks, and a
/// brief flash when the slide starts.
/// </summary>
public sealed class SevenSlideEffects : MonoBehaviour
{
    /// <summary>
    /// Shared by every instance and created once, on the first Build; instances never destroy them.
    /// </summary>
    private static Material dustMaterial, debrisMaterial, sparkMaterial;
    private CharacterBody body;
    private ParticleSystem dust, debris, sparks;
    private Light flash;
    /// <summary>
    /// The starting factor of 2.4 gives full emission rates until the first SetSpeed call arrives.
    /// </summary>
    private float age, speedFactor = 2.4f;
    private bool ending;

    internal static SevenSlideEffects Begin(CharacterBody body)
    {
        if (!body) return null;
        var parent = new GameObject("SevenSlideEffects");
        var effects = parent.AddComponent<SevenSlideEffects>();
        // The recolorer is attached to this object alone, and only when the body's skin is above
        // zero.
        SevenSkinFx.Attach(parent, SevenSkins.SkinOf(body), 0f);
        effects.body = body; effects.transform.position = body.footPosition;
        effects.Build(); return effects;
    }

    private void Build()
    {
        if (!dustMaterial)
        {
            dustMaterial = SevenBallMaterials.Create("slide_dust.png", Color.white);
            debrisMaterial = SevenBallMaterials.Create("slide_debris.png", Color.white);
            // Sparks use SevenGunMaterials.Electric when it exists, else a material made from
            // ball_arc.png.
            sparkMaterial = SevenGunMaterials.Electric ? SevenGunMaterials.Electric : SevenBallMaterials.Create("ball_arc.png", Color.white);
        }
        dust = System("SlideDust", dustMaterial, 60, 0.55f, 0.9f, new Color(0.62f, 0.6f, 0.58f, 0.55f), new Color(0.7f, 0.68f, 0.66f, 0f));
        var d = dust.main; d.startSize = new ParticleSystem.MinMaxCurve(0.5f, 1.1f); d.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.2831855f);
        d.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.4f); d.gravityModifier = -0.05f;
        var dSize = dust.sizeOverLifetime; dSize.enabled = true; dSize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0.6f, 1, 1.6f));
        Shape(dust, 0.25f);

        debris = System("SlideDebris", debrisMaterial, 40, 0.4f, 0.7f, new Color(0.55f, 0.53f, 0.51f, 1f), new Color(0.45f, 0.44f, 0.43f, 0f));
        var dm = debris.main; dm.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.10f); dm.startSpeed = new ParticleSystem.MinMaxCurve(2.0f, 4.5f);
        dm.gravityModifier = 1.4f; dm.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.2831855f);
        var texture = debris.textureSheetAnimation; texture.enabled = true; texture.numTilesX = 8; texture.numTilesY = 8;
        // With frameOverTime at 0 and a random startFrame from 0 to 63, each debris particle holds
        // one random tile of the 8×8 sheet for its whole life.
        texture.animation = ParticleSystemAnimationType.WholeSheet; texture.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
        texture.startFrame = new ParticleSystem.MinMaxCurve(0f, 63f); texture.cycleCount = 1;
        Shape(debris, 0.15f);

        sparks = System("SlideSparks", sparkMaterial, 30, 0.08f, 0.14f, new Color(0.38f, 0.6f, 1f, 1f), new Color(0.35f, 0.53f, 0.93f, 0f));
        var sm = sparks.main; sm.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.5f); sm.startSpeed = 0f; sm.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.2831855f);
        Shape(sparks, 0.3f);

        // one immediate burst, then the emission rates keep it going
        debris.Emit(14); dust.Emit(6);
        // blue flash on the feet when the slide starts
        var lightObject = new GameObject("SlideStartLight"); lightObject.transform.SetParent(transform, false); lightObject.transform.localPosition = Vector3.up * 0.4f;
        flash = lightObject.AddComponent<Light>(); flash.type = LightType.Point; flash.color = new Color(0.33333334f, 0.6666667f, 0.9607843f); flash.range = 4f; flash.intensity = 3f;
    }

    private ParticleSystem System(string name, Material material, int max, float lifeMin, float lifeMax, Color start, Color end)
    {
        var host = new GameObject(name); host.transform.SetParent(transform, false);
        // The system is stopped and cleared before its main settings change, then started by Play
        // at the end of this method.
        var ps = host.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        // World simulation space leaves emitted particles where they spawned while the host
        // follows the feet, so they trail behind the slide.
        var main = ps.main; main.loop = true; main.playOnAwake = false; main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = max; main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax); main.startColor = start;
        // Emission starts at zero; Update sets the real rates each frame from speedFactor.
        var emission = ps.emission; emission.enabled = true; emission.rateOverTime = 0f;
        var over = ps.colorOverLifetime; over.enabled = true;
        var gradient = new Gradient();
        // Color over lifetime multiplies the start color, so the end key is end divided by start
        // per channel: dust red 0.7 / 0.62 ≈ 1.13 brings 0.62 to 0.7. Max(.01) avoids dividing by
        // a zero channel. Alpha always fades from 1 to 0.
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(end.r / Mathf.Max(.01f, start.r), end.g / Mathf.Max(.01f, start.g), end.b / Mathf.Max(.01f, start.b)), 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        over.color = gradient;
        var renderer = ps.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.Billboard; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
        ps.Play(); return ps;
    }

    private static void Shape(ParticleSystem ps, float radius)
    {
        var shape = ps.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Hemisphere; shape.radius = radius;
    }

    internal void SetSpeed(float factor) => speedFactor = factor;

    internal void End()
    {
        // Repeated calls do nothing. Stopping emission rather than the systems lets live particles
        // (at most 0.9 s long) finish before the 1.2 s destroy.
        if (ending) return; ending = true;
        if (dust) { var emission = dust.emission; emission.rateOverTime = 0f; }
        if (debris) { var emission = debris.emission; emission.rateOverTime = 0f; }
        if (sparks) { var emission = sparks.emission; emission.rateOverTime = 0f; }
        Destroy(gameObject, 1.2f);
    }

    private void Update()
    {
        age += Time.deltaTime;
        if (!ending && body) transform.position = body.footPosition;
        // If the body is destroyed mid-slide the effect ends itself, so it never stays frozen in
        // place.
        if (!ending && !body) { End(); return; }
        // Linear fade over 0.25 s: at age 0.1 the intensity is 3 × 0.6 = 1.8, and from 0.25 on it
        // stays 0.
        if (flash) flash.intensity = Mathf.Max(0f, 3f * (1f - age / 0.25f));
        // After End the rates stay at zero, because this return skips the rate update below.
        if (ending) return;
        // Factor 1 maps to t = 0 and 2.4 or more to t = 1; a factor of 1.7 gives t = 0.5, so dust
        // 29, debris 13 and sparks 28 per second.
        float t = Mathf.Clamp01((speedFactor - 1f) / 1.4f);
        var du = dust.emission; du.rateOverTime = 10f + 38f * t;
        var de = debris.emission; de.rateOverTime = 4f + 18f * t;
        var sp = sparks.emission; sp.rateOverTime = 18f + 20f * t;
    }
}
