// Stand-in for the UnityEngine components and services the mod touches besides transforms and
// physics: Animator (its humanoid bone map), renderers with meshes, blend shapes and materials,
// shaders, audio clips and one-shot playback, Time and Resources. Nothing is rendered or heard:
// a played clip is recorded and printed so a run shows it.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    // Unity's documented order of the humanoid bones; the mod indexes bone tables by these values.
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot,
        Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm,
        LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal,
        LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal,
        LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal,
        RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal,
        RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public class Animator : Behaviour
    {
        // The humanoid map that Unity builds from the avatar definition; the scene builder fills it.
        private Transform[] _bones = new Transform[(int)HumanBodyBones.LastBone];

        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            int i = (int)bone;
            return i >= 0 && i < _bones.Length ? _bones[i] : null;
        }

        public void SetBoneTransform(HumanBodyBones bone, Transform t)
        {
            _bones[(int)bone] = t;
        }
    }

    public class Shader : Object
    {
        // Every shader name resolves, since nothing here renders with it.
        public static Shader Find(string name)
        {
            return new Shader { name = name };
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
        }

        public Color color
        {
            set { SetColor("_Color", value); }
        }

        public void SetColor(string property, Color value)
        {
        }
    }

    public class Mesh : Object
    {
        private readonly List<string> _blendShapes = new List<string>();

        public int blendShapeCount => _blendShapes.Count;

        public string GetBlendShapeName(int index)
        {
            return _blendShapes[index];
        }

        public int GetBlendShapeIndex(string name)
        {
            return _blendShapes.IndexOf(name);
        }

        // Only the shape's name matters here; there are no vertices to move.
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (!_blendShapes.Contains(shapeName)) _blendShapes.Add(shapeName);
        }
    }

    public class Renderer : Component
    {
        public Material material { get; set; }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        // Weights belong to the renderer, not the shared mesh, as in Unity.
        private float[] _weights = new float[0];

        public Mesh sharedMesh { get; set; }

        public bool updateWhenOffscreen { get; set; }

        public float GetBlendShapeWeight(int index)
        {
            return index >= 0 && index < _weights.Length ? _weights[index] : 0f;
        }

        public void SetBlendShapeWeight(int index, float value)
        {
            if (sharedMesh == null || index < 0 || index >= sharedMesh.blendShapeCount) return;
            if (_weights.Length < sharedMesh.blendShapeCount) Array.Resize(ref _weights, sharedMesh.blendShapeCount);
            _weights[index] = value;
        }
    }

    public class AudioClip : Object
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        // What was played, at what time and where, so a run or a test can count the beeps.
        public static readonly List<(string clip, float time, Vector3 position, float volume)> Played = new List<(string, float, Vector3, float)>();

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            Played.Add((clip.name, Time.time, position, volume));
            Console.WriteLine("[Audio] " + clip.name + " at t=" + Time.time.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }

        public static float time { get; private set; }

        public static float unscaledTime { get; private set; }

        public static int frameCount { get; private set; }

        // The host's frame loop moves time on once per frame.
        public static void Advance(float dt)
        {
            deltaTime = dt;
            time += dt;
            unscaledTime += dt;
            frameCount++;
        }
    }

    public static class Resources
    {
        public static Il2CppArrayBase<Object> FindObjectsOfTypeAll(Type type)
        {
            var found = new List<Object>();
            foreach (Object o in Object.Alive<Object>())
                if (type.IsInstanceOfType(o)) found.Add(o);
            return new Il2CppArrayBase<Object>(found.ToArray());
        }
    }
}
