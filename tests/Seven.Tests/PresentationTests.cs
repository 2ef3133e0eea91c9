/*
 * Checks what Seven looks and sounds like in a running game: its renderers and bones, the animated
 * pelvis and aim, the ragdoll on death, and the colour and cleanup of each effect. It also checks
 * the character-select display's pose and bolts, and how sounds are counted, panned and capped.
 * Sound is measured by pointing an environment variable at a temp file for the length of an action
 * and counting the bytes that land in it, in units of Pcm. Colour is measured by the hue of each
 * light, vertex and particle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using GalbeZa;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Seven.Tests;

/// <summary>Seven's presentation: model and animation, effects, the character-select display and sound.</summary>
[Collection("Game")]
public class PresentationTests
{
    /// <summary>Each placeholder WAV holds 441 mono samples, which reach the device as 16-bit stereo.</summary>
    const long Pcm = 441 * 4;
    /// <summary>
    /// This is the hue, as Game.Hue returns it, that every coloured part of an effect must match to
    /// two decimal places.
    /// </summary>
    const float Violet = 0.76f;

    /// <summary>
    /// Binds the C library's setenv directly, so the call only works where a library named libc can
    /// be loaded.
    /// </summary>
    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

    /// <summary>The bytes the audio device stand-in receives while the action runs.</summary>
    static long Written(Action action)
    {
        // Each call gets its own new temp file, so its length counts only what this action wrote.
        var file = Path.GetTempFileName();
        setenv("WAVEOUT_FILE", file, 1);
        // The reset sits in a finally so the variable never outlives this call, even when the
        // action throws.
        try { action(); }
        finally { setenv("WAVEOUT_FILE", "", 1); }
        // The length is in bytes, so 2 * Pcm means two clips were played.
        long length = new FileInfo(file).Length;
        File.Delete(file);
        return length;
    }

    /// <summary>
    /// The animator is searched for under the model transform, not the body root.
    /// </summary>
    static GalbeZaelAnimator Animator(CharacterBody body) => body.modelLocator.modelTransform.GetComponentInChildren<GalbeZaelAnimator>();
    /// <summary>
    /// Single fails when a bone name is missing or appears more than once.
    /// </summary>
    static Transform Node(GalbeZaelAnimator animator, string name) => animator.nodes.Single(n => n.name == name);

    /// <summary>Every light and vertex colour of the effect has taken the skin's hue.</summary>
    static void AssertViolet(Component effect)
    {
        // Unity's bool conversion fails both a null effect and a destroyed one.
        Assert.True(effect, "effect missing");
        var colours = effect.GetComponentsInChildren<Light>().Select(l => l.color)
            .Concat(effect.GetComponentsInChildren<MeshFilter>().SelectMany(m => m.sharedMesh.colors)).ToArray();
        // Without this check, an effect with no lights and no vertex colours would pass vacuously.
        Assert.NotEmpty(colours);
        Assert.All(colours, c => Assert.Equal(Violet, Game.Hue(c), 2));
    }

    [Fact]
    public void ModelShowsSevensPartsAndTheAnimatorFollowsMovementCastsAndAim()
    {
        var body = Game.PlaySeven();
        var model = body.modelLocator.modelTransform;
        var characterModel = model.GetComponent<CharacterModel>();
        // Only Seven's two renderers count as base renderers; the inherited mesh is still there
        // but disabled.
        Assert.Equal(new[] { "Seven_body", "Seven_headgear_hood" }, characterModel.baseRendererInfos.Select(r => r.renderer.name));
        Assert.False(model.GetComponentsInChildren<Renderer>().Single(r => r.name == "mdlCommandoMesh").enabled);
        var animator = Animator(body);
        var locator = model.GetComponent<ChildLocator>();
        // The animator's muzzle is the same transform the child locator returns, so shots and
        // effects share one origin.
        Assert.Same(animator.muzzle, locator.FindChild("SevenMuzzle"));
        // Item displays hang from the animated bones; the tall head rule from the top of the hood.
        Assert.Equal(new[] { "SevenItem_HatTop", "SevenItem_Chest", "SevenItem_HandR" },
            characterModel.itemDisplayRuleSet.keyAssetRuleGroups.SelectMany(g => g.displayRuleGroup.rules).Select(r => r.childName));
        Assert.Same(Node(animator, "spine_2"), locator.FindChild("SevenItem_Chest").parent);

        // Idle has no pelvis track; the run clips lift it to 0.98 and the ground dash lowers it to 0.85.
        var pelvis = Node(animator, "pelvis");
        // Standing still, the pelvis sits at 0.95, to three decimals.
        Assert.Equal(0.95f, pelvis.localPosition.y, 3);
        Input.Hold(KeyCode.W);
        Engine.Seconds(0.4f);
        Assert.True(pelvis.localPosition.y > 0.96f, "run " + pelvis.localPosition.y);
        Input.Release(KeyCode.W);
        Game.Tap(KeyCode.LeftShift);
        Engine.Seconds(0.2f);
        Assert.True(pelvis.localPosition.y < 0.92f, "dash " + pelvis.localPosition.y);

        // Aimed to the right and upward: the body turns to the aim, the spine raises the barrel.
        var aim = new Vector3(1f, 0.5f, 0f).normalized;
        // The aim is set directly on the camera rig rather than by moving the mouse.
        LocalUserManager.GetFirstLocalUser().cameraRigController.aimDirection = aim;
        Engine.Seconds(1f);
        // Facing follows only the horizontal part of the aim: right, within 1 degree.
        Assert.True(Vector3.Angle(Vector3.right, body.transform.forward) < 1f);
        // The barrel's back axis follows the full aim, including its upward part.
        Assert.True(Vector3.Angle(aim, animator.barrelBase.TransformDirection(Vector3.back)) < 1f);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void DeathTurnsTheModelIntoARagdollAndPlaysTheScreamAndStinger()
    {
        var body = Game.PlaySeven();
        var animator = Animator(body);
        Input.Hold(KeyCode.W);
        Engine.Seconds(0.5f);
        // The velocity is taken while running, to check that the ragdoll inherits it.
        var velocity = body.characterMotor.velocity;
        // The death happens inside Written so the bytes of its sounds are counted.
        long written = Written(() => { body.healthComponent.Suicide(); Engine.Frames(2); });
        Input.Release(KeyCode.W);
        var parts = animator.nodes.Select(n => n.GetComponent<Rigidbody>()).Where(r => r).ToArray();
        // Eleven bones get rigidbodies, and each starts with the body's running velocity.
        Assert.Equal(11, parts.Length);
        Assert.All(parts, r => Assert.Equal(velocity, r.velocity));
        // The spine joint hangs from the pelvis rigidbody, which keeps the ragdoll in one piece.
        Assert.Same(Node(animator, "pelvis").GetComponent<Rigidbody>(), Node(animator, "spine_2").GetComponent<CharacterJoint>().connectedBody);
        Assert.NotNull(GameObject.Find("SevenDeathStinger"));
        // Two clips' worth of bytes: the scream and the stinger.
        Assert.Equal(2 * Pcm, written);
    }

    [Fact]
    public void EffectsStartAtTheirSourcesTakeTheSkinsColourAndEnd()
    {
        // Utility variant 2, the slide, is needed for the slide effect checked further down.
        var body = Game.PlaySeven(1, new Dictionary<string, int> { ["UTILITY"] = 2 });
        var muzzle = Animator(body).muzzle;
        Input.Press(KeyCode.Mouse0);
        Engine.Frames(2);
        var tracer = Object.FindObjectOfType<SevenBarrelTracer>().GetComponent<LineRenderer>();
        // The tracer's first point is exactly the muzzle position.
        Assert.Equal(muzzle.position, tracer.GetPosition(0));
        var flash = new ParticleSystem.Particle[8];
        // GetParticles copies at most eight live particles and returns how many it copied, so only
        // that many entries are checked.
        int puffs = muzzle.GetComponentInChildren<ParticleSystem>().GetParticles(flash, 8);
        Assert.True(puffs > 0);
        Assert.All(flash.Take(puffs), p => Assert.Equal(Violet, Game.Hue(p.startColor), 2));

        Game.Tap(KeyCode.Mouse1);
        AssertViolet(Object.FindObjectOfType<SevenBallVisual>());
        // Five seconds let the ball run its course before the storm starts.
        Engine.Seconds(5f);
        Input.Hold(KeyCode.R);
        Engine.Seconds(0.2f);
        AssertViolet(Object.FindObjectOfType<SevenStormVisual>());
        // The shockwave halo lies on the ground apart from the cloud, but is the cloud's all the same.
        AssertViolet(GameObject.Find("SevenStormHalo").transform);
        // Releasing and then tapping the key ends the storm, because a key held from the storm's
        // start does not cancel it.
        Input.Release(KeyCode.R);
        Engine.Frames(2);
        Game.Tap(KeyCode.R);
        // Moving forward first and then holding shift starts the slide.
        Input.Hold(KeyCode.W);
        Engine.Frames(3);
        Input.Hold(KeyCode.LeftShift);
        Engine.Seconds(0.2f);
        AssertViolet(Object.FindObjectOfType<SevenSlideEffects>());
        Input.ReleaseAll();
        Engine.Seconds(1f);
        // The second tap, made in the air, is the one that brings the air jump effect.
        Game.Tap(KeyCode.Space);
        Engine.Seconds(0.2f);
        Game.Tap(KeyCode.Space);
        AssertViolet(Object.FindObjectOfType<SevenAirJumpEffect>());

        // After two seconds every effect has had time to end. FindObjectsOfTypeAll also returns
        // inactive objects, so leftovers that were hidden rather than destroyed fail the check
        // below.
        Engine.Seconds(2f);
        // Inactive parts too: the ball's ground decal and the storm's sparks live outside their effect.
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Transform>(), t => !t.IsChildOf(body.transform)
            && (t.name.StartsWith("SevenBall") || t.name.StartsWith("SevenStorm") || t.GetComponent<SevenBarrelTracer>()
                || t.GetComponent<SevenSlideEffects>() || t.GetComponent<SevenAirJumpEffect>()));
        // No flash particles are left alive at the muzzle.
        Assert.Equal(0, muzzle.GetComponentInChildren<ParticleSystem>().particleCount);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void TheCharacterSelectDisplayFacesTheCameraWithLightningAndASelectionLine()
    {
        // The run is ended so the display is checked outside a game.
        Run.End();
        var camera = new GameObject("LobbyCamera").AddComponent<Camera>();
        // The camera sits on the +x side, and the display must turn to face it.
        camera.transform.position = new Vector3(4f, 1.5f, 0f);
        var prefab = SurvivorCatalog.allSurvivorDefs.Single(s => s.bodyPrefab == Game.SevenPrefab).displayPrefab;
        GameObject display = null;
        // Creating the display plays exactly one clip.
        Assert.Equal(Pcm, Written(() => { display = Object.Instantiate(prefab); Engine.Frames(2); }));
        var animator = display.GetComponentInChildren<GalbeZaelAnimator>();
        var characterModel = display.GetComponentInChildren<CharacterModel>();
        Assert.Equal(new[] { "Seven_body", "Seven_headgear_hood" }, characterModel.baseRendererInfos.Select(r => r.renderer.name));
        Assert.Contains(characterModel.itemDisplayRuleSet.keyAssetRuleGroups.SelectMany(g => g.displayRuleGroup.rules), r => r.childName == "SevenItem_Chest");
        Transform ankle = Node(animator, "ankle_L"), toe = Node(animator, "ball_end_L");
        // The left foot, from ankle to toe and seen from above, points along +x toward the camera,
        // within 1 degree.
        Assert.True(Vector3.Angle(Vector3.right, Vector3.ProjectOnPlane(toe.position - ankle.position, Vector3.up)) < 1f);
        // The lower toe rests 0.015 above the floor, to three decimals.
        Assert.Equal(0.015f, Mathf.Min(toe.position.y, Node(animator, "ball_end_R").position.y), 3);

        // Bolts strike from the hands and spine to the floor around the display, then go out.
        LineRenderer bolt = null;
        // Bolts come at intervals, so frames are stepped, up to 120 of them, until an enabled core
        // bolt appears.
        for (int i = 0; i < 120 && !bolt; i++)
        {
            Engine.Frame();
            bolt = display.GetComponentsInChildren<LineRenderer>().FirstOrDefault(l => l.enabled && l.name.StartsWith("SelectBoltCore"));
        }
        Assert.NotNull(bolt);
        // The bolt starts on one of the model's bones, within 0.01.
        Assert.True(animator.nodes.Min(n => Vector3.Distance(n.position, bolt.GetPosition(0))) < 0.01f);
        var end = bolt.GetPosition(bolt.positionCount - 1);
        // It ends on the floor between 0.45 and 1.5 from the display's vertical axis.
        Assert.InRange(new Vector2(end.x, end.z).magnitude, 0.45f, 1.5f);
        Engine.Seconds(0.3f);
        // After 0.3 s that bolt is either out or has struck somewhere else.
        Assert.False(bolt.enabled && bolt.GetPosition(bolt.positionCount - 1) == end);

        // A second display within two seconds, as a screen transition makes, stays quiet.
        Assert.Equal(0, Written(() => { Object.Destroy(Object.Instantiate(prefab)); Engine.Frames(2); }));
        // The copy above was destroyed at once, as a short-lived display would be; these lines
        // then clean up the display and camera.
        Object.Destroy(display);
        Object.Destroy(camera.gameObject);
        Engine.Frame();
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void SoundsReachTheDeviceAndALoopStreamsUntilItsObjectGoes()
    {
        Game.PlaySeven();
        // A burst writes three clips' worth of bytes, one per round.
        Assert.Equal(3 * Pcm, Written(() => { Game.Tap(KeyCode.Mouse0); Engine.Seconds(0.5f); }));
        // The Lightning Ball hums for as long as it flies.
        Game.Tap(KeyCode.Mouse1);
        // One clip's bytes are counted at the start, then 120 ms of wall-clock time and a frame
        // pass; any bytes written show the ball's loop is still streaming.
        Assert.True(Written(() => { Thread.Sleep(120); Engine.Frame(); }) > 0);
        Engine.Seconds(5f);
        Assert.Empty(Object.FindObjectsOfType<SevenLightningBall>());
        // With the ball gone, its loop writes nothing.
        Assert.Equal(0, Written(() => { Thread.Sleep(120); Engine.Frame(); }));
    }

    [Fact]
    public void SoundsPanAndFadeWithDistanceAndAtMostTwelvePlayAtOnce()
    {
        var body = Game.PlaySeven();
        var camera = LocalUserManager.GetFirstLocalUser().cameraRigController.sceneCam.transform;
        // A point 20 units to the camera's right is louder in the right channel, and quieter than
        // full volume in both.
        SevenSpatialAudio.Gains(body.corePosition + camera.right * 20f, out float left, out float right);
        Assert.True(left < right && right < 1f, left + " " + right);

        // Out of earshot a one-shot is skipped, but a loop starts, to be heard once it comes near.
        var far = new GameObject("FarSpeaker");
        // At 80 units ahead, a one-shot returns null and takes no voice.
        far.transform.position = body.corePosition + Vector3.forward * 80f;
        Assert.Null(SevenAssets.Play("gun", far));
        var loops = new List<SevenAudioPlayback>();
        // Loops are started from the current voice count up to twelve, so the cap is filled
        // exactly.
        for (int i = SevenAudioPlayback.ActiveVoices; i < 12; i++) loops.Add(SevenAssets.Play("storm_loop", far, true));
        Assert.All(loops, Assert.NotNull);
        // The thirteenth sound is refused even though it is close by.
        Assert.Null(SevenAssets.Play("gun", body.gameObject));
        // Destroying one loop frees its voice after a frame.
        Object.Destroy(loops[0]);
        Engine.Frame();
        Assert.NotNull(SevenAssets.Play("gun", body.gameObject));
        // The far object is removed so its loops stop and no voices carry into later tests.
        Object.Destroy(far);
        Engine.Frame();
    }
}
