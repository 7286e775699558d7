using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoadingBuildsTheMenuAndRegistersThePreferences()
    {
        using var t = new TestHost();
        var info = typeof(CloneMod.CloneMod).Assembly.GetCustomAttribute<MelonInfoAttribute>();
        Assert.Equal("CloneMod", info.Name);
        Page page = t.Host.ModPage;
        Assert.Equal(new[] { "Pose", "Grab Tuning", "Poses (save/load)", "Ground Lock", "Jaw / Fingers", "Eyes", "Ragdoll", "Placement", "Colliders", "Physics", "Misc" },
            page.Children.Select(c => c.Name));
        Assert.Equal(new[] { "Separate" }, page.Find("Eyes").Children.Select(c => c.Name));
        Assert.Equal(new[] { "Left Eye", "Right Eye" }, page.Find("Eyes").Find("Separate").Children.Select(c => c.Name));
        Assert.Equal(new[] { "Advanced", "Pins" }, page.Find("Ragdoll").Children.Select(c => c.Name));
        t.Host.Set("Placement/Distance", "2.5");
        Assert.Contains("[CloneMod]", System.IO.File.ReadAllText(MelonPreferences.FilePath));
    }

    [Fact]
    public void SpawnCloneMakesAReplicaThatFollowsThePlayer()
    {
        using var t = new TestHost();
        t.Host.Press("Spawn Clone");
        t.Host.Frames(3);
        GameObject clone = t.Host.Clone;
        Assert.NotNull(clone);
        Assert.Equal("PoseAnchorPivot", clone.transform.parent.name);
        t.Host.PlayerPart("LeftLowerArm").localRotation = Quaternion.Euler(0f, 40f, 0f);
        t.Host.Frames(2);
        Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 40f, 0f), t.Host.CloneBone(HumanBodyBones.LeftLowerArm).localRotation) < 0.5f);
    }
}
