/*
 * Drives the clone's freeze through the menu and reads the clone's left upper arm to tell frozen
 * from following. The countdown must beep three times, one second apart, starting at the press,
 * and then hold the clone while the player's arm turns. A set countdown length with beeps off
 * freezes on time in silence, and Freeze Now freezes before any frame passes.
 */
using UnityEngine;
using Xunit;

public class FreezeTests
{
    /// <summary>
    /// Degrees the clone's left upper arm has turned from identity. After the player's -60 degree
    /// turn, a following clone reads 60.
    /// </summary>
    private static float ArmAngle(TestHost t) =>
        Quaternion.Angle(Quaternion.identity, t.Host.CloneBone(HumanBodyBones.LeftUpperArm).localRotation);

    [Fact]
    public void CountdownBeepsThreeTimesThenFreezesTheClone()
    {
        using var t = new TestHost();
        t.Host.Press("Spawn Clone");
        t.Host.Frames(1);
        float start = Time.time;
        t.Host.Press("Freeze (countdown)");
        t.Host.Frames(200);
        var beeps = AudioSource.Played;
        Assert.Equal(3, beeps.Count);
        Assert.All(beeps, b => Assert.Equal("beep", b.clip));
        // One second apart, to within a frame.
        Assert.InRange(beeps[1].time - beeps[0].time, 0.98f, 1.02f);
        Assert.InRange(beeps[2].time - beeps[1].time, 0.98f, 1.02f);
        Assert.True(beeps[0].time - start < 0.05f);
        // Frozen: the player's arm moves, the clone's does not.
        t.Host.Run("turn LeftUpperArm 0 0 -60");
        t.Host.Frames(2);
        Assert.True(ArmAngle(t) < 0.1f);
        // Unfreeze returns it to following.
        t.Host.Press("Unfreeze");
        t.Host.Frames(1);
        Assert.True(Mathf.Abs(ArmAngle(t) - 60f) < 0.1f);
    }

    [Fact]
    public void CountdownFreezesOnTimeAndFreezeNowAtOnce()
    {
        using var t = new TestHost();
        t.Host.Press("Spawn Clone");
        t.Host.Set("Misc/Freeze Countdown (sec)", "2");
        t.Host.Set("Misc/Countdown Beeps", "off");
        t.Host.Press("Freeze (countdown)");
        // 1.9 s after the press the clone is still live...
        t.Host.Frames(112);
        t.Host.Run("turn LeftUpperArm 0 0 -30");
        t.Host.Frames(2);
        Assert.True(Mathf.Abs(ArmAngle(t) - 30f) < 0.1f);
        // ...and by 2.1 s it has frozen, without a beep.
        t.Host.Frames(12);
        // Turns add up: the player's arm is now at 60, but the frozen clone holds 30.
        t.Host.Run("turn LeftUpperArm 0 0 -30");
        t.Host.Frames(2);
        Assert.True(Mathf.Abs(ArmAngle(t) - 30f) < 0.1f);
        Assert.Empty(AudioSource.Played);

        t.Host.Press("Unfreeze");
        t.Host.Frames(1);
        Assert.True(Mathf.Abs(ArmAngle(t) - 60f) < 0.1f);
        t.Host.Press("Freeze Now");
        // This brings the player back to rest, while the already frozen clone keeps 60.
        t.Host.Run("turn LeftUpperArm 0 0 60");
        t.Host.Frames(2);
        Assert.True(Mathf.Abs(ArmAngle(t) - 60f) < 0.1f);
    }
}
