// J15 Colliders: push capsules that follow the clone, the player's physics-bone colliders linked into
// the clone's physics bones, body colliders for them, and clones that ignore each other.
using System.Linq;
using MelonLoader;
using UnityEngine;
using Xunit;

public class ColliderTests
{
    static CapsuleCollider Cap(string name) => GameObject.Find(name).GetComponent<CapsuleCollider>();
    static Collider PlayerHand(Host h) => h.PlayerPart("righthand").GetComponent<Collider>();
    static DynamicBone CloneTail(Host h) => h.Clone.GetComponent<DynamicBone>();
    static DynamicBoneCollider AvatarCollider(Host h) => h.Rig.avatar.GetComponentInChildren<DynamicBoneCollider>();

    [Fact]
    public void CloneCollidersFollowThePartsAfterAOneSecondGrace()
    {
        using var t = new TestHost();
        Host h = t.Host;
        h.Press("Spawn Clone");
        h.Frames(3);
        CapsuleCollider arm = Cap("CloneCol_LLowerArm");
        Assert.False(arm.enabled);
        h.Set("Clone Colliders (pose + ragdoll)", "on");
        h.Frames(2);
        Assert.True(arm.enabled);
        Assert.True(Physics.GetIgnoreCollision(PlayerHand(h), arm));
        // The capsule runs from the forearm to the wrist and 3% of the height past it.
        h.PlayerPart("LeftLowerArm").localRotation = Quaternion.Euler(0f, 0f, 50f);
        h.Frames(2);
        Vector3 elbow = h.CloneBone(HumanBodyBones.LeftLowerArm).position, wrist = h.CloneBone(HumanBodyBones.LeftHand).position;
        Vector3 dir = (wrist - elbow).normalized;
        Assert.True((arm.transform.position - (elbow + wrist + dir * 0.054f) * 0.5f).magnitude < 1e-3f);
        Assert.True(Vector3.Angle(arm.transform.up, dir) < 0.1f);
        h.Frames(60);
        Assert.False(Physics.GetIgnoreCollision(PlayerHand(h), arm));
        // Turning it off hides the capsules from the player again.
        h.Set("Clone Colliders (pose + ragdoll)", "off");
        h.Frames(1);
        Assert.False(arm.enabled);
        Assert.True(Physics.GetIgnoreCollision(PlayerHand(h), arm));
        // The shared Player Can Push Standing Clones turns them on as well.
        h.Set("Player Can Push Standing Clones", "on");
        h.Frames(1);
        Assert.True(arm.enabled);
    }

    [Fact]
    public void PlayerAndBodyCollidersAreLinkedIntoTheClonesPhysicsBones()
    {
        using var t = new TestHost();
        Host h = t.Host;
        h.Set("Player Colliders Affect Clone", "off");
        h.Press("Spawn Clone");
        h.Frames(70);
        DynamicBone tail = CloneTail(h);
        Assert.Empty(tail.m_Colliders);
        // The only player collider is on the avatar, so without Include Avatar Colliders none links.
        h.Set("Include Avatar Colliders", "off");
        h.Set("Player Colliders Affect Clone", "on");
        Assert.Empty(tail.m_Colliders);
        h.Set("Include Avatar Colliders", "on");
        Assert.Equal("[CloneMod] [Clone] Colliders linked: 1 -> 2 physics comps", MelonLogger.Lines.Last());
        Assert.Equal(new Component[] { AvatarCollider(h) }, tail.m_Colliders);
        h.Press("Rescan Colliders");
        Assert.Single(tail.m_Colliders);

        h.Set("Body Colliders For Clone Physics", "on");
        var body = Resources.FindObjectsOfTypeAll(typeof(CapsuleCollider)).Cast<CapsuleCollider>().Where(c => c.name.StartsWith("CloneBodyCol_")).ToArray();
        Assert.Equal(7, body.Length);
        Assert.All(body, c => Assert.True(c.isTrigger && tail.m_Colliders.Contains(c)));
        CapsuleCollider head = body.Single(c => c.name == "CloneBodyCol_head");
        Assert.Equal(h.CloneBone(HumanBodyBones.Head), head.transform.parent);
        h.Set("Body Colliders For Clone Physics", "off");
        Assert.All(body, c => Assert.True(c == null));
    }

    [Fact]
    public void TwoClonesIgnoreEachOthersColliders()
    {
        using var t = new TestHost();
        Host h = t.Host;
        Collider[] Caps(string prefix) => Resources.FindObjectsOfTypeAll(typeof(Collider)).Cast<Collider>().Where(c => c.name.StartsWith(prefix)).ToArray();
        h.Press("Spawn Clone");
        h.Frames(2);
        Collider[] first = Caps("CloneCol_");
        Assert.Equal(13, first.Length);
        h.Set("Clone # (1-5)", "2");
        h.Press("Spawn Clone");
        h.Frames(2);
        Collider[] second = Caps("CloneCol_").Except(first).ToArray();
        Assert.Equal(13, second.Length);
        Assert.All(first, a => Assert.All(second, b => Assert.True(Physics.GetIgnoreCollision(a, b))));
        // The second clone's ragdoll parts, built later, ignore the first clone's capsules too.
        h.Press("Toggle Ragdoll");
        Collider[] rag = Caps("CloneRag_");
        Assert.Equal(18, rag.Length);
        Assert.All(first, a => Assert.All(rag, b => Assert.True(Physics.GetIgnoreCollision(a, b))));
    }
}
