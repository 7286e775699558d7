/*
 * Checks that a level load and quitting the host each remove every clone, counted by name across
 * all loaded GameObjects including inactive ones. It also checks that quitting removes the Harmony
 * patches on the physics-bone methods.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class LifecycleTests
{
    private static int Clones() => Resources.FindObjectsOfTypeAll(typeof(GameObject)).Count(o => o.name == "AvatarPoseReplica");

    [Fact]
    public void LevelLoadDespawnsEveryClone()
    {
        using var t = new TestHost();
        t.Host.Press("Spawn Clone");
        t.Host.Set("Clone # (1-5)", "2");
        t.Host.Press("Spawn Clone");
        t.Host.Frames(2);
        Assert.Equal(2, Clones());
        t.Host.Run("level Other Level");
        t.Host.Frames(1);
        Assert.Equal(0, Clones());
        // The anchor pivots go with the clones.
        Assert.Equal(0, Resources.FindObjectsOfTypeAll(typeof(GameObject)).Count(o => o.name == "PoseAnchorPivot"));
    }

    [Fact]
    public void UnloadDespawnsAllAndRemovesThePatches()
    {
        using var t = new TestHost();
        var apply = typeof(DynamicBone).GetMethod("ApplyParticlesToTransforms");
        var update = typeof(DynamicBone).GetMethod("UpdateParticles");
        t.Host.Press("Spawn Clone");
        t.Host.Set("Clone # (1-5)", "3");
        t.Host.Press("Spawn Clone");
        t.Host.Frames(2);
        // Two clones share one prefix and one postfix rather than one per clone.
        Assert.Single(Harmony.GetPatchInfo(apply).Prefixes);
        Assert.Single(Harmony.GetPatchInfo(update).Postfixes);
        t.Host.Quit();
        Assert.Equal(0, Clones());
        // Harmony returns null patch info once a method has no patches left, so both outcomes
        // count as removed.
        Assert.True(Harmony.GetPatchInfo(apply) == null || Harmony.GetPatchInfo(apply).Prefixes.Count == 0);
        Assert.True(Harmony.GetPatchInfo(update) == null || Harmony.GetPatchInfo(update).Postfixes.Count == 0);
    }
}
