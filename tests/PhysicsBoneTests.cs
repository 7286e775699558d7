// J16 Physics bones: the clone's own physics-bone components, the Harmony prefix and postfix on
// them, the frozen tuning and the ragdoll switch.
using UnityEngine;
using Xunit;

public class PhysicsBoneTests
{
    static DynamicBone CloneTail(Host h) => h.Clone.GetComponent<DynamicBone>();
    static Transform Tail(Host h, int n) => h.Clone.transform.Find("Hips/Tail1" + (n > 1 ? "/Tail2" : "") + (n > 2 ? "/Tail3" : ""));
    static DynamicBone.Particle Particle(DynamicBone db, int i) => db.m_ParticleTrees[0].m_Particles[i];
    static void Near(Vector3 want, Vector3 got) => Assert.True((want - got).magnitude < 1e-3f, "want " + want + " got " + got);

    [Fact]
    public void CloneKeepsItsOwnPhysicsBonesAndAGrippedOneStaysInTheHand()
    {
        using var t = new TestHost();
        Host h = t.Host;
        // Mirror links on the player's avatar and on the crate's copy of it, which also carry a
        // second physics-bone component on the tail's tip.
        foreach (GameObject avatar in new[] { h.Rig.avatar.gameObject, h.Rig.AvatarCrate.Crate.Prefab })
        {
            DynamicBone db = avatar.GetComponent<DynamicBone>();
            db.m_MirrorReflectionBone = db;
            db.m_IsMirrorClone = true;
            avatar.AddComponent<DynamicBone>().m_Root = avatar.transform.Find("Hips/Tail1/Tail2/Tail3");
        }
        h.Press("Spawn Clone");
        h.Frames(5);
        DynamicBone tail = CloneTail(h);
        Assert.NotSame(h.Rig.avatar.GetComponent<DynamicBone>(), tail);
        Assert.True(tail.enabled);
        Assert.Null(tail.m_MirrorReflectionBone);
        Assert.False(tail.m_IsMirrorClone);
        Assert.Equal(Tail(h, 1), tail.m_Root);
        // None of them is drawn back toward the player's bones.
        Assert.All(h.Clone.GetComponentsInChildren<DynamicBone>(true), db => Assert.False(db.m_IsPlayerBone || db.m_EnableSmoothing));

        // Grip the clone's Tail3 and carry it 10 cm: it stays in the hand, its particle pinned there.
        h.Press("Freeze Now");
        Transform hand = h.PlayerPart("righthand"), tip = Tail(h, 3);
        hand.position = tip.position;
        h.Grip(false, true);
        h.Frames(2);
        Vector3 to = tip.position + new Vector3(0.05f, -0.08f, 0.03f);
        hand.position = to;
        h.Frames(1);
        Near(to, tip.position);
        Near(to, Particle(tail, 2).m_Position);
        Near(to, Particle(tail, 2).m_PrevPosition);
        h.Grip(false, false);
        h.Frames(3);
        Near(to, tip.position);
    }

    // Plays the component's own step with a particle that swung away from its bone, as the
    // simulation would, and returns the angle the parent bone turned by.
    static float Swing(Host h, Vector3 by)
    {
        DynamicBone tail = CloneTail(h);
        Transform mid = Tail(h, 2), tip = Tail(h, 3);
        Quaternion before = mid.rotation;
        tail.UpdateParticles();
        Vector3 to = tip.position + by;
        Particle(tail, 2).m_Position = to;
        tail.ApplyParticlesToTransforms();
        Near(to, tip.position);
        return Quaternion.Angle(before, mid.rotation);
    }

    [Fact]
    public void OnAMirroredCloneThePrefixAimsTheBonesAtTheirParticles()
    {
        using var t = new TestHost();
        Host h = t.Host;
        h.Press("Spawn Clone");
        h.Frames(5);
        Assert.True(h.Clone.transform.parent.localScale.x < 0f);
        Transform mid = Tail(h, 2), tip = Tail(h, 3);
        Vector3 want = tip.position + new Vector3(0f, -0.1f, 0f) - mid.position;
        Assert.True(Swing(h, new Vector3(0f, -0.1f, 0f)) > 20f);
        Assert.True(Vector3.Angle(want, mid.TransformVector(tip.localPosition)) < 0.1f);
        // Unmirrored, the component's own step runs: the particle only moves its bone.
        h.Set("Mirror Image", "off");
        h.Frames(2);
        Assert.Equal(0f, Swing(h, new Vector3(0f, -0.1f, 0f)), 3);
    }

    [Fact]
    public void FreezingTunesAndResetsThePhysicsBonesAndRagdollSwitchesThem()
    {
        using var t = new TestHost();
        Host h = t.Host;
        h.Set("Frozen Physics Strength", "2");
        h.Set("Frozen Inertia", "0.5");
        h.Set("Reset Physics On Freeze", "on");
        h.Press("Spawn Clone");
        h.Frames(5);
        DynamicBone tail = CloneTail(h);
        Transform mid = Tail(h, 2);
        Quaternion rest = mid.localRotation;
        // The tail has swung; freezing puts it back to its authored rest and softens it.
        mid.localRotation = Quaternion.Euler(40f, 0f, 0f);
        h.Frames(1);
        h.Press("Freeze Now");
        Assert.True(Quaternion.Angle(rest, mid.localRotation) < 0.01f);
        Assert.Equal((0.05f, 0.05f, 0.05f, 0.5f), (tail.m_Damping, tail.m_Elasticity, tail.m_Stiffness, tail.m_Inert));
        Assert.Equal(0.05f, Particle(tail, 1).m_Damping);
        h.Press("Unfreeze");
        Assert.Equal((0.1f, 0.1f, 0.1f, 0f), (tail.m_Damping, tail.m_Elasticity, tail.m_Stiffness, tail.m_Inert));
        // Without the reset a frozen tail keeps its swing.
        h.Set("Reset Physics On Freeze", "off");
        h.Frames(2);
        mid.localRotation = Quaternion.Euler(40f, 0f, 0f);
        h.Frames(1);
        h.Press("Freeze Now");
        Assert.True(Quaternion.Angle(Quaternion.Euler(40f, 0f, 0f), mid.localRotation) < 0.01f);

        h.Press("Toggle Ragdoll");
        Assert.False(tail.enabled);
        h.Set("Keep Dynamic Bone Physics During Ragdoll", "on");
        Assert.True(tail.enabled);
        h.Set("Keep Dynamic Bone Physics During Ragdoll", "off");
        Assert.False(tail.enabled);
        h.Press("Toggle Ragdoll");
        Assert.True(tail.enabled);
    }
}
