/*
 * Creates, tears down and prepares pose-replica clones of the player's avatar. A manager instance
 * holds a list of slots and creates a separate worker instance for each spawned clone. The worker
 * either loads the avatar crate's prefab (only when the clean-model or head-fix preferences are
 * on) or copies the live avatar. FinishSpawn then pairs clone bones with source bones and builds
 * parallel per-bone state arrays. It also marks physics-driven transforms so the live pose skips
 * them and pairs blend-shape renderers. Despawning runs DespawnInternal on workers and clears
 * manager slots, and a flag keeps workers from releasing slots while DespawnAll walks the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;

namespace CloneMod;

public partial class CloneMod : MelonMod
{
    // --- Static helpers ---
    private static Transform[] PrepareDummy(GameObject go, out List<Behaviour> dbones)
    {
        // Turns a fresh copy into a pose-only dummy by disabling physics-bone and blacklisted
        // behaviours and animators, making rigidbodies kinematic without gravity, and turning
        // colliders off. It returns the humanoid bone table of the first animator whose hips
        // resolve (55 entries indexed by HumanBodyBones), or null if none does. Callers treat null
        // as a failed spawn.
        dbones = new List<Behaviour>();

        foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (mb == null) continue;
            string t = mb.GetType().Name.ToLowerInvariant();
            // The type name is lowered first, so matching ignores case; matched behaviours go into
            // dbones and skip the blacklist check, so they survive for the later physics setup.
            if (t.Contains("dynamicbone") || t.Contains("smartbone") || t.Contains("mapdbone") || t == "dbone")
            {
                dbones.Add(mb);
                // Any exception from disabling is swallowed so the rest of the behaviours are
                // still processed.
                try { mb.enabled = false; } catch { }
                continue;
            }

            bool hit = false;
            // Substring match against each BLACKLIST entry, stopping at the first hit.
            for (int i = 0; i < BLACKLIST.Length && !hit; i++) if (t.Contains(BLACKLIST[i])) hit = true;
            if (hit) mb.enabled = false;
        }

        Transform[] animTable = null;
        foreach (Animator a in go.GetComponentsInChildren<Animator>(true))
        {
            if (a == null) continue;
            // Only the first animator whose hips (index 0) resolve supplies the table; if one
            // lacks hips the next is tried, and every animator is disabled either way.
            if (animTable == null)
            {
                try
                {
                    // 55 covers HumanBodyBones values 0 to 54; FinishSpawn relies on index 0 being
                    // Hips, 9 Neck and 10 Head.
                    Transform[] tmp = new Transform[55];
                    for (int i = 0; i < tmp.Length; i++) tmp[i] = a.GetBoneTransform((HumanBodyBones)i);
                    if (tmp[0] != null) animTable = tmp;
                }
                catch { }
            }
            a.enabled = false;
        }

        // Frozen rigidbodies and disabled colliders keep the dummy from being moved or pushed by
        // physics.
        foreach (Rigidbody r in go.GetComponentsInChildren<Rigidbody>(true))
            if (r != null) { r.isKinematic = true; r.useGravity = false; }
        foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
            if (c != null) c.enabled = false;
        return animTable;
    }

    // Menu Spawn / Hold: creates a worker clone in the active slot if it is free.
    private void Spawn()
    {
        // On a worker, spawning goes straight to SpawnInternal; only the manager allocates slots
        // and workers.
        if (_isWorker) {
            SpawnInternal();
            return;
        }

        EnsureCloneSlots();
        // A slot counts as busy when its entry exists and still has a Runtime.
        if (_clones[_active] != null && _clones[_active].Runtime != null) {
            Notify("Clone slot " + (_active + 1) + " busy");
            return;
        }
        if (BoneLib.Player.Avatar == null || BoneLib.Player.RigManager == null) {
            MelonLogger.Warning("Avatar not ready.");
            return;
        }

        // Each clone runs on its own CloneMod object that knows its manager and slot index and
        // starts from the manager's preferences.
        CloneMod w = new CloneMod();
        w._isWorker = true;
        w._manager = this;
        w._slotIndex = _active;
        w.CopyClonePrefsFrom(this);
        if (w.PrefAngle != null)
            w.PrefAngle.Value = _active == 0 ? PrefAngle.Value : 90f + _active * 45f;
        if (w.PrefDist != null)
            w.PrefDist.Value = PrefDist.Value;
        // The slot is registered before SpawnInternal runs, and the failure paths further down
        // call RemoveWorkerSlot on the manager to release it again.
        _clones[_active] = new CloneInstance { Runtime = w, Slot = _active };
        // Stays true until FinishSpawn succeeds or a failure path clears it, since the prefab load
        // can finish later.
        w._spawnPending = true;
        w.SpawnInternal();
        RefreshMenuValues();
        RefreshInterCloneCollisionIgnores();
    }

    private void SpawnInternal()
    {
        try
        {
            // A worker holds at most one clone; a second spawn request is refused.
            if (_clone != null) { MelonLogger.Warning("Clone exists."); _spawnPending = false; return; }
            if (BoneLib.Player.Avatar == null || BoneLib.Player.RigManager == null)
            {
                _spawnPending = false;
                MelonLogger.Warning("Avatar not ready.");
                return;
            }
            GameObject src = BoneLib.Player.Avatar.gameObject;
            // A prefab is only needed for the clean model or the head fix; otherwise the live
            // avatar is copied directly.
            bool needPrefab = PrefCleanModel.Value || PrefHeadFix.Value;
            if (!needPrefab) { FinishSpawn(src, null); return; }

            AvatarCrate crate = null;
            try { crate = BoneLib.Player.RigManager.AvatarCrate.Crate; } catch { }
            if (crate == null) { FinishSpawn(src, null); return; }

            // The crate's native pointer is the cache key, so a cached prefab is reused only for
            // the same crate, and switching avatars forces a new LoadAsset.
            nint crateKey = crate.Pointer;
            if (_prefab != null && _prefabCratePtr == crateKey) { FinishSpawn(src, _prefab); return; }

            // The callback can run later than this call, which is why FinishSpawn re-checks that
            // the player's avatar is still the same object.
            crate.LoadAsset((Action<GameObject>)((prefab) =>
            {
                try
                {
                    if (prefab == null) { FinishSpawn(src, null); return; }
                    _prefab = prefab;
                    _prefabCratePtr = crateKey;
                    FinishSpawn(src, prefab);
                }
                catch (Exception e) { MelonLogger.Warning("LoadAsset:" + e.Message); }
            }));
        }
        catch (Exception e) { _spawnPending = false; MelonLogger.Warning("Spawn:" + e.Message); }
    }

    private void FinishSpawn(GameObject src, GameObject prefab)
    {
        try
        {
            // Aborts and releases the slot if the player's avatar vanished or changed since
            // SpawnInternal captured src.
            if (src == null || BoneLib.Player.Avatar == null || BoneLib.Player.RigManager == null || BoneLib.Player.Avatar.gameObject != src)
            {
                _spawnPending = false;
                if (_manager != null) _manager.RemoveWorkerSlot(this);
                return;
            }
            // Clear detached clone from a previous run if still around (worker not removed from manager list).
            if (_clone != null || _pivot != null) DespawnInternal();
            Transform st = src.transform;
            GameObject go = null;
            Transform[] gb = null;
            Transform[] sb = null, cb = null;
            bool usedDummy = false;
            List<Behaviour> dbones = null;

            // With a prefab, at least 70% of the clone's non-root transforms must pair with source
            // transforms; otherwise the copy is destroyed and the live-avatar path below is used.
            if (prefab != null)
            {
                go = UnityEngine.Object.Instantiate(prefab, st.position, st.rotation);
                gb = PrepareDummy(go, out dbones);
                if (gb != null && MatchBones(src, go, 0.7f, out sb, out cb)) usedDummy = true;
                else { GameObject.Destroy(go); go = null; }
            }
            if (go == null)
            {
                // Fallback path: minRatio 0 accepts any nonzero match, but fewer than two pairs
                // (the root plus one bone) still counts as a failure.
                go = UnityEngine.Object.Instantiate(src, st.position, st.rotation);
                gb = PrepareDummy(go, out dbones);
                if (!(gb != null && MatchBones(src, go, 0.0f, out sb, out cb)) || sb.Length < 2)
                {
                    GameObject.Destroy(go);
                    MelonLogger.Warning("Spawn failed (humanoid bones not found).");
                    _spawnPending = false;
                    if (_manager != null) _manager.RemoveWorkerSlot(this);
                    return;
                }
            }

            go.name = "AvatarPoseReplica";
            // The source's world scale becomes the clone's local scale under a pivot that has
            // identity rotation at the source position; PlaceHere positions things afterwards.
            go.transform.localScale = st.lossyScale;
            _pivot = new GameObject("PoseAnchorPivot");
            _pivot.transform.SetPositionAndRotation(st.position, Quaternion.identity);
            go.transform.SetParent(_pivot.transform, false);

            _srcGO = src; _srcT = sb; _cloneT = cb; _bones = gb; _clone = go;
            // Indices into the HumanBodyBones table: 0 is Hips, 10 is Head.
            _hips = gb[0]; _head = gb[10];
            int n = _cloneT.Length;
            // Every per-bone array has length n and is indexed in parallel with _srcT and _cloneT;
            // index 0 is the root pair, which the loops below never flag.
            _skip = new bool[n]; _noPos = new bool[n]; _baseLr = new Quaternion[n]; _edited = new bool[n]; _held = new bool[n]; _vel = new Vector3[n];
            _idx = new Dictionary<int, int>();
            // _idx maps a clone transform's instance ID to its pair index so reflection-found
            // particle transforms can be flagged in _skip.
            for (int i = 0; i < n; i++) { _baseLr[i] = Quaternion.identity; _idx[_cloneT[i].GetInstanceID()] = i; }
            // With the head fix on a prefab clone, the head and neck pairs (gb index 9 is Neck)
            // are flagged in _noPos.
            if (usedDummy && PrefHeadFix.Value)
            {
                Transform neck = gb[9];
                for (int i = 1; i < n; i++)
                {
                    Transform ct = _cloneT[i];
                    if (ct == _head || (neck != null && ct == neck)) _noPos[i] = true;
                }
            }
            // When head tracking is off, the head pair is skipped entirely, but only on a prefab
            // clone.
            if (usedDummy && _head != null && !PrefTrackHead.Value)
                for (int i = 1; i < n; i++) if (_cloneT[i] == _head) _skip[i] = true;

            // Physics components (cached once, no per-frame re-scan).
            _dbones.Clear(); _cloneDboneIds.Clear();
            try
            {
                // Logs the distinct physics component type names once per spawn.
                HashSet<string> types = new HashSet<string>();
                foreach (Behaviour b in dbones) if (b != null) types.Add(b.GetType().Name);
                MelonLogger.Msg("Physics components on clone: " + (types.Count == 0 ? "none" : string.Join(", ", types)));
            }
            catch { }
            CapturePhysicsRestPoseFromSource(src, go);
            foreach (Behaviour b in dbones)
            {
                if (b == null) continue;
                _dbones.Add(b);
                _cloneDboneIds.Add(b.GetInstanceID());
                // Physics-bone types name their root member differently, so several names are
                // tried in order and the first non-null Transform wins. Its subtree is then left
                // to physics instead of the live pose.
                Transform root = ReadTransformMember(b,
                    "m_Root", "root", "rootBone", "m_RootBone", "rootTransform", "m_RootTransform", "_root", "_rootBone");
                if (root != null)
                    MarkPhysicsSubtreeSkipped(root);
            }
            LogAndNormalizeClonePhysParams();
            MarkPhysicsParticleTransformsSkipped();
            // The mirror copy is only set up when at least one physics component was found.
            if (dbones.Count > 0) SetupDynamicBoneMirrorCopy();

            // Make all clone renderers animate while offscreen (FPS-independent)
            Il2CppArrayBase<Renderer> smrs = go.GetComponentsInChildren<Renderer>(true);
            // TryCast is needed because the IL2CPP array holds Renderer wrappers, which a plain C#
            // cast cannot narrow to SkinnedMeshRenderer.
            for (int i = 0; i < smrs.Length; i++) { SkinnedMeshRenderer r = smrs[i].TryCast<SkinnedMeshRenderer>(); if (r != null) r.updateWhenOffscreen = true; }

            SetupBlendShapes(src, go);
            // Jaw state is reset so nothing from an earlier clone on this worker carries over.
            _jawCommandActive = false;
            _jawCommandOpen = false;
            _jawBone = null;
            _jawRestCaptured = false;
            _jawRestSynced = false;
            _jawRestBlendWeight = 0f;
            // Height defaults to 1.8 unless the rig's avatar reports more than 0.1.
            float h = 1.8f;
            try { Il2CppSLZ.VRMK.Avatar av = BoneLib.Player.RigManager.avatar; if (av != null && av.height > 0.1f) h = av.height; } catch { }
            _height = h;
            _frozen = false; _ragdolled = false; _spawnPending = false;
            _spawnFrame = Time.frameCount;
            // Counts particle scans that found nothing new; it starts again from zero for each
            // spawn.
            _physSkipStableFrames = 0;
            ProtectPhysicsRestTransformsFromLivePose();
            ClearAllGrabs(false);

            // Placement, handles and parts are built only after all per-bone arrays and skip flags
            // exist.
            PlaceHere();
            ComputeRadii();
            BuildHandles();
            BuildParts();
            RefreshPlayerIgnore();
            ApplyPhysState();
            SetupEyes();
            if (PrefPlayerCollidersAffectClone.Value) RescanColliders(true);
            if (PrefBodyCollidersForClonePhysics.Value) BuildBodyColliders();
            MelonLogger.Msg($"Clone slot {Mathf.Max(1, _slotIndex + 1)} spawned ({n} bones, {_dbones.Count} physics comps, clean={usedDummy}).");
            if (_manager != null)
            {
                _manager.RefreshInterCloneCollisionIgnores();
                // Only the clone in the manager's active slot gets the label, after every other
                // label is cleared.
                if (_manager._active == _slotIndex)
                {
                    _manager.ClearAllHereLabels();
                    ShowHereLabel();
                }
            }
            // Handles and eyes are built again a few frames later, once the clone has run.
            MelonCoroutines.Start(DelayedPostSpawn());
        }
        catch (Exception e)
        {
            _spawnPending = false;
            MelonLogger.Warning("FinishSpawn:" + e.Message);
            // The slot is released only if the failure came before _clone was assigned; after that
            // the worker keeps its slot.
            if (_manager != null && _clone == null) _manager.RemoveWorkerSlot(this);
        }
    }
    private IEnumerator DelayedPostSpawn()
    {
        // Waits three frames. Each following step has its own try, so one failing step does not
        // stop the others.
        for (int i = 0; i < 3; i++) yield return null;
        try { RebuildPhysHandles(); } catch { }
        try { SetupEyes(); RebuildEyeHandles(); } catch { }
        try { LogPhysicsDebugOnce(); } catch { }
    }

    // Remove phys handles & re-add (for phys fix retry after clone is running).
    private void RebuildPhysHandles()
    {
        // Handle type 3 entries are removed back to front so RemoveAt doesn't shift entries not
        // yet visited.
        if (_clone == null || _dbones == null) return;
        for (int i = _handles.Count - 1; i >= 0; i--)
            if (_handles[i].type == 3) _handles.RemoveAt(i);
        AddPhysBoneHandles();
    }

    // Retry eyes: strip handles first so AddEyeHandles doesn't no-op on stale eye entries.
    private void RebuildEyeHandles()
    {
        if (_clone == null) return;
        // Same removal for type 5 entries before the eye handles are added again.
        for (int i = _handles.Count - 1; i >= 0; i--)
            if (_handles[i].type == 5) _handles.RemoveAt(i);
        AddEyeHandles();
    }

    private static bool IsUnder(Transform t, Transform ancestor)
    {
        // Strict ancestry: starting at t.parent means t is never its own ancestor.
        for (Transform p = t.parent; p != null; p = p.parent) if (p == ancestor) return true;
        return false;
    }

    private static Transform ReadTransformMember(object owner, params string[] names)
    {
        // For each name in order, tries an instance field and then a property, public or not, and
        // returns the first non-null Transform. Lookup or read errors are swallowed, and null
        // means none matched.
        if (owner == null) return null;
        Type t = owner.GetType();
        for (int i = 0; i < names.Length; i++)
        {
            try
            {
                FieldInfo f = t.GetField(names[i], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null)
                {
                    Transform v = f.GetValue(owner) as Transform;
                    if (v != null) return v;
                }
            }
            catch { }
            try
            {
                PropertyInfo p = t.GetProperty(names[i], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (p != null && p.CanRead)
                {
                    Transform v = p.GetValue(owner, null) as Transform;
                    if (v != null) return v;
                }
            }
            catch { }
        }
        return null;
    }

    private bool IsHumanoidTransform(Transform t)
    {
        if (t == null || _bones == null) return false;
        // Linear search of the humanoid bone table; false before any table exists.
        for (int i = 0; i < _bones.Length; i++) if (_bones[i] == t) return true;
        return false;
    }

    private static bool IsJawTransform(Transform t)
    {
        if (t == null) return false;
        // After lowering and stripping separators, "Jaw_Upper" becomes "jawupper" and is rejected
        // by "upper", while "Lower Jaw" becomes "lowerjaw" and is accepted. Any name containing
        // "mandible" is accepted.
        string n = t.name.ToLowerInvariant().Replace("_", "").Replace("-", "").Replace(" ", "");
        if (n.Contains("mandible")) return true;
        if (!n.Contains("jaw")) return false;
        return !n.Contains("upper") && !n.Contains("teeth") && !n.Contains("mesh") &&
               !n.Contains("blend") && !n.Contains("target") && !n.Contains("socket");
    }

    private void MarkPhysicsSubtreeSkipped(Transform root)
    {
        // Flags the root and all its descendants, except pair 0 and any humanoid or jaw bone,
        // which keep following the live pose.
        if (root == null || _cloneT == null || _skip == null) return;
        for (int i = 1; i < _cloneT.Length; i++)
        {
            Transform t = _cloneT[i];
            if (t == null) continue;
            if (t != root && !IsUnder(t, root)) continue;
            if (IsHumanoidTransform(t) || IsJawTransform(t)) continue;
            _skip[i] = true;
        }
    }

    // Iterate known particle trees via reflection and skip their transforms from live pose.
    private void MarkPhysicsParticleTransformsSkipped()
    {
        // Walks m_ParticleTrees and then m_Particles on each physics component via reflection; a
        // missing member or a read failure just skips that component.
        if (_dbones == null || _cloneT == null || _skip == null || _idx == null) return;
        int added = 0, scanned = 0;
        for (int bi = 0; bi < _dbones.Count; bi++)
        {
            Behaviour db = _dbones[bi];
            if (db == null) continue;
            try
            {
                FieldInfo trees = db.GetType().GetField("m_ParticleTrees",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (trees == null) continue;

                System.Collections.IEnumerable treeList = trees.GetValue(db) as System.Collections.IEnumerable;
                if (treeList == null) continue;
                foreach (object treeObj in treeList)
                {
                    if (treeObj == null) continue;
                    FieldInfo pf = treeObj.GetType().GetField("m_Particles",
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    if (pf == null) continue;

                    System.Collections.IEnumerable plist = pf.GetValue(treeObj) as System.Collections.IEnumerable;
                    if (plist == null) continue;

                    foreach (object pObj in plist)
                    {
                        if (pObj == null) continue;
                        scanned++;
                        Transform tr = ReadTransformMember(pObj, "m_Transform", "transform", "m_TransformRef");
                        if (tr == null || IsHumanoidTransform(tr) || IsJawTransform(tr)) continue;
                        // idx greater than 0 protects the root pair, and only newly set flags are
                        // counted. The ID is recorded in _physSkipIds even when the transform has
                        // no pair.
                        if (_idx.TryGetValue(tr.GetInstanceID(), out int idx) && idx > 0 && !_skip[idx])
                        {
                            _skip[idx] = true;
                            added++;
                        }
                        _physSkipIds.Add(tr.GetInstanceID());
                    }
                }
            }
            catch { }
        }
        if (added > 0) MelonLogger.Msg($"[Clone] Protected {added} physics particle transforms from live pose.");
        // When particles were seen, the counter grows if the scan flagged nothing new and resets
        // if it flagged something; a scan that saw no particles leaves it unchanged.
        if (scanned > 0)
        {
            if (added == 0) _physSkipStableFrames++;
            else _physSkipStableFrames = 0;
        }
    }

    private void ProtectPhysicsRestTransformsFromLivePose()
    {
        // Flags every non-root, non-humanoid, non-jaw pair whose clone transform ID appears in
        // _physicsRestPose or _physicsLivePairIds.
        if (_cloneT == null || _skip == null || _idx == null) return;
        for (int i = 1; i < _cloneT.Length; i++)
        {
            Transform t = _cloneT[i];
            if (t == null || IsHumanoidTransform(t) || IsJawTransform(t)) continue;
            int tid = t.GetInstanceID();
            if (_physicsRestPose.ContainsKey(tid) || _physicsLivePairIds.Contains(tid))
                _skip[i] = true;
        }
    }

    private void SetupBlendShapes(GameObject src, GameObject go)
    {
        // Builds parallel lists _bsSrc and _bsDst, pairing only clone renderers that have blend
        // shapes. A pair is found first by sibling-indexed path, then by the first still-unused
        // source renderer with the same name; either way the blend-shape counts must be equal.
        _bsSrc.Clear(); _bsDst.Clear();
        try
        {
            Transform sr = src.transform;
            Dictionary<string, SkinnedMeshRenderer> pathMap = new Dictionary<string, SkinnedMeshRenderer>();
            Dictionary<string, List<SkinnedMeshRenderer>> byName = new Dictionary<string, List<SkinnedMeshRenderer>>();
            foreach (SkinnedMeshRenderer r in src.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r == null || r.sharedMesh == null) continue;
                // PathOf includes sibling indices, so each path appears once within the source
                // hierarchy.
                pathMap[PathOf(r.transform, sr)] = r;
                if (!byName.ContainsKey(r.name)) byName[r.name] = new List<SkinnedMeshRenderer>();
                byName[r.name].Add(r);
            }

            HashSet<SkinnedMeshRenderer> usedSrc = new HashSet<SkinnedMeshRenderer>();
            foreach (SkinnedMeshRenderer dr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (dr == null || dr.sharedMesh == null || dr.sharedMesh.blendShapeCount == 0) continue;

                SkinnedMeshRenderer s;
                if (pathMap.TryGetValue(PathOf(dr.transform, go.transform), out s)
                    && s.sharedMesh != null && s.sharedMesh.blendShapeCount == dr.sharedMesh.blendShapeCount)
                {
                    _bsSrc.Add(s); _bsDst.Add(dr); usedSrc.Add(s);
                    continue;
                }

                // The name fallback skips source renderers already paired, so two clone renderers
                // with one name get different sources.
                if (!byName.TryGetValue(dr.name, out List<SkinnedMeshRenderer> sameName)) continue;
                foreach (SkinnedMeshRenderer cand in sameName)
                {
                    if (usedSrc.Contains(cand) || cand.sharedMesh == null) continue;
                    if (cand.sharedMesh.blendShapeCount != dr.sharedMesh.blendShapeCount) continue;
                    _bsSrc.Add(cand); _bsDst.Add(dr); usedSrc.Add(cand);
                    break;
                }
            }
        }
        catch { }
    }

    private static string PathOf(Transform t, Transform root)
    {
        // Each step is name#count of earlier siblings with that name. For example, the second
        // "Bone" child under "Armature" gives "Armature#0/Bone#1". The root itself gives "", and a
        // transform outside root walks to the top of its hierarchy.
        if (t == root) return "";
        List<string> parts = new List<string>();
        for (Transform cur = t; cur != null && cur != root; cur = cur.parent)
        {
            int sameBefore = 0;
            Transform parent = cur.parent;
            if (parent != null)
            {
                for (int i = 0; i < parent.childCount; i++)
                {
                    Transform c = parent.GetChild(i);
                    if (c == cur) break;
                    if (c.name == cur.name) sameBefore++;
                }
            }
            parts.Add(cur.name + "#" + sameBefore);
        }
        parts.Reverse();
        return string.Join("/", parts);
    }

    // match by humanoid bone, then path, then unique name; returns pairs (src -> clone)
    private static bool MatchBones(GameObject src, GameObject clone, float minRatio, out Transform[] srcOut, out Transform[] cloneOut)
    {
        // Pair 0 is always the two roots. Other clone transforms are paired by the same humanoid
        // bone, then by the same path, then by name only when that name is unique on both sides.
        // Example: 99 non-root transforms with 70 paired gives about 0.707, which passes a 0.7
        // threshold.
        Transform sr = src.transform, cr = clone.transform;
        Dictionary<string, Transform> byPath = new Dictionary<string, Transform>();
        Dictionary<string, Transform> byName = new Dictionary<string, Transform>();
        HashSet<string> dupName = new HashSet<string>();
        foreach (Transform t in sr.GetComponentsInChildren<Transform>(true))
        {
            string p = PathOf(t, sr);
            // On a repeated path the first transform is kept; any repeated source name goes into
            // dupName and is never matched by name.
            if (!byPath.ContainsKey(p)) byPath[p] = t;
            if (byName.ContainsKey(t.name)) dupName.Add(t.name); else byName[t.name] = t;
        }
        Dictionary<int, Transform> byBone = new Dictionary<int, Transform>();
        try
        {
            Animator sa = src.GetComponentInChildren<Animator>(true), ca = clone.GetComponentInChildren<Animator>(true);
            if (sa != null && ca != null)
                for (int i = 0; i < 55; i++)
                {
                    Transform s = sa.GetBoneTransform((HumanBodyBones)i), c = ca.GetBoneTransform((HumanBodyBones)i);
                    if (s != null && c != null) byBone[c.GetInstanceID()] = s;
                }
        }
        catch { }

        List<Transform> sList = new List<Transform>(), cList = new List<Transform>();
        Il2CppArrayBase<Transform> all = cr.GetComponentsInChildren<Transform>(true);
        Dictionary<string, int> nameCount = new Dictionary<string, int>();
        foreach (Transform t in all) { string nm = t.name; nameCount.TryGetValue(nm, out int cc); nameCount[nm] = cc + 1; }
        for (int i = 0; i < all.Length; i++)
        {
            // The first entry is treated as the clone root and paired with the source root
            // unconditionally.
            if (i == 0) { sList.Add(sr); cList.Add(all[0]); continue; }
            Transform st = null;
            bool ok = byBone.TryGetValue(all[i].GetInstanceID(), out st) || byPath.TryGetValue(PathOf(all[i], cr), out st);
            if (!ok) { string nm = all[i].name; if (!dupName.Contains(nm) && nameCount[nm] == 1) ok = byName.TryGetValue(nm, out st); }
            if (ok && st != null) { sList.Add(st); cList.Add(all[i]); }
        }
        srcOut = sList.ToArray();
        cloneOut = cList.ToArray();
        int total = all.Length - 1, matched = sList.Count - 1;
        float ratio = total > 0 ? (float)matched / total : 0f;
        return total > 0 && matched > 0 && ratio >= minRatio;
    }

    private void Despawn()
    {
        // A worker despawns itself and releases its slot, unless DespawnAll is running and
        // clearing slots itself.
        if (_isWorker) {
            DespawnInternal();
            if (_manager != null && !_manager._suppressWorkerRemoval)
                _manager.RemoveWorkerSlot(this);
            return;
        }
        // On the manager, despawns the active slot's worker and empties that slot.
        CloneMod rt = ActiveWorker;
        if (rt == null) {
            Notify("Active slot is empty");
            return;
        }
        rt.DespawnInternal();
        EnsureCloneSlots();
        if (_active >= 0 && _active < _clones.Count)
            _clones[_active] = null;
        RefreshMenuValues();
        RefreshInterCloneCollisionIgnores();
    }

    private void DespawnAll()
    {
        if (_isWorker) {
            Despawn();
            return;
        }
        EnsureCloneSlots();
        // While this flag is set, a worker's Despawn skips RemoveWorkerSlot, so the list is not
        // changed by workers during this loop; slots are nulled here directly.
        _suppressWorkerRemoval = true;
        for (int i = 0; i < _clones.Count; i++)
        {
            CloneMod rt = _clones[i] != null ? _clones[i].Runtime : null;
            if (rt != null) rt.DespawnInternal();
            _clones[i] = null;
        }
        _suppressWorkerRemoval = false;
        // Interaction and pending-command state is cleared because no clone remains for it to
        // refer to.
        _interactionWorker = null;
        _cdActive = false;
        _cdAction = null;
        RefreshMenuValues();
    }
}
