// J5 Posing by hand: a frozen clone's parts follow the player's gripping hand.
using UnityEngine;
using Xunit;
using HB = UnityEngine.HumanBodyBones;

// Helpers shared by the tests: a frozen clone, the player's right hand gripping a point and moving
// a frame at a time, and an open hand pressing into a point.
public static class Posing
{
    public static Host Frozen(TestHost t, bool mirror = true)
    {
        Host h = t.Host;
        if (!mirror) h.Set("Mirror Image", "off");
        h.Press("Spawn Clone");
        h.Frames(5);
        h.Press("Freeze Now");
        h.Frames(1);
        return h;
    }

    public static Transform Hand(Host h) => h.PlayerPart("righthand");

    public static void Grip(Host h, Vector3 at)
    {
        Hand(h).position = at;
        h.Grip(false, true);
        h.Frames(2);
    }

    public static void Move(Host h, Vector3 delta, int frames = 10)
    {
        Vector3 from = Hand(h).position;
        for (int i = 1; i <= frames; i++)
        {
            Hand(h).position = from + delta * (i / (float)frames);
            h.Frames(1);
        }
    }

    public static void Release(Host h, int frames = 1)
    {
        h.Grip(false, false);
        h.Frames(frames);
    }

    public static void Drag(Host h, Vector3 at, Vector3 delta, int frames = 10, bool release = true)
    {
        Grip(h, at);
        Move(h, delta, frames);
        if (release) Release(h);
    }

    // Sweeps the player's open right hand from 30 cm in front of a point to 3 cm in front of it.
    public static void PressInto(Host h, Vector3 at)
    {
        for (int i = 0; i <= 20; i++)
        {
            Hand(h).position = at + new Vector3(0f, 0f, 0.3f - 0.0135f * i);
            h.Frames(1);
        }
    }
}

public class PosingTests
{
    [Fact]
    public void GrippingTheHandAndMovingTowardTheChestBendsTheElbow()
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        Transform hand = h.CloneBone(HB.RightHand), elbow = h.CloneBone(HB.RightLowerArm);
        Vector3 goal = hand.position + (h.CloneBone(HB.Chest).position - hand.position).normalized * 0.2f;
        Posing.Grip(h, hand.position);
        Posing.Move(h, goal - hand.position);
        Assert.True((hand.position - goal).magnitude < 0.005f);
        Assert.True(Quaternion.Angle(Quaternion.identity, elbow.localRotation) > 60f);
        // The elbow bends backward, away from the side the clone faces (+z).
        Assert.True(elbow.position.z < -0.1f);
        Posing.Release(h, 30);
        Assert.True((hand.position - goal).magnitude < 0.005f);
    }

    [Fact]
    public void HeadSpineAndTailFollowAGrip()
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        Transform head = h.CloneBone(HB.Head), upper = h.CloneBone(HB.UpperChest), chest = h.CloneBone(HB.Chest);
        Transform tail2 = h.CloneBone(HB.Hips).Find("Tail1/Tail2");
        Posing.Drag(h, head.position + Vector3.up * 0.08f, new Vector3(0f, 0f, 0.15f));
        // The head and neck tip forward toward the hand.
        Assert.True(Vector3.Angle(Vector3.up, head.up) > 30f && head.up.z > 0f);
        float upperZ = upper.position.z;
        Posing.Drag(h, Vector3.Lerp(chest.position, upper.position, 0.5f) + new Vector3(0f, 0f, 0.05f), new Vector3(0f, 0f, 0.15f));
        Assert.True(upper.position.z - upperZ > 0.05f);
        Vector3 tailGoal = tail2.position + new Vector3(0f, 0.2f, 0f);
        Posing.Drag(h, tail2.position, tailGoal - tail2.position);
        Assert.True((tail2.position - tailGoal).magnitude < 0.01f);
    }

    [Fact]
    public void GrippingThePelvisMovesAndTurnsTheWholeClone()
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        Transform hips = h.CloneBone(HB.Hips), pivot = h.Clone.transform.parent, lhand = h.CloneBone(HB.LeftHand);
        Vector3 hips0 = hips.position, arm0 = lhand.position - hips.position;
        Posing.Grip(h, hips.position);
        Posing.Move(h, new Vector3(0.3f, 0f, 0f));
        Assert.True((hips.position - hips0 - new Vector3(0.3f, 0f, 0f)).magnitude < 0.005f);
        Quaternion turn = Quaternion.Euler(0f, 30f, 0f);
        for (int i = 1; i <= 10; i++) { Posing.Hand(h).rotation = Quaternion.Slerp(Quaternion.identity, turn, i / 10f); h.Frames(1); }
        h.Frames(30);
        Posing.Release(h);
        // The mirrored clone turns the way the hand turned, about its hips.
        Assert.True(((lhand.position - hips.position) - turn * arm0).magnitude < 0.01f);
        Assert.True((hips.position - hips0 - new Vector3(0.3f, 0f, 0f)).magnitude < 0.01f);

        Posing.Hand(h).rotation = Quaternion.identity;
        h.Set("Pelvis Rotate", "off");
        Quaternion rot = pivot.rotation;
        Posing.Grip(h, hips.position);
        for (int i = 1; i <= 10; i++) { Posing.Hand(h).rotation = Quaternion.Euler(0f, 3f * i, 0f); h.Frames(1); }
        Posing.Release(h);
        Assert.True(Quaternion.Angle(rot, pivot.rotation) < 0.1f);
    }

    // How far the clone's hand still trails the player's hand a few frames after the hand jumps.
    private static float Trail(bool rigid, string strength, string speed, int frames)
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        h.Set("Rigid Attach", rigid ? "on" : "off");
        h.Set("Grab Strength", strength);
        h.Set("Hand Follow Speed", speed);
        Transform hand = h.CloneBone(HB.RightHand);
        Posing.Grip(h, hand.position);
        Posing.Hand(h).position += new Vector3(0.2f, 0f, 0f);
        h.Frames(frames);
        return (hand.position - Posing.Hand(h).position).magnitude;
    }

    [Fact]
    public void RigidAttachFollowsAtOnceAndSmoothFollowsOverFrames()
    {
        Assert.True(Trail(true, "1", "20", 1) < 0.002f);
        float smooth = Trail(false, "1", "20", 5);
        Assert.True(smooth > 0.05f && smooth < 0.15f);
        Assert.True(Trail(false, "1", "20", 30) < 0.01f);
        Assert.True(Trail(false, "3", "20", 5) < smooth - 0.03f);
        Assert.True(Trail(false, "1", "6", 5) > smooth + 0.03f);
    }

    [Fact]
    public void RotatePartWithHandTurnsTheGrippedHand()
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        Transform hand = h.CloneBone(HB.RightHand), finger = h.CloneBone(HB.RightMiddleProximal);
        Vector3 d0 = finger.position - hand.position;
        Quaternion turn = Quaternion.Euler(0f, 0f, 30f);
        Posing.Grip(h, hand.position);
        for (int i = 1; i <= 10; i++) { Posing.Hand(h).rotation = Quaternion.Slerp(Quaternion.identity, turn, i / 10f); h.Frames(1); }
        Posing.Release(h);
        Assert.True(((finger.position - hand.position) - turn * d0).magnitude < 0.002f);

        Posing.Hand(h).rotation = Quaternion.identity;
        h.Set("Rotate Part With Hand", "off");
        Quaternion before = hand.rotation;
        Posing.Grip(h, hand.position);
        for (int i = 1; i <= 10; i++) { Posing.Hand(h).rotation = Quaternion.Euler(0f, 0f, 3f * i); h.Frames(1); }
        Posing.Release(h);
        Assert.True(Quaternion.Angle(before, hand.rotation) < 5f);
    }

    // Where the clone's hand is, measured from rest, some frames after a drag is let go in Spring.
    private static float SpringBack(string speed, int frames)
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        h.Set("Return: Keep / Spring", "Spring");
        h.Set("Spring Speed", speed);
        Transform hand = h.CloneBone(HB.RightHand);
        Vector3 rest = hand.position;
        Posing.Grip(h, hand.position);
        Posing.Move(h, new Vector3(0.2f, 0.1f, 0f));
        h.Frames(5);
        Posing.Release(h, frames);
        return (hand.position - rest).magnitude;
    }

    [Fact]
    public void SpringReturnBringsThePoseBackAtSpringSpeed()
    {
        Assert.True(SpringBack("8", 30) < 0.03f);
        Assert.True(SpringBack("2", 30) > 0.1f);
    }

    [Fact]
    public void SaveCurrentPoseAsRestIsWhereLaterGrabsSpringBackTo()
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        h.Set("Return: Keep / Spring", "Spring");
        Transform hand = h.CloneBone(HB.RightHand);
        Vector3 first = hand.position;
        Posing.Grip(h, hand.position);
        Posing.Move(h, new Vector3(0.2f, 0.1f, 0f));
        h.Press("Save Current Pose as Rest");
        Posing.Release(h, 30);
        Vector3 saved = hand.position;
        Assert.True((saved - first).magnitude > 0.2f);
        Posing.Drag(h, hand.position, new Vector3(0f, -0.15f, 0f));
        h.Frames(40);
        Assert.True((hand.position - saved).magnitude < 0.02f);
    }

    // How far the pivot has moved after the clone's hand is pulled 0.6 m past the arm's reach.
    private static float BodyPull(bool follow, bool rigid, string ret, string maxSpeed, string limit, string accel = "10")
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        h.Set("Body Follow (body follows the hand)", follow ? "on" : "off");
        h.Set("Rigid Attach", rigid ? "on" : "off");
        h.Set("Return: Keep / Spring", ret);
        h.Set("Body Max Speed", maxSpeed);
        h.Set("Pull Limit (x height)", limit);
        h.Set("Body Accel", accel);
        h.Set("Spring Speed", "2");
        Transform pivot = h.Clone.transform.parent;
        Vector3 p0 = pivot.position;
        Posing.Grip(h, h.CloneBone(HB.RightHand).position);
        // The mirrored clone's right hand is on the player's side, so away from the body is -x.
        Posing.Move(h, new Vector3(-0.6f, 0f, 0f), 15);
        h.Frames(15);
        return (pivot.position - p0).magnitude;
    }

    [Fact]
    public void BodyFollowMovesTheBodyWhenTheHandPullsPastReach()
    {
        Assert.True(BodyPull(false, true, "Keep", "2.5", "0.35") < 0.001f);
        Assert.True(BodyPull(true, true, "Keep", "2.5", "0.35") > 0.35f);
        // Smooth following is held to Body Max Speed: 0.5 m/s for 30 frames is 0.25 m.
        float slow = BodyPull(true, false, "Keep", "0.5", "0.35");
        Assert.True(slow > 0.15f && slow < 0.26f);
        // Body Accel ramps the speed up, so a low one leaves the body well behind.
        Assert.True(BodyPull(true, false, "Keep", "2.5", "0.35", "2") < BodyPull(true, false, "Keep", "2.5", "0.35") - 0.1f);
        // In Spring the trail from rest is capped at Pull Limit x height (0.1 x 1.8 m).
        Assert.True(BodyPull(true, false, "Spring", "2.5", "0.1") < 0.185f);
        Assert.True(BodyPull(true, false, "Spring", "2.5", "1") > 0.3f);
    }

    // How far the clone's hand gets when pulled 0.2 m out past its straight arm.
    private static float Reach(string stretch)
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        h.Set("Hand Stretch", stretch);
        Transform hand = h.CloneBone(HB.RightHand);
        float x0 = hand.position.x;
        Posing.Grip(h, hand.position);
        Posing.Move(h, new Vector3(-0.2f, 0f, 0f));
        h.Frames(10);
        return x0 - hand.position.x;
    }

    [Fact]
    public void HandStretchAndShoulderAssistReachPastTheArm()
    {
        Assert.True(Reach("1") < 0.005f);
        Assert.True(Reach("1.3") > 0.05f);
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        h.Set("Body Follow (body follows the hand)", "on");
        h.Set("Shoulder Assist", "off");
        Transform shoulder = h.CloneBone(HB.RightShoulder);
        Posing.Drag(h, h.CloneBone(HB.RightHand).position, new Vector3(-0.1f, 0.25f, 0f));
        Assert.True(Quaternion.Angle(Quaternion.identity, shoulder.localRotation) < 0.01f);
        h.Set("Shoulder Assist", "on");
        Posing.Drag(h, h.CloneBone(HB.RightHand).position, new Vector3(-0.1f, 0.25f, 0f));
        Assert.True(Quaternion.Angle(Quaternion.identity, shoulder.localRotation) > 20f);
    }

    [Fact]
    public void GrabReachSetsHowFarFromAPartAGripTakesIt()
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t, mirror: false);
        Transform hand = h.CloneBone(HB.RightHand);
        Vector3 rest = hand.position;
        // 14 cm past the hand's grab capsule: beyond the default reach (0.06 x 1.8 m).
        Vector3 near = hand.position + new Vector3(0.054f + 0.063f + 0.14f, 0f, 0f);
        Posing.Drag(h, near, new Vector3(0f, 0.2f, 0f));
        Assert.Equal(rest, hand.position);
        h.Set("Grab Reach", "0.1");
        Posing.Drag(h, near, new Vector3(0f, 0.2f, 0f));
        Assert.True(hand.position.y - rest.y > 0.15f);
    }
}
