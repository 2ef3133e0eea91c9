/*
 * Checks when Seven's voice lines start by counting the new SevenAudioPlayback components on a
 * body before and after a trigger. Both tests change SevenPlugin.VoiceLineChance, and the second
 * also changes the master volume. Each test puts these back in a finally block, because the game
 * state is shared with later tests.
 */
using System.Linq;
using GalbeZa;
using RoR2;
using UnityEngine;
using Xunit;

namespace Seven.Tests;

[Collection("Game")]
public class SevenVoiceTests
{
    [Fact]
    public void UsingASkillSpeaksAtChanceOneAndNotAtZero()
    {
        float chance = SevenPlugin.VoiceLineChance;
        var body = Game.PlaySeven();
        SevenAudioPlayback[] before = null, spoken = null;
        // Raised after SevenVoice's own listener and before the skill's state begins, so only the
        // voice line can be new.
        body.onSkillActivatedAuthority += _ => spoken = body.GetComponents<SevenAudioPlayback>().Except(before).ToArray();
        // Sets the chance, snapshots the current playbacks, presses the key and after two frames
        // returns how many the activation handler saw as new; spoken still null means no skill was
        // activated.
        int Use(KeyCode key, float lineChance)
        {
            SevenPlugin.VoiceLineChance = lineChance;
            before = body.GetComponents<SevenAudioPlayback>();
            spoken = null;
            Input.Press(key);
            Engine.Frames(2);
            Assert.NotNull(spoken);
            return spoken.Length;
        }
        try
        {
            // At chance 0 the right-mouse skill must add no line; at chance 1 the shift skill must
            // add exactly one.
            Assert.Equal(0, Use(KeyCode.Mouse1, 0f));
            Assert.Equal(1, Use(KeyCode.LeftShift, 1f));
        }
        finally { SevenPlugin.VoiceLineChance = chance; }
    }

    [Fact]
    public void TryPlaySpeaksOnlyForTheLocalBodyByChanceAtTheVoiceVolume()
    {
        float chance = SevenPlugin.VoiceLineChance;
        var body = Game.PlaySeven();
        var monster = Game.Monster();
        int Spoken(string group, CharacterBody speaker)
        {
            var before = speaker.GetComponents<SevenAudioPlayback>();
            SevenVoice.TryPlay(group, speaker);
            return speaker.GetComponents<SevenAudioPlayback>().Except(before).Count();
        }
        try
        {
            SevenPlugin.VoiceLineChance = 1f;
            Assert.Equal(1, Spoken("surge", body));
            // The monster is not the local player's body, so even at chance 1 nothing is played on
            // it.
            Assert.Equal(0, Spoken("surge", monster));
            RoR2.Console.instance.SubmitCmd(null, "volume_master 0");
            // With the master volume at 0 no line starts even at chance 1.
            Assert.Equal(0, Spoken("surge", body));
            RoR2.Console.instance.SubmitCmd(null, "volume_master 100");
            SevenPlugin.VoiceLineChance = 0f;
            Assert.Equal(0, Spoken("surge", body));
        }
        finally
        {
            SevenPlugin.VoiceLineChance = chance;
            RoR2.Console.instance.SubmitCmd(null, "volume_master 100");
        }
    }
}
