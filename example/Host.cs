// The host: plays MelonLoader's and the game's part for the mod. It builds the player's scene,
// creates the mod named by its assembly's MelonInfo, runs frames in Unity's order and carries out
// the commands a player would give through the menu and the rig.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

public sealed class Host
{
    public const float FrameTime = 1f / 60f;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public readonly MelonMod Mod;
    public readonly RigManager Rig;
    public Page Current;

    // Statics left by an earlier host in this process are cleared, so a new host starts from the
    // preferences file as a new game session would, and its log, notifications and beeps are its own.
    public Host(string userDataDirectory)
    {
        MelonLogger.Lines.Clear();
        BoneLib.Notifications.Notifier.Sent.Clear();
        AudioSource.Played.Clear();
        foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(typeof(GameObject))) UnityEngine.Object.Destroy(o);
        Page.ResetRoot();
        MelonPreferences.ResetForHost();
        MelonCoroutines.Clear();
        Hooking.ResetForHost();
        MelonEnvironment.UserDataDirectory = userDataDirectory;
        Directory.CreateDirectory(userDataDirectory);
        Rig = PlayerScene.Build();
        // MelonLoader loads the mod's assembly and creates the type its MelonInfo names.
        Type modType = Assembly.Load("CloneMod").GetCustomAttribute<MelonInfoAttribute>().SystemType;
        Mod = (MelonMod)Activator.CreateInstance(modType);
        Mod.OnInitializeMelon();
        Current = ModPage;
        // The game has been running before anyone opens the menu, so its components have started.
        Frames(1);
    }

    public Page ModPage => Page.Root.Find("CloneMod v10");

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Time.Advance(FrameTime);
            Mod.OnFixedUpdate();
            Mod.OnUpdate();
            MelonCoroutines.Tick();
            Mod.OnLateUpdate();
            foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(typeof(DynamicBone)))
            {
                var bone = (DynamicBone)o;
                if (bone.enabled && bone.gameObject.activeInHierarchy) bone.LateUpdate();
            }
        }
    }

    public void Quit()
    {
        Mod.OnDeinitializeMelon();
    }

    // A path such as "Eyes/Separate/Left Eye/Player Head" from the mod's page; a bare name is
    // looked for on the current page first, then anywhere under the mod's page.
    public Element Element(string path)
    {
        string[] parts = path.Split('/');
        Page page = parts.Length > 1 ? ModPage : Current;
        for (int i = 0; i < parts.Length - 1 && page != null; i++) page = page.Find(parts[i]);
        Element found = page?.Get(parts[parts.Length - 1]) ?? FindAnywhere(ModPage, path);
        if (found == null) throw new ArgumentException("No menu element \"" + path + "\"");
        return found;
    }

    private static Element FindAnywhere(Page page, string name)
    {
        Element e = page.Get(name);
        for (int i = 0; e == null && i < page.Children.Count; i++) e = FindAnywhere(page.Children[i], name);
        return e;
    }

    public void Press(string path)
    {
        ((FunctionElement)Element(path)).Press();
    }

    // Sets a bool, int, float or enum element as the menu does, which calls its callback.
    public void Set(string path, string value)
    {
        switch (Element(path))
        {
            case BoolElement b: b.Set(value == "on" || value == "true" || value == "1"); break;
            case IntElement n: n.Set(int.Parse(value, Inv)); break;
            case FloatElement f: f.Set(float.Parse(value, Inv)); break;
            case EnumElement e: e.Set(value); break;
            default: throw new ArgumentException(path + " takes no value");
        }
    }

    public Transform PlayerPart(string name)
    {
        switch (name.ToLowerInvariant())
        {
            case "head": return Rig.physicsRig.m_head;
            case "lefthand": return Rig.physicsRig.leftHand.transform;
            case "righthand": return Rig.physicsRig.rightHand.transform;
        }
        return Rig.avatar.GetComponent<Animator>().GetBoneTransform(Enum.Parse<HumanBodyBones>(name, true));
    }

    public GameObject Clone => GameObject.Find("AvatarPoseReplica");

    public Transform CloneBone(HumanBodyBones bone)
    {
        GameObject clone = Clone;
        return clone != null ? clone.GetComponent<Animator>().GetBoneTransform(bone) : null;
    }

    // A HumanBodyBones name gives the clone's bone; any other name, the transform of that name under
    // the clone (Tail2).
    public Transform ClonePart(string name)
    {
        if (Enum.TryParse(name, true, out HumanBodyBones hb)) return CloneBone(hb);
        GameObject clone = Clone;
        return clone != null ? clone.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name) : null;
    }

    // The player's face animation, as the game would run it: one blend shape of the avatar's face mesh.
    public void Face(string shape, float weight)
    {
        SkinnedMeshRenderer face = Rig.avatar.GetComponentInChildren<SkinnedMeshRenderer>();
        int index = face.sharedMesh.GetBlendShapeIndex(shape);
        if (index < 0) throw new ArgumentException("No blend shape \"" + shape + "\"");
        face.SetBlendShapeWeight(index, weight);
    }

    public void Grip(bool left, bool held)
    {
        (left ? Player.LeftController : Player.RightController).SetGrip(held);
    }

    public string ShowPage()
    {
        var sb = new StringBuilder("== " + Current.Name + "\n");
        foreach (Element e in Current.Elements)
        {
            object value = e.GetType().GetProperty("Value")?.GetValue(e);
            sb.Append("  ").Append(e is PageLinkElement ? "> " : "").Append(e.ElementName);
            if (value != null) sb.Append(" = ").Append(value is float f ? f.ToString("0.###", Inv) : value.ToString());
            sb.Append('\n');
        }
        return sb.ToString();
    }

    public string ShowClone(IEnumerable<string> parts)
    {
        GameObject clone = Clone;
        if (clone == null) return "no clone\n";
        Transform pivot = clone.transform.parent;
        var sb = new StringBuilder();
        sb.Append("pivot ").Append(pivot.position).Append(" rot ").Append(pivot.rotation.eulerAngles).Append(" scale ").Append(pivot.localScale).Append('\n');
        foreach (string name in parts)
        {
            Transform t = ClonePart(name);
            if (t != null) sb.Append("  ").Append(name).Append(" pos ").Append(t.position).Append(" localRot ").Append(t.localRotation.eulerAngles).Append('\n');
        }
        SkinnedMeshRenderer face = clone.GetComponentInChildren<SkinnedMeshRenderer>();
        for (int i = 0; face != null && i < face.sharedMesh.blendShapeCount; i++)
            sb.Append("  shape ").Append(face.sharedMesh.GetBlendShapeName(i)).Append(' ').Append(face.GetBlendShapeWeight(i).ToString("0.00", Inv)).Append('\n');
        return sb.ToString();
    }

    private static readonly string[] ShownBones = { "Hips", "Head", "LeftHand", "RightHand", "LeftFoot", "RightFoot", "Jaw", "LeftEye", "RightEye" };

    private static Vector3 Vec(string[] a, int i)
    {
        return new Vector3(float.Parse(a[i], Inv), float.Parse(a[i + 1], Inv), float.Parse(a[i + 2], Inv));
    }

    // One command a line; returns what it prints. Names may hold spaces: the value of "set" is the
    // last word.
    public string Run(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return "";
        int space = line.IndexOf(' ');
        string cmd = space < 0 ? line : line.Substring(0, space);
        string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        string[] args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (cmd)
        {
            case "page": return ShowPage();
            case "open": Current = Current.Find(rest) ?? throw new ArgumentException("No page \"" + rest + "\""); return ShowPage();
            case "back": Current = Current.Parent ?? Current; return ShowPage();
            case "press": Press(rest); return "";
            case "set":
                int cut = rest.LastIndexOf(' ');
                Set(rest.Substring(0, cut), rest.Substring(cut + 1));
                return "";
            case "move": PlayerPart(args[0]).position += Vec(args, 1); return "";
            case "turn": PlayerPart(args[0]).localRotation *= Quaternion.Euler(Vec(args, 1)); return "";
            case "reach": PlayerPart(args[0]).position = ClonePart(args[1]).position; return "";
            case "grip": Grip(args[0] == "left", args[1] == "on"); return "";
            case "face": Face(args[0], float.Parse(args[1], Inv)); return "";
            case "frames": Frames(int.Parse(args[0], Inv)); return "";
            case "level": Hooking.RaiseLevelLoaded(new LevelInfo(rest)); return "";
            case "show": return ShowClone(args.Length == 0 ? ShownBones : args);
            case "quit": Quit(); return "";
        }
        throw new ArgumentException("Unknown command \"" + cmd + "\"");
    }
}
