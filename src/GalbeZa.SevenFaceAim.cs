/*
 * Turns Seven toward her aim by overriding the move vector of her CharacterDirection. Install
 * patches GenericCharacterMain.HandleMovements with a postfix. Each time that state handles
 * movement, the postfix looks for this component on the state machine's object and calls Apply.
 * Apply then replaces whatever heading movement had set, except while she is sprinting.
 */
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace GalbeZa
{
    /// Keeps Seven turned toward where she aims whenever she is not sprinting.
    public sealed class SevenFaceAim : MonoBehaviour
    {
        CharacterBody body;
        CharacterDirection direction;
        InputBankTest input;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            direction = GetComponent<CharacterDirection>();
            input = GetComponent<InputBankTest>();
            if (direction)
            {
                // Root motion is switched off and the turn speed raised to at least 720 degrees
                // per second, so the heading follows the aim quickly.
                direction.driveFromRootRotation = false;
                direction.turnSpeed = Mathf.Max(direction.turnSpeed, 720f);
            }
        }

        internal void Apply()
        {
            if (!direction || !input || !body || body.isSprinting) return;
            Vector3 aim = input.aimDirection;
            aim.y = 0f;
            // When she aims straight up or down there is no horizontal direction, so the previous
            // heading is kept.
            if (aim.sqrMagnitude < 0.0001f) return;
            direction.moveVector = aim.normalized;
        }

        internal static void Install(string id)
        {
            System.Reflection.MethodInfo handleMovements = AccessTools.Method(
                typeof(GenericCharacterMain), "HandleMovements");
            if (handleMovements == null)
            {
                SevenAssets.Log.LogWarning("Seven face-aim: GenericCharacterMain.HandleMovements not found.");
                return;
            }
            new Harmony(id).Patch(handleMovements,
                postfix: new HarmonyMethod(typeof(SevenFaceAim), nameof(Postfix)));
        }

        static void Postfix(GenericCharacterMain __instance)
        {
            EntityStateMachine machine = __instance.outer;
            if (machine && machine.TryGetComponent(out SevenFaceAim faceAim))
                faceAim.Apply();
        }
    }
}
