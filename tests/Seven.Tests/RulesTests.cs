/*
 * Calls the plain rule classes behind the skills and the audio mix directly, with hand-picked
 * numbers and no game running, so each assertion is a worked example of one rule.
 */
using GalbeZa;
using UnityEngine;
using Xunit;

namespace Seven.Tests;

/// <summary>The pure rules the skills and effects rest on.</summary>
public class RulesTests
{
    [Fact]
    public void BurstLimiterWaitsOutTheLongerOfTheBurstAndTheFloor()
    {
        var limiter = new BurstLimiter();
        // The 0.05 s burst is shorter than the floor, so 10.1 is refused while 10.15 passes; the
        // 0.5 s burst then outlasts the floor, so 10.6 is refused and 10.65 is allowed.
        Assert.True(limiter.TryStart(10f, 0.05f));
        Assert.False(limiter.TryStart(10.1f, 0.05f));
        Assert.True(limiter.TryStart(10.15f, 0.5f));
        Assert.False(limiter.TryStart(10.6f, 0.05f));
        Assert.True(limiter.TryStart(10.65f, 0.05f));
    }

    [Fact]
    public void SurgeMeterFillsFromDepletedDamageAndStartsOnce()
    {
        var meter = new SevenSurgeMeter();
        // At a damage stat of 12 and a third argument of 20, 120 damage fills half the meter and
        // 240 fills all of it.
        Assert.False(meter.AddDamage(120f, 12f, 20f));
        Assert.Equal(0.5f, meter.Charge, 3);
        // The second 120 fills the meter, and true is returned only for this start, which begins
        // 30 s of surge.
        Assert.True(meter.AddDamage(120f, 12f, 20f));
        Assert.True(meter.Active);
        Assert.Equal(30f, meter.Remaining);
        Assert.Equal(0f, meter.Charge);
        // No charge while active, and no second start.
        Assert.False(meter.AddDamage(1000f, 12f, 20f));
        Assert.Equal(0f, meter.Charge);
        // The surge is still on at 29.9 s and off after 0.2 s more, with Remaining clamped at 0
        // rather than going negative.
        meter.Tick(29.9f);
        Assert.True(meter.Active);
        meter.Tick(0.2f);
        Assert.False(meter.Active);
        Assert.Equal(0f, meter.Remaining);
    }

    [Fact]
    public void SurgeMeterActivityWindowAndReset()
    {
        var meter = new SevenSurgeMeter();
        meter.ObserveElectricalDamage();
        Assert.True(meter.HudActivityRemaining > 0f);
        // Ticking just past the activity window drains the HUD indicator to 0.
        meter.Tick(SevenSurgeMeter.ActivityWindow + 0.01f);
        Assert.Equal(0f, meter.HudActivityRemaining);
        meter.AddDamage(300f, 12f, 20f);
        meter.ObserveElectricalDamage();
        // Reset clears the running surge and the HUD activity together.
        meter.Reset();
        Assert.False(meter.Active);
        Assert.Equal(0f, meter.Charge);
        Assert.Equal(0f, meter.Remaining);
        Assert.Equal(0f, meter.HudActivityRemaining);
    }

    [Fact]
    public void SlideEndsOnReleaseOnlyAfterTheMinimumAndAlwaysAtTheLedgeOrTheMaximum()
    {
        // Released at 0.3 s is before the minimum, while at 0.6 s it ends. Held at 1.0 s, a third
        // argument of 0.25 ends it but 0.1 does not, and at 1.3 s it ends regardless.
        Assert.False(SevenSlideRules.ShouldEnd(0.3f, false, 0f));
        Assert.True(SevenSlideRules.ShouldEnd(0.6f, false, 0f));
        Assert.False(SevenSlideRules.ShouldEnd(1.0f, true, 0.1f));
        Assert.True(SevenSlideRules.ShouldEnd(1.0f, true, 0.25f));
        Assert.True(SevenSlideRules.ShouldEnd(1.3f, true, 0f));
        // Speed halves, from 26 to 13, as the first argument goes from 0 to 100 with a second
        // argument of 10.
        Assert.Equal(26f, SevenSlideRules.Speed(0f, 10f), 3);
        Assert.Equal(13f, SevenSlideRules.Speed(100f, 10f), 3);
    }

    [Fact]
    public void StormCancelNeedsAReleaseFirstOrSprintAfterHalfASecond()
    {
        var cancel = new SevenStormCancelInput();
        // While the key has been held since the first call it cannot cancel, and the second flag
        // cancels only from 0.5 s on.
        Assert.False(cancel.ShouldCancel(true, false, 0.1f));
        Assert.False(cancel.ShouldCancel(true, true, 0.4f));
        Assert.True(cancel.ShouldCancel(false, true, 0.5f));
        var again = new SevenStormCancelInput();
        // A first call with the key up records the release, so the next press cancels.
        Assert.False(again.ShouldCancel(false, false, 0.1f));
        Assert.True(again.ShouldCancel(true, false, 0.2f));
    }

    [Fact]
    public void AudioMixLoopsWrapsAndClipsToShortRange()
    {
        var pcm = new byte[] { 0x10, 0x27, 0x10, 0x27 }; // two mono frames of 10000
        var output = new short[8];
        int position = 0;
        // Without looping, the two source frames are all it gives, and the next call gives 0.
        Assert.Equal(2, SevenAudioMix.Fill(pcm, 1, 2, false, ref position, output, 4, 1f, 1f, 1f, 1f, 1f));
        Assert.Equal(0, SevenAudioMix.Fill(pcm, 1, 2, false, ref position, output, 4, 1f, 1f, 1f, 1f, 1f));
        position = 0;
        // Looping wraps to fill all four stereo frames, eight shorts, and 10000 scaled by gains of
        // 4 passes 32767 and clips.
        Assert.Equal(4, SevenAudioMix.Fill(pcm, 1, 2, true, ref position, output, 4, 1f, 4f, 4f, 4f, 4f));
        Assert.Equal(short.MaxValue, output[0]);
        Assert.Equal(short.MaxValue, output[7]);
    }
}
