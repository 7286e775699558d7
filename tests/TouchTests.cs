// J6 Touch pose: with "Touch Pose" on, an open hand pushes the parts of a frozen clone it touches.
using UnityEngine;
using Xunit;
using HB = UnityEngine.HumanBodyBones;

public class TouchTests
{
    [Fact]
    public void AnOpenHandPushesTheForearmAway()
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        Transform elbow = h.CloneBone(HB.RightLowerArm), hand = h.CloneBone(HB.RightHand);
        // The forearm's touch point is the midpoint between the elbow and the hand; rest keeps the
        // hand's starting position.
        Vector3 forearm = (elbow.position + hand.position) * 0.5f, rest = hand.position;
        Posing.PressInto(h, forearm);
        // With Touch Pose still off, pressing into the forearm leaves the hand exactly where it
        // was.
        Assert.Equal(rest, hand.position);
        // The hand is moved 0.5 along +z and a frame is run before Touch Pose is turned on, so the
        // next press starts from clear of the arm.
        Posing.Hand(h).position += new Vector3(0f, 0f, 0.5f);
        h.Frames(1);
        h.Set("Touch Pose", "on");
        Posing.PressInto(h, forearm);
        // Pressed from the front (+z), the forearm swings back out of the hand's way.
        Assert.True(hand.position.z < -0.1f);
        // The forearm midpoint has to have moved more than 7 cm.
        Assert.True((forearm - (elbow.position + hand.position) * 0.5f).magnitude > 0.07f);
    }

    [Fact]
    public void TouchLeavesTheHeadAndALimbHeldByTheOtherHandAlone()
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        h.Set("Touch Pose", "on");
        Transform neck = h.CloneBone(HB.Neck), head = h.CloneBone(HB.Head);
        Posing.PressInto(h, head.position + new Vector3(0f, 0.05f, 0f));
        Assert.True(Quaternion.Angle(Quaternion.identity, neck.localRotation) < 0.01f);
        // Both head bones begin at identity and must stay within 0.01 degrees of it after a press
        // just above the head.
        Assert.True(Quaternion.Angle(Quaternion.identity, head.localRotation) < 0.01f);
        Posing.Hand(h).position += new Vector3(0f, 0f, 0.5f);
        h.Frames(1);

        Transform upper = h.CloneBone(HB.RightUpperArm), elbow = h.CloneBone(HB.RightLowerArm), hand = h.CloneBone(HB.RightHand);
        h.PlayerPart("lefthand").position = hand.position;
        h.Grip(true, true);
        // The left hand is placed on the clone's right hand and grips for four frames; the arm's
        // rotations are then taken as the held baseline.
        h.Frames(4);
        Quaternion held = upper.localRotation, bend = elbow.localRotation;
        Posing.PressInto(h, (elbow.position + hand.position) * 0.5f);
        Assert.True(Quaternion.Angle(held, upper.localRotation) < 0.01f);
        // While that hand holds the limb, a touch on the forearm moves neither the shoulder nor
        // the elbow rotation.
        Assert.True(Quaternion.Angle(bend, elbow.localRotation) < 0.01f);
    }
}
