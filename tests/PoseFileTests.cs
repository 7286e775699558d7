/*
 * Exercises saving and loading clone poses through the mod's menu: each test presses buttons and
 * sets controls on the host, runs frames, then reads the newest notification and the pose files
 * under the user data folder. A pose file starts with a format line and an avatar line, followed
 * by tab-separated bone lines (path, humanoid index, quaternion x y z w). The tests cover slot
 * numbering, deletion, corrupted files, poses from another avatar, and the freeze, grounding and
 * placement options applied on load.
 */
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using UnityEngine;
using Xunit;

public class PoseFileTests
{
    /// <summary>
    /// Only the newest notification counts, so each check must follow the press it is about before
    /// anything else sends one.
    /// </summary>
    private static string Said() => Notifier.Sent.Last().Message;

    /// <summary>
    /// An empty name yields the Poses folder itself, which the foreign-avatar test creates before
    /// writing a file into it.
    /// </summary>
    private static string PoseFile(TestHost t, string name) => Path.Combine(t.UserData, "CloneMod", "Poses", name);

    private static Quaternion Arm(TestHost t) => t.Host.CloneBone(HumanBodyBones.LeftUpperArm).localRotation;

    // The rotation each bone line of a pose file gives, by the bone's path under the clone.
    private static (string path, Quaternion rot)[] Bones(string file) => File.ReadAllLines(file)
        .Where(l => l.StartsWith("b\t")).Select(l => l.Split('\t'))
        .Select(f => (f[1].Replace("#0", ""), new Quaternion(float.Parse(f[3]), float.Parse(f[4]), float.Parse(f[5]), float.Parse(f[6]))))
        .ToArray();

    [Fact]
    public void SavesWriteTheBoneLinesAndLoadSlotRestoresThem()
    {
        using var t = new TestHost();
        t.Host.Press("Spawn Clone");
        // One frame passes after the turn so that Freeze Now captures the arm at -60 degrees about
        // z.
        t.Host.Run("turn LeftUpperArm 0 0 -60");
        t.Host.Frames(1);
        t.Host.Press("Freeze Now");
        t.Host.Press("Quick Save Pose");
        Assert.StartsWith("Quick: pose saved (56 bones)", Said());
        string quick = PoseFile(t, "quick.pose");
        // The header is the format tag with version 1, then the name of the avatar the pose came
        // from.
        Assert.Equal(new[] { "CLONEPOSE\t1", "avatar\tAvatar" }, File.ReadLines(quick).Take(2));
        var arm = Bones(quick).Single(b => b.path.EndsWith("/LeftUpperArm"));
        // Bones strips the "#0" suffixes, so the stored path runs from Hips down to the arm.
        Assert.Equal("Hips/Spine/Chest/UpperChest/LeftShoulder/LeftUpperArm", arm.path);
        // A 0.01 degree tolerance absorbs the float loss from writing the rotation out as text.
        Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 0f, -60f), arm.rot) < 0.01f);
        t.Host.Set("Slot", "2");
        t.Host.Press("Save To Slot");
        // Slot numbers are zero-padded to two digits in the file name.
        string slot = PoseFile(t, "slot_02.pose");
        Assert.Equal(56, Bones(slot).Length);

        // The clone goes live and copies another pose; loading freezes it back into the saved one.
        t.Host.Press("Unfreeze");
        t.Host.Run("turn LeftUpperArm 0 0 90");
        t.Host.Run("turn Head 30 0 0");
        t.Host.Frames(1);
        t.Host.Press("Load Slot");
        // The count reads as bones applied over bone lines in the file.
        Assert.Equal("Slot 2: pose loaded (56/56)", Said());
        t.Host.Frames(2);
        Transform root = t.Host.Clone.transform;
        // Every saved bone is looked up by its path under the clone and must match after the load.
        Assert.All(Bones(slot), b => Assert.True(Quaternion.Angle(b.rot, root.Find(b.path).localRotation) < 0.01f, b.path));
        t.Host.Press("Quick Load Pose");
        Assert.Equal("Quick: pose loaded (56/56)", Said());
    }

    [Fact]
    public void SlotsAreListedFilledInOrderDeletedAndReported()
    {
        using var t = new TestHost();
        t.Host.Press("Spawn Clone");
        t.Host.Frames(1);
        var slot = (IntElement)t.Host.Element("Slot");
        t.Host.Press("Save To Slot");
        t.Host.Set("Slot", "3");
        t.Host.Press("Save To Slot");
        // Slots 1 and 3 are taken, so the next free one is 2 and the Slot control moves there; the
        // following save skips 3 and lands on 4.
        t.Host.Press("Save To Next Free Slot");
        Assert.StartsWith("Slot 2: pose saved", Said());
        Assert.Equal(2, slot.Value);
        Assert.True(File.Exists(PoseFile(t, "slot_02.pose")));
        t.Host.Press("Save To Next Free Slot");
        Assert.StartsWith("Slot 4: pose saved", Said());

        // The Slot control tells the avatar and the time the pose was saved.
        t.Host.Set("Slot", "3");
        // Choosing a filled slot reports its avatar and a yyyy-MM-dd HH:mm save time.
        Assert.Matches(@"^Slot 3: Avatar, \d{4}-\d\d-\d\d \d\d:\d\d$", Said());
        t.Host.Press("Delete Slot");
        Assert.Equal("Slot 3: deleted", Said());
        Assert.False(File.Exists(PoseFile(t, "slot_03.pose")));
        t.Host.Press("Delete Slot");
        Assert.Equal("Slot 3: already empty", Said());
        t.Host.Set("Slot", "3");
        Assert.Equal("Slot 3: empty", Said());
        t.Host.Press("Load Slot");
        Assert.Equal("Slot 3: empty", Said());
        // A file without the pose header reads as corrupted, which is distinct from the "empty"
        // reply for a missing file.
        File.WriteAllText(PoseFile(t, "slot_03.pose"), "not a pose\n");
        t.Host.Press("Load Slot");
        Assert.Equal("Slot 3: file corrupted", Said());
    }

    [Fact]
    public void APoseFromAnotherAvatarLoadsTheBonesThatMatch()
    {
        using var t = new TestHost();
        t.Host.Press("Spawn Clone");
        t.Host.Frames(1);
        Quaternion q = Quaternion.Euler(0f, 0f, 45f);
        // The "R" format makes the text parse back to exactly q.
        string rot = "\t" + q.x.ToString("R") + "\t" + q.y.ToString("R") + "\t" + q.z.ToString("R") + "\t" + q.w.ToString("R");
        Directory.CreateDirectory(PoseFile(t, ""));
        // Three bone lines: one whose path matches this avatar, one with unknown names but
        // humanoid index 16, and one with index -1 that matches nothing, so 2 of 3 load.
        File.WriteAllText(PoseFile(t, "slot_05.pose"), "CLONEPOSE\t1\navatar\tRobot\nheight\t1.8\n" +
            "b\tHips#0/Spine#0/Chest#0/UpperChest#0/LeftShoulder#0/LeftUpperArm#0" + "\t13" + rot + "\n" +
            "b\tPelvis#0/Torso#0/R_Forearm#0\t16" + rot + "\n" +
            "b\tPelvis#0/Antenna#0\t-1" + rot + "\n");
        t.Host.Set("Slot", "5");
        t.Host.Press("Load Slot");
        Assert.Equal("Slot 5: pose loaded (2/3) - saved on another avatar: Robot", Said());
        Assert.True(Quaternion.Angle(q, t.Host.CloneBone(HumanBodyBones.LeftUpperArm).localRotation) < 0.01f);
        // The bone named otherwise lands by its humanoid index (16, the right forearm).
        Assert.True(Quaternion.Angle(q, t.Host.CloneBone(HumanBodyBones.RightLowerArm).localRotation) < 0.01f);
    }

    [Fact]
    public void LoadOptionsFreezeGroundAndPlaceTheClone()
    {
        using var t = new TestHost();
        t.Host.Press("Spawn Clone");
        // Legs forward, as if sitting on air.
        t.Host.Run("turn LeftUpperLeg -90 0 0");
        t.Host.Run("turn RightUpperLeg -90 0 0");
        t.Host.Frames(1);
        t.Host.Press("Quick Save Pose");
        // Loading moves the clone's parent pivot, not the clone itself.
        Transform pivot = t.Host.Clone.transform.parent;
        Vector3 savedPivot = pivot.position;

        // Without Auto-Freeze, a live clone is not loaded into.
        t.Host.Set("Auto-Freeze On Load", "off");
        t.Host.Press("Quick Load Pose");
        // The clone was never frozen here, so with Auto-Freeze off the load is refused.
        Assert.Equal("Freeze first", Said());
        t.Host.Set("Auto-Freeze On Load", "on");

        // Without Feet To Ground, the feet stay in the air; with it, the lowest foot lands on the floor.
        t.Host.Set("Feet To Ground On Load", "off");
        t.Host.Press("Quick Load Pose");
        Assert.Equal(savedPivot, pivot.position);
        Assert.True(t.Host.CloneBone(HumanBodyBones.LeftFoot).position.y > 0.8f);
        t.Host.Set("Feet To Ground On Load", "on");
        t.Host.Press("Quick Load Pose");
        float foot = t.Host.CloneBone(HumanBodyBones.LeftFoot).position.y;
        // Both legs were raised alike, so grounding leaves the two feet level with each other,
        // just above the floor.
        Assert.InRange(foot, 0.01f, 0.12f);
        Assert.Equal(foot, t.Host.CloneBone(HumanBodyBones.RightFoot).position.y, 3);
        Vector3 grounded = pivot.position;

        // Load Placement puts the pivot back where it was saved.
        t.Host.Set("Feet To Ground On Load", "off");
        t.Host.Press("Quick Load Pose");
        // Without grounding or placement, loading leaves the pivot where the previous load put it.
        Assert.Equal(grounded, pivot.position);
        t.Host.Set("Load Placement (pos/rot)", "on");
        t.Host.Press("Quick Load Pose");
        Assert.True((savedPivot - pivot.position).magnitude < 1e-4f);
    }
}
