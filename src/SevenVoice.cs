using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace GalbeZa;

/// <summary>
/// Seven's voice lines, grouped by the event that plays them: "surge", "select" at character
/// select, and one group per skill. They play at the Voice Acting volume, not the sound volume.
/// </summary>
internal static class SevenVoice
{
    static readonly Dictionary<string, string[]> groups = new()
    {
        ["surge"] = new[] { "surge_01", "surge_02", "surge_03" },
        ["select"] = new[] { "select_01", "select_02", "select_03" },
        ["ball"] = new[] { "ball_01", "ball_02", "ball_03" },
        ["charge"] = new[] { "charge_01", "charge_02", "charge_03" },
        ["dash"] = new[] { "dash_01", "dash_02", "dash_03" },
        ["slide"] = new[] { "slide_01", "slide_02", "slide_03" },
        ["storm"] = new[] { "storm_01", "storm_02", "storm_03" },
        ["punch"] = new[] { "punch_01", "punch_02", "punch_03" },
    };
    /// <summary>
    /// A skill is known by the state it starts, so every variant of a slot finds its group. Burst
    /// Fire has none: it fires every second while held, and Deadlock's lines answer abilities,
    /// not gunfire.
    /// </summary>
    static readonly Dictionary<Type, string> skillGroups = new()
    {
        [typeof(LightningBall)] = "ball", [typeof(StaticCharge)] = "charge", [typeof(VoltDash)] = "dash",
        [typeof(SevenSlide)] = "slide", [typeof(StormCloud)] = "storm", [typeof(SevenPunchStart)] = "punch",
    };
    static CharacterBody listened;

    internal static IEnumerable<string> AllLines => groups.Values.SelectMany(lines => lines);
    /// <summary>
    /// Key("surge_01") gives "vo/surge_01", apart from the effect sound "surge".
    /// </summary>
    internal static string Key(string name) => "vo/" + name;

    /// <summary>
    /// Follows the local player's body and listens for its skills starting. The game raises that
    /// for every skill, so the skill states need no voice calls of their own.
    /// </summary>
    internal static void Tick()
    {
        var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
        // A destroyed body compares equal to null, so it is only left behind, never unsubscribed.
        if (body == listened) return;
        if (listened) listened.onSkillActivatedAuthority -= OnSkillActivated;
        listened = body;
        if (body) body.onSkillActivatedAuthority += OnSkillActivated;
    }

    static void OnSkillActivated(GenericSkill skill)
    {
        var state = skill && skill.skillDef ? skill.skillDef.activationState.stateType : null;
        if (state != null && skillGroups.TryGetValue(state, out var group)) TryPlay(group, skill.characterBody);
    }

    /// <summary>
    /// Only you hear your own Seven's lines, and only at VoiceLineChance.
    /// </summary>
    internal static void TryPlay(string group, CharacterBody body)
    {
        if (!body || body != LocalUserManager.GetFirstLocalUser()?.cachedBody) return;
        // Random.value can be 1, so a chance of 1 always speaks and 0 never does.
        float chance = SevenPlugin.VoiceLineChance;
        if (chance <= 0f || UnityEngine.Random.value > chance) return;
        Play(group, body.gameObject);
    }

    internal static void PlaySelection(GameObject display) => Play("select", display);

    /// <summary>
    /// A random line of the group, not placed in space: it is the player's own voice.
    /// </summary>
    static void Play(string group, GameObject target)
    {
        float volume = VoiceActingSettings.EffectiveVolume;
        if (volume <= 0f || !groups.TryGetValue(group, out var lines)) return;
        SevenAssets.Play(Key(lines[UnityEngine.Random.Range(0, lines.Length)]), target, false, volume, false);
    }
}
