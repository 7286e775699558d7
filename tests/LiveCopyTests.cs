using System.Linq;
using MelonLoader;
using UnityEngine;
using Xunit;

public class LiveCopyTests
{
    private static void Close(Vector3 want, Vector3 got) => Assert.True((want - got).magnitude < 0.01f, "want " + want + " got " + got);

    [Fact]
    public void TheCloneCopiesThePlayerMirroredBesideTheAnchor()
    {
        using var t = new TestHost();
        t.Host.Press("Spawn Clone");
        t.Host.Frames(2);
        Assert.EndsWith("clean=True).", MelonLogger.Lines.Last(l => l.Contains("spawned (")));
        Transform pivot = t.Host.Clone.transform.parent;
        // Mirror Image is on by default: Side Angle 90 and Distance 1.2 put the mirror plane 0.6 m to
        // the player's right, and the pivot's x scale of -1 reflects the player across it.
        Assert.Equal(new Vector3(-1f, 1f, 1f), pivot.localScale);
        Close(new Vector3(1.2f, 0.95f, 0f), t.Host.CloneBone(HumanBodyBones.Hips).position);
        // Left and right swap sides: the clone's left hand is on the far (+x) side.
        Close(new Vector3(1.91f, 1.41f, 0f), t.Host.CloneBone(HumanBodyBones.LeftHand).position);
        Close(new Vector3(0.49f, 1.41f, 0f), t.Host.CloneBone(HumanBodyBones.RightHand).position);

        // The player raises the left arm and opens the mouth; the clone's left hand goes up too.
        t.Host.Run("turn LeftUpperArm 0 0 -60");
        t.Host.Run("face jawOpen 70");
        t.Host.Frames(2);
        Assert.True(t.Host.CloneBone(HumanBodyBones.LeftHand).position.y > 1.8f);
        Assert.Equal(70f, t.Host.Clone.GetComponentInChildren<SkinnedMeshRenderer>().GetBlendShapeWeight(2));

        // Unmirrored at Side Angle 0 and Distance 2, it stands 2 m in front, left hand on its left.
        t.Host.Set("Placement/Mirror Image", "off");
        t.Host.Set("Placement/Side Angle", "0");
        t.Host.Set("Placement/Distance", "2");
        t.Host.Frames(1);
        Assert.Equal(Vector3.one, pivot.localScale);
        Close(new Vector3(0f, 0.95f, 2f), t.Host.CloneBone(HumanBodyBones.Hips).position);
        Assert.True(t.Host.CloneBone(HumanBodyBones.LeftHand).position.x < -0.3f);
    }

    [Fact]
    public void ReanchorHereMovesTheAnchorToThePlayer()
    {
        using var t = new TestHost();
        t.Host.Press("Spawn Clone");
        t.Host.Frames(1);
        // The player steps 1 m left: a mirror image steps away from the fixed mirror plane.
        t.Host.Rig.transform.position = new Vector3(-1f, 0f, 0f);
        t.Host.Frames(1);
        Close(new Vector3(2.2f, 0.95f, 0f), t.Host.CloneBone(HumanBodyBones.Hips).position);
        // Re-anchored there, facing -x (head turned 90 degrees left): the plane is now 0.6 m ahead
        // of the player's new right, toward +z.
        t.Host.Run("turn head 0 -90 0");
        t.Host.Press("Placement/Re-anchor Here");
        t.Host.Frames(1);
        Close(new Vector3(-1f, 0.95f, 1.2f), t.Host.CloneBone(HumanBodyBones.Hips).position);
    }

    [Fact]
    public void ACloneWhoseAvatarIsSwappedOrGoneDespawns()
    {
        using var t = new TestHost();
        t.Host.Press("Spawn Clone");
        t.Host.Frames(1);
        var other = new GameObject("OtherAvatar").AddComponent<Il2CppSLZ.VRMK.Avatar>();
        var own = t.Host.Rig.avatar;
        t.Host.Rig.avatar = other;
        t.Host.Frames(1);
        Assert.Null(t.Host.Clone);
        t.Host.Rig.avatar = own;
        t.Host.Press("Spawn Clone");
        t.Host.Frames(1);
        Assert.NotNull(t.Host.Clone);
        Object.Destroy(own.gameObject);
        t.Host.Frames(1);
        Assert.Null(t.Host.Clone);
        // The slot is free again.
        t.Host.Press("Despawn");
        Assert.Equal("Active slot is empty", BoneLib.Notifications.Notifier.Sent.Last().Message);
    }

    [Fact]
    public void APrefabThatDoesNotMatchTheAvatarFallsBackToTheLiveAvatar()
    {
        using var t = new TestHost();
        var prefab = new GameObject("Prop");
        var hips = new GameObject("Hips");
        hips.transform.SetParent(prefab.transform, false);
        prefab.AddComponent<Animator>().SetBoneTransform(HumanBodyBones.Hips, hips.transform);
        for (int i = 0; i < 5; i++) new GameObject("Extra" + i).transform.SetParent(hips.transform, false);
        t.Host.Rig.AvatarCrate.Crate.Prefab = prefab;
        t.Host.Press("Spawn Clone");
        t.Host.Frames(1);
        Assert.EndsWith("clean=False).", MelonLogger.Lines.Last(l => l.Contains("spawned (")));
        Assert.NotNull(t.Host.CloneBone(HumanBodyBones.LeftHand));
        Assert.Equal(1, Resources.FindObjectsOfTypeAll(typeof(GameObject)).Count(o => o.name == "AvatarPoseReplica"));
    }
}
