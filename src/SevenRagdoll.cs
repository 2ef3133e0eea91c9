/*
 * Turns a skinned character's bones into a physics ragdoll and plays death audio. Begin finds each
 * Part's bone by name in GalbeZaelData.Instance.nodes, reads the transform at that index in the
 * nodes array passed in, and adds a collider and rigidbody per bone found. It then links each
 * child to its parent with a CharacterJoint and turns off collisions among the new colliders and
 * with the rest of the hierarchy. DeathSounds plays a random scream at the pelvis and, for the
 * local player, a stinger that outlives a scene change. Both methods log exceptions instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GalbeZa
{
    /// <summary>Turns the skinned body over to gravity when it dies.</summary>
    internal static class SevenRagdoll
    {
        /// <summary>
        /// One ragdoll bone: collider size, mass and joint limits in degrees. parent names the bone
        /// it hinges on, and lengthTo names the bone whose position sets the capsule length. A
        /// negative height selects a sphere; without lengthTo, axis and height shape the capsule.
        /// </summary>
        struct Part
        {
            internal string bone, parent, lengthTo;
            internal float radius, mass, twist, swing1, swing2;
            internal int axis; // 0x,1y,2z of the connecting capsule
            internal float height;
        }

        /// <summary>
        /// pelvis is the only entry with no parent and is the root of the joint chain. head alone
        /// has a negative height and gets a sphere.
        /// </summary>
        static readonly Part[] Parts =
        {
            new Part { bone = "pelvis", radius = 0.14f, mass = 4f, axis = 2, height = 0.46f },
            new Part { bone = "spine_2", parent = "pelvis", lengthTo = "neck_0", radius = 0.17f, mass = 4f,
                twist = 15f, swing1 = 25f, swing2 = 25f },
            new Part { bone = "head", parent = "spine_2", radius = 0.13f, mass = 1.2f,
                twist = 30f, swing1 = 35f, swing2 = 35f, height = -1f },
            new Part { bone = "arm_upper_L", parent = "spine_2", lengthTo = "arm_lower_L", radius = 0.065f, mass = 1.4f,
                twist = 25f, swing1 = 70f, swing2 = 50f },
            new Part { bone = "arm_lower_L", parent = "arm_upper_L", lengthTo = "hand_L", radius = 0.055f, mass = 1f,
                twist = 15f, swing1 = 80f, swing2 = 10f },
            new Part { bone = "arm_upper_R", parent = "spine_2", lengthTo = "arm_lower_R", radius = 0.065f, mass = 1.4f,
                twist = 25f, swing1 = 70f, swing2 = 50f },
            new Part { bone = "arm_lower_R", parent = "arm_upper_R", lengthTo = "hand_R", radius = 0.055f, mass = 1f,
                twist = 15f, swing1 = 80f, swing2 = 10f },
            new Part { bone = "leg_upper_L", parent = "pelvis", lengthTo = "leg_lower_L", radius = 0.09f, mass = 2.5f,
                twist = 15f, swing1 = 60f, swing2 = 30f },
            new Part { bone = "leg_lower_L", parent = "leg_upper_L", lengthTo = "ankle_L", radius = 0.075f, mass = 1.8f,
                twist = 10f, swing1 = 80f, swing2 = 8f },
            new Part { bone = "leg_upper_R", parent = "pelvis", lengthTo = "leg_lower_R", radius = 0.09f, mass = 2.5f,
                twist = 15f, swing1 = 60f, swing2 = 30f },
            new Part { bone = "leg_lower_R", parent = "leg_upper_R", lengthTo = "ankle_R", radius = 0.075f, mass = 1.8f,
                twist = 10f, swing1 = 80f, swing2 = 8f },
        };

        internal static readonly string[] Sounds =
        {
            "scream_01", "scream_02", "scream_03", "scream_04", "scream_05", "scream_06", "scream_07", "stinger",
        };

        internal static void DeathSounds(Transform[] nodes, bool localPlayer)
        {
            try
            {
                var data = GalbeZaelData.Instance;
                // The pelvis node is used when its index is found, within range and the node still
                // exists. Otherwise the first node is used.
                int index = data == null ? -1 : Array.FindIndex(data.nodes, x => x.name == "pelvis");
                var source = index >= 0 && index < nodes.Length && nodes[index] ? nodes[index].gameObject :
                    (nodes[0] ? nodes[0].gameObject : null);
                // The larger of the voice and plugin volumes times 0.7, capped at 1 when played.
                // With 1.0 and 0.5, it plays at 0.7.
                float volume = Mathf.Max(VoiceActingSettings.EffectiveVolume, SevenPlugin.SoundVolume) * 0.7f;
                if (source)
                    SevenAssets.Play("death/" + "scream_" + UnityEngine.Random.Range(1, 8).ToString("D2"), source, false, Mathf.Min(1f, volume), true);
                if (localPlayer)
                {
                    // A detached speaker that survives the scene change.
                    var speaker = new GameObject("SevenDeathStinger");
                    Object.DontDestroyOnLoad(speaker);
                    SevenAssets.Play("death/stinger", speaker, false, Mathf.Min(1f, SevenPlugin.SoundVolume * 0.6f), false);
                    // The speaker is removed 11 s later.
                    Object.Destroy(speaker, 11f);
                }
            }
            catch (Exception ex)
            {
                SevenAssets.Log.LogError("Seven death sounds: " + ex.Message);
            }
        }

        internal static void Begin(Transform[] nodes, Vector3 velocity)
        {
            try
            {
                var data = GalbeZaelData.Instance;
                if (data == null || nodes == null) return;
                var bodies = new Dictionary<string, Rigidbody>();
                var colliders = new List<Collider>();
                int ragdollLayer = RoR2.LayerIndex.ragdoll.intVal;

                // Maps a bone name to the transform at the same index in nodes. Returns null when
                // the name is not in the data or the index is beyond the array.
                Transform Node(string name)
                {
                    int index = Array.FindIndex(data.nodes, x => x.name == name);
                    return index >= 0 && index < nodes.Length ? nodes[index] : null;
                }

                foreach (var p in Parts)
                {
                    var seg = Node(p.bone);
                    if (!seg) continue;
                    // Moved to the ragdoll layer.
                    seg.gameObject.layer = ragdollLayer;
                    Collider c;
                    if (p.height < 0f)
                    {
                        var sphere = seg.gameObject.AddComponent<SphereCollider>();
                        sphere.radius = p.radius;
                        // The sphere is offset 0.11 along the bone's local x.
                        sphere.center = new Vector3(0.11f, 0f, 0f);
                        c = sphere;
                    }
                    else
                    {
                        var capsule = seg.gameObject.AddComponent<CapsuleCollider>();
                        capsule.radius = p.radius;
                        // When the lengthTo bone is found, the capsule lies along local x toward
                        // it. Its center is the midpoint, and its height is the x distance plus
                        // both end caps. A child 0.3 along x with radius 0.065 gives height 0.43,
                        // centered at 0.15.
                        if (p.lengthTo != null && Node(p.lengthTo) is Transform to)
                        {
                            var local = seg.InverseTransformPoint(to.position);
                            capsule.direction = 0;
                            capsule.center = local * 0.5f;
                            capsule.height = Mathf.Abs(local.x) + p.radius * 2f;
                        }
                        else
                        {
                            // This path serves pelvis (z axis, 0.46 high) and any part whose
                            // lengthTo bone is not found, which keeps the default height of 0.
                            capsule.direction = p.axis;
                            capsule.center = Vector3.zero;
                            capsule.height = p.height;
                        }
                        c = capsule;
                    }
                    colliders.Add(c);
                    var body = seg.gameObject.AddComponent<Rigidbody>();
                    body.mass = p.mass;
                    body.drag = 0.15f;
                    body.angularDrag = 0.6f;
                    body.interpolation = RigidbodyInterpolation.Interpolate;
                    // Only the parentless pelvis uses continuous collision detection.
                    body.collisionDetectionMode = p.parent == null ? CollisionDetectionMode.Continuous : CollisionDetectionMode.Discrete;
                    // Every body starts with the same velocity passed in.
                    body.velocity = velocity;
                    // Limits how fast overlapping colliders are pushed apart.
                    body.maxDepenetrationVelocity = 4f;
                    bodies[p.bone] = body;
                }

                // Joints are added in a second pass so that every body exists first. A part whose
                // own body or parent body is missing gets no joint.
                foreach (var p in Parts)
                {
                    if (p.parent == null) continue;
                    if (!bodies.TryGetValue(p.bone, out var self) || !bodies.TryGetValue(p.parent, out var parent)) continue;
                    var joint = self.gameObject.AddComponent<CharacterJoint>();
                    joint.connectedBody = parent;
                    joint.axis = Vector3.right;
                    joint.swingAxis = Vector3.forward;
                    joint.enableProjection = true;
                    // Twist is symmetric, from -twist to +twist degrees.
                    joint.lowTwistLimit = new SoftJointLimit { limit = -p.twist };
                    joint.highTwistLimit = new SoftJointLimit { limit = p.twist };
                    joint.swing1Limit = new SoftJointLimit { limit = p.swing1 };
                    joint.swing2Limit = new SoftJointLimit { limit = p.swing2 };
                }

                // Keep the parts from colliding with each other and with the body's other colliders.
                var root = nodes[0] ? nodes[0].root : null;
                // Every collider under the hierarchy root, inactive ones included, that is not a
                // new ragdoll collider.
                var otherColliders = root ? root.GetComponentsInChildren<Collider>(true).Where(x => !colliders.Contains(x)).ToArray() : new Collider[0];
                // Starting j at i + 1 covers each ragdoll pair once: 55 pairs when all 11 parts
                // are found. Each part also ignores every other collider.
                for (int i = 0; i < colliders.Count; i++)
                {
                    for (int j = i + 1; j < colliders.Count; j++)
                        Physics.IgnoreCollision(colliders[i], colliders[j]);
                    foreach (var other in otherColliders)
                        if (other) Physics.IgnoreCollision(colliders[i], other);
                }

                // Keep the skinned renderers updating once they leave the camera's view.
                var player = nodes[0] ? nodes[0].parent : null;
                // The parent of nodes[0] is searched for skinned renderers.
                if (player)
                    foreach (var skinned in player.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                        skinned.updateWhenOffscreen = true;

                SevenAssets.Log.LogInfo("Seven ragdoll: " + bodies.Count + " bodies, start speed " + velocity.magnitude.ToString("F1") + " m/s.");
            }
            catch (Exception ex)
            {
                SevenAssets.Log.LogError("Seven ragdoll: " + ex);
            }
        }
    }
}
