// Stand-in for the game's side of a level: builds the player's rig (head, hands with colliders,
// controllers), a 1.8 m humanoid avatar in a T-pose under it (every humanoid bone, an Animator that
// maps them, a face mesh with blend shapes, a physics-bone tail and a physics-bone collider), an
// avatar crate whose prefab is a copy of that avatar, and a floor, and points BoneLib.Player at it.
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

/// <summary>
/// Build lays the scene out in a fixed order: floor, rig with head and hands, two controllers, the
/// avatar, then a crate whose prefab is cloned from the finished avatar and parked at y = -50, and
/// only last points Player.RigManager at the rig. Child parents without keeping world position, so
/// each given position is local to its parent. In BuildAvatar the local Bone function both creates
/// a bone and registers it with the avatar's Animator; one loop body builds the left side (s = 0, x
/// times -1) and the right side, and each finger starts at first + f * 3.
/// </summary>
public static class PlayerScene
{
    public static RigManager Build()
    {
        var floor = new GameObject("Floor");
        var floorBox = floor.AddComponent<BoxCollider>();
        floorBox.size = new Vector3(40f, 1f, 40f);
        floorBox.center = new Vector3(0f, -0.5f, 0f);

        var rigGo = new GameObject("[RigManager (Blank)]");
        var rig = rigGo.AddComponent<RigManager>();
        var physGo = Child("PhysicsRig", rigGo.transform, Vector3.zero);
        rig.physicsRig = physGo.AddComponent<PhysicsRig>();
        rig.physicsRig.m_head = Child("Head", physGo.transform, new Vector3(0f, 1.65f, 0.05f)).transform;
        rig.physicsRig.leftHand = MakeHand("Hand (left)", physGo.transform, new Vector3(-0.71f, 1.41f, 0f));
        rig.physicsRig.rightHand = MakeHand("Hand (right)", physGo.transform, new Vector3(0.71f, 1.41f, 0f));
        Player.LeftController = Child("LeftController", rigGo.transform, Vector3.zero).AddComponent<BaseController>();
        Player.RightController = Child("RightController", rigGo.transform, Vector3.zero).AddComponent<BaseController>();

        GameObject avatar = BuildAvatar("Avatar", rigGo.transform);
        rig.avatar = avatar.GetComponent<Il2CppSLZ.VRMK.Avatar>();

        // The crate's prefab sits outside the rig, as an asset would, parked below the level.
        GameObject prefab = Object.Instantiate(avatar, new Vector3(0f, -50f, 0f), Quaternion.identity);
        prefab.name = "Avatar";
        rig.AvatarCrate = new AvatarCrateReference { Crate = new AvatarCrate { Prefab = prefab } };

        Player.RigManager = rig;
        return rig;
    }

    private static Hand MakeHand(string name, Transform parent, Vector3 position)
    {
        GameObject go = Child(name, parent, position);
        go.AddComponent<SphereCollider>().radius = 0.05f;
        return go.AddComponent<Hand>();
    }

    private static GameObject Child(string name, Transform parent, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    private static GameObject BuildAvatar(string name, Transform parent)
    {
        GameObject root = Child(name, parent, Vector3.zero);
        var animator = root.AddComponent<Animator>();
        root.AddComponent<Il2CppSLZ.VRMK.Avatar>().height = 1.8f;

        // Facing +z, the avatar's left is -x.
        Transform Bone(HumanBodyBones hb, Transform p, float x, float y, float z)
        {
            Transform t = Child(hb.ToString(), p, new Vector3(x, y, z)).transform;
            animator.SetBoneTransform(hb, t);
            return t;
        }

        Transform hips = Bone(HumanBodyBones.Hips, root.transform, 0f, 0.95f, 0f);
        Transform spine = Bone(HumanBodyBones.Spine, hips, 0f, 0.1f, 0f);
        Transform chest = Bone(HumanBodyBones.Chest, spine, 0f, 0.12f, 0f);
        Transform upper = Bone(HumanBodyBones.UpperChest, chest, 0f, 0.12f, 0f);
        Transform neck = Bone(HumanBodyBones.Neck, upper, 0f, 0.16f, 0f);
        Transform head = Bone(HumanBodyBones.Head, neck, 0f, 0.1f, 0f);
        Bone(HumanBodyBones.LeftEye, head, -0.032f, 0.1f, 0.08f);
        Bone(HumanBodyBones.RightEye, head, 0.032f, 0.1f, 0.08f);
        Bone(HumanBodyBones.Jaw, head, 0f, 0.02f, 0.03f);

        for (int s = 0; s < 2; s++)
        {
            bool left = s == 0;
            float sx = left ? -1f : 1f;
            HumanBodyBones Pick(HumanBodyBones l, HumanBodyBones r) => left ? l : r;

            Transform shoulder = Bone(Pick(HumanBodyBones.LeftShoulder, HumanBodyBones.RightShoulder), upper, 0.05f * sx, 0.12f, 0f);
            Transform upperArm = Bone(Pick(HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm), shoulder, 0.12f * sx, 0f, 0f);
            Transform lowerArm = Bone(Pick(HumanBodyBones.LeftLowerArm, HumanBodyBones.RightLowerArm), upperArm, 0.28f * sx, 0f, 0f);
            Transform hand = Bone(Pick(HumanBodyBones.LeftHand, HumanBodyBones.RightHand), lowerArm, 0.26f * sx, 0f, 0f);
            // Thumb, index, middle, ring, little: three bones each, in HumanBodyBones order.
            int first = (int)Pick(HumanBodyBones.LeftThumbProximal, HumanBodyBones.RightThumbProximal);
            for (int f = 0; f < 5; f++)
            {
                Transform bone = hand;
                for (int k = 0; k < 3; k++)
                {
                    var hb = (HumanBodyBones)(first + f * 3 + k);
                    bone = k == 0
                        ? Bone(hb, bone, (f == 0 ? 0.02f : 0.08f) * sx, 0f, 0.04f - f * 0.02f)
                        : Bone(hb, bone, 0.03f * sx, 0f, 0f);
                }
            }

            Transform upperLeg = Bone(Pick(HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg), hips, 0.1f * sx, -0.05f, 0f);
            Transform lowerLeg = Bone(Pick(HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg), upperLeg, 0f, -0.42f, 0f);
            Transform foot = Bone(Pick(HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot), lowerLeg, 0f, -0.42f, 0f);
            Bone(Pick(HumanBodyBones.LeftToes, HumanBodyBones.RightToes), foot, 0f, -0.06f, 0.12f);
        }

        GameObject face = Child("Face", root.transform, Vector3.zero);
        var mesh = new Mesh { name = "FaceMesh" };
        foreach (string shape in new[] { "eyeBlinkLeft", "eyeBlinkRight", "jawOpen", "mouthSmile" })
            mesh.AddBlendShapeFrame(shape, 100f, null, null, null);
        face.AddComponent<SkinnedMeshRenderer>().sharedMesh = mesh;

        Transform tail = Child("Tail1", hips, new Vector3(0f, 0f, -0.1f)).transform;
        tail = Child("Tail2", tail, new Vector3(0f, 0f, -0.15f)).transform;
        Child("Tail3", tail, new Vector3(0f, 0f, -0.15f));
        root.AddComponent<DynamicBone>().m_Root = hips.Find("Tail1");
        head.gameObject.AddComponent<DynamicBoneCollider>();
        return root;
    }
}
