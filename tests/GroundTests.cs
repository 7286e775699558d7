// J10 Ground: Feet To Ground and the Ground Lock page, driven through the menu and the player's grip.
using MelonLoader;
using UnityEngine;
using Xunit;

public class GroundTests
{
    private const float Height = 1.8f, FootRadius = 0.035f * Height;

    // The lowest foot surface as the mod measures it: the foot bone less the foot radius, the toe
    // bone less 40% of it.
    private static float LowestFoot(Host h) => Mathf.Min(
        Mathf.Min(h.CloneBone(HumanBodyBones.LeftFoot).position.y, h.CloneBone(HumanBodyBones.RightFoot).position.y) - FootRadius,
        Mathf.Min(h.CloneBone(HumanBodyBones.LeftToes).position.y, h.CloneBone(HumanBodyBones.RightToes).position.y) - FootRadius * 0.4f);

    private static float Flat(Vector3 v) => new Vector3(v.x, 0f, v.z).magnitude;

    [Fact]
    public void FeetToGroundPutsTheLowestFootOfARaisedCloneOnTheFloor()
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        Posing.Drag(h, h.CloneBone(HumanBodyBones.Hips).position, new Vector3(0f, 0.4f, 0f), 20);
        Assert.InRange(LowestFoot(h), 0.35f, 0.4f);

        h.Press("Feet To Ground");
        h.Frames(30);
        Assert.Equal(0f, LowestFoot(h), 3);
        Assert.Contains(MelonLogger.Lines, l => l.Contains("Feet to Ground: dy = -0.375"));
    }

    [Fact]
    public void FeetToGroundNeedsAFrozenCloneAndStandsOnTheNearestSurfaceThatIsNotOurs()
    {
        using var t = new TestHost();
        Host h = t.Host;
        h.Press("Spawn Clone");
        h.Frames(5);
        float before = h.Clone.transform.parent.position.y;
        h.Press("Feet To Ground");
        h.Frames(2);
        Assert.Contains(MelonLogger.Lines, l => l.Contains("Freeze first, then Feet to Ground."));
        Assert.Equal(before, h.Clone.transform.parent.position.y);

        h.Press("Freeze Now");
        h.Set("Clone Colliders (pose + ragdoll)", "on");
        h.Frames(2);
        // The player's hand under the left foot, and the clone's own capsules, are not ground.
        Vector3 foot = h.CloneBone(HumanBodyBones.LeftFoot).position;
        h.PlayerPart("lefthand").position = new Vector3(foot.x, 0.02f, foot.z);
        h.Press("Feet To Ground");
        Assert.Equal(0f, LowestFoot(h), 3);

        // A box that is not the clone's nor the player's is.
        var box = new GameObject("Step").AddComponent<BoxCollider>();
        box.transform.position = new Vector3(foot.x, 0.1f, foot.z);
        box.size = new Vector3(0.5f, 0.2f, 0.5f);
        h.Press("Feet To Ground");
        Assert.Equal(0.2f, LowestFoot(h), 3);
    }

    [Fact]
    public void LegsGroundLockKeepsTheFeetOnTheGroundWhileThePelvisIsDragged()
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        h.Set("Legs Ground Lock", "on");
        h.Frames(30);
        Vector3 left = h.CloneBone(HumanBodyBones.LeftFoot).position, right = h.CloneBone(HumanBodyBones.RightFoot).position;

        Posing.Drag(h, h.CloneBone(HumanBodyBones.Hips).position, new Vector3(0.1f, -0.3f, 0f), 20);
        h.Frames(60);
        Assert.Equal(0.65f, h.CloneBone(HumanBodyBones.Hips).position.y, 2);
        foreach ((Vector3 was, Vector3 now) in new[] { (left, h.CloneBone(HumanBodyBones.LeftFoot).position), (right, h.CloneBone(HumanBodyBones.RightFoot).position) })
        {
            // On the floor (top y = 0) plus the foot radius, under where the foot was anchored.
            Assert.Equal(FootRadius, now.y, 2);
            Assert.True(Flat(now - was) < 0.005f, "foot left its anchor: " + was + " -> " + now);
        }
    }

    [Fact]
    public void ArmsGroundLockHoldsTheHandsOnTheGroundUnderTheirAnchors()
    {
        using var t = new TestHost();
        // Arms hanging down, so lowering the body brings the hands within reach of the floor.
        t.Host.PlayerPart("LeftUpperArm").localRotation = Quaternion.Euler(0f, 0f, 90f);
        t.Host.PlayerPart("RightUpperArm").localRotation = Quaternion.Euler(0f, 0f, -90f);
        Host h = Posing.Frozen(t);
        Vector3 left = h.CloneBone(HumanBodyBones.LeftHand).position, right = h.CloneBone(HumanBodyBones.RightHand).position;
        h.Set("Arms Ground Lock", "on");

        Posing.Drag(h, h.CloneBone(HumanBodyBones.Hips).position, new Vector3(0f, -0.9f, 0f), 30);
        h.Frames(60);
        foreach ((Vector3 was, Vector3 now) in new[] { (left, h.CloneBone(HumanBodyBones.LeftHand).position), (right, h.CloneBone(HumanBodyBones.RightHand).position) })
        {
            // Hands rest 2% of the height above the floor.
            Assert.Equal(0.02f * Height, now.y, 2);
            Assert.True(Flat(now - was) < 0.005f, "hand left its anchor: " + was + " -> " + now);
        }
    }

    [Fact]
    public void GroundPullStrengthSetsHowFastAFootIsPulledDown()
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        Posing.Drag(h, h.CloneBone(HumanBodyBones.Hips).position, new Vector3(0f, -0.3f, 0f), 10);
        h.Set("Ground Pull Strength", "2");
        h.Set("Legs Ground Lock", "on");
        h.Frames(6);
        float slow = FootRadius - h.CloneBone(HumanBodyBones.LeftFoot).position.y;
        h.Set("Ground Pull Strength", "25");
        h.Frames(6);
        float fast = FootRadius - h.CloneBone(HumanBodyBones.LeftFoot).position.y;
        Assert.InRange(slow, 0.25f, 0.31f);
        Assert.InRange(fast, 0f, 0.1f);
    }

    [Fact]
    public void ReCaptureGroundAnchorsHoldsTheFeetWhereTheyAreNow()
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        // In Spring mode a release does not re-anchor, so only Re-capture moves the anchors.
        h.Set("Return: Keep / Spring", "Spring");
        h.Set("Legs Ground Lock", "on");
        h.Frames(10);
        Vector3 forward = new Vector3(0f, 0f, 0.25f);

        Posing.Drag(h, h.CloneBone(HumanBodyBones.LeftFoot).position, forward, 10);
        h.Frames(60);
        Assert.Equal(0f, h.CloneBone(HumanBodyBones.LeftFoot).position.z, 2);

        Posing.Drag(h, h.CloneBone(HumanBodyBones.LeftFoot).position, forward, 10, release: false);
        Assert.InRange(h.CloneBone(HumanBodyBones.LeftFoot).position.z, 0.2f, 0.26f);
        h.Press("Ground Lock/Re-capture Ground Anchors");
        h.Grip(false, false);
        h.Frames(60);
        Assert.InRange(h.CloneBone(HumanBodyBones.LeftFoot).position.z, 0.2f, 0.26f);
        Assert.Equal(0f, h.CloneBone(HumanBodyBones.RightFoot).position.z, 2);
    }
}
