using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.ConVar;
using UnityEngine;

namespace GalbeZa
{
    /// Sprints automatically while a listed survivor moves forward, and steps
    /// aside for a moment whenever a skill is used so nothing cast gets cancelled.
    ///
    /// The latch is pushed through ``PushState(true)`` on the body's own sprint
    /// input, and only for bodies this client has authority over.
    internal static class SevenAutoSprint
    {
        internal const string ConVarName = "seven_auto_sprint";

        /// Sprint for what was actually asked of her: ahead of where she is
        /// looking, not merely in the same half-plane as her aim.
        const float ForwardDot = 0.5f;

        const string TokName = "SEVEN_AUTO_SPRINT_NAME";
        const string TokDesc = "SEVEN_AUTO_SPRINT_DESC";

        static ConfigEntry<bool> entry;
        static ConfigEntry<string> listEntry;

        /// Body names the assist applies to out of the box: every base survivor
        /// and Seven.
        internal static readonly string[] DefaultBodies =
        {
            "CommandoBody", "HuntressBody", "Bandit2Body", "ToolbotBody", "EngiBody",
            "MageBody", "MercBody", "TreebotBody", "LoaderBody", "CrocoBody",
            "CaptainBody", "HereticBody", "RailgunnerBody", "VoidSurvivorBody",
            "SeekerBody", "FalseSonBody", "ChefBody", "DroneTechBody", "DrifterBody",
            "BrilavikSevenBody"
        };

        static readonly HashSet<string> flagged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal static void EnableFor(string bodyName)
        {
            // Blank entries, such as those from a trailing comma, are ignored. Names are trimmed,
            // so "A, B" matches both.
            if (!string.IsNullOrWhiteSpace(bodyName)) flagged.Add(bodyName.Trim());
        }

        static readonly string[] Anchors =
        {
            "seven_deadlock_cards", "seven_deadlock_health_bar",
            "exp_and_money_effects", "cl_exp_and_money_effects",
            "screen_shake_scale", "cl_screen_shake_scale"
        };

        sealed class AutoSprintConVar : BaseConVar
        {
            /// <summary>
            /// Default "1" matches the config default of true.
            /// </summary>
            internal AutoSprintConVar()
                : base(ConVarName, ConVarFlags.None, "1", "Auto Sprint: 1 on, 0 off.") { }

            public override void SetString(string newValue)
            {
                // Any other value leaves the setting unchanged.
                string v = (newValue ?? "").Trim().ToLowerInvariant();
                if (v == "1" || v == "true" || v == "on") entry.Value = true;
                else if (v == "0" || v == "false" || v == "off") entry.Value = false;
            }

            public override string GetString() => entry.Value ? "1" : "0";
        }

        /// Whether the assist applies to a body: its name is in the list, or it is
        /// a registered hero that asks for it.
        internal static bool IsFlagged(CharacterBody body)
        {
            if (!body) return false;
            string name = body.name;
            // Strips Unity's "(Clone)" suffix, so "CommandoBody(Clone)" matches "CommandoBody". A
            // name starting with it (index 0) is kept whole.
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            if (clone > 0) name = name.Substring(0, clone);
            name = name.Trim();
            if (flagged.Contains(name)) return true;
            DeadlockHero hero = DeadlockHeroes.Get(body);
            return hero != null && hero.autoSprint;
        }

        internal static void Bind(ConfigFile config, string harmonyId)
        {
            entry = config.Bind("Controls", "AutoSprint", true,
                "Sprint automatically while moving forward (pauses while you use skills). Also in Settings as " + '"' + "Auto Sprint" + '"' + ".");
            /// Comma-separated body names the assist applies to. Unknown names
            /// are simply never matched, so listing modded survivors here is safe.
            listEntry = config.Bind("Controls", "AutoSprintSurvivors",
                string.Join(",", DefaultBodies),
                "Comma-separated body names Auto Sprint works for. " +
                "Default: every Risk of Rain 2 survivor and Seven. Add modded survivors' body names here.");
            // Defaults are added whatever the config list says, so the list can add bodies but
            // never drop a default one.
            foreach (string body in DefaultBodies) EnableFor(body);
            foreach (string body in (listEntry.Value ?? "").Split(','))
                EnableFor(body);

            LanguageAPI.Add(TokName, "Auto Sprint");
            LanguageAPI.Add(TokDesc,
                "Sprint automatically whenever you move forward. Using a skill pauses it " +
                "for a moment, so skills that stop sprinting still work. " +
                "Works for every Risk of Rain 2 survivor and Seven.");

            System.Reflection.MethodInfo fixedUpdate = AccessTools.Method(
                typeof(PlayerCharacterMasterController), "FixedUpdate");
            // Without the method the assist is never patched in, but both config entries stay
            // bound.
            if (fixedUpdate == null)
            {
                SevenAssets.Log.LogWarning("Auto Sprint: PlayerCharacterMasterController.FixedUpdate not found.");
                return;
            }
            new Harmony(harmonyId).Patch(fixedUpdate,
                postfix: new HarmonyMethod(typeof(SevenAutoSprint), nameof(Postfix)));
        }

        /// Adds the Auto Sprint row to the game's settings once the config is bound.
        internal static void InjectSettingsToggle()
        {
            // Bind must run first, because the convar reads and writes entry.
            if (entry == null) return;
            VoiceActingSettings.InjectToggle(ConVarName, TokName, TokDesc,
                () => new AutoSprintConVar(), Anchors);
        }

        /// <summary>
        /// False until Bind has run, so a Postfix before binding does nothing.
        /// </summary>
        static bool Enabled => entry != null && entry.Value;

        static void Postfix(PlayerCharacterMasterController __instance)
        {
            try
            {
                if (!Enabled || !__instance) return;

                CharacterMaster master = __instance.master;
                CharacterBody body = master ? master.GetBody() : null;
                // Only bodies this client has authority over are driven, so each client sprints
                // only its own.
                if (!body || !body.hasEffectiveAuthority || !IsFlagged(body)) return;

                InputBankTest input = body.inputBank;
                if (!input || input.sprint.down) return;  // the held key is the game's own sprint

                /// Using a skill is a request to cast, not to sprint (see pausing below).
                if (input.skill1.down || input.skill2.down ||
                    input.skill3.down || input.skill4.down)
                {
                    // Every tick a skill is held moves the pause forward, so sprint returns 0.3 s
                    // after the last release.
                    pausedUntil = Time.time + ResumeDelay;
                    return;
                }
                /// The moment after the last skill is let go the inputs read empty,
                /// so the assist has to hold off for a beat rather than watch it.
                if (Time.time < pausedUntil) return;

                /// Only while every state machine that has a main state is in it.
                foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>())
                {
                    // Machines with no main state type are ignored rather than blocking sprint.
                    if (!machine || machine.mainStateType.stateType == null) continue;
                    // One machine outside its main state is enough to skip this tick.
                    if (!machine.IsInMainState()) return;
                }

                Vector3 move = input.moveVector;
                move.y = 0f;
                // Needs move length of at least 0.5. A lighter stick push does not sprint.
                if (move.sqrMagnitude < 0.5f * 0.5f) return;

                Vector3 forward = input.aimDirection;
                forward.y = 0f;
                // ForwardDot 0.5 allows up to 60 degrees off the aim. With no horizontal aim
                // (looking straight up or down) the direction check is skipped.
                if (forward.sqrMagnitude > 0.0001f &&
                    Vector3.Dot(move.normalized, forward.normalized) < ForwardDot) return;

                // Pushed again on every tick the conditions hold.
                input.sprint.PushState(true);
            }
            catch (Exception exception)
            {
                // Turning the entry off also turns off the settings row, since the convar reads
                // the same entry.
                SevenAssets.Log.LogWarning("Auto Sprint: " + exception.Message);
                /// A failure switches the assist off rather than being logged on
                /// every FixedUpdate.
                entry.Value = false;
            }
        }

        /// Long enough to outlast the last skill being released, short enough that
        /// sprint is back before the player could want it again.
        const float ResumeDelay = 0.3f;

        /// Set when a skill input is seen, cleared only by time passing.
        static float pausedUntil;
    }
}
