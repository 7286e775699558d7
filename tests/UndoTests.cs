// J8 Undo and redo: "Undo" and "Redo" step back and forth through edits and pose loads, ten deep.
using System.Linq;
using BoneLib.Notifications;
using UnityEngine;
using Xunit;
using HB = UnityEngine.HumanBodyBones;

public class UndoTests
{
    private static readonly HB[] Arm = { HB.RightUpperArm, HB.RightLowerArm, HB.RightHand };

    // The right arm's pose: its bones' local rotations (normalised, as a pose file stores them).
    private static Quaternion[] ArmPose(Host h) => Arm.Select(b => h.CloneBone(b).localRotation.normalized).ToArray();

    /// <summary>
    /// Zip pairs the bones in order and Quaternion.Angle gives degrees, so poses match when every
    /// bone is within 0.1 degrees.
    /// </summary>
    private static bool Same(Quaternion[] a, Quaternion[] b) => a.Zip(b, Quaternion.Angle).All(d => d < 0.1f);

    private static string Pressed(Host h, string element)
    {
        // Clearing first means the returned message comes only from this press, or is null if it
        // sent none; one frame runs after the press.
        Notifier.Sent.Clear();
        h.Press(element);
        h.Frames(1);
        return Notifier.Sent.LastOrDefault()?.Message;
    }

    // Grips the clone's right hand and raises it by dy.
    private static void Raise(Host h, float dy)
    {
        Posing.Drag(h, h.CloneBone(HB.RightHand).position, new Vector3(0f, dy, 0f), 4);
    }

    [Fact]
    public void UndoPutsBackThePoseBeforeAGrabAndRedoPutsTheGrabBack()
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        Quaternion[] before = ArmPose(h);
        Posing.Drag(h, h.CloneBone(HB.RightHand).position, new Vector3(0.2f, 0.1f, 0f));
        Quaternion[] grabbed = ArmPose(h);
        Assert.False(Same(before, grabbed));
        Assert.Equal("Undo: pose loaded (56/56)", Pressed(h, "Undo"));
        Assert.True(Same(before, ArmPose(h)));
        Assert.Equal("Redo: pose loaded (56/56)", Pressed(h, "Redo"));
        Assert.True(Same(grabbed, ArmPose(h)));
    }

    [Fact]
    public void HistoryIsTenDeepAndEmptyStacksAreReported()
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        Assert.Equal("Undo: empty", Pressed(h, "Undo"));
        Assert.Equal("Redo: empty", Pressed(h, "Redo"));
        var poses = new System.Collections.Generic.List<Quaternion[]>();
        // Twelve raises give poses[0] to poses[11] after the start pose; with ten steps kept, ten
        // undos end at poses[1], and the start pose and poses[0] are gone.
        for (int i = 0; i < 12; i++)
        {
            Raise(h, 0.02f);
            poses.Add(ArmPose(h));
        }
        for (int i = 0; i < 10; i++) Assert.StartsWith("Undo: pose loaded", Pressed(h, "Undo"));
        Assert.True(Same(poses[1], ArmPose(h)));
        Assert.Equal("Undo: empty", Pressed(h, "Undo"));
        for (int i = 0; i < 10; i++) Assert.StartsWith("Redo: pose loaded", Pressed(h, "Redo"));
        // Ten redos climb back from poses[1] to poses[11].
        Assert.True(Same(poses[11], ArmPose(h)));
        Assert.Equal("Redo: empty", Pressed(h, "Redo"));
        // A fresh edit after an undo drops what could have been redone.
        Pressed(h, "Undo");
        Raise(h, -0.05f);
        Assert.Equal("Redo: empty", Pressed(h, "Redo"));
    }

    [Fact]
    public void APoseLoadIsUndoneAndRedone()
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        Raise(h, 0.1f);
        Quaternion[] saved = ArmPose(h);
        Pressed(h, "Quick Save Pose");
        Raise(h, -0.3f);
        Quaternion[] changed = ArmPose(h);
        // Quick Load counts as an edit, so Undo goes back to the pose before the load and Redo
        // loads the saved pose again.
        Assert.StartsWith("Quick: pose loaded", Pressed(h, "Quick Load Pose"));
        Assert.True(Same(saved, ArmPose(h)));
        Pressed(h, "Undo");
        Assert.True(Same(changed, ArmPose(h)));
        Pressed(h, "Redo");
        Assert.True(Same(saved, ArmPose(h)));
    }

    [Fact]
    public void ATouchIsUndoneLikeAGrab()
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        h.Set("Touch Pose", "on");
        Quaternion[] before = ArmPose(h);
        // The hand comes from farther than 1.5 heights, so reaching the clone is a fresh touch.
        Transform elbow = h.CloneBone(HB.RightLowerArm), hand = h.CloneBone(HB.RightHand);
        Vector3 forearm = (elbow.position + hand.position) * 0.5f;
        Posing.Hand(h).position = forearm + new Vector3(0f, 0f, 5f);
        h.Frames(1);
        Posing.PressInto(h, forearm);
        Assert.False(Same(before, ArmPose(h)));
        // The hand is moved away again before Undo, so the check sees only the restored pose.
        Posing.Hand(h).position += new Vector3(0f, 0f, 5f);
        Pressed(h, "Undo");
        Assert.True(Same(before, ArmPose(h)));
    }
}
