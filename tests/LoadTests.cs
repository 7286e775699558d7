/*
 * Loading the mod must build its menu page with exactly these eleven sections in this order, plus
 * the nested pages under Eyes and Ragdoll. Any added, missing or reordered entry fails the
 * sequence comparison.
 */
using System.Linq;
using BoneLib.BoneMenu;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoadingBuildsTheMenu()
    {
        using var t = new TestHost();
        Page page = t.Host.ModPage;
        Assert.Equal(new[] { "Pose", "Grab Tuning", "Poses (save/load)", "Ground Lock", "Jaw / Fingers", "Eyes", "Ragdoll", "Placement", "Colliders", "Physics", "Misc" },
            page.Children.Select(c => c.Name));
        Assert.Equal(new[] { "Separate" }, page.Find("Eyes").Children.Select(c => c.Name));
        Assert.Equal(new[] { "Left Eye", "Right Eye" }, page.Find("Eyes").Find("Separate").Children.Select(c => c.Name));
        Assert.Equal(new[] { "Advanced", "Pins" }, page.Find("Ragdoll").Children.Select(c => c.Name));
    }
}
