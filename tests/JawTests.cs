// J11 Jaw: the Jaw / Fingers page's jaw commands on the jaw bone and the "jawOpen" blend shape,
// and the chin grip.
using UnityEngine;
using Xunit;

public class JawTests
{
    private static float MouthOpen(Host h)
    {
        var face = h.Clone.GetComponentInChildren<SkinnedMeshRenderer>();
        return face.GetBlendShapeWeight(face.sharedMesh.GetBlendShapeIndex("jawOpen"));
    }

    private static Transform Jaw(Host h) => h.CloneBone(HumanBodyBones.Jaw);

    // How far the jaw has turned from its rest rotation, and whether its forward now points down.
    private static float JawAngle(Host h, Quaternion rest) => Quaternion.Angle(rest, Jaw(h).localRotation);
    private static bool JawPointsDown(Host h) => Jaw(h).TransformVector(Vector3.forward).y < 0f;

    [Fact]
    public void OpenJawTurnsTheJawBoneAndSetsTheMouthOpenShape()
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        Quaternion rest = Jaw(h).localRotation;
        Assert.Equal(0f, MouthOpen(h));

        h.Press("Open Jaw");
        h.Frames(2);
        Assert.Equal(35f, JawAngle(h, rest), 1);
        Assert.True(JawPointsDown(h));
        // 45 degrees or more opens the shape fully.
        Assert.Equal(35f / 45f * 100f, MouthOpen(h), 1);

        h.Set("Jaw Open Angle", "20");
        h.Frames(2);
        Assert.Equal(20f, JawAngle(h, rest), 1);
        Assert.Equal(20f / 45f * 100f, MouthOpen(h), 1);
    }

    [Fact]
    public void CloseToggleAndResumeReturnTheJawToItsRest()
    {
        using var t = new TestHost();
        // The player's mouth is a little open, so the rest weight is not zero.
        var playerFace = t.Host.PlayerPart("Hips").parent.GetComponentInChildren<SkinnedMeshRenderer>();
        playerFace.SetBlendShapeWeight(playerFace.sharedMesh.GetBlendShapeIndex("jawOpen"), 30f);
        Host h = Posing.Frozen(t);
        Quaternion rest = Jaw(h).localRotation;
        Assert.Equal(30f, MouthOpen(h));

        h.Press("Open Jaw");
        h.Frames(1);
        Assert.Equal(100f, MouthOpen(h));
        h.Press("Close Jaw");
        h.Frames(1);
        Assert.Equal(0f, JawAngle(h, rest), 1);
        Assert.Equal(30f, MouthOpen(h));

        h.Press("Toggle Jaw");
        h.Frames(1);
        Assert.Equal(35f, JawAngle(h, rest), 1);
        h.Press("Toggle Jaw");
        h.Frames(1);
        Assert.Equal(0f, JawAngle(h, rest), 1);
        Assert.Equal(30f, MouthOpen(h));

        // A negative angle turns the jaw the other way; the shape opens by its size.
        h.Set("Jaw Open Angle", "-20");
        h.Press("Toggle Jaw");
        h.Frames(1);
        Assert.Equal(20f, JawAngle(h, rest), 1);
        Assert.False(JawPointsDown(h));
        Assert.Equal(30f + 20f / 45f * 100f, MouthOpen(h), 1);

        h.Press("Resume Avatar Jaw");
        h.Frames(3);
        Assert.Equal(0f, JawAngle(h, rest), 1);
        Assert.Equal(30f, MouthOpen(h));
    }

    [Fact]
    public void GrippingTheChinDragsTheMouthOpen()
    {
        using var t = new TestHost();
        Host h = Posing.Frozen(t);
        Quaternion rest = Jaw(h).localRotation;
        // The chin: 10 cm below the head bone and a little in front (the clone faces +z).
        Vector3 chin = h.CloneBone(HumanBodyBones.Head).position + new Vector3(0f, -0.1f, 0.035f);

        // Only travel straight down counts: 10% of the height opens it fully.
        Posing.Drag(h, chin, new Vector3(0f, -0.09f, 0f), 9, release: false);
        Assert.Equal(50f, MouthOpen(h), 1);
        h.PlayerPart("righthand").position += new Vector3(0.04f, 0f, 0.03f);
        h.Frames(2);
        Assert.Equal(50f, MouthOpen(h), 1);
        Assert.Equal(0f, JawAngle(h, rest), 1);

        // Keep leaves the mouth where the hand left it. Switching to Spring takes that as the rest,
        // and a later drag springs back to it on release.
        h.Grip(false, false);
        h.Frames(30);
        Assert.Equal(50f, MouthOpen(h), 1);
        h.Set("Return: Keep / Spring", "Spring");
        Posing.Drag(h, chin, new Vector3(0f, -0.045f, 0f), 5, release: false);
        Assert.Equal(75f, MouthOpen(h), 1);
        h.Grip(false, false);
        h.Frames(60);
        Assert.Equal(50f, MouthOpen(h), 1);
    }
}
