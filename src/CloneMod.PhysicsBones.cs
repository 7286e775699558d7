/*
 * Works with the internal particle state of the clone's physics-bone components through reflection
 * and Harmony patches. The installers put a prefix on each component type's particle-to-transform
 * routine and a postfix on its particle update. Both hooks read the static
 * _physicsMirrorPatchOwner and map the patched instance to the worker clone that owns it. That
 * worker then either pushes already-solved particles into mirrored transforms or pins grabbed
 * particles to stored world positions. Other helpers capture authored rest poses and source/clone
 * transform pairs, reset particles, clear mirror links, normalize parameters, and scale
 * stiffness-style values with a snapshot that the restore step writes back.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace CloneMod;

public partial class CloneMod : MelonMod
{
    // ── Mirror-safe physics correction ────────────────────────────────
    void InstallMirrorPhysicsPatches()
    {
        // With no physics components there is nothing to patch, and the static owner is left as it
        // was.
        if (_dbones == null || _dbones.Count == 0) return;
        // The static prefix has no instance, so it reaches worker lookup through this field. It
        // prefers _manager so that one shared owner serves the patched methods, and falls back to
        // this when there is no manager.
        _physicsMirrorPatchOwner = _manager != null ? _manager : this;
        try
        {
            // One Harmony instance is created lazily and shared with InstallPhysGrabPatches, so
            // both installers patch under the same ID.
            if (_physicsMirrorHarmony == null)
                _physicsMirrorHarmony = new Harmony("DrateRex.CloneMod.MirrorPhysicsCorrection");
            // Harmony needs a MethodInfo. Static and NonPublic match how the prefix is declared,
            // and if the lookup fails nothing is patched.
            MethodInfo prefixInfo = typeof(CloneMod).GetMethod(
                nameof(MirrorAwarePhysicsApplyPrefix), BindingFlags.Static | BindingFlags.NonPublic);
            if (prefixInfo == null) return;
            HarmonyMethod prefix = new HarmonyMethod(prefixInfo);
            int patched = 0;
            // Harmony patches a method per type, not per object. Several components of one
            // concrete type therefore resolve to the same MethodInfo, and one patch covers every
            // instance of that type, including components that are not on a clone.
            for (int i = 0; i < _dbones.Count; i++)
            {
                Behaviour b = _dbones[i];
                if (b == null) continue;
                // Patch only the physics routine that pushes simulated
                // particle data back into Transforms. Do not patch
                // SetupParticles/UpdateParameters/constructors here.
                MethodInfo m = FindParameterlessInstanceMethod(b.GetType(), "ApplyParticlesToTransforms");
                // _patchedMirrorPhysicsMethods stops a method from being patched a second time,
                // whether by a later component of the same type or by a repeated call to this
                // installer.
                if (m == null || _patchedMirrorPhysicsMethods.Contains(m)) continue;
                try
                {
                    // The method is recorded only after Patch succeeds, so a method that failed
                    // stays eligible on a later call.
                    _physicsMirrorHarmony.Patch(m, prefix: prefix);
                    _patchedMirrorPhysicsMethods.Add(m);
                    patched++;
                }
                catch (Exception e)
                {
                    // A failure on one type is logged and the loop moves on to the remaining
                    // components.
                    MelonLogger.Warning("[Clone] Patch failed on " + b.GetType().Name + ": " + e.Message);
                }
            }
            if (patched > 0)
                MelonLogger.Msg("[Clone] Mirror-safe correction installed on " + patched + " physics method(s).");
        }
        catch (Exception e)
        {
            MelonLogger.Warning("[Clone] Mirror physics setup failed: " + e.Message);
        }
    }

    // If the physics API shape changes, CloneMod remains playable and the
    // patch simply skips.
    void InstallPhysGrabPatches()
    {
        // Guards the same way as the mirror installer, and it also sets the shared owner and
        // creates the shared Harmony instance if needed.
        if (_dbones == null || _dbones.Count == 0) return;
        try
        {
            _physicsMirrorPatchOwner = _manager != null ? _manager : this;
            if (_physicsMirrorHarmony == null)
                _physicsMirrorHarmony = new Harmony("DrateRex.CloneMod.MirrorPhysicsCorrection");
            MethodInfo postInfo = typeof(CloneMod).GetMethod(
                nameof(PhysicsGrabPostfix), BindingFlags.Static | BindingFlags.NonPublic);
            if (postInfo == null) return;
            HarmonyMethod post = new HarmonyMethod(postInfo);
            int patched = 0;
            for (int i = 0; i < _dbones.Count; i++)
            {
                Behaviour b = _dbones[i];
                if (b == null) continue;
                // Prefers UpdateParticles. On types without it, the postfix goes on
                // ApplyParticlesToTransforms, the same method the mirror prefix guards. Harmony
                // still runs postfixes when a prefix skips the original.
                MethodInfo m = FindParameterlessInstanceMethod(b.GetType(), "UpdateParticles");
                if (m == null)
                    m = FindParameterlessInstanceMethod(b.GetType(), "ApplyParticlesToTransforms");
                // Uses a set separate from the mirror patches, so one method can carry both the
                // prefix and this postfix without either installer blocking the other.
                if (m == null || _patchedPhysGrabMethods.Contains(m)) continue;
                // Only successful patches are counted. Patch errors are ignored so the remaining
                // types are still tried.
                try { _physicsMirrorHarmony.Patch(m, postfix: post); _patchedPhysGrabMethods.Add(m); patched++; }
                catch { }
            }
            if (patched > 0)
                MelonLogger.Msg("[Clone] Physics grab override installed on " + patched + " method(s).");
        }
        catch { }
    }

    /// <summary>
    /// Walks from the concrete type up through its base types, checking each level with
    /// DeclaredOnly, so the most derived declaration wins. This also finds private methods declared
    /// on a base type, which GetMethod on the derived type would not return. Type.EmptyTypes limits
    /// the match to zero-parameter overloads. A lookup error on one level only skips that level,
    /// and the result is null when no level declares the method.
    /// </summary>
    static MethodInfo FindParameterlessInstanceMethod(Type type, string methodName)
    {
        for (Type t = type; t != null; t = t.BaseType)
        {
            try
            {
                MethodInfo m = t.GetMethod(methodName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null && !m.IsStatic) return m;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Maps a patched component to the CloneMod whose _cloneDboneIds holds its instance ID. A
    /// worker answers only for its own components, while any other instance searches every clone
    /// slot. Components that belong to no clone give null, so the hooks leave them alone.
    /// </summary>
    CloneMod FindPhysicsWorker(object instance)
    {
        Behaviour b = instance as Behaviour;
        if (b == null) return null;
        if (_isWorker)
            return _cloneDboneIds.Contains(b.GetInstanceID()) ? this : null;
        EnsureCloneSlots();
        for (int i = 0; i < _clones.Count; i++)
        {
            CloneMod worker = _clones[i] != null ? _clones[i].Runtime : null;
            if (worker != null && worker._cloneDboneIds.Contains(b.GetInstanceID()))
                return worker;
        }
        return null;
    }
    /// <summary>
    /// Returning true lets the original method run. The prefix returns false, skipping the
    /// original, only when the correction placed at least one child transform. Any exception falls
    /// back to running the original.
    /// </summary>
    static bool MirrorAwarePhysicsApplyPrefix(object __instance)
    {
        CloneMod owner = _physicsMirrorPatchOwner;
        CloneMod worker = owner != null ? owner.FindPhysicsWorker(__instance) : null;
        if (worker == null || !worker.ShouldCorrectMirroredPhysics(__instance)) return true;
        try { return !worker.ApplyMirroredPhysicsParticles(__instance); }
        catch (Exception e)
        {
            MelonLogger.Warning("[Clone] Mirror particle correction failed: " + e.Message);
            return true;
        }
    }

    /// <summary>
    /// Runs after the particle update has finished. Exceptions are dropped so one bad component
    /// does not break the physics loop.
    /// </summary>
    static void PhysicsGrabPostfix(object __instance)
    {
        CloneMod owner = _physicsMirrorPatchOwner;
        CloneMod worker = owner != null ? owner.FindPhysicsWorker(__instance) : null;
        if (worker == null) return;
        try { worker.ApplyPhysicsGrabOverride(__instance); }
        catch { }
    }

    /// <summary>
    /// Requires the mirror preference to be on and both _pivot and _clone to exist before any
    /// per-instance check.
    /// </summary>
    bool ShouldCorrectMirroredPhysics(object instance)
    {
        if (!PrefMirror.Value || _pivot == null || _clone == null) return false;
        // Only when the live parent transform is mirrored. This avoids
        // correcting normal forward clones (and normal non-mirror use).
        if (_pivot.transform.localScale.x > -0.5f) return false;
        Behaviour b = instance as Behaviour;
        if (b == null || b.transform == null) return false;

        // Narrow path: if we know this worker's physics components, patch
        // exactly those. This prevents accidental false positives on plain
        // clothing/SkinnedMeshRenderer/Cloth colliders parented to the clone.
        if (_cloneDboneIds.Count > 0)
            return _cloneDboneIds.Contains(b.GetInstanceID());

        // Fallback for safety if DBone lookup missed a component on a
        // platform version with a different concrete type name.
        Transform t = b.transform;
        return t == _clone.transform || t.IsChildOf(_clone.transform);
    }



    // Generic runtime member reader used by physics-particle correction.
    static object ReadPhysicsMember(object owner, params string[] names)
    {
        if (owner == null) return null;
        for (Type t = owner.GetType(); t != null; t = t.BaseType)
        {
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    FieldInfo f = t.GetField(names[i], BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (f != null) return f.GetValue(owner);
                }
                catch { }
                try
                {
                    PropertyInfo p = t.GetProperty(names[i], BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    // Write-only properties are skipped, and a throwing getter is caught so the
                    // search continues.
                    if (p != null && p.CanRead) return p.GetValue(owner, null);
                }
                catch { }
            }
        }
        return null;
    }

    static int ReadPhysicsInt(object owner, params string[] names)
    {
        object v = ReadPhysicsMember(owner, names);
        // A boxed int is returned directly. Other values go through Convert with invariant
        // culture, so a float 2.6 becomes 3. A missing or unconvertible value gives -1, which
        // cannot be told apart from a stored -1.
        if (v is int) return (int)v;
        try { if (v != null) return Convert.ToInt32(v, CultureInfo.InvariantCulture); }
        catch { }
        return -1;
    }

    static bool ReadPhysicsVector3(object owner, out Vector3 vector, params string[] names)
    {
        object v = ReadPhysicsMember(owner, names);
        // Anything that is not a Vector3, including a missing member, yields Vector3.zero together
        // with false.
        if (v is Vector3) { vector = (Vector3)v; return true; }
        vector = Vector3.zero;
        return false;
    }

    // ── Mirror-safe physics correction ──────────────────────────────────
    // Push the already-solved particle tree into the clone transforms. This
    // is deliberately not a full physics step and does not change Damping,
    // Elasticity, Stiffness, Inert, CheckCollision, or ColliderPretend.
    bool ApplyMirroredPhysicsParticles(object instance)
    {
        // Without particle trees, false is returned, which makes the prefix let the original
        // method run.
        IEnumerable trees = ReadField(instance, "m_ParticleTrees") as IEnumerable;
        if (trees == null) return false;
        Behaviour b = instance as Behaviour;
        // HashSet.Add is true only the first time an instance ID is seen, so the scale check and
        // its warning happen once per component.
        if (b != null && _warnedNonUniformPhys.Add(b.GetInstanceID()))
        {
            Vector3 s = b.transform.lossyScale;
            // Axes near zero are skipped before the min/max ratio is taken, which keeps the
            // division away from zero.
            if (Mathf.Abs(s.x) > 0.001f && Mathf.Abs(s.y) > 0.001f && Mathf.Abs(s.z) > 0.001f)
            {
                float ax = Mathf.Abs(s.x), ay = Mathf.Abs(s.y), az = Mathf.Abs(s.z);
                float maxAxis = Mathf.Max(ax, Mathf.Max(ay, az));
                float minAxis = Mathf.Min(ax, Mathf.Min(ay, az));
                // Warns when the smallest axis is under 90% of the largest. A lossy scale of (-1,
                // 1, 0.8) gives 0.8 and warns, while (-1, 1, 0.95) does not.
                if (maxAxis > 0f && (minAxis / maxAxis) < 0.9f)
                    MelonLogger.Warning("[Clone] Physics component " + b.name + " has non-uniform scale; mirror fix may misbehave.");
            }
        }

        // First rotate each single-child physics bone so its tail points
        // where the mirrored simulation wants it.
        int applied = 0;
        foreach (object tree in trees)
        {
            IList particles = ReadField(tree, "m_Particles") as IList;
            if (particles == null) continue;
            // Index 0 is skipped. Every later particle is treated as the child of the particle at
            // its m_ParentIndex.
            for (int i = 1; i < particles.Count; i++)
            {
                object p = particles[i];
                object parentObj = ReadField(p, "m_ParentIndex");
                if (!(parentObj is int)) continue;
                int parentIndex = (int)parentObj;
                // A parent index that is not an int or is out of range, such as -1, skips that
                // particle.
                if (parentIndex < 0 || parentIndex >= particles.Count) continue;
                object parent = particles[parentIndex];

                Transform child = ReadField(p, "m_Transform") as Transform;
                Transform parentTransform = ReadField(parent, "m_Transform") as Transform;
                object posObj = ReadField(p, "m_Position");
                object parentPosObj = ReadField(parent, "m_Position");
                object childCountObj = ReadField(parent, "m_ChildCount");
                if (!(posObj is Vector3) || !(parentPosObj is Vector3)) continue;

                Vector3 pos = (Vector3)posObj;
                Vector3 parentPosition = (Vector3)parentPosObj;
                // A missing child count is treated as 1, so the parent is still rotated.
                int childCount = childCountObj is int ? (int)childCountObj : 1;

                // A parent with two or more children cannot aim every tail with one rotation. For
                // such parents the children are only positioned.
                if (parentTransform != null && childCount <= 1)
                {
                    // The rest tail is the child's current local offset. For a tip particle with
                    // no transform, m_EndOffset is used instead.
                    Vector3 restTail = Vector3.zero;
                    if (child != null) restTail = child.localPosition;
                    else
                    {
                        object endOffset = ReadField(p, "m_EndOffset");
                        if (endOffset is Vector3) restTail = (Vector3)endOffset;
                    }

                    // InverseTransformVector carries the parent's scale, including the negative x
                    // of the mirror, so the simulated parent-to-child vector ends up in the same
                    // local frame as restTail. Post-multiplying applies the correction in that
                    // local space. With rest (0,1,0) and desired (1,0,0), the parent turns -90°
                    // about its local z axis.
                    Vector3 desiredTail = parentTransform.InverseTransformVector(pos - parentPosition);
                    // A near-zero vector has no direction for FromToRotation, so the rotation is
                    // skipped in that case.
                    if (restTail.sqrMagnitude > 1e-10f && desiredTail.sqrMagnitude > 1e-10f)
                        parentTransform.localRotation = parentTransform.localRotation *
                            Quaternion.FromToRotation(restTail, desiredTail);

                    // The angle is measured after the rotation, so it tracks the remaining aim
                    // error. Only the largest value seen is kept in _dbgMaxErr.
                    if (PrefPhysDebug.Value)
                    {
                        float err = Vector3.Angle(parentTransform.TransformVector(restTail), pos - parentPosition);
                        if (err > _dbgMaxErr) _dbgMaxErr = err;
                    }
                }

                // Then place the child at the already-simulated particle position.
                if (child != null) { child.position = pos; applied++; }
            }
        }
        // Zero placed children returns false, and the original method then runs unchanged.
        return applied > 0;
    }

    // Postfix on the particle update: pin grabbed clone particles to their
    // registered world location.
    void ApplyPhysicsGrabOverride(object instance)
    {
        // With no grab entries, the particle trees are not read at all.
        if (_physGrabOverrideActive.Count == 0) return;
        IEnumerable trees = ReadField(instance, "m_ParticleTrees") as IEnumerable;
        if (trees == null) return;
        foreach (object tree in trees)
        {
            IList particles = ReadField(tree, "m_Particles") as IList;
            if (particles == null) continue;
            // Starts at index 0, unlike the mirror pass, so a root particle can be pinned too.
            for (int i = 0; i < particles.Count; i++)
            {
                object p = particles[i];
                Transform t = ReadField(p, "m_Transform") as Transform;
                if (t == null) continue;
                int id = t.GetInstanceID();
                bool active;
                // A particle is pinned only when its transform's ID is flagged active and a world
                // position is stored for that ID. Inactive or missing entries leave the simulation
                // untouched.
                if (!_physGrabOverrideActive.TryGetValue(id, out active) || !active) continue;
                Vector3 world;
                if (!_physGrabOverride.TryGetValue(id, out world)) continue;
                // Writing the same value to the current and previous positions leaves no position
                // difference to carry into the next step, so the grabbed particle does not spring
                // away.
                SetField(p, "m_Position", world);
                SetField(p, "m_PrevPosition", world);
            }
        }
    }

    // Reset every clone dynamic bone after the clone rig has settled.
    void ResetClonePhysicsParticles()
    {
        if (_dbones == null) return;
        // Names are tried in order and the first method found is used. Each call passes no
        // arguments, matching the Type.EmptyTypes lookup.
        string[] publicNames = new string[] { "ResetParticlesPosition", "ResetParticles", "ResetParticlePositions" };
        string[] privateNames = new string[] { "SetupParticles", "InitializeRig" };
        for (int i = 0; i < _dbones.Count; i++)
        {
            Behaviour b = _dbones[i];
            if (b == null) continue;
            try
            {
                Type t = b.GetType();
                MethodInfo m = null;
                for (int k = 0; k < publicNames.Length && m == null; k++)
                    m = t.GetMethod(publicNames[k], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        null, Type.EmptyTypes, null);
                // Once a reset method has run, the setup fallback is skipped for this component.
                if (m != null) { m.Invoke(b, null); continue; }

                // Fallback: rebuild the particles through their setup routine.
                MethodInfo mPriv = null;
                // The setup routines are tried only when the type has none of the reset methods.
                for (int k = 0; k < privateNames.Length && mPriv == null; k++)
                    mPriv = t.GetMethod(privateNames[k], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        null, Type.EmptyTypes, null);
                if (mPriv != null) mPriv.Invoke(b, null);
            }
            catch (Exception e)
            {
                // A failure is logged per component and the loop continues with the rest.
                MelonLogger.Warning("Could not reset clone physics on " + b.name + ": " + e.Message);
            }
        }
    }

    void ClearDynamicBoneMirrorLinks()
    {
        if (_dbones == null) return;
        // Clone DBones may still reference a mirror reflection bone and carry
        // the mirror-clone flag. Clear both so each clone runs on its own
        // self-contained rig.
        string[] refNames = new string[] { "m_MirrorReflectionBone", "_mirrorReflectionBone", "mirrorReflectionBone" };
        string[] flagNames = new string[] { "m_IsMirrorClone", "_isMirrorClone", "isMirrorClone" };
        for (int i = 0; i < _dbones.Count; i++)
        {
            Behaviour b = _dbones[i];
            if (b == null) continue;
            try
            {
                Type t = b.GetType();
                FieldInfo refField = FindField(t, BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Instance, refNames);
                FieldInfo flagField = FindField(t, BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Instance, flagNames);
                // Only a reference-type field is set to null, and the flag is cleared only when it
                // is really a bool. This keeps SetValue away from values the field type cannot
                // hold.
                if (refField != null && !refField.FieldType.IsValueType)
                    refField.SetValue(b, null);
                if (flagField != null && flagField.FieldType == typeof(bool))
                    flagField.SetValue(b, false);
            }
            catch { }
        }
    }

    /// <summary>
    /// Matching is by lowercased type name: a substring for three families, but an exact name for
    /// dbone. For example, MapDBoneChain matches, while DBoneChain does not.
    /// </summary>
    static bool IsPhysicsBoneComponent(Behaviour component)
    {
        if (component == null) return false;
        string n = component.GetType().Name.ToLowerInvariant();
        return n.Contains("dynamicbone") || n.Contains("smartbone") ||
               n.Contains("mapdbone") || n == "dbone";
    }

    /// <summary>
    /// Returns the first name that exists under the given flags, or null. It does not add
    /// DeclaredOnly or walk base types itself.
    /// </summary>
    static FieldInfo FindField(Type t, BindingFlags flags, params string[] names)
    {
        for (int i = 0; i < names.Length; i++)
        {
            FieldInfo f = t.GetField(names[i], flags);
            if (f != null) return f;
        }
        return null;
    }

    int CapturePhysicsRestPoseFromSource(GameObject source, GameObject clone)
    {
        // All three collections are cleared before the null checks, so an early return or empty
        // source leaves them empty instead of stale.
        _physicsRestPose.Clear();
        _physicsLivePairs.Clear();
        _physicsLivePairIds.Clear();
        if (source == null || clone == null) return 0;

        // Indexes every clone transform, inactive ones included, by its path under the clone root.
        // Source transforms are matched by the same relative path.
        var cloneByPath = new Dictionary<string, Transform>();
        Il2CppArrayBase<Transform> cloneTransforms = clone.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < cloneTransforms.Length; i++)
        {
            Transform t = cloneTransforms[i];
            if (t == null) continue;
            string path = PathOf(t, clone.transform);
            // When siblings share a name and produce the same path, the first transform found
            // keeps the entry.
            if (!cloneByPath.ContainsKey(path)) cloneByPath[path] = t;
        }

        int pairCount = 0, authoredCount = 0;
        Il2CppArrayBase<MonoBehaviour> behaviours = source.GetComponentsInChildren<MonoBehaviour>(true);
        // One clone transform can be referenced by several particles or components. seen makes
        // sure it is paired only once, while its rest pose entry is overwritten by the last
        // particle read.
        var seen = new HashSet<int>();
        for (int bi = 0; bi < behaviours.Length; bi++)
        {
            Behaviour b = behaviours[bi];
            if (b == null || !IsPhysicsBoneComponent(b)) continue;
            try
            {
                FieldInfo treesField = FindField(b.GetType(),
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    "m_ParticleTrees", "_particleTrees", "particleTrees");
                if (treesField == null) continue;
                IEnumerable trees = treesField.GetValue(b) as IEnumerable;
                if (trees == null) continue;
                foreach (object tree in trees)
                {
                    if (tree == null) continue;
                    FieldInfo particlesField = FindField(tree.GetType(),
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        "m_Particles", "_particles", "particles");
                    if (particlesField == null) continue;
                    IEnumerable particles = particlesField.GetValue(tree) as IEnumerable;
                    if (particles == null) continue;
                    foreach (object particle in particles)
                    {
                        if (particle == null) continue;
                        Transform sourceTransform = ReadTransformMember(particle, "m_Transform", "transform", "m_TransformRef");
                        if (sourceTransform == null) continue;
                        Transform cloneTransform;
                        string path = PathOf(sourceTransform, source.transform);
                        if (!cloneByPath.TryGetValue(path, out cloneTransform) || cloneTransform == null)
                        {
                            // Path lookup missed; fall back to the paired
                            // source/clone joint arrays.
                            cloneTransform = null;
                            // The fallback searches the parallel _srcT/_cloneT arrays up to the
                            // shorter length, taking the clone joint at the same index as the
                            // source joint.
                            if (_srcT != null && _cloneT != null)
                            {
                                int len = Mathf.Min(_srcT.Length, _cloneT.Length);
                                for (int si = 0; si < len; si++)
                                    if (_srcT[si] == sourceTransform) { cloneTransform = _cloneT[si]; break; }
                            }
                            if (cloneTransform == null) continue;
                        }
                        // Humanoid and jaw transforms are left out of both the live pairs and the
                        // rest poses, so later passes never move them.
                        if (IsHumanoidTransform(cloneTransform) || IsJawTransform(cloneTransform)) continue;
                        int id = cloneTransform.GetInstanceID();
                        if (seen.Add(id))
                        {
                            _physicsLivePairs.Add(new PhysicsLivePair { source = sourceTransform, clone = cloneTransform });
                            _physicsLivePairIds.Add(id);
                            pairCount++;
                        }

                        FieldInfo posField = FindField(particle.GetType(),
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                            "m_InitLocalPosition", "_initLocalPosition", "initLocalPosition");
                        FieldInfo rotField = FindField(particle.GetType(),
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                            "m_InitLocalRotation", "_initLocalRotation", "initLocalRotation");
                        // A transform can be paired without a rest pose, because the rest pose
                        // needs both init fields to exist and hold a Vector3 and a Quaternion.
                        if (posField == null || rotField == null) continue;
                        object posValue = posField.GetValue(particle);
                        object rotValue = rotField.GetValue(particle);
                        if (!(posValue is Vector3) || !(rotValue is Quaternion)) continue;
                        Vector3 p = (Vector3)posValue;
                        Quaternion r = (Quaternion)rotValue;
                        _physicsRestPose[id] = new PhysicsRestPose
                        {
                            transform = cloneTransform,
                            sourceTransform = sourceTransform,
                            localPosition = p,
                            localRotation = r
                        };
                        // The captured pose is also written to the clone immediately, not only
                        // stored.
                        cloneTransform.localPosition = p;
                        cloneTransform.localRotation = r;
                        authoredCount++;
                    }
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Could not read physics from " + b.name + ": " + e.Message);
            }
        }
        if (authoredCount > 0)
            MelonLogger.Msg("[Clone] Captured " + authoredCount + " authored rest transforms.");
        if (pairCount > 0)
            MelonLogger.Msg("[Clone] Mapped " + pairCount + " live physics transforms to source.");
        else if (behaviours.Length > 0)
            MelonLogger.Warning("[Clone] No source physics particle transforms mapped.");
        // Returns the rest pose count, not the pair count.
        return authoredCount;
    }

    void RestorePhysicsAuthoredRest()
    {
        // Writes back the local poses stored by CapturePhysicsRestPoseFromSource. Entries whose
        // transform has been destroyed are skipped.
        if (_clone == null || _physicsRestPose.Count == 0) return;
        foreach (var kv in _physicsRestPose)
        {
            PhysicsRestPose pose = kv.Value;
            if (pose.transform == null) continue;
            pose.transform.localPosition = pose.localPosition;
            pose.transform.localRotation = pose.localRotation;
        }
    }
    void LogAndNormalizeClonePhysParams()
    {
        if (_dbones == null || _srcGO == null) return;
        string[] probes = new string[] {
            "m_Damping", "m_Elasticity", "m_Stiffness", "m_Inert",
            "m_UpdateRate", "m_IsPlayerBone", "m_EnableSmoothing", "m_BlendWeight"
        };
        Il2CppArrayBase<MonoBehaviour> srcB = _srcGO.GetComponentsInChildren<MonoBehaviour>(true);
        int logged = 0;
        // Only the first physics component is logged; every one is normalized.
        for (int i = 0; i < _dbones.Count; i++)
        {
            Behaviour cb = _dbones[i];
            if (cb == null || !IsPhysicsBoneComponent(cb)) continue;
            Behaviour sb = null;
            // The source match is the first physics component of the exact same concrete type.
            // Several clone components of one type are therefore all compared against that same
            // source component.
            for (int j = 0; j < srcB.Length; j++)
            {
                if (srcB[j] == null || !IsPhysicsBoneComponent(srcB[j])) continue;
                if (srcB[j].GetType() == cb.GetType()) { sb = srcB[j]; break; }
            }
            StringBuilder line = new StringBuilder();
            line.Append("[Clone] Phys param compare: ");
            for (int p = 0; p < probes.Length; p++)
            {
                object sv = sb != null ? ReadPhysicsMember(sb, probes[p]) : null;
                object cv = ReadPhysicsMember(cb, probes[p]);
                // "?" marks a member that could not be read or held null on that side.
                line.Append(probes[p]).Append(" src=").Append(sv ?? "?").Append(" clone=").Append(cv ?? "?").Append(" | ");
            }
            if (logged < 1) MelonLogger.Msg(line.ToString());
            // m_IsPlayerBone lerps solved particles toward source marker
            // transforms in ApplyTransforms, which defeats the bounded
            // core-bone drift clamp.
            SetField(cb, "m_IsPlayerBone", false);
            // Smoothing is also switched off on every clone component.
            SetField(cb, "m_EnableSmoothing", false);
            try
            {
                // UpdateParameters is called, when the type has one, after the field writes.
                // Lookup or invoke errors are ignored for that component.
                MethodInfo up = cb.GetType().GetMethod("UpdateParameters",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (up != null) up.Invoke(cb, null);
            }
            catch { }
            logged++;
        }
    }

    void ApplyFrozenPhysTuning()
    {
        // The snapshot records whatever values are current. A second call without
        // RestoreFrozenPhysTuning in between therefore records values that were already divided.
        _physTuneSnapshots.Clear();
        if (_dbones == null) return;
        // Strength is clamped to 0.5–2.5, so the division never hits zero. With strength 2,
        // damping 0.2 becomes 0.1, and with strength 0.5 it becomes 0.4.
        float strength = Mathf.Clamp(PrefFrozenPhysStrength.Value, 0.5f, 2.5f);
        float inert = Mathf.Clamp01(PrefFrozenInertia.Value);
        for (int i = 0; i < _dbones.Count; i++)
        {
            Behaviour b = _dbones[i];
            if (b == null) continue;
            try
            {
                object damp = ReadPhysicsMember(b, "m_Damping");
                object elast = ReadPhysicsMember(b, "m_Elasticity");
                object stiff = ReadPhysicsMember(b, "m_Stiffness");
                object inertObj = ReadPhysicsMember(b, "m_Inert");
                // A member that is missing or not a float is read as 0. The divided value is then
                // 0, and restore also writes 0.
                float dampV = damp is float ? (float)damp : 0f;
                float elastV = elast is float ? (float)elast : 0f;
                float stiffV = stiff is float ? (float)stiff : 0f;
                float inertV = inertObj is float ? (float)inertObj : 0f;
                _physTuneSnapshots.Add(new PhysTuneSnapshot
                {
                    component = b,
                    damping = dampV,
                    elasticity = elastV,
                    stiffness = stiffV,
                    inert = inertV
                });
                SetField(b, "m_Damping", dampV / strength);
                SetField(b, "m_Elasticity", elastV / strength);
                SetField(b, "m_Stiffness", stiffV / strength);
                // Inert exposed via the panel; we clamp it on write since
                // a user typo 5.0 would pull the whole rig toward world.
                SetField(b, "m_Inert", Mathf.Clamp01(inert));
                MethodInfo up = b.GetType().GetMethod("UpdateParameters",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (up != null) up.Invoke(b, null);
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Frozen tune failed on " + b.name + ": " + e.Message);
            }
        }
    }

    void RestoreFrozenPhysTuning()
    {
        // Snapshots are cleared after the write-back, so a second restore does nothing until the
        // tuning is applied again. Destroyed components are skipped.
        if (_physTuneSnapshots.Count == 0) return;
        for (int i = 0; i < _physTuneSnapshots.Count; i++)
        {
            PhysTuneSnapshot s = _physTuneSnapshots[i];
            if (s.component == null) continue;
            try
            {
                SetField(s.component, "m_Damping",     s.damping);
                SetField(s.component, "m_Elasticity",  s.elasticity);
                SetField(s.component, "m_Stiffness",   s.stiffness);
                SetField(s.component, "m_Inert",       s.inert);
                MethodInfo up = s.component.GetType().GetMethod("UpdateParameters",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // UpdateParameters is invoked again after the restore, mirroring the apply step.
                // Errors are ignored per component.
                if (up != null) up.Invoke(s.component, null);
            }
            catch { }
        }
        _physTuneSnapshots.Clear();
    }
}
