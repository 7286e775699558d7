// J13 Eyes: the Eyes page's targets turn a clone's eyes within their limits; a grip on an
// eye aims it at the hand.
using System.IO;
using UnityEngine;
using Xunit;

public class EyeTests
{
    private static readonly HumanBodyBones[] BothEyes = { HumanBodyBones.LeftEye, HumanBodyBones.RightEye };

    // Where an eye looks in the world: its forward through the (mirrored) hierarchy.
    private static Vector3 Aim(Host h, HumanBodyBones eye) => h.CloneBone(eye).TransformVector(Vector3.forward).normalized;

    private static float OffTarget(Host h, HumanBodyBones eye, Vector3 target) =>
        Vector3.Angle(Aim(h, eye), target - h.CloneBone(eye).position);

    // The clone stands at x = 1.2 facing +z; this point is in front of it, up and to its side.
    private static readonly Vector3 InFront = new Vector3(1.6f, 1.9f, 1.5f);

    [Fact]
    public void BothPlayerHeadTurnsBothEyesTowardThePlayersHead()
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        Transform head = h.PlayerPart("head");
        head.position = InFront;
        h.Press("Eyes/Both: Player Head");
        h.Frames(60);
        foreach (HumanBodyBones eye in BothEyes) Assert.True(OffTarget(h, eye, head.position) < 0.5f, eye + " misses the head");

        // Look At Me toggles: off leaves the eyes where they are, on follows the head again.
        h.Press("Eyes/Look At Me");
        Vector3 was = Aim(h, HumanBodyBones.LeftEye);
        head.position = new Vector3(0.9f, 1.5f, 1.2f);
        h.Frames(30);
        Assert.True(Vector3.Angle(was, Aim(h, HumanBodyBones.LeftEye)) < 0.01f);
        h.Press("Eyes/Look At Me");
        h.Frames(60);
        foreach (HumanBodyBones eye in BothEyes) Assert.True(OffTarget(h, eye, head.position) < 0.5f, eye + " misses the head");

        h.Press("Eyes/Stop");
        h.Press("Eyes/Reset Eyes");
        h.Frames(30);
        foreach (HumanBodyBones eye in BothEyes) Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, h.CloneBone(eye).localRotation), 2);
    }

    [Fact]
    public void OnALiveCloneTheEyesReachTheTargetAndCopyThePlayersOnceStopped()
    {
        using var t = new TestHost();
        Host h = t.Host;
        h.Press("Spawn Clone");
        h.Frames(3);
        Transform head = h.PlayerPart("head");
        head.position = InFront;
        h.Press("Eyes/Both: Player Head");
        h.Frames(60);
        foreach (HumanBodyBones eye in BothEyes) Assert.True(OffTarget(h, eye, head.position) < 0.5f, eye + " misses the head");

        // Off, the live copy gives the clone the player's eyes again.
        Transform playerEye = h.PlayerPart("LeftEye");
        playerEye.localRotation = Quaternion.Euler(5f, -10f, 0f);
        h.Press("Eyes/Stop");
        h.Frames(30);
        Assert.Equal(0f, Quaternion.Angle(playerEye.localRotation, h.CloneBone(HumanBodyBones.LeftEye).localRotation), 2);
    }

    [Fact]
    public void AimingOnceFromTheSavedSettingsReachesTheTargetAndThenHolds()
    {
        using var t = new TestHost();
        // Target mode with Follow Always off, as the settings file keeps it.
        File.WriteAllText(Path.Combine(t.UserData, "MelonPreferences.cfg"), "[CloneMod]\nEyesMode_v96 = 1\nEyesFollowAlways_v96 = false\n");
        Host h = new Host(t.UserData);
        Transform head = h.PlayerPart("head");
        head.position = InFront;
        h.Press("Spawn Clone");
        h.Frames(5);
        h.Press("Freeze Now");
        h.Frames(60);
        foreach (HumanBodyBones eye in BothEyes) Assert.True(OffTarget(h, eye, InFront) < 0.5f, eye + " misses the head");

        Vector3 was = Aim(h, HumanBodyBones.LeftEye);
        head.position += Vector3.down;
        h.Frames(30);
        Assert.True(Vector3.Angle(was, Aim(h, HumanBodyBones.LeftEye)) < 0.01f);
    }

    [Fact]
    public void EyesTurnNoFurtherThanTheirYawAndPitchLimitsAndRestWhenTheTargetIsBehind()
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        Transform head = h.PlayerPart("head");
        Vector3 eye = h.CloneBone(HumanBodyBones.LeftEye).position;
        h.Press("Eyes/Both: Player Head");

        // Level and straight to the side: 45 degrees of yaw at most.
        head.position = eye + new Vector3(-2f, 0f, 0f);
        h.Frames(60);
        Assert.Equal(45f, Vector3.Angle(Vector3.forward, Aim(h, HumanBodyBones.LeftEye)), 1);
        Assert.Equal(0f, Aim(h, HumanBodyBones.LeftEye).y, 3);

        // Far below and just ahead: 40 degrees down at most.
        head.position = eye + new Vector3(0f, -1.5f, 0.5f);
        h.Frames(60);
        Assert.Equal(-40f, Mathf.Asin(Aim(h, HumanBodyBones.LeftEye).y) * Mathf.Rad2Deg, 1);

        // High above and just ahead: 35 degrees up at most.
        head.position = eye + new Vector3(0f, 1.5f, 0.5f);
        h.Frames(60);
        Assert.Equal(35f, Mathf.Asin(Aim(h, HumanBodyBones.LeftEye).y) * Mathf.Rad2Deg, 1);

        // Straight behind the head: the eyes go back to rest.
        head.position = eye + new Vector3(0f, 0f, -2f);
        h.Frames(60);
        Assert.Equal(0f, Vector3.Angle(Vector3.forward, Aim(h, HumanBodyBones.LeftEye)), 1);
    }

    [Fact]
    public void SeparateTargetsAimEachEyeAtItsOwnTarget()
    {
        using var t = new TestHost();
        // The player's arms reach forward, so the clone's hands are in front of it.
        t.Host.PlayerPart("LeftUpperArm").localRotation = Quaternion.Euler(0f, 90f, 0f);
        t.Host.PlayerPart("RightUpperArm").localRotation = Quaternion.Euler(0f, -90f, 0f);
        Host h = Posing.Frozen(t);
        Transform playerHand = h.PlayerPart("righthand");
        playerHand.position = InFront;

        h.Press("Eyes/Both: Player Head");
        h.Press("Eyes/Separate/Left Eye/Clone Left Hand");
        h.Press("Eyes/Separate/Right Eye/Player Right Hand");
        h.Frames(60);
        Assert.True(OffTarget(h, HumanBodyBones.LeftEye, h.CloneBone(HumanBodyBones.LeftHand).position) < 0.5f);
        Assert.True(OffTarget(h, HumanBodyBones.RightEye, InFront) < 0.5f);

        // "Both" links them again.
        h.Press("Eyes/Both: Clone Right Hand");
        h.Frames(60);
        foreach (HumanBodyBones eye in BothEyes) Assert.True(OffTarget(h, eye, h.CloneBone(HumanBodyBones.RightHand).position) < 0.5f, eye + " misses the clone's right hand");
    }

    [Fact]
    public void GrippingAnEyeAimsItAtTheHand()
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        Quaternion head = h.CloneBone(HumanBodyBones.Head).localRotation;
        Transform hand = h.PlayerPart("righthand");

        Posing.Drag(h, h.CloneBone(HumanBodyBones.LeftEye).position, new Vector3(0.1f, 0.05f, 0.3f), 10, release: false);
        h.Frames(5);
        Assert.True(OffTarget(h, HumanBodyBones.LeftEye, hand.position) < 1f);
        Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, h.CloneBone(HumanBodyBones.RightEye).localRotation), 2);
        Assert.Equal(0f, Quaternion.Angle(head, h.CloneBone(HumanBodyBones.Head).localRotation), 2);

        // Released, the eye keeps its aim (Return: Keep).
        Vector3 aim = Aim(h, HumanBodyBones.LeftEye);
        h.Grip(false, false);
        hand.position += Vector3.up;
        h.Frames(30);
        Assert.True(Vector3.Angle(aim, Aim(h, HumanBodyBones.LeftEye)) < 0.01f);
    }
}
