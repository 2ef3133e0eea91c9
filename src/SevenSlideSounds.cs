/*
 * Plays the slide's sounds on a target object through SevenAssets, each under a "slide/" key and
 * scaled from the plugin's sound volume. Enter and Exit play one random line once; Loop and Buzz
 * start looping playbacks that the caller keeps and destroys.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GalbeZa;

/// <summary>The slide's sounds, played on the body: a random start line,
/// the looping roll and buzz, and a random get-up line.</summary>
internal static class SevenSlideSounds
{
    internal static readonly string[] EnterLines = { "enter_01", "enter_02", "enter_03", "enter_04", "enter_05", "enter_06", "enter_07", "enter_08", "enter_09", "enter_10" };
    internal static readonly string[] ExitLines = { "exit_01", "exit_02", "exit_03", "exit_04", "exit_05", "exit_06", "exit_07", "exit_08" };
    internal const string LoopName = "lp2_texture";
    internal const string BuzzName = "electric_slippers_slide_lp";
    internal static string Key(string name) => "slide/" + name;
    /// <summary>
    /// Yields the bare clip names without the "slide/" prefix: 10 enter lines, 8 exit lines, then
    /// the loop and buzz.
    /// </summary>
    internal static IEnumerable<string> All()
    {
        foreach (string clip in EnterLines) yield return clip;
        foreach (string clip in ExitLines) yield return clip;
        yield return LoopName;
        yield return BuzzName;
    }

    /// <summary>
    /// Converts decibels to linear gain: −6 dB ≈ 0.50, −10 dB ≈ 0.32, −15 dB ≈ 0.18.
    /// </summary>
    private static float Db(float db) => Mathf.Pow(10f, db / 20f);

    internal static void Enter(GameObject target)
    => SevenAssets.Play(
        Key(EnterLines[UnityEngine.Random.Range(0, EnterLines.Length)]),
        target, false, SevenPlugin.SoundVolume * Db(-6f), true);

    internal static void Exit(GameObject target)
    => SevenAssets.Play(
        Key(ExitLines[UnityEngine.Random.Range(0, ExitLines.Length)]),
        target, false, SevenPlugin.SoundVolume * Db(-15f), true);

    internal static SevenAudioPlayback Loop(GameObject target)
    => SevenAssets.Play(Key(LoopName), target, true, SevenPlugin.SoundVolume, true);

    internal static SevenAudioPlayback Buzz(GameObject target)
    => SevenAssets.Play(Key(BuzzName), target, true, SevenPlugin.SoundVolume * Db(-10f), true);
}
