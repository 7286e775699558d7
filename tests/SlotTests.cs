/*
 * Tests the five clone slots through the menu: selection notifications, the marker shown over the
 * selected clone, spawning and despawning per slot, and settings kept per slot. All finds scene
 * objects by exact name, including inactive ones. CloneHips turns each replica into its hips
 * position, and Near allows 1 cm of error. Messages are read from Notifier.Sent, whose last entry
 * is the most recent one.
 */
using System.Collections.Generic;
using System.Linq;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using UnityEngine;
using Xunit;

public class SlotTests
{
    private static List<GameObject> All(string name) =>
        Resources.FindObjectsOfTypeAll(typeof(GameObject)).Cast<GameObject>().Where(o => o.name == name).ToList();

    private static List<Vector3> CloneHips() =>
        All("AvatarPoseReplica").Select(c => c.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Hips).position).ToList();

    private static bool Near(Vector3 a, Vector3 b) => (a - b).magnitude < 0.01f;

    [Fact]
    public void SelectingASlotNotifiesAndMarksThatClone()
    {
        using var t = new TestHost();
        t.Host.Press("Spawn Clone");
        t.Host.Set("Clone # (1-5)", "3");
        // Choosing a slot sends a notice even when that slot is still empty.
        Assert.Equal("Clone 3 selected", Notifier.Sent.Last().Message);
        t.Host.Press("Spawn Clone");
        t.Host.Frames(1);
        t.Host.Set("Clone # (1-5)", "1");
        t.Host.Frames(1);
        // Slot 1's marker has one dot; the marker of slot 3, shown at its spawn, is gone.
        GameObject label = All("CloneMod_HERE_Label").Single();
        // The marker's children are named in order, one dot per slot number, so slot 1 has exactly
        // one child.
        Assert.Equal(new[] { "CloneMod_HERE_Dot0" }, Enumerable.Range(0, label.transform.childCount).Select(i => label.transform.GetChild(i).name));
        t.Host.Set("Clone # (1-5)", "3");
        t.Host.Frames(1);
        label = All("CloneMod_HERE_Label").Single();
        Assert.Equal(new[] { "CloneMod_HERE_Dot0", "CloneMod_HERE_Dot1", "CloneMod_HERE_Dot2" },
            Enumerable.Range(0, label.transform.childCount).Select(i => label.transform.GetChild(i).name));
        // It hangs over slot 3's clone (Side Angle 180: 1.2 m behind the player).
        Assert.True(Mathf.Abs(label.transform.position.x) < 0.01f && Mathf.Abs(label.transform.position.z + 1.2f) < 0.01f);
        // The marker hangs above the hips height of 0.95.
        Assert.True(label.transform.position.y > 1.6f);
        // Counting from the selection of slot 3, the marker is still there after 101 frames and
        // gone by 131.
        t.Host.Frames(100);
        Assert.Single(All("CloneMod_HERE_Label"));
        t.Host.Frames(30);
        Assert.Empty(All("CloneMod_HERE_Label"));
    }

    [Fact]
    public void SlotsSpawnDespawnAndKeepTheirOwnSettings()
    {
        using var t = new TestHost();
        t.Host.Press("Spawn Clone");
        t.Host.Press("Spawn Clone");
        // Pressing Spawn on an occupied slot refuses with this notice and adds no second clone.
        Assert.Equal("Clone slot 1 busy", Notifier.Sent.Last().Message);
        t.Host.Set("Clone # (1-5)", "2");
        t.Host.Press("Spawn Clone");
        t.Host.Frames(2);
        var side = (FloatElement)t.Host.Element("Placement/Side Angle");
        // Slot 2's clone reads 135 with no edit made, while slot 1 reads 90 once it is selected
        // again.
        Assert.Equal(135f, side.Value);
        // Clone 1 stands at Side Angle 90 (player's right), clone 2 at 135 (right and behind).
        List<Vector3> hips = CloneHips();
        Assert.Equal(2, hips.Count);
        Assert.Contains(hips, h => Near(h, new Vector3(1.2f, 0.95f, 0f)));
        Assert.Contains(hips, h => Near(h, new Vector3(0.8485f, 0.95f, -0.8485f)));

        t.Host.Set("Clone # (1-5)", "1");
        Assert.Equal(90f, side.Value);

        // Despawn empties the selected slot only; the other clone goes on.
        t.Host.Press("Despawn");
        t.Host.Frames(1);
        // Only clone 2's hips remain after slot 1 is despawned.
        Assert.True(Near(CloneHips().Single(), new Vector3(0.8485f, 0.95f, -0.8485f)));
        t.Host.Press("Despawn");
        // Despawn on an empty slot only sends this notice.
        Assert.Equal("Active slot is empty", Notifier.Sent.Last().Message);
        t.Host.Press("Spawn Clone");
        t.Host.Set("Clone # (1-5)", "4");
        t.Host.Press("Spawn Clone");
        t.Host.Frames(1);
        // Slot 1 is refilled and slot 4 is added, next to slot 2, which makes three clones.
        Assert.Equal(3, CloneHips().Count);
        t.Host.Press("Despawn All");
        t.Host.Frames(1);
        Assert.Empty(All("AvatarPoseReplica"));
        // Despawn All removes the pivot objects as well as every replica.
        Assert.Empty(All("PoseAnchorPivot"));
    }
}
