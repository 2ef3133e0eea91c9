/*
 * Drives a character's visual skeleton by hand each frame from the clip data in
 * GalbeZaelData.Instance, without a Unity Animator. Drive runs at most once per frame, from either
 * DriveAll or LateUpdate, and initializes lazily. Animate then picks a clip from locomotion state
 * (idle, four directional runs, ground jump, detected air jump) or from a forced clip set by Cast,
 * samples it into pose buffers, and cross-fades from the skeleton's current pose. It also adds
 * recoil and spine aim, and fires the queued shot effects. Cast, EndCast and Shoot find the
 * animator from a game object and change its forced-clip and recoil timers. On character select
 * the model holds a fixed pose turned toward the camera, and once a bound body dies or disappears
 * the skeleton is handed to a ragdoll a single time and animation stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using RoR2;
using UnityEngine;

namespace GalbeZa
{
    /// <summary>
    /// An execution order of 100 makes Unity call this component's LateUpdate after components with
    /// lower order values in the same frame.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class GalbeZaelAnimator : MonoBehaviour
    {
        /// <summary>
        /// Skeleton transforms indexed in step with GalbeZaelData.Instance.nodes; Animate and
        /// Sample use the same index in both arrays, so their order must match and the data array
        /// must be at least as long.
        /// </summary>
        public Transform[] nodes;
        /// <summary>
        /// Point used for barrel geometry in AlignAim and where tracers and the flash start;
        /// without it AlignAim does nothing and dequeued shots fire no effects.
        /// </summary>
        public Transform muzzle;
        /// <summary>
        /// Its local back axis is taken as the barrel direction in AlignAim.
        /// </summary>
        public Transform barrelBase;
        /// <summary>
        /// Explicit body binding, preferred by Start over lookups in the parents.
        /// </summary>
        public CharacterBody ownerBody;
        /// <summary>
        /// Renderers that Animate switches off every frame, so they stay hidden even if something
        /// re-enables them.
        /// </summary>
        public Renderer[] hiddenRenderers;
        public bool selectionDisplay;
        /// <summary>
        /// Registry walked by DriveAll; Awake adds, OnDestroy removes, and destroyed entries are
        /// pruned before each walk.
        /// </summary>
        private static readonly HashSet<GalbeZaelAnimator> all = new HashSet<GalbeZaelAnimator>();
        /// <summary>
        /// Cross-fade length, recomputed on every clip change.
        /// </summary>
        private float animationBlendDuration = 0.14f;
        /// <summary>
        /// Negative infinity means no post-dash ramp: (now − −∞) / 0.26 is infinite and SmoothStep
        /// clamps it to 1.
        /// </summary>
        private float dodgeRecoveryStarted = float.NegativeInfinity;
        /// <summary>
        /// Accumulated yaw of the selection model, kept within ±150 degrees.
        /// </summary>
        private float facingYaw;
        /// <summary>
        /// Index of "spine_1" in the data nodes, carrying recoil, sway and aim; −1 turns all three
        /// off.
        /// </summary>
        private int recoilSpine = -1;
        /// <summary>
        /// Pending shots, drained completely on the next Animate.
        /// </summary>
        private readonly Queue<Shot> shots = new Queue<Shot>();
        private float recoilDuration = 0.22f;
        /// <summary>
        /// Captured once and shared by PoseForSelection and EaseTurning, whichever runs first.
        /// </summary>
        private Quaternion baseRotation;
        private bool baseRotationSet;
        private bool selectSettled;
        /// <summary>
        /// Frame guard that lets DriveAll and LateUpdate both call Drive without posing twice.
        /// </summary>
        private int lastDrivenFrame = -1;
        private float airJumpStarted = float.NegativeInfinity;
        /// <summary>
        /// (time, vertical speed) samples used only for remote air-jump detection; cleared on
        /// landing and after each detection.
        /// </summary>
        private readonly Queue<Vector2> recentVertical = new Queue<Vector2>();
        private CharacterBody body;
        private string playing;
        /// <summary>
        /// started times a looping forced clip, blendStarted the cross-fade, and shootUntil the end
        /// of the current recoil.
        /// </summary>
        private float started, blendStarted, shootUntil;
        /// <summary>
        /// Normalized position in the locomotion clip (0 to 1), kept across run-direction switches
        /// and while a forced clip plays.
        /// </summary>
        private float locomotionPhase;
        private string lastLocomotion;
        /// <summary>
        /// pose* receive this frame's sampled target pose; blend* hold the skeleton as it was when
        /// the clip last changed.
        /// </summary>
        private Vector3[] posePositions, poseScales, blendPositions, blendScales;
        private Quaternion[] poseRotations, blendRotations;
        /// <summary>
        /// Forced clip name and end time, set by Cast and cleared early by EndCast or Shoot.
        /// </summary>
        internal string forced;
        internal float forcedUntil;
        /// <summary>
        /// forcedDuration is floored at 0.01 s by Cast so it can be divided by.
        /// </summary>
        private float forcedStarted, forcedDuration;
        private bool reportedDash;
        /// <summary>
        /// hasPose permits aiming once an unaimed spine exists; aimApplied tells RestoreAim there
        /// is an aim rotation to undo.
        /// </summary>
        private bool hasPose, aimApplied;
        /// <summary>
        /// Spine rotation before aiming, written after each pose and restored before the next one.
        /// </summary>
        private Quaternion unAimedSpine;
        private SevenMuzzleFlash flash;
        private bool initialized;
        private bool reportedRunning, posedOnce;
        /// <summary>
        /// Last logged error text, so a repeating error is logged once instead of every frame.
        /// </summary>
        private string lastError;
        private Vector3 lastBodyPosition;
        private Vector3 estimatedVelocity;
        private bool hasLastBodyPosition;
        /// <summary>
        /// Seconds spent airborne, counted after each jump check so the check sees earlier frames
        /// only.
        /// </summary>
        private float airborneTime;
        private int lastJumpCount;
        private bool wasAirborne;
        /// <summary>
        /// Set when an air jump is detected; Animate consumes it the same frame to restart the air
        /// clip from zero.
        /// </summary>
        private bool restartAirJump;
        /// <summary>
        /// The jump_air lookup runs once; if the clip is absent airJumpClip stays null and jump_air
        /// is never requested.
        /// </summary>
        private bool airJumpLookedUp;
        private GalbeZaelData.Clip airJumpClip;

        /// <summary>
        /// A shot's aim point and the gap value handed to the muzzle flash.
        /// </summary>
        private struct Shot { internal Vector3 target; internal float gap; }
        internal void QueueShot(Vector3 target, float gap)
        {
            // At most eight shots wait in the queue; later ones are dropped until Animate drains
            // it.
            if (shots.Count < 8)
            {
                shots.Enqueue(new Shot { target = target, gap = gap });
            }
        }

        private void Awake() { all.Add(this); }
        private void OnDestroy() { all.Remove(this); }
        /// <summary>
        /// Current run direction, starting north; RunClip uses it for hysteresis.
        /// </summary>
        private string runClip = "weapon_run_n";

        // Drive every active animator once per frame; LateUpdate covers any
        // animator that has not been driven yet this frame.
        internal static void DriveAll()
        {
            // Unity's bool conversion is false for destroyed components, so this removes animators
            // destroyed without OnDestroy running first.
            all.RemoveWhere(x => !x);
            foreach (GalbeZaelAnimator animator in all)
            {
                if (animator.gameObject.activeInHierarchy)
                {
                    animator.Drive();
                }
            }
        }

        private void LateUpdate()
        {
            Drive();
        }

        private void Drive()
        {
            // A second call in the same frame returns here, so the order of DriveAll and
            // LateUpdate does not matter.
            if (lastDrivenFrame == Time.frameCount)
            {
                return;
            }

            lastDrivenFrame = Time.frameCount;
            // Exceptions are caught so one bad frame does not disable the component; the next
            // frame tries again.
            try
            {
                if (!initialized)
                {
                    // Called here because Drive can run before Unity's own Start; the initialized
                    // flag turns the later engine call into a no-op.
                    Start();
                }
                Animate();
                // Logged once, after the first frame that actually wrote a pose.
                if (!reportedRunning && posedOnce)
                {
                    reportedRunning = true;
                    SevenAssets.Log.LogInfo("Seven animation running on " + (body ? body.name : (selectionDisplay ? "character select" : "no body")) + (body && body.characterMotor ? " (local control=" + body.characterMotor.hasEffectiveAuthority + ")" : "") + ".");
                }
            }
            catch (Exception e)
            {
                if (lastError != e.Message)
                {
                    lastError = e.Message;
                    SevenAssets.Log.LogError("Seven animation error: " + e);
                }
            }
        }

        private void Start()
        {
            if (initialized)
            {
                return;
            }
            initialized = true;
            CharacterModel model = GetComponentInParent<CharacterModel>();
            // The body comes from ownerBody, then the parent CharacterModel's body, then any
            // parent CharacterBody.
            body = ownerBody ? ownerBody : model && model.body ? model.body : GetComponentInParent<CharacterBody>();
            int count = nodes.Length;
            // Only an animator that found a body at start-up can later treat the loss of that body
            // as death.
            hadBody = body;
            posePositions = new Vector3[count];
            poseScales = new Vector3[count];
            poseRotations = new Quaternion[count];
            blendPositions = new Vector3[count];
            blendScales = new Vector3[count];
            blendRotations = new Quaternion[count];
            GalbeZaelData data = GalbeZaelData.Instance;
            // The recoil spine index is looked up in the data nodes, which share indexing with
            // nodes.
            recoilSpine = Array.FindIndex(data.nodes, x => x.name == "spine_1");
        }

        private void Animate()
        {
            GalbeZaelData data = GalbeZaelData.Instance;
            if (data == null || nodes == null || posePositions == null) return;
            // The previous aim is undone before anything else reads the skeleton, so the blend
            // snapshot and the unaimed spine are free of aim.
            RestoreAim();
            if (hiddenRenderers != null)
            {
                foreach (Renderer renderer in hiddenRenderers)
                {
                    if (renderer && renderer.enabled) renderer.enabled = false;
                }

            }
            string requested = "weapon_stand_idle";

            // Character select is a passive display: pose it without any
            // gameplay components.
            if (selectionDisplay && !body)
            {
                // If the select clip is missing, a selection display without a body falls through
                // to the normal idle path.
                if (data.clips.Any(x => x.name == SelectPose))
                {
                    PoseForSelection(data);
                    return;
                }
            }

            // Never keep animating after death; the ragdoll starts only once.
            if (ragdolled)
            {
                return;
            }
            // Death is a once-bound body that is gone or whose health component reports not alive;
            // the selection display never ragdolls.
            if (hadBody && !selectionDisplay && (!body || (body.healthComponent && !body.healthComponent.alive)))
            {
                ragdolled = true;
                SevenRagdoll.Begin(nodes, lastVelocity);
                SevenRagdoll.DeathSounds(nodes, wasLocalPlayer);
                return;
            }
            if (body)
            {
                // Recorded each frame so the death sounds know whether the last living body was
                // the first local user's.
                wasLocalPlayer = body == LocalUserManager.GetFirstLocalUser()?.cachedBody;
            }

            // Remember the latest velocity for the death ragdoll.
            if (body)
            {
                lastVelocity = body.characterMotor ? body.characterMotor.velocity : (body.rigidbody ? body.rigidbody.velocity : Vector3.zero);
            }
            EaseTurning();
            Vector3 motion = MotionVelocity();
            // Running needs more than 1 unit/s of motion (squared magnitude above 1) on a body
            // with a motor.
            if (body && body.characterMotor && motion.sqrMagnitude > 1f)
            {
                // Atan2(x, z) in the parent's frame gives 0 degrees for straight ahead, 90 for
                // right, −90 for left and ±180 for back.
                Vector3 local = transform.parent.InverseTransformDirection(motion);
                local.y = 0;
                requested = RunClip(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg);
            }
            // Being airborne overrides any run clip.
            if (body && body.characterMotor && !body.characterMotor.isGrounded)
            {
                requested = "jump_ground";
            }
            if (body)
            {
                DetectAirJump(motion);
            }
            // A detected air jump temporarily plays the mocap, then returns to
            // the vanilla jump pose while rising and preserves the remaining
            // air cycle for the descent.
            if (requested == "jump_ground" && airJumpClip != null && Time.time - airJumpStarted < airJumpClip.duration)
            {
                requested = "jump_air";
            }
            // The requested clip's length sets how fast the phase advances.
            GalbeZaelData.Clip source = data.clips.FirstOrDefault(x => x.name == requested);
            // The phase restarts on a clip change unless both old and new are run clips, so
            // changing direction keeps the stride going.
            if (lastLocomotion != requested && (!SevenDodgePresentation.IsRun(lastLocomotion) || !SevenDodgePresentation.IsRun(requested)))
            {
                locomotionPhase = 0f;
            }
            // Returning from jump_air to jump_ground starts the ground jump at phase 1 rather than
            // at its beginning.
            if (lastLocomotion == "jump_air" && requested == "jump_ground")
            {
                locomotionPhase = 1f;
            }
            // A fresh air jump restarts the phase, and clearing playing forces a new cross-fade
            // even if jump_air was already playing.
            if (restartAirJump)
            {
                restartAirJump = false;
                locomotionPhase = 0f;
                if (playing == "jump_air") playing = null;
            }
            lastLocomotion = requested;
            // Run playback speed scales with speed over 7: 14 units/s gives 2×, and 2 units/s
            // gives 0.5× after clamping to 0.5–2.5.
            float locomotionRate = SevenDodgePresentation.IsRun(requested) && body ? Mathf.Clamp(motion.magnitude / 7f, 0.5f, 2.5f) : 1f;
            if (source != null)
            {
                // Example: a 0.8 s clip at rate 1 with a 0.016 s frame advances the phase by 0.02.
                locomotionPhase += Time.deltaTime * locomotionRate / Mathf.Max(0.01f, source.duration);
                // Air clips stop at their end (phase 1); other clips wrap around.
                locomotionPhase = SevenAirJump.IsAirClip(requested) ? Mathf.Min(locomotionPhase, 1f) : locomotionPhase % 1f;
            }
            // A forced clip replaces the request, but the locomotion phase above keeps advancing
            // underneath it.
            bool forcedActive = Time.time < forcedUntil;
            if (forcedActive)
            {
                requested = forced;
            }
            // On a clip change the current skeleton is snapshotted as the blend start, so even a
            // half-finished cross-fade continues smoothly.
            if (playing != requested)
            {
                for (int i = 0; i < nodes.Length; i++)
                {
                    blendPositions[i] = nodes[i].localPosition;
                    blendRotations[i] = nodes[i].localRotation;
                    blendScales[i] = nodes[i].localScale;
                }
                animationBlendDuration = SevenDodgePresentation.BlendDuration(playing, requested, forcedActive);
                // Leaving a dash without another forced clip starts the aim recovery ramp in
                // AlignAim.
                if (SevenDodgePresentation.IsDash(playing) && !forcedActive) dodgeRecoveryStarted = Time.time;
                playing = requested;
                started = Time.time;
                blendStarted = Time.time;
            }
            // A missing clip is logged once and replaced by idle or else the first clip; with no
            // clips at all nothing is posed.
            GalbeZaelData.Clip clip = data.clips.FirstOrDefault(x => x.name == playing);
            if (clip == null)
            {
                if (lastError != "missing clip " + playing) { lastError = "missing clip " + playing; SevenAssets.Log.LogWarning("Seven animation clip missing: " + playing); }
                clip = data.clips.FirstOrDefault(x => x.name == "weapon_stand_idle") ?? data.clips.FirstOrDefault();
                if (clip == null) return;
            }
            float t;
            if (forcedActive && SevenDodgePresentation.IsOneShot(playing))
            {
                // The captured dash/flip is a one-shot; never let it loop into the standing pose.
                t = SevenDodgePresentation.ClipTime(Time.time - forcedStarted, forcedDuration, clip.duration);
            }
            else if (!forcedActive)
            {
                // Locomotion time is phase × (duration − 0.001); e.g. phase 0.5 of a 1 s clip
                // samples 0.4995 s, and phase 1 stops just before the end.
                t = (SevenAirJump.IsAirClip(playing) ? Mathf.Min(locomotionPhase, 1f) : locomotionPhase % 1f) * Mathf.Max(0, clip.duration - 0.001f);
            }
            else
            {
                // Other forced clips loop on time since they started.
                t = (Time.time - started) % Mathf.Max(0.01f, clip.duration);
            }
            // The pose starts from the rest values, so nodes a clip has no track for return to
            // rest.
            for (int i = 0; i < nodes.Length; i++)
            {
                posePositions[i] = data.nodes[i].pos;
                poseRotations[i] = data.nodes[i].rot;
                poseScales[i] = data.nodes[i].scale;
            }
            Sample(clip, t);
            // Recoil plays while shootUntil is pending, unless a forced clip is active that does
            // not allow aim.
            if (Time.time < shootUntil && (Time.time >= forcedUntil || SevenDodgePresentation.AllowsAim(forced)))
            {
                // Example: with a 0.2 s recoil and 0.05 s left, progress is 0.75, and sin(0.75π) ×
                // 1.5 tilts the spine about 1.06 degrees.
                float progress = Mathf.Clamp01((recoilDuration - (shootUntil - Time.time)) / recoilDuration);
                float backswing = Mathf.Sin(progress * Mathf.PI) * 1.5f;
                if (recoilSpine >= 0)
                {
                    poseRotations[recoilSpine] *= Quaternion.Euler(0f, 0f, -backswing);
                }
            }
            // The cross-fade eases from the snapshot to the sampled pose over
            // animationBlendDuration.
            float blend = Mathf.SmoothStep(0, 1, (Time.time - blendStarted) / animationBlendDuration);
            for (int i = 0; i < nodes.Length; i++)
            {
                nodes[i].localPosition = Vector3.Lerp(blendPositions[i], posePositions[i], blend);
                nodes[i].localRotation = Quaternion.Slerp(blendRotations[i], poseRotations[i], blend);
                nodes[i].localScale = Vector3.Lerp(blendScales[i], poseScales[i], blend);
            }

            posedOnce = true;
            if (recoilSpine >= 0)
            {
                // The spine is saved before aiming so the next frame's RestoreAim can undo the aim
                // rotation.
                unAimedSpine = nodes[recoilSpine].localRotation;
                hasPose = true;
            }
            // While shots are queued, aim goes to the oldest shot's target rather than the
            // crosshair.
            Vector3? bulletTarget = shots.Count > 0 ? shots.Peek().target : null;
            AlignAim(bulletTarget);
            // All queued shots fire in one frame; without a muzzle they are only discarded.
            while (shots.Count > 0)
            {
                Shot shot = shots.Dequeue();
                if (muzzle)
                {
                    SevenBarrelTracer.Fire(muzzle, shot.target, SevenSkins.SkinOf(body));
                    // The flash component and skin effects are added once, on the first shot; the
                    // lambda reads the body's skin each time it runs.
                    if (!flash)
                    {
                        flash = muzzle.gameObject.AddComponent<SevenMuzzleFlash>();
                        SevenSkinFx.Attach(muzzle.gameObject, () => SevenSkins.SkinOf(body));
                    }
                    flash.Fire(shot.gap);
                }
            }
        }

        /// <summary>
        /// Velocity for animation: a smoothed estimate from position changes, replaced by the
        /// motor's velocity when that is not much smaller.
        /// </summary>
        private Vector3 MotionVelocity()
        {
            if (!body || !body.characterMotor) return Vector3.zero;
            Vector3 position = body.transform.position;
            float delta = Time.deltaTime;
            if (hasLastBodyPosition && delta > 0.0001f)
            {
                Vector3 displacement = (position - lastBodyPosition) / delta;
                // Moves faster than 60 units/s, such as teleports, are ignored.
                if (displacement.sqrMagnitude < SevenMotionEstimate.MaxSpeedSqr)
                {
                    estimatedVelocity = Vector3.Lerp(estimatedVelocity, displacement, SevenMotionEstimate.Blend(delta));
                }
            }
            lastBodyPosition = position;
            hasLastBodyPosition = true;
            Vector3 networked = body.characterMotor.velocity;
            // The motor velocity wins when its speed is at least half the estimate and above 0.1
            // units/s; e.g. estimate 8 and motor 3 gives 9 < 16, so the estimate is used.
            return networked.sqrMagnitude >= estimatedVelocity.sqrMagnitude * 0.25f && networked.sqrMagnitude > 0.01f ? networked : estimatedVelocity;
        }

        private void DetectAirJump(Vector3 motion)
        {
            if (!airJumpLookedUp)
            {
                airJumpLookedUp = true;
                airJumpClip = GalbeZaelData.Instance.clips.FirstOrDefault(x => x.name == "jump_air");
            }
            CharacterMotor motor = body.characterMotor;
            if (!motor) return;
            bool airborne = !motor.isGrounded;
            bool jumped = false;
            if (motor.hasEffectiveAuthority)
            {
                // With authority, a jump counts only if the jump counter rose while airborne on
                // this and the previous frame, past a minimum air time, so a ground take-off is
                // not counted.
                jumped = airborne && wasAirborne && airborneTime > SevenAirJump.MinAirborneSeconds && motor.jumpCount > lastJumpCount;
                lastJumpCount = motor.jumpCount;
            }
            else if (airborne)
            {
                // Remote clients do not know the owner's private jump counter,
                // but a repeated upward motion burst while still airborne is its
                // network-visible air-jump equivalent.
                float now = Time.time;
                // Vertical speed samples older than the history window are dropped, and the lowest
                // remaining one is compared with the current speed.
                recentVertical.Enqueue(new Vector2(now, motion.y));
                while (recentVertical.Count > 0 && now - recentVertical.Peek().x > SevenAirJump.HistorySeconds) recentVertical.Dequeue();
                float lowest = recentVertical.Min(v => v.y);
                jumped = airborneTime > SevenAirJump.MinRemoteAirborneSeconds && SevenAirJump.LooksLikeAirJump(motion.y, lowest, now - airJumpStarted);
            }
            airborneTime = airborne ? airborneTime + Time.deltaTime : 0f;
            if (!airborne) recentVertical.Clear();
            wasAirborne = airborne;
            // On detection the air clip restarts, the remote history resets so the same burst
            // cannot count twice, and the jump presentation runs.
            if (!jumped) return;

            airJumpStarted = Time.time;
            restartAirJump = true;
            recentVertical.Clear();
            SevenAirJump.Present(body);
        }

        internal const string SelectPose = "ui_hero_select";
        private int[] selectBones;
        private Vector3 basePosition;
        /// <summary>
        /// Height in holder units that the lowest toe is kept above the selection model's base
        /// position.
        /// </summary>
        private const float SelectFloorClearance = 0.015f;

        /// <summary>
        /// Holds the select clip's first frame with no cross-fade, adds a small spine sway (±0.8
        /// degrees, 3.4 s period), then turns and re-centres the model.
        /// </summary>
        private void PoseForSelection(GalbeZaelData d)
        {
            // First cannot fail here, because Animate checks that the clip exists before calling.
            GalbeZaelData.Clip clip = d.clips.First(x => x.name == SelectPose);
            if (!baseRotationSet)
            {
                baseRotation = transform.localRotation;
                baseRotationSet = true;
            }
            for (int i = 0; i < nodes.Length; i++)
            {
                posePositions[i] = d.nodes[i].pos;
                poseRotations[i] = d.nodes[i].rot;
                poseScales[i] = d.nodes[i].scale;
            }
            Sample(clip, 0f);
            if (recoilSpine >= 0)
            {
                Quaternion back = Quaternion.Euler(0f, 0f, Mathf.Sin(Time.time * Mathf.PI * 2f / 3.4f) * 0.8f);
                poseRotations[recoilSpine] = poseRotations[recoilSpine] * back;
            }
            // Setting playing means that leaving the selection display cross-fades from this pose
            // as a normal clip change.
            playing = SelectPose;
            for (int i = 0; i < nodes.Length; i++)
            {
                nodes[i].localPosition = posePositions[i];
                nodes[i].localRotation = poseRotations[i];
                nodes[i].localScale = poseScales[i];
            }
            // Snap the facing on the first pose, then turn smoothly afterwards.
            if (!selectSettled)
            {
                // Each call re-measures the bones after the previous turn and re-centring, so six
                // calls let the first frame settle on its final facing.
                for (int i = 0; i < 6; i++)
                {
                    FaceCamera(true);
                }
                selectSettled = true;
            }
            else
            {
                FaceCamera(false);
            }
        }

        /// <summary>
        /// Returns −1 when the data has no node of that name.
        /// </summary>
        private int Bone(string name)
        {
            return Array.FindIndex(GalbeZaelData.Instance.nodes, x => x.name == name);
        }

        // Turn the selection model so the normal of its shoulder line, oriented
        // like its feet, faces the camera, and keep the feet centred on the
        // original position just above the floor.
        private void FaceCamera(bool snap)
        {
            // Bone indices and the base position are cached on the first call only.
            if (selectBones == null)
            {
                selectBones = new int[] { Bone("arm_upper_L"), Bone("arm_upper_R"), Bone("ankle_L"), Bone("ankle_R"), Bone("ball_end_L"), Bone("ball_end_R") };
                basePosition = transform.localPosition;
            }
            // If any of the six bones is missing, the model is neither turned nor re-centred.
            if (selectBones.Any(i => i < 0)) return;
            Transform armLeft = nodes[selectBones[0]], armRight = nodes[selectBones[1]], footLeft = nodes[selectBones[2]], footRight = nodes[selectBones[3]], ballLeft = nodes[selectBones[4]], ballRight = nodes[selectBones[5]];
            Transform holder = transform.parent;
            Vector3 up = holder ? holder.up : Vector3.up;
            Camera camera = Camera.main;
            if (!camera)
            {
                // Without a main camera, the first enabled camera is used; with none, only
                // re-centring happens.
                foreach (Camera candidate in Camera.allCameras)
                {
                    if (candidate && candidate.enabled) { camera = candidate; break; }
                }
            }
            if (camera)
            {
                // The feet's forward is the sum of both ankle-to-toe vectors, flattened onto the
                // horizontal plane.
                Vector3 front = Vector3.ProjectOnPlane(ballLeft.position - footLeft.position + (ballRight.position - footRight.position), up);
                Vector3 intendedFront = Vector3.ProjectOnPlane(Vector3.Cross(armRight.position - armLeft.position, up), up);
                // The shoulder normal could point either way, so it is flipped to agree with the
                // feet.
                if (Vector3.Dot(intendedFront, front) < 0f) intendedFront = -intendedFront;
                Vector3 toCamera = Vector3.ProjectOnPlane(camera.transform.position - (armLeft.position + armRight.position) * 0.5f, up);
                if (intendedFront.sqrMagnitude > 0.000001f && toCamera.sqrMagnitude > 0.000001f)
                {
                    float error = Vector3.SignedAngle(intendedFront, toCamera, up);
                    // When not snapping, turning is limited to 240 degrees per second; e.g. 3.84
                    // degrees in a 0.016 s frame.
                    float apply = snap ? error : Mathf.Clamp(error, -240f * Time.deltaTime, 240f * Time.deltaTime);
                    facingYaw = Mathf.Clamp(facingYaw + apply, -150f, 150f);
                    // The rotation is about the holder's up axis in local space, applied on top of
                    // the rotation captured before any turning.
                    transform.localRotation = Quaternion.AngleAxis(facingYaw, holder ? holder.InverseTransformDirection(up) : Vector3.up) * baseRotation;
                }
            }
            if (holder)
            {
                Vector3 pivot = holder.InverseTransformPoint((footLeft.position + footRight.position) * 0.5f);
                float lowest = Mathf.Min(holder.InverseTransformPoint(ballLeft.position).y, holder.InverseTransformPoint(ballRight.position).y);
                // The feet midpoint is moved back over the base position horizontally, and the
                // lowest toe to base height plus clearance.
                transform.localPosition += new Vector3(basePosition.x - pivot.x, basePosition.y + SelectFloorClearance - lowest, basePosition.z - pivot.z);
            }
        }

        private Quaternion easedRoot;
        private bool easedRootSet;
        private bool ragdolled;
        private bool hadBody;
        private bool wasLocalPlayer;
        private Vector3 lastVelocity;
        /// <summary>
        /// Exponential rate: at 60 fps each frame closes 1 − e^(−40/60) ≈ 49% of the remaining
        /// angle, regardless of frame rate.
        /// </summary>
        private const float TurnEase = 40f;

        // Smooth the visual model's rotation toward the physics body; large
        // jumps are applied at once.
        private void EaseTurning()
        {
            if (!body || selectionDisplay || !transform.parent)
            {
                return;
            }
            if (!baseRotationSet)
            {
                baseRotation = transform.localRotation;
                baseRotationSet = true;
            }
            Quaternion target = transform.parent.rotation * baseRotation;
            // The first frame, or a gap over 120 degrees (a teleport or respawn), snaps instead of
            // easing.
            if (!easedRootSet || Quaternion.Angle(easedRoot, target) > 120f)
            {
                easedRoot = target;
                easedRootSet = true;
            }
            else
            {
                easedRoot = Quaternion.Slerp(easedRoot, target, 1f - Mathf.Exp(-TurnEase * Time.deltaTime));
            }
            transform.rotation = easedRoot;
        }

        // Pick one of the four directional run clips. Within 57 degrees of the
        // current clip's direction keep it, so small corrections do not switch.
        private string RunClip(float angle)
        {
            // The current clip's direction in degrees, matching the Atan2 convention in Animate.
            float currentAngle = runClip == "weapon_run_e" ? 90f : runClip == "weapon_run_s" ? 180f : runClip == "weapon_run_w" ? -90f : 0f;
            if (Mathf.Abs(Mathf.DeltaAngle(currentAngle, angle)) <= 57f) return runClip;
            // Shifting by 45 turns the four 90-degree sectors into simple thresholds; e.g. 100
            // degrees while on north is 43 off, so it becomes 145, which is east.
            angle = Mathf.Repeat(angle + 45f, 360f);
            return runClip = angle < 90f ? "weapon_run_n" : angle < 180f ? "weapon_run_e" : angle < 270f ? "weapon_run_s" : "weapon_run_w";
        }

        private void RestoreAim()
        {
            if (aimApplied && recoilSpine >= 0)
            {
                nodes[recoilSpine].localRotation = unAimedSpine;
            }
            aimApplied = false;
        }

        // Rotate the spine so the weapon points at the aimed point, or at the
        // queued shot's target. Skipped while a forced animation disallows aim.
        private int aimFrame = -1;
        private Vector3 aimDir;
        private float aimDistance;
        private bool aimSet;
        /// <summary>
        /// Aims with a world-space rotation on the spine, after the pose is written; the
        /// precondition below skips it during forced clips that disallow aim.
        /// </summary>
        internal void AlignAim(Vector3? shotTarget = null)
        {
            if (!hasPose || !body || !body.inputBank || !muzzle || !barrelBase || (Time.time < forcedUntil && !SevenDodgePresentation.AllowsAim(forced))) return;
            RestoreAim();
            InputBankTest input = body.inputBank;
            // The default target is 200 units along the aim ray, or whatever a bullet-layer
            // raycast from the body hits first.
            Ray ray = new Ray(input.aimOrigin, input.aimDirection);
            Vector3 target = ray.GetPoint(200f);
            RaycastHit hit;
            if (Util.CharacterRaycast(body.gameObject, ray, out hit, 200f, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore))
            {
                target = hit.point;
            }
            if (shotTarget.HasValue)
            {
                target = shotTarget.Value;
            }

            // The weapon is a child of the animated spine, so the correction is
            // applied to the spine.
            Transform spine = nodes[recoilSpine];
            Vector3 world = target - spine.position;
            Vector3 worldDirection = world.normalized;
            // Distance is at least 0.5 so the target never collapses onto the spine.
            float distance = Mathf.Max(0.5f, world.magnitude);
            // Smoothing advances once per frame; further calls in that frame reuse the smoothed
            // values.
            if (aimFrame != Time.frameCount)
            {
                aimFrame = Time.frameCount;
                float delta = Time.deltaTime;
                // A jump of more than 100 degrees snaps rather than sweeping across.
                if (!aimSet || Vector3.Angle(aimDir, worldDirection) > 100f)
                {
                    // First frame or a new shot toward an unrelated side: start
                    // there directly rather than reverse through the middle.
                    aimDir = worldDirection;
                    aimDistance = distance;
                    aimSet = true;
                }
                else
                {
                    bool firing = shotTarget.HasValue || Time.time < shootUntil;
                    // Firing turns faster: at 60 fps, rate 32 closes about 41% per frame and rate
                    // 18 about 26%.
                    float turn = firing ? 32f : 18f;
                    aimDir = Vector3.Slerp(aimDir, worldDirection, 1f - Mathf.Exp(-turn * delta)).normalized;

                    // Smooth the aim distance in log space.
                    aimDistance = Mathf.Exp(Mathf.Lerp(Mathf.Log(aimDistance), Mathf.Log(distance), 1f - Mathf.Exp(-9f * delta)));
                }
            }
            Vector3 local = transform.parent.InverseTransformDirection(aimDir);
            // The aim is limited relative to the parent to ±105 degrees of yaw and ±80 of pitch.
            float yaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -105f, 105f);
            float pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg, -80f, 80f);
            Vector3 adjustedWorld = transform.parent.TransformDirection(Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward);
            world = adjustedWorld * aimDistance;

            // Put the barrel's own axis through the target, accounting for the
            // muzzle's offset from the spine.
            Vector3 barrel = barrelBase.TransformDirection(Vector3.back).normalized;
            Vector3 muzzleRadius = muzzle.position - spine.position;
            float along = Vector3.Dot(muzzleRadius, barrel);
            // Solving |muzzleRadius + barrel·s| = |world| for s gives s² + 2·along·s + |m|² − |w|²
            // = 0, whose larger root is used below.
            float discriminant = along * along + world.sqrMagnitude - muzzleRadius.sqrMagnitude;
            const float MinTraverse = 0.05f;
            float traverse = discriminant > 0 ? -along + Mathf.Sqrt(discriminant) : -1f;
            // Rotating that barrel point onto the target offset puts the target on the barrel's
            // line; with no root or one within 0.05 units, only the directions are aligned.
            Quaternion fullAim = traverse > MinTraverse
                ? Quaternion.FromToRotation(muzzleRadius + barrel * traverse, world)
                : Quaternion.FromToRotation(barrel, adjustedWorld);
            // After a dash, ramp the aim correction back in over 0.26 s unless
            // the weapon is firing.
            if (shotTarget.HasValue || Time.time < shootUntil) dodgeRecoveryStarted = float.NegativeInfinity;
            // The aim correction ramps from none to full over 0.26 s after a dash ends.
            float recovered = Mathf.SmoothStep(0, 1, (Time.time - dodgeRecoveryStarted) / 0.26f);
            if (recovered < 1f) fullAim = Quaternion.Slerp(Quaternion.identity, fullAim, recovered);
            // Pre-multiplying applies the correction in world space about the spine's own pivot.
            spine.rotation = fullAim * spine.rotation;
            aimApplied = true;
        }

        /// <summary>
        /// Writes each track's value at the given time into the pose buffers; root_motion tracks
        /// are skipped so the clip never moves the model.
        /// </summary>
        private void Sample(GalbeZaelData.Clip clip, float time)
        {
            GalbeZaelData data = GalbeZaelData.Instance;
            foreach (GalbeZaelData.Track track in clip.tracks)
            {
                if (track.times.Length == 0 || data.nodes[track.node].name == "root_motion") continue;
                int index = Array.BinarySearch(track.times, time);
                // A miss returns the complement of the insertion index, so ~index − 1 is the
                // preceding key, clamped to 0 before the first key.
                if (index < 0) index = Math.Max(0, ~index - 1);
                int next = Math.Min(index + 1, track.times.Length - 1);
                // Example: times [0, 0.5, 1] at 0.7 give keys 1 and 2 with blend 0.4; past the
                // last key both indices match and it is held.
                float blend = next == index ? 0f : Mathf.InverseLerp(track.times[index], track.times[next], time);
                // Track path 1 holds rotations as x, y, z, w; path 0 holds positions; anything
                // else is scale.
                if (track.path == 1)
                {
                    Vector4 from = track.values[index], to = track.values[next];
                    poseRotations[track.node] = Quaternion.Slerp(new Quaternion(from.x, from.y, from.z, from.w), new Quaternion(to.x, to.y, to.z, to.w), blend);
                }
                else
                {
                    Vector3 value = Vector4.Lerp(track.values[index], track.values[next], blend);
                    if (track.path == 0) posePositions[track.node] = value; else poseScales[track.node] = value;
                }
            }
        }

        internal static void Shoot(GameObject target, float gap)
        {
            GalbeZaelAnimator animator = GalbeZaelAccess.Find(target);
            if (!animator) return;
            // A shot ends a dash that has already played for at least 0.4 s.
            if (SevenDodgePresentation.IsDash(animator.forced) && Time.time >= animator.forcedStarted + 0.4f) animator.forcedUntil = 0f;
            // Recoil lasts 0.9 × the gap, clamped to 0.025–0.22 s; e.g. a 0.1 s gap gives 0.09 s.
            animator.recoilDuration = Mathf.Clamp(gap * 0.9f, 0.025f, 0.22f);
            animator.shootUntil = Time.time + animator.recoilDuration;
        }

        internal static void EndCast(GameObject body, string name)
        {
            GalbeZaelAnimator animator = GalbeZaelAccess.Find(body);
            // Only the named forced clip is ended, so a stale end call cannot cut short a newer
            // cast.
            if (animator && animator.forced == name)
            {
                // End the forced animation early and blend back to locomotion.
                animator.forcedUntil = 0;
                // Clearing playing forces a new snapshot and cross-fade on the next frame.
                animator.playing = null;
            }
        }

        internal static void Cast(GameObject body, string name, float seconds)
        {
            GalbeZaelAnimator animator = GalbeZaelAccess.Find(body);
            if (!animator)
            {
                SevenAssets.Log.LogError("Seven cast has no model driver: " + name);
                return;
            }
            // Fall back to the ground dash when the requested air dash clip is
            // not loaded.
            if (name.StartsWith("dash_air_") && !GalbeZaelData.Instance.clips.Any(c => c.name == name)) name = "dash_ground";
            animator.forced = name;
            animator.forcedStarted = Time.time;
            // forcedDuration is floored for the one-shot time, but forcedUntil uses the raw
            // seconds, so zero or negative seconds never become active.
            animator.forcedDuration = Mathf.Max(0.01f, seconds);
            animator.forcedUntil = Time.time + seconds;
            // Clearing playing makes the next frame cross-fade into the forced clip even if it has
            // the same name as the one already playing.
            animator.playing = null;
            // Each animator logs its first dash once.
            if (SevenDodgePresentation.IsDash(name) && !animator.reportedDash)
            {
                animator.reportedDash = true;
                SevenAssets.Log.LogInfo("Seven dash animation reached visual model: " + name + "; bound body=" + (animator.ownerBody ? animator.ownerBody.name : "missing"));
            }
        }
    }
}
