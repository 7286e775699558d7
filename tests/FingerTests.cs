// J12 Finger capture: "Capture LEFT Hand" / "Capture RIGHT Hand" count down and copy the player's
// finger pose onto a frozen clone.
using System.Linq;
using MelonLoader;
using UnityEngine;
using Xunit;

public class FingerTests
{
    // The fifteen finger bones of a hand, in HumanBodyBones order.
    private static HumanBodyBones[] Fingers(bool left) =>
        Enumerable.Range((int)(left ? HumanBodyBones.LeftThumbProximal : HumanBodyBones.RightThumbProximal), 15)
            .Select(i => (HumanBodyBones)i).ToArray();

    // Curls every finger bone of the player's hand by its own angle.
    private static void CurlPlayerFingers(Host h, bool left)
    {
        // Bone i gets x = 5 + i and z = ±20 + 3i degrees, so every bone differs. Index 3,
        // LeftIndexProximal, gets x = 8, which the last check of the first test reads back.
        HumanBodyBones[] bones = Fingers(left);
        for (int i = 0; i < bones.Length; i++)
            h.PlayerPart(bones[i].ToString()).localRotation = Quaternion.Euler(5f + i, 0f, (left ? 20f : -20f) + 3f * i);
    }

    /// <summary>
    /// The largest angle in degrees between any player finger and the matching clone bone. Near
    /// zero means the whole hand was copied.
    /// </summary>
    private static float Mismatch(Host h, bool left) =>
        Fingers(left).Max(b => Quaternion.Angle(h.PlayerPart(b.ToString()).localRotation, h.CloneBone(b).localRotation));

    [Fact]
    public void CaptureCountsDownThenCopiesThePlayersFingersOntoTheFrozenClone()
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        CurlPlayerFingers(h, true);
        CurlPlayerFingers(h, false);
        // A 2-second countdown. At about 60 frames per second, as the freeze tests' timings imply,
        // 100 frames fall short of it and 125 frames pass it.
        h.Set("Finger Capture Countdown", "2");

        h.Press("Capture LEFT Hand");
        h.Frames(100);
        Assert.True(Mismatch(h, true) > 10f, "captured before the countdown ended");
        h.Frames(25);
        // Two sounds were played during the 2-second countdown.
        Assert.Equal(2, AudioSource.Played.Count);
        Assert.True(Mismatch(h, true) < 0.01f);
        Assert.True(Mismatch(h, false) > 10f, "the right hand changed too");
        Assert.Contains(MelonLogger.Lines, l => l.Contains("Captured left hand gesture (15 joints)"));

        h.Press("Capture RIGHT Hand");
        h.Frames(125);
        Assert.True(Mismatch(h, false) < 0.01f);
        // The captured pose stays: a frozen clone no longer copies the player.
        CurlPlayerFingers(h, true);
        // Moving the player's index bone away must not reach the frozen clone, which keeps the
        // captured x of 8 degrees.
        h.PlayerPart("LeftIndexProximal").localRotation = Quaternion.identity;
        h.Frames(30);
        Assert.Equal(8f, h.CloneBone(HumanBodyBones.LeftIndexProximal).localRotation.eulerAngles.x, 1);
    }

    [Fact]
    public void CaptureRefusesALiveCloneAndASecondCountdownAndCancelsOnUnfreeze()
    {
        using var t = new TestHost();
        Host h = t.Host;
        h.Press("Spawn Clone");
        h.Frames(5);
        h.Press("Capture LEFT Hand");
        h.Frames(2);
        Assert.Contains(MelonLogger.Lines, l => l.Contains("Freeze the clone before capturing a finger gesture."));
        // The refused press starts no countdown, so nothing is played.
        Assert.Empty(AudioSource.Played);

        h.Press("Freeze Now");
        h.Set("Finger Capture Countdown", "1");
        h.Press("Capture LEFT Hand");
        // Pressed in the same frame as the left capture, this second request is refused.
        h.Press("Capture RIGHT Hand");
        Assert.Contains(MelonLogger.Lines, l => l.Contains("Another countdown is already active."));
        h.Frames(10);
        // Unfreezing 10 frames into the 1-second countdown cancels it. The next 60 frames pass its
        // end without any gesture being captured.
        h.Press("Unfreeze");
        h.Frames(60);
        Assert.Contains(MelonLogger.Lines, l => l.Contains("Finger capture cancelled."));
        Assert.DoesNotContain(MelonLogger.Lines, l => l.Contains("hand gesture ("));
    }
}
