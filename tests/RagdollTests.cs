// J14 Ragdoll: bodies, colliders and joints for the clone's bones, grabs, toggles, touches and pins.
using System.Linq;
using BoneLib.Notifications;
using MelonLoader;
using UnityEngine;
using Xunit;

public class RagdollTests
{
    static readonly HumanBodyBones[] Mapped =
    {
        HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest, HumanBodyBones.Neck, HumanBodyBones.Head,
        HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
        HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand,
        HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot,
        HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot
    };

    static GameObject Part(HumanBodyBones hb) => GameObject.Find("CloneRag_" + hb);
    static Rigidbody Body(HumanBodyBones hb) => Part(hb).GetComponent<Rigidbody>();

    static void Near(Vector3 want, Vector3 got, float tol = 0.002f) =>
        Assert.True((want - got).magnitude < tol, "want " + want + " got " + got);

    // A spawned clone (slot 1, mirrored beside the player), ragdolled from the menu.
    static TestHost Ragdolled(params (string, string)[] settings)
    {
        var t = new TestHost();
        foreach (var (k, v) in settings) t.Host.Set(k, v);
        t.Host.Press("Spawn Clone");
        t.Host.Frames(5);
        t.Host.Press("Toggle Ragdoll");
        t.Host.Frames(2);
        return t;
    }

    // Puts the right hand on a part (below its joint, so the part itself is the nearest) and grips.
    static Transform GripPart(Host h, HumanBodyBones hb, Vector3 offset)
    {
        Transform hand = h.PlayerPart("righthand");
        hand.position = Part(hb).transform.position + offset;
        h.Grip(false, true);
        h.Frames(2);
        return hand;
    }

    [Fact]
    public void ToggleRagdollBuildsJointedBodiesThatDriveTheBonesAndRestoresThePose()
    {
        using var t = Ragdolled();
        Host h = t.Host;
        Transform[] bones = Mapped.Select(h.CloneBone).ToArray();
        Quaternion[] before = bones.Select(b => b.localRotation).ToArray();
        Vector3 hips0 = bones[0].position;
        foreach (HumanBodyBones hb in Mapped)
        {
            GameObject p = Part(hb);
            Assert.NotNull(p.GetComponent<Rigidbody>());
            Assert.NotNull(p.GetComponent<Collider>());
            Assert.Equal(hb == HumanBodyBones.Hips, p.GetComponent<ConfigurableJoint>() == null);
        }
        // The parts ignore each other and the player's hands; the joints, not contacts, part them.
        Collider head = Part(HumanBodyBones.Head).GetComponent<Collider>();
        Assert.True(Physics.GetIgnoreCollision(head, Part(HumanBodyBones.LeftFoot).GetComponent<Collider>()));
        Assert.True(Physics.GetIgnoreCollision(head, h.PlayerPart("lefthand").GetComponent<Collider>()));
        ConfigurableJoint arm = Part(HumanBodyBones.LeftUpperArm).GetComponent<ConfigurableJoint>();
        Assert.Equal(Body(HumanBodyBones.UpperChest), arm.connectedBody);
        Assert.Equal((-160f, 60f, 80f, 100f), (arm.lowAngularXLimit.limit, arm.highAngularXLimit.limit, arm.angularYLimit.limit, arm.angularZLimit.limit));
        ConfigurableJoint knee = Part(HumanBodyBones.RightLowerLeg).GetComponent<ConfigurableJoint>();
        Assert.Equal(Body(HumanBodyBones.RightUpperLeg), knee.connectedBody);
        Assert.Equal((-3f, 145f, 5f, 5f), (knee.lowAngularXLimit.limit, knee.highAngularXLimit.limit, knee.angularYLimit.limit, knee.angularZLimit.limit));

        // Rigid Grab (default): the gripped hips follow the hand at once, and the clone with them.
        Transform hand = GripPart(h, HumanBodyBones.Hips, new Vector3(0f, -0.03f, 0f));
        hand.position += new Vector3(0.1f, 0.2f, 0f);
        h.Frames(2);
        Assert.True(Body(HumanBodyBones.Hips).isKinematic);
        Near(hips0 + new Vector3(0.1f, 0.2f, 0f), bones[0].position);
        h.Grip(false, false);
        h.Frames(1);
        Assert.False(Body(HumanBodyBones.Hips).isKinematic);

        // A turned hand turns a gripped forearm, and the bone turns with its part.
        Transform lower = h.CloneBone(HumanBodyBones.RightLowerArm), wrist = h.CloneBone(HumanBodyBones.RightHand);
        Vector3 along = wrist.position - lower.position;
        hand = GripPart(h, HumanBodyBones.RightLowerArm, along * 0.3f + new Vector3(0f, -0.03f, 0f));
        Quaternion turn = Quaternion.AngleAxis(40f, Vector3.forward);
        hand.rotation = turn * hand.rotation;
        h.Frames(2);
        Near(turn * along, wrist.position - lower.position);
        h.Grip(false, false);
        h.Frames(1);

        h.Press("Toggle Ragdoll");
        Assert.Equal("[CloneMod] Clone unragdolled.", MelonLogger.Lines.Last());
        h.Frames(1);
        Assert.Null(Part(HumanBodyBones.Hips));
        Near(hips0, bones[0].position);
        for (int i = 0; i < bones.Length; i++) Assert.True(Quaternion.Angle(before[i], bones[i].localRotation) < 0.01f, Mapped[i].ToString());
    }

    [Fact]
    public void DynamicGrabSetsAVelocityTowardTheHandCappedByTheStrength()
    {
        using var t = Ragdolled(("Rigid Grab", "off"), ("Ragdoll Grab Strength", "0.5"));
        Host h = t.Host;
        Transform hand = GripPart(h, HumanBodyBones.Hips, new Vector3(0f, -0.03f, 0f));
        Vector3 grip = hand.position;
        Rigidbody hips = Body(HumanBodyBones.Hips);
        Assert.False(hips.isKinematic);
        // 14 per metre times the strength, below the cap of 10 times the strength.
        hand.position += new Vector3(0f, 0.2f, 0f);
        h.Frames(1);
        Near(new Vector3(0f, 1.4f, 0f), hips.velocity);
        hand.position = grip + new Vector3(1f, 0f, 0f);
        h.Frames(1);
        Near(new Vector3(5f, 0f, 0f), hips.velocity);
        // A hand more than 2 m from the part lets go of it.
        hand.position = grip + new Vector3(2.5f, 0f, 0f);
        h.Frames(2);
        hips.velocity = Vector3.zero;
        h.Frames(1);
        Assert.Equal(Vector3.zero, hips.velocity);
    }

    [Fact]
    public void GrabModeFreesAndLocksOnePartPerGrip()
    {
        using var t = new TestHost();
        Host h = t.Host;
        h.Set("Grab Mode (grab = toggle)", "on");
        h.Press("Spawn Clone");
        h.Frames(5);
        h.Press("Freeze Now");
        Transform lower = h.CloneBone(HumanBodyBones.RightLowerArm), wrist = h.CloneBone(HumanBodyBones.RightHand);
        Vector3 along = wrist.position - lower.position;
        Quaternion rest = lower.localRotation;
        Transform hand = h.PlayerPart("righthand");
        // The first grip on a frozen clone builds the ragdoll with every part locked and frees the
        // gripped one.
        hand.position = lower.position + along * 0.3f + new Vector3(0f, -0.03f, 0f);
        h.Grip(false, true);
        h.Frames(2);
        Assert.Equal("Ragdoll: RightLowerArm ON", Notifier.Sent.Last().Message);
        Assert.True(Body(HumanBodyBones.RightUpperArm).isKinematic);
        Quaternion turn = Quaternion.AngleAxis(30f, Vector3.forward);
        hand.rotation = turn * hand.rotation;
        h.Frames(2);
        Near(turn * along, wrist.position - lower.position);
        h.Grip(false, false);
        h.Frames(1);
        Assert.False(Body(HumanBodyBones.RightLowerArm).isKinematic);
        // The next grip on the loose part locks it again in its pose from before.
        h.Grip(false, true);
        h.Frames(1);
        Assert.Equal("Ragdoll: RightLowerArm OFF", Notifier.Sent.Last().Message);
        Assert.True(Body(HumanBodyBones.RightLowerArm).isKinematic);
        h.Frames(2);
        Assert.True(Quaternion.Angle(rest, lower.localRotation) < 0.01f);
    }

    [Fact]
    public void TouchPushesLooseParts()
    {
        using var t = Ragdolled(("Touch Push", "on"));
        Host h = t.Host;
        Transform hand = h.PlayerPart("righthand");
        Rigidbody arm = Body(HumanBodyBones.RightLowerArm);
        Vector3 at = h.CloneBone(HumanBodyBones.RightLowerArm).position;
        // 3 cm under the forearm's surface (radius 0.024 x 1.8): half the margin, half the push.
        hand.position = at + new Vector3(-0.1f, -0.0432f - 0.03f, 0f);
        h.Frames(1);
        Near(new Vector3(0f, 17.5f, 0f), arm.AccumulatedForce, 0.01f);
        // With Touch to Un-Ragdoll a touch within 8 cm locks the part back into its pose.
        h.Set("Touch to Un-Ragdoll", "on");
        h.Frames(1);
        Assert.Equal("Ragdoll: RightLowerArm OFF (touch)", Notifier.Sent.Last().Message);
        Assert.True(arm.isKinematic);
    }

    [Fact]
    public void PinsSpringPartsBackToWhereTheyWerePinned()
    {
        using var t = Ragdolled(("Pin Stiffness", "100"), ("Pin All On Start", "on"));
        Host h = t.Host;
        Rigidbody head = Body(HumanBodyBones.Head), foot = Body(HumanBodyBones.LeftFoot);
        // Shifts a part 5 cm off its pin and returns the force the next frame applies to it.
        Vector3 Pull(Rigidbody rb)
        {
            rb.ClearAccumulated();
            rb.transform.position += new Vector3(0.05f, 0f, 0f);
            h.Frames(1);
            rb.transform.position -= new Vector3(0.05f, 0f, 0f);
            return rb.AccumulatedForce;
        }
        Near(new Vector3(-5f, 0f, 0f), Pull(head));
        h.Press("Unpin All");
        Assert.Equal(Vector3.zero, Pull(head));
        h.Press("Pin All Parts");
        Near(new Vector3(-5f, 0f, 0f), Pull(foot));
        h.Press("Unpin All");

        // Pin Held Parts pins a gripped part where it is now and lets go of it.
        Transform hand = GripPart(h, HumanBodyBones.Head, new Vector3(0f, 0.05f, 0f));
        hand.position += new Vector3(0f, 0.1f, 0f);
        h.Frames(1);
        h.Press("Pin Held Parts");
        Assert.False(head.isKinematic);
        Near(new Vector3(-5f, 0f, 0f), Pull(head));
        h.Grip(false, false);
        h.Press("Unpin All");
        h.Frames(1);

        // Pin On Release pins the part where the hand lets go of it.
        h.Set("Pin On Release", "on");
        GripPart(h, HumanBodyBones.Head, new Vector3(0f, 0.05f, 0f));
        h.Grip(false, false);
        h.Frames(1);
        Near(new Vector3(-5f, 0f, 0f), Pull(head));
    }
}
