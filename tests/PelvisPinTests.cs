// J7 Pelvis pin: "Pelvis: PINNED / FREE" holds a frozen clone's pelvis where it stands.
using System.Linq;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using UnityEngine;
using Xunit;
using HB = UnityEngine.HumanBodyBones;

public class PelvisPinTests
{
    private const string Pin = "Pelvis: PINNED / FREE";

    // Pulls the clone's right hand 0.6 m past the arm's reach (away from the body is -x on the
    // mirrored clone) with Body Follow on; returns how far the hips moved.
    private static float PullHand(Host h)
    {
        Transform hips = h.CloneBone(HB.Hips);
        Vector3 before = hips.position;
        Posing.Drag(h, h.CloneBone(HB.RightHand).position, new Vector3(-0.6f, 0f, 0f), 20);
        h.Frames(20);
        return (hips.position - before).magnitude;
    }

    [Fact]
    public void APinnedPelvisStaysWhereItStandsWhileAHandPulls()
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        h.Set("Body Follow (body follows the hand)", "on");
        h.Set(Pin, "on");
        Assert.Equal("Pelvis pinned", Notifier.Sent.Last().Message);
        Assert.True(PullHand(h) < 0.001f);
        h.Set(Pin, "off");
        Assert.True(PullHand(h) > 0.2f);
        // Unfreezing drops the pin, and the toggle shows it.
        h.Set(Pin, "on");
        h.Press("Unfreeze");
        Assert.False(((BoolElement)h.Element(Pin)).Value);
    }

    [Fact]
    public void PinningALiveCloneSaysFreezeFirstAndStaysOff()
    {
        using var t = new TestHost();
        Host h = t.Host;
        var toggle = (BoolElement)h.Element(Pin);
        h.Set(Pin, "on");
        Assert.Equal("Freeze first", Notifier.Sent.Last().Message);
        Assert.False(toggle.Value);
        h.Press("Spawn Clone");
        h.Frames(3);
        Notifier.Sent.Clear();
        h.Set(Pin, "on");
        Assert.Equal("Freeze first", Notifier.Sent.Last().Message);
        Assert.False(toggle.Value);
        h.Press("Freeze Now");
        h.Set("Body Follow (body follows the hand)", "on");
        Assert.True(PullHand(h) > 0.2f);
    }

    // Grips the pinned clone's pelvis, carries it 0.3 m, lets go and waits; returns how far the
    // hips ended from where they were pinned.
    private static float CarryPinnedPelvis(bool repin)
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        h.Set(Pin, "on");
        h.Set("Re-pin on release", repin ? "on" : "off");
        Transform hips = h.CloneBone(HB.Hips);
        Vector3 pinned = hips.position;
        Posing.Grip(h, hips.position);
        Posing.Move(h, new Vector3(0f, 0f, 0.3f));
        Assert.True((hips.position - pinned).magnitude > 0.29f);
        Posing.Release(h, 60);
        return (hips.position - pinned).magnitude;
    }

    [Fact]
    public void ACarriedPelvisSpringsBackToThePinUnlessRepinOnRelease()
    {
        Assert.True(CarryPinnedPelvis(false) < 0.005f);
        Assert.True(CarryPinnedPelvis(true) > 0.29f);
    }
}
