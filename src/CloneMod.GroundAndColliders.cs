/*
 * Handles three jobs: it manages pose slot files, keeps limb ends resting on the ground, and
 * builds and drives the clone's collision capsules. Ground-follow casts rays that skip every
 * collider this mod owns or that belongs to the player rig. It then springs each limb end toward
 * its target and hands the result to a two-bone solver. ComputeRadii has to run before BuildParts
 * and BuildBodyColliders, because both read the cached radii. Each frame, UpdateColliders works
 * out capsule targets and player-ignore state, and the fixed update moves the kinematic bodies
 * onto those targets. The root instance forwards fixed updates and ignore refreshes to each clone
 * runtime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using MelonLoader;
using BoneLib;

namespace CloneMod;

public partial class CloneMod : MelonMod
{
    /// <summary>
    /// Removes the slot's file only if it exists. Any IO exception becomes a logged warning instead
    /// of propagating, so a failed delete gives no on-screen notice.
    /// </summary>
    private void DeletePose(int slot)
    {
        try
        {
            var p = PosePath(slot);
            if (File.Exists(p))
            {
                File.Delete(p);
                Notify(SlotName(slot) + ": deleted");
            }
            else Notify(SlotName(slot) + ": already empty");
        }
        catch (Exception e) { MelonLogger.Warning("DeletePose: " + e.Message); }
    }

    /// <summary>
    /// Picks the lowest-numbered slot with no file. For example, if slots 1 and 2 have files, slot
    /// 3 is chosen. It records that slot in the preference before saving, so the menu and later
    /// saves point at the new pose. When every slot from 1 to POSE_SLOTS has a file, nothing is
    /// written.
    /// </summary>
    private void SaveNextFree()
    {
        for (int s = 1; s <= POSE_SLOTS; s++)
        {
            if (File.Exists(PosePath(s))) continue;
            PrefSlot.Value = s;
            // Writes the preference category to disk right away, so the selected slot persists
            // even if the game closes before the pose is saved.
            _cat.SaveToFile(false);
            RefreshMenuValues();
            SavePose(s, true);
            return;
        }
        Notify("All " + POSE_SLOTS + " slots are used");
    }

    /// <summary>
    /// Reads only the leading tab-separated key/value lines, taking the "avatar" and "time" fields;
    /// both default to "?" when absent. Any read failure is swallowed with no notification.
    /// </summary>
    private void PoseInfo(int slot)
    {
        try
        {
            var p = PosePath(slot);
            if (!File.Exists(p)) { Notify(SlotName(slot) + ": empty"); return; }
            string avatar = "?", when = "?";
            foreach (var ln in File.ReadLines(p))
            {
                // Lines with fewer than two fields are ignored. If a key repeats before the stop
                // line, the later value wins.
                var f = ln.Split('\t');
                if (f.Length >= 2)
                {
                    if (f[0] == "avatar") avatar = f[1];
                    else if (f[0] == "time") when = f[1];
                }
                // Reading stops at the first line that starts with "b" and a tab, so header keys
                // placed after that line are never seen.
                if (ln.StartsWith("b\t")) break;
            }
            Notify(SlotName(slot) + ": " + avatar + ", " + when);
        }
        catch { }
    }

    /// <summary>
    /// Pins each type-0 handle's anchor to where its end transform is now. Clearing gInit makes
    /// UpdateGround restart the spring from the current position instead of an older one.
    /// </summary>
    void CaptureGroundAnchors()
    {
        for (int i = 0; i < _handles.Count; i++)
        {
            var h = _handles[i];
            if (h.type != 0 || h.c == null) continue;
            h.anchor = h.c.position;
            h.anchorSet = true;
            h.gInit = false;
            CaptureRestFrame(h);
        }
    }

    /// <summary>
    /// Returns true for null, then checks this clone's parts, ragdoll colliders and body colliders.
    /// Next it checks descendants of the pivot, then the same sets for every runtime clone under
    /// the manager, and finally the player rig. An exception from a hierarchy check counts as no
    /// match and the search goes on.
    /// </summary>
    bool IsOurCollider(Collider col)
    {
        if (col == null) return true;
        for (int i = 0; i < _parts.Count; i++)
            if (_parts[i].cap != null && _parts[i].cap == col) return true;
        for (int i = 0; i < _ragCols.Count; i++)
            if (_ragCols[i] == col) return true;
        for (int i = 0; i < _cloneBodyColliders.Count; i++)
        {
            var bc = _cloneBodyColliders[i];
            if (bc == col)
                return true;
        }
        try
        {
            if (_pivot != null && col.transform.IsChildOf(_pivot.transform)) return true;
        }
        catch { }

        if (_manager != null)
        {
            for (int m = 0; m < _manager._clones.Count; m++)
            {
                var wrk = _manager._clones[m] != null ? _manager._clones[m].Runtime : null;
                if (wrk == null || wrk._pivot == null) continue;
                try
                {
                    if (col.transform.IsChildOf(wrk._pivot.transform)) return true;
                }
                catch { }
                for (int i = 0; i < wrk._parts.Count; i++)
                    if (wrk._parts[i] != null && wrk._parts[i].cap == col) return true;
                for (int i = 0; i < wrk._ragCols.Count; i++)
                    if (wrk._ragCols[i] == col) return true;
                for (int i = 0; i < wrk._cloneBodyColliders.Count; i++)
                {
                    var bc = wrk._cloneBodyColliders[i];
                    if (bc == col) return true;
                }
            }
        }
        try
        {
            if (Player.RigManager != null && col.transform.IsChildOf(Player.RigManager.transform))
                return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Casts down from half the body height above p, across all layers and ignoring triggers, and
    /// keeps the nearest hit that isn't ours. For example, at height 1.8 the ray starts 0.9 above p
    /// and runs 3.9, so it finds ground up to 3 below p. With no valid hit it returns false and y
    /// stays at p.y.
    /// </summary>
    bool GroundAt(Vector3 p, out float y)
    {
        y = p.y;
        try
        {
            float up = 0.5f * _height;
            var hits = Physics.RaycastAll(p + Vector3.up * up, Vector3.down,
                up + 3.0f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool found = false;
            for (int i = 0; i < hits.Length; i++)
            {
                var col = hits[i].collider;
                if (col == null || IsOurCollider(col)) continue;
                if (hits[i].distance < best)
                {
                    best = hits[i].distance;
                    y = hits[i].point.y;
                    found = true;
                }
            }
            return found;
        }
        catch { return false; }
    }

    /// <summary>
    /// Drives each type-0 limb end toward its ground anchor with a spring and then solves the
    /// two-bone chain. Limbs whose toggle is off, or that are currently grabbed, are left alone.
    /// </summary>
    void UpdateGround(float dt)
    {
        bool legsOn = PrefGroundLegs.Value, armsOn = PrefGroundArms.Value;
        if (!legsOn && !armsOn) return;
        var pt = _pivot.transform;
        // Stiffness is floored at 2, so a lower preference value still produces some pull.
        float stiff = Mathf.Max(2f, PrefGroundStrength.Value);
        for (int i = 0; i < _handles.Count; i++)
        {
            var h = _handles[i];
            if (h.type != 0 || h.a == null || h.b == null || h.c == null) continue;
            bool isArm = h.kind == 0;
            if (isArm ? !armsOn : !legsOn) continue;
            bool grabbed = false;
            // A limb counts as held if either grab holds it directly, or holds a type-1, role-4
            // handle sharing the same root bone. Held limbs skip grounding so the spring doesn't
            // fight the hand.
            for (int g = 0; g < 2; g++)
            {
                var gr = _grab[g];
                if (!gr.attached || gr.limb == null) continue;
                if (gr.limb == h) { grabbed = true; break; }
                if (gr.limb.type == 1 && gr.limb.role == 4 && gr.limb.a == h.a) { grabbed = true; break; }
            }
            if (grabbed) continue;
            // Anchors are set lazily from the current end position when CaptureGroundAnchors
            // hasn't run for this handle.
            if (!h.anchorSet) { h.anchor = h.c.position; h.anchorSet = true; }
            // Lifts the target by a contact offset so the end sits on the surface rather than at
            // its bone. Arms use 2% of height (0.036 at 1.8); legs use the foot capsule radius.
            float foot = isArm ? 0.02f * _height : _rFoot;
            // If no ground is found, the anchor itself stays the target and no height correction
            // is applied.
            var target = h.anchor; float gy; if (GroundAt(h.anchor, out gy)) target.y = gy + foot;
            Vector3 o = h.a.position;
            // Reach is 98% of the summed segment lengths. For example, 0.4 + 0.4 gives 0.784, so a
            // target 1.0 away is pulled in to 0.784 along the same direction. This keeps the
            // solver short of a fully straight chain.
            float reach = ((h.b.position - o).magnitude + (h.c.position - h.b.position).magnitude) * 0.98f;
            Vector3 d = target - o;
            if (reach > 0.0001f && d.magnitude > reach) target = o + d.normalized * reach;
            // The spring starts at the current end position with zero velocity, so there is no
            // jump on the first frame.
            if (!h.gInit) { h.gPos = h.c.position; h.gVel = Vector3.zero; h.gInit = true; }
            SpringStep(ref h.gPos, ref h.gVel, target, stiff, dt);
            // The solver takes its target in pivot-local space, hence the conversion from world.
            SolveTwoBone(h, pt.InverseTransformPoint(h.gPos));
            MarkEdited(h.a, true); MarkEdited(h.b, true);
        }
    }

    /// <summary>
    /// Requires a clone, hips, the frozen state and no ragdoll. An edit snapshot is pushed before
    /// anything moves, so the shift can be undone.
    /// </summary>
    void FeetToGround()
    {
        if (_clone == null || _hips == null)
        {
            MelonLogger.Warning("No clone.");
            return;
        }
        if (!_frozen)
        {
            MelonLogger.Warning("Freeze first, then Feet to Ground.");
            return;
        }
        if (_ragdolled) return;
        PushEditSnapshot();
        var fl = Bone(HumanBodyBones.LeftFoot);
        var fr = Bone(HumanBodyBones.RightFoot);
        var tl = Bone(HumanBodyBones.LeftToes);
        var tr = Bone(HumanBodyBones.RightToes);
        // Ground is sampled under the left foot, else the right foot, else the pivot.
        Vector3 sample = fl != null ? fl.position
            : fr != null ? fr.position : _pivot.transform.position;
        float gy;
        // If no ground is found, world height 0 is used as the floor.
        if (!GroundAt(sample, out gy)) gy = 0f;
        // lo is the lowest estimated sole point: each foot bone minus the foot radius, and each
        // toe bone minus 40% of it. For example, with radius 0.063, a foot at 0.2 gives 0.137 and
        // toes at 0.1 give 0.0748. The result is lo = 0.0748, so dy = −0.0748 on ground at 0.
        float lo = float.MaxValue;
        if (fl != null) lo = Mathf.Min(lo, fl.position.y - _rFoot);
        if (fr != null) lo = Mathf.Min(lo, fr.position.y - _rFoot);
        if (tl != null) lo = Mathf.Min(lo, tl.position.y - _rFoot * 0.4f);
        if (tr != null) lo = Mathf.Min(lo, tr.position.y - _rFoot * 0.4f);
        // With no foot or toe bones there is nothing to measure, so the pose is left as is.
        if (lo == float.MaxValue) return;
        float dy = gy - lo;
        // Shifts under 1 mm are skipped.
        if (Mathf.Abs(dy) < 0.001f) return;
        // The whole pivot moves vertically and its velocity is cleared. The pelvis pin, rest pose
        // and ground anchors are then recaptured at the new height, so later updates don't pull
        // the pose back.
        _pivot.transform.position += new Vector3(0f, dy, 0f);
        _pivVel = Vector3.zero;
        if (PelvisPinActive) CapturePelvisPin();
        SyncRest();
        CaptureGroundAnchors();
        MelonLogger.Msg($"Feet to Ground: dy = {dy:F3}");
    }

    /// <summary>
    /// Indexes the bone table by the enum's integer value; returns null when no table is loaded.
    /// </summary>
    Transform Bone(HumanBodyBones b)
    {
        return _bones != null ? _bones[(int)b] : null;
    }

    /// <summary>
    /// Returns the first bone in argument order that exists, giving fallbacks for optional humanoid
    /// bones.
    /// </summary>
    Transform First(params HumanBodyBones[] list)
    {
        for (int i = 0; i < list.Length; i++)
        {
            Transform t = Bone(list[i]);
            if (t != null) return t;
        }
        return null;
    }

    /// <summary>
    /// Radius is fracH times height, capped at 20% of the segment length when the segment is longer
    /// than 1 mm, and never below 0.012. For example, 0.05 at height 1.8 gives 0.09; a 0.4 segment
    /// caps that to 0.08.
    /// </summary>
    float SegRad(Transform a, Transform b, float fracH)
    {
        float r = fracH * _height;
        if (a != null && b != null)
        {
            float len = (b.position - a.position).magnitude;
            if (len > 0.001f)
                r = Mathf.Min(r, len * 0.2f);
        }
        return Mathf.Max(r, 0.012f);
    }

    /// <summary>
    /// Limb radii are measured on the left side only and reused for both sides. Missing hip or
    /// shoulder bones fall back to a width of 20% of height.
    /// </summary>
    void ComputeRadii()
    {
        if (_bones == null) return;
        float k = _height;
        _rUA = SegRad(Bone(HumanBodyBones.LeftUpperArm), Bone(HumanBodyBones.LeftLowerArm), 0.030f);
        _rFA = SegRad(Bone(HumanBodyBones.LeftLowerArm), Bone(HumanBodyBones.LeftHand), 0.027f);
        _rTh = SegRad(Bone(HumanBodyBones.LeftUpperLeg), Bone(HumanBodyBones.LeftLowerLeg), 0.050f);
        _rCa = SegRad(Bone(HumanBodyBones.LeftLowerLeg), Bone(HumanBodyBones.LeftFoot), 0.040f);
        _rHead = 0.055f * k;
        _rFoot = 0.035f * k;

        var lUp = Bone(HumanBodyBones.LeftUpperLeg);
        var rUp = Bone(HumanBodyBones.RightUpperLeg);
        var lArm = Bone(HumanBodyBones.LeftUpperArm);
        var rArm = Bone(HumanBodyBones.RightUpperArm);
        float pelvisW = (lUp != null && rUp != null)
            ? (lUp.position - rUp.position).magnitude : 0.2f * k;
        float chestW = (lArm != null && rArm != null)
            ? (lArm.position - rArm.position).magnitude : 0.2f * k;
        // Pelvis radius is 65% of the hip-joint spacing, clamped to 5%–10% of the height. Example:
        // a spacing of 0.2 at height 1.8 gives 0.13, inside the 0.09–0.18 range, so 0.13 stands.
        _rPel = Mathf.Clamp(pelvisW * 0.65f, 0.05f * k, 0.10f * k);
        // Chest radius is 30% of shoulder spacing, clamped to 5%–9.5% of height. For example, a
        // spacing of 0.4 at height 1.8 gives 0.12, which lies inside 0.09–0.171.
        _rChest = Mathf.Clamp(chestW * 0.3f, 0.05f * k, 0.095f * k);
    }

    /// <summary>
    /// Creates one collision part only when its start bone exists. The part has its own GameObject
    /// with a kinematic, gravity-free rigidbody and a Y-axis capsule that starts disabled until
    /// UpdateColliders turns collisions on. If setting the detection mode throws, the rigidbody
    /// keeps its default mode.
    /// </summary>
    void AddPart(string name, Transform a, Transform b, float rad,
        float ext, bool useFwd)
    {
        if (a == null) return;
        var p = new ColPart();
        p.a = a;
        p.b = b;
        p.rad = rad;
        p.ext = ext;
        p.useFwd = useFwd;
        p.go = new GameObject("CloneCol_" + name);
        p.rb = p.go.AddComponent<Rigidbody>();
        p.rb.isKinematic = true;
        p.rb.useGravity = false;
        try { p.rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative; }
        catch { }
        p.cap = p.go.AddComponent<CapsuleCollider>();
        p.cap.direction = 1;
        p.cap.radius = p.rad;
        // Placeholder size only; UpdatePartGeometry sets the real height before the capsule is
        // used.
        p.cap.height = p.rad * 2f + 0.01f;
        p.cap.enabled = false;
        p.go.transform.position = a.position;
        _parts.Add(p);
    }

    /// <summary>
    /// Destroys any earlier part objects and clears _colOn, so the next UpdateColliders sees a
    /// state change and re-enables and snaps the new capsules. The chest part is added only when
    /// its two chosen bones exist and differ. A foot with toes extends 2% of height past the toes;
    /// without toes it extends 9% along the body's forward direction.
    /// </summary>
    void BuildParts()
    {
        for (int i = 0; i < _parts.Count; i++)
            if (_parts[i].go != null) UnityEngine.Object.Destroy(_parts[i].go);
        _parts.Clear();
        _colOn = false;
        if (_bones == null || _hips == null) return;
        float k = _height;
        var pelChest = First(HumanBodyBones.Spine, HumanBodyBones.Chest);
        var chestEnd = First(HumanBodyBones.Neck, HumanBodyBones.UpperChest,
            HumanBodyBones.Chest, HumanBodyBones.Spine);
        AddPart("Pelvis", _hips, pelChest, _rPel, 0f, false);
        if (pelChest != null && chestEnd != null && chestEnd != pelChest)
            AddPart("Chest", pelChest, chestEnd, _rChest, 0f, false);
        AddPart("Head", Bone(HumanBodyBones.Head), null, _rHead,
            0.06f * k, true);
        AddPart("LUpperArm", Bone(HumanBodyBones.LeftUpperArm),
            Bone(HumanBodyBones.LeftLowerArm), _rUA, 0f, false);
        AddPart("LLowerArm", Bone(HumanBodyBones.LeftLowerArm),
            Bone(HumanBodyBones.LeftHand), _rFA, 0.03f * k, false);
        AddPart("RUpperArm", Bone(HumanBodyBones.RightUpperArm),
            Bone(HumanBodyBones.RightLowerArm), _rUA, 0f, false);
        AddPart("RLowerArm", Bone(HumanBodyBones.RightLowerArm),
            Bone(HumanBodyBones.RightHand), _rFA, 0.03f * k, false);
        AddPart("LThigh", Bone(HumanBodyBones.LeftUpperLeg),
            Bone(HumanBodyBones.LeftLowerLeg), _rTh, 0f, false);
        AddPart("LCalf", Bone(HumanBodyBones.LeftLowerLeg),
            Bone(HumanBodyBones.LeftFoot), _rCa, 0f, false);
        AddPart("RThigh", Bone(HumanBodyBones.RightUpperLeg),
            Bone(HumanBodyBones.RightLowerLeg), _rTh, 0f, false);
        AddPart("RCalf", Bone(HumanBodyBones.RightLowerLeg),
            Bone(HumanBodyBones.RightFoot), _rCa, 0f, false);
        var lf = Bone(HumanBodyBones.LeftToes);
        var rf = Bone(HumanBodyBones.RightToes);
        AddPart("LFoot", Bone(HumanBodyBones.LeftFoot), lf, _rFoot,
            lf != null ? 0.02f * k : 0.09f * k, lf == null);
        AddPart("RFoot", Bone(HumanBodyBones.RightFoot), rf, _rFoot,
            rf != null ? 0.02f * k : 0.09f * k, rf == null);
    }

    /// <summary>
    /// Chooses the capsule's far endpoint. With an end bone, the far end lies past it by ext.
    /// Without one, it is taken along the anatomical forward (or the bone's own forward if that is
    /// degenerate), straight up for the first clone transform, or outward from the parent bone.
    /// </summary>
    void UpdatePartGeometry(ColPart p)
    {
        if (p.a == null) return;
        Vector3 p1 = p.a.position, p2;
        if (p.b != null)
        {
            p2 = p.b.position;
            Vector3 d = p2 - p1;
            if (d.sqrMagnitude > 1e-8f) p2 += d.normalized * p.ext;
        }
        else if (p.useFwd && _pivot != null)
        {
            Vector3 worldFwd = _pivot.transform.TransformVector(_fwdAnat);
            if (worldFwd.sqrMagnitude < 1e-8f) worldFwd = p.a.forward;
            p2 = p1 + worldFwd.normalized * p.ext;
        }
        else if (p.a == _cloneT[0])
        {
            p2 = p1 + Vector3.up * p.ext;
        }
        else
        {
            Vector3 outward = p.a.parent != null
                ? (p1 - p.a.parent.position) : Vector3.up;
            if (outward.sqrMagnitude < 1e-8f) outward = Vector3.up;
            p2 = p1 + outward.normalized * p.ext;
        }
        Vector3 seg = p2 - p1;
        float len = seg.magnitude;
        Vector3 axis = len > 1e-5f ? seg / len : Vector3.up;
        p.cap.radius = p.rad;
        // Height includes both hemispheres, so the capsule's ends reach the endpoints. For
        // example, length 0.4 and radius 0.05 give 0.5; a zero-length segment still gets 2·rad +
        // 0.01.
        p.cap.height = Mathf.Max(len + 2f * p.rad, 2f * p.rad + 0.01f);
        p.tp = (p1 + p2) * 0.5f;
        // The capsule runs along local Y (direction 1), so rotating up onto the segment axis lines
        // it up.
        p.tr = Quaternion.FromToRotation(Vector3.up, axis);
    }

    /// <summary>
    /// Collisions are on when either collider preference is set and the clone isn't ragdolled. When
    /// that state changes, capsules are snapped into place before enabling. Enabling starts a
    /// one-second grace period during which the player rig ignores them, so the player isn't shoved
    /// by capsules appearing around them. A refresh when the grace period ends restores collisions.
    /// </summary>
    void UpdateColliders()
    {
        if (_parts.Count == 0) return;
        for (int i = 0; i < _parts.Count; i++) UpdatePartGeometry(_parts[i]);
        bool on = (PrefColliders.Value || (PrefPlayerCanPushClones != null && PrefPlayerCanPushClones.Value)) && !_ragdolled;
        if (on != _colOn)
        {
            _colOn = on;
            for (int i = 0; i < _parts.Count; i++)
            {
                var p = _parts[i];
                if (on) p.go.transform.SetPositionAndRotation(p.tp, p.tr);
                p.cap.enabled = on;
            }
            if (on) { _colGrace = true; _colGraceUntil = Time.time + 1f; }
            else _colGrace = false;
            RefreshPlayerIgnore();
        }
        if (_colGrace && Time.time >= _colGraceUntil)
        {
            _colGrace = false;
            RefreshPlayerIgnore();
        }
        // Enabled capsules are moved by OnFixedUpdateInternal's MovePosition, so they push bodies
        // instead of being teleported through them.
        for (int i = 0; i < _parts.Count; i++)
        {
            var p = _parts[i];
            // Disabled capsules are placed directly, so enabling them later starts from the
            // current pose.
            if (p.go != null && !_colOn)
                p.go.transform.SetPositionAndRotation(p.tp, p.tr);
        }
    }

    /// <summary>
    /// Workers hand off to their manager, which refreshes every clone runtime. A worker without a
    /// manager refreshes only itself.
    /// </summary>
    void RefreshPlayerIgnore()
    {
        if (_isWorker && _manager != null)
            _manager.RefreshPlayerIgnore();
        else if (!_isWorker)
        {
            EnsureCloneSlots();
            for (int i = 0; i < _clones.Count; i++)
            {
                var m = _clones[i] != null ? _clones[i].Runtime : null;
                if (m != null)
                    m.RefreshPlayerIgnoreInternal();
            }
        }
        else
            RefreshPlayerIgnoreInternal();
    }

    /// <summary>
    /// Ragdoll colliders are always ignored against every rig collider. Part capsules are ignored
    /// only during the grace period or while collisions are off.
    /// </summary>
    void RefreshPlayerIgnoreInternal()
    {
        try
        {
            if (Player.RigManager == null) return;
            bool ignore = _colGrace || !_colOn;
            bool ragIgnore = true;
            var cols = Player.RigManager.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] == null) continue;
                for (int p = 0; p < _parts.Count; p++)
                {
                    if (_parts[p].cap != null)
                        Physics.IgnoreCollision(cols[i], _parts[p].cap, ignore);
                }
                for (int r = 0; r < _ragCols.Count; r++)
                {
                    if (_ragCols[r] == null) continue;
                    Physics.IgnoreCollision(cols[i], _ragCols[r], ragIgnore);
                }
            }
            // grabbed clone body <-> live hand (avatar-style physical hold)
            for (int g = 0; g < 2; g++)
            {
                var gr = _grab[g];
                if (gr.attached && gr.handCols.Count > 0 &&
                    gr.ignoredCols.Count > 0)
                    ApplyIgnoreBetween(gr.handCols, gr.ignoredCols, true);
                // A grab's ragdoll-bone collider is ignored against that hand's colliders whenever
                // the bone is set, even if the grab is no longer attached.
                if ((gr.attached || gr.ragBone != null) &&
                    gr.handCols.Count > 0 && gr.ragBone != null &&
                    gr.ragBone.col != null)
                    for (int hh = 0; hh < gr.handCols.Count; hh++)
                        try
                        {
                            Physics.IgnoreCollision(gr.handCols[hh],
                                                    gr.ragBone.col, true);
                        }
                        catch { }
            }
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("RefreshPlayerIgnore:" + ex.Message);
        }
    }

    /// <summary>
    /// Finds dynamic-bone-style collider components on the player rig by case-insensitive type-name
    /// match. It skips ones under the clone, and skips ones under the source avatar unless the
    /// preference includes them. Each one is appended once to every physics component's m_Colliders
    /// list.
    /// </summary>
    void RescanColliders(bool log)
    {
        if (_clone == null || Player.RigManager == null) return;
        try
        {
            var found = new List<Component>();
            var behs = Player.RigManager.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behs.Length; i++)
            {
                var b = behs[i];
                if (b == null) continue;
                string tn = b.GetType().Name.ToLowerInvariant();
                if (!tn.Contains("dynamicbonecollider") && !tn.Contains("dbcollider"))
                    continue;
                if (b.transform.IsChildOf(_clone.transform)) continue;
                if (!PrefIncludeAvatarColliders.Value && _srcGO != null &&
                    b.transform.IsChildOf(_srcGO.transform)) continue;
                found.Add(b);
            }
            if (log || found.Count != _lastColliderCount)
                _lastColliderCount = found.Count;
            for (int i = 0; i < _dbones.Count; i++)
            {
                var db = _dbones[i];
                if (db == null) continue;
                var list = ReadPhysicsMember(db, new[] {
                    "m_Colliders" }) as System.Collections.IList;
                if (list == null) continue;
                for (int c = 0; c < found.Count; c++)
                    if (!list.Contains(found[c])) list.Add(found[c]);
            }
            if (log) MelonLogger.Msg("[Clone] Colliders linked: "
                                     + found.Count + " -> " + _dbones.Count
                                     + " physics comps");
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("RescanColliders:" + ex.Message);
        }
    }

    /// <summary>
    /// Rebuilds trigger capsules parented to the clone's bones and registers each in every physics
    /// component's m_Colliders list. Radius is at least 0.02. Height is at least the bone-to-bone
    /// distance or one diameter, and just one diameter when there is no end bone. IsOurCollider
    /// excludes these from ground hits.
    /// </summary>
    void BuildBodyColliders()
    {
        RemoveBodyColliders();
        if (_clone == null || _bones == null) return;
        try
        {
            var bones = new[] {
                ("pelvis", _hips, First(HumanBodyBones.Spine, HumanBodyBones.Chest), _rPel),
                ("chest", First(HumanBodyBones.Spine, HumanBodyBones.Chest), First(HumanBodyBones.Neck, HumanBodyBones.UpperChest), _rChest),
                ("head", Bone(HumanBodyBones.Head), null, _rHead),
                ("luarm", Bone(HumanBodyBones.LeftUpperArm), Bone(HumanBodyBones.LeftLowerArm), _rUA),
                ("ruarm", Bone(HumanBodyBones.RightUpperArm), Bone(HumanBodyBones.RightLowerArm), _rUA),
                ("lthigh", Bone(HumanBodyBones.LeftUpperLeg), Bone(HumanBodyBones.LeftLowerLeg), _rTh),
                ("rthigh", Bone(HumanBodyBones.RightUpperLeg), Bone(HumanBodyBones.RightLowerLeg), _rTh),
            };
            for (int i = 0; i < bones.Length; i++)
            {
                var (name, root, end, rad) = bones[i];
                if (root == null) continue;
                var go = new GameObject("CloneBodyCol_" + name);
                go.transform.SetParent(root, false);
                go.transform.localPosition = Vector3.zero;
                var cap = go.AddComponent<CapsuleCollider>();
                cap.isTrigger = true;
                cap.radius = Mathf.Max(0.02f, rad);
                if (end != null) cap.height = Mathf.Max((end.position - root.position).magnitude, rad * 2f);
                else cap.height = rad * 2f;
                cap.direction = 1;
                _cloneBodyColliders.Add(cap);
                for (int d = 0; d < _dbones.Count; d++)
                {
                    var db = _dbones[d];
                    if (db == null) continue;
                    var list = ReadPhysicsMember(db, new[] { "m_Colliders" }) as System.Collections.IList;
                    if (list == null) continue;
                    if (!list.Contains(cap)) list.Add(cap);
                }
            }
            MelonLogger.Msg($"[Clone] Body colliders built: {_cloneBodyColliders.Count}");
        }
        catch (Exception ex) { MelonLogger.Warning("BuildBodyColliders:" + ex.Message); }
    }

    /// <summary>
    /// The list is cleared even if destroying some objects fails.
    /// </summary>
    void RemoveBodyColliders()
    {
        for (int i = 0; i < _cloneBodyColliders.Count; i++)
        {
            var c = _cloneBodyColliders[i];
            if (c == null) continue;
            try { UnityEngine.Object.Destroy(c.gameObject); } catch { }
        }
        _cloneBodyColliders.Clear();
    }

    /// <summary>
    /// The root instance runs no physics of its own; it calls each clone runtime's fixed step,
    /// while a worker runs its own.
    /// </summary>
    public override void OnFixedUpdate()
    {
        if (_isWorker)
            OnFixedUpdateInternal();
        else
        {
            EnsureCloneSlots();
            for (int i = 0; i < _clones.Count; i++)
            {
                var m = _clones[i] != null ? _clones[i].Runtime : null;
                if (m != null)
                    m.OnFixedUpdateInternal();
            }
        }
    }

    /// <summary>
    /// A ragdolled clone only gets ragdoll forces. Otherwise, while collisions are on, each enabled
    /// capsule is moved to the target that UpdateColliders stored in tp/tr.
    /// </summary>
    void OnFixedUpdateInternal()
    {
        if (_clone == null) return;
        if (_ragdolled)
        {
            try { ApplyRagdollForces(); } catch { }
            return;
        }
        if (!_colOn) return;
        try
        {
            for (int i = 0; i < _parts.Count; i++)
            {
                var p = _parts[i];
                if (p.rb == null || p.cap == null || !p.cap.enabled) continue;
                p.rb.MovePosition(p.tp);
                p.rb.MoveRotation(p.tr);
            }
        }
        catch { }
    }

    /// <summary>
    /// Clears the list, then fills it with every non-trigger collider under the hand, inactive ones
    /// included. A null hand leaves the list empty.
    /// </summary>
    static void CollectHandCols(Transform hand, List<Collider> list)
    {
        list.Clear();
        if (hand == null) return;
        var cols = hand.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < cols.Length; i++)
            if (cols[i] != null && !cols[i].isTrigger) list.Add(cols[i]);
    }
}
