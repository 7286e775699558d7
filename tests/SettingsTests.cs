/*
 * Checks that every menu value survives a new Host over the same UserData folder, that RESET
 * SETTINGS puts the values back to their defaults and saves them, and that the clone settings
 * follow the "Clone # (1-5)" selector. Values walks a page tree to collect value elements. Change
 * moves each one off its current value. Value reads any element's value through reflection, and
 * CloneAt looks through the scene for a replica whose hips lie within 1 cm of a point.
 */
using System.Collections.Generic;
using System.Linq;
using BoneLib.BoneMenu;
using UnityEngine;
using Xunit;

public class SettingsTests
{
    // Every value element on a page and its sub-pages.
    private static IEnumerable<Element> Values(Page page)
    {
        // The page's own elements come first, then each child page depth-first through recursion,
        // so nested sub-pages are reached at any depth.
        foreach (Element e in page.Elements)
            if (e is BoolElement || e is FloatElement || e is IntElement || e is EnumElement) yield return e;
        foreach (Page child in page.Children)
            foreach (Element e in Values(child)) yield return e;
    }

    /// <summary>
    /// Resources.FindObjectsOfTypeAll also returns inactive objects, so a hidden replica at the
    /// point still counts; "at" means within 0.01 units of the hips position.
    /// </summary>
    private static bool CloneAt(Vector3 hips) => Resources.FindObjectsOfTypeAll(typeof(GameObject)).Cast<GameObject>()
        .Any(o => o.name == "AvatarPoseReplica" && (o.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Hips).position - hips).magnitude < 0.01f);

    /// <summary>
    /// Reflection is used because each element type has its own typed Value property; the boxed
    /// result is compared with Equals in the dictionaries and asserts.
    /// </summary>
    private static object Value(Element e) => e.GetType().GetProperty("Value").GetValue(e);

    // Sets a value other than the one shown, as the menu's arrows would.
    private static void Change(Element e)
    {
        switch (e)
        {
            case BoolElement b: b.Toggle(); break;
            // Steps up unless that would pass MaxValue, otherwise steps down; for example, at
            // value 10 with increment 1 and max 10, 11 > 10, so it decreases to 9.
            case FloatElement f: if (f.Value + f.Increment <= f.MaxValue) f.Increase(); else f.Decrease(); break;
            case IntElement n: if (n.Value + n.Increment <= n.MaxValue) n.Increase(); else n.Decrease(); break;
            case EnumElement en: en.Next(); break;
        }
    }

    [Fact]
    public void EveryMenuValueIsSavedAndResetRestoresTheDefaults()
    {
        using var t = new TestHost();
        // These two elements are left out of the round trip; every other value element on the mod
        // page is checked.
        var elements = Values(t.Host.ModPage).Where(e => e.ElementName != "Clone # (1-5)" && e.ElementName != "Pelvis: PINNED / FREE").ToList();
        // Entries are keyed by ElementName, so ToDictionary throws if two value elements share a
        // name.
        var defaults = elements.ToDictionary(e => e.ElementName, Value);
        foreach (Element e in elements) Change(e);
        var changed = elements.ToDictionary(e => e.ElementName, Value);
        // Confirms that Change really moved every element, so the later equality checks can tell a
        // saved value from a default.
        Assert.All(elements, e => Assert.NotEqual(defaults[e.ElementName], changed[e.ElementName]));

        // A second Host over the same UserData folder has to read back the changed values from
        // disk.
        var again = new Host(t.UserData);
        var reloaded = Values(again.ModPage).Where(e => changed.ContainsKey(e.ElementName)).ToList();
        // Comparing counts catches an element that is missing after the reload.
        Assert.Equal(elements.Count, reloaded.Count);
        Assert.All(reloaded, e => Assert.Equal(changed[e.ElementName], Value(e)));

        again.Press("Misc/RESET SETTINGS");
        // Slot is left out of the reset check.
        Assert.All(reloaded.Where(e => e.ElementName != "Slot"), e => Assert.Equal(defaults[e.ElementName], Value(e)));
        // A third Host shows that the reset defaults were saved, not just applied in memory.
        var third = new Host(t.UserData);
        Assert.All(Values(third.ModPage).Where(e => changed.ContainsKey(e.ElementName) && e.ElementName != "Slot"),
            e => Assert.Equal(defaults[e.ElementName], Value(e)));
    }

    [Fact]
    public void TheMenuShowsAndChangesTheSelectedClonesSettings()
    {
        using var t = new TestHost();
        t.Host.Press("Spawn Clone");
        t.Host.Set("Clone # (1-5)", "2");
        t.Host.Press("Spawn Clone");
        t.Host.Set("Clone # (1-5)", "1");
        // The element objects are read once and read again after each slot switch, so the menu
        // must update these same objects in place.
        var side = (FloatElement)t.Host.Element("Placement/Side Angle");
        var mirror = (BoolElement)t.Host.Element("Placement/Mirror Image");
        var ret = (EnumElement)t.Host.Element("Return: Keep / Spring");
        t.Host.Set("Placement/Side Angle", "0");
        t.Host.Set("Placement/Mirror Image", "off");
        t.Host.Set("Return: Keep / Spring", "Spring");
        // One frame lets clone 1 move to its new settings before the positions are checked.
        t.Host.Frames(1);
        // Clone 1 now stands unmirrored in front of the player; clone 2 stays at 135 degrees.
        Assert.True(CloneAt(new Vector3(0f, 0.95f, 1.2f)));
        // Positions follow x = 1.2·sin(angle) and z = 1.2·cos(angle): 0 gives (0, 1.2), and 135
        // gives (0.8485, −0.8485).
        Assert.True(CloneAt(new Vector3(0.8485f, 0.95f, -0.8485f)));

        t.Host.Set("Clone # (1-5)", "2");
        Assert.Equal((135f, true, "Keep"), (side.Value, mirror.Value, ret.Value.ToString()));
        t.Host.Set("Clone # (1-5)", "1");
        Assert.Equal((0f, false, "Spring"), (side.Value, mirror.Value, ret.Value.ToString()));
        // The saved defaults that new clones start from are untouched.
        t.Host.Set("Clone # (1-5)", "3");
        // Empty slot 3 shows 90, true, Keep.
        Assert.Equal((90f, true, "Keep"), (side.Value, mirror.Value, ret.Value.ToString()));

        // RESET SETTINGS puts the selected clone back at its defaults.
        t.Host.Set("Clone # (1-5)", "1");
        t.Host.Press("Misc/RESET SETTINGS");
        Assert.Equal((90f, true, "Keep"), (side.Value, mirror.Value, ret.Value.ToString()));
        t.Host.Frames(1);
        // After the reset, clone 1 is back at Side Angle 90, which gives x = 1.2 and z = 0, while
        // clone 2 keeps its 135 spot.
        Assert.True(CloneAt(new Vector3(1.2f, 0.95f, 0f)));
        Assert.True(CloneAt(new Vector3(0.8485f, 0.95f, -0.8485f)));
    }
}
