/*
 * Builds the draggable handles for a humanoid clone, drives the clone's eyes, leans its spine and
 * records the jaw's rest pose. BuildHandles reads bones through Bone and First and turns limbs,
 * neck, spine, shoulders, elbows, knees and hips into Handle entries whose type code picks the
 * behaviour (0 two-bone IK, 1 rotation, 2 hips, 5 eye). It then calls the anatomy, phys-bone, jaw
 * and eye setup, and spawns marker spheres if the preference is on. Eye work runs in the pivot's
 * local frame, so the calibration from CaptureEyesCalibration stays valid however the clone moves.
 * Each frame, UpdateEyes reads the preferences and calls AimEye. Menu actions set preferences,
 * reset the eye weight and flags, and save the category.
 */
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using MelonLoader.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CloneMod;

public partial class CloneMod : MelonMod
{
    /// <summary>
    /// Calls Physics.IgnoreCollision for each pair of non-null colliders across the two lists, so 3
    /// and 4 colliders give up to 12 calls. A pair that throws is swallowed so the remaining pairs
    /// are still set.
    /// </summary>
    private static void ApplyIgnoreBetween(List<Collider> a, List<Collider> b, bool ignore)
    {
        for (int i = 0; i < a.Count; i++) { if (a[i] == null) continue; for (int j = 0; j < b.Count; j++) { if (b[j] == null) continue; try { Physics.IgnoreCollision(a[i], b[j], ignore); } catch {} } }
    }
    /// <summary>
    /// Refills the grab's ignored list with every part's non-null cap collider, then makes all of
    /// the grab's hand colliders skip collisions with those caps.
    /// </summary>
    private void IgnoreGrabParts(Grab g) { g.ignoredCols.Clear(); for (int i = 0; i < _parts.Count; i++) if (_parts[i].cap != null) g.ignoredCols.Add(_parts[i].cap); ApplyIgnoreBetween(g.handCols, g.ignoredCols, true); }
    /// <summary>
    /// Re-enables hand-to-cap collisions only when both lists are non-empty, then always empties
    /// the list. RefreshPlayerIgnore runs only when something was re-enabled.
    /// </summary>
    private void RestoreIgnored(Grab g) { bool had = g.handCols.Count > 0 && g.ignoredCols.Count > 0; if (had) ApplyIgnoreBetween(g.handCols, g.ignoredCols, false); g.ignoredCols.Clear(); if (had) RefreshPlayerIgnore(); }

    // ---------------- goal setup ----------------
    private void AddIk(Transform up, Transform low, Transform target, float rad, int kind, float side, float ext, Transform sh = null)
    {
        // A limb missing any of its three transforms gets no IK handle.
        if (up == null || low == null || target == null) return;
        // Type 0 is a two-bone IK handle. BuildHandles passes side −1 for left and +1 for right,
        // and kind 0 for arms and 1 for legs. The local scales of both bones are recorded when the
        // handle is made.
        _handles.Add(new Handle { type = 0, a = up, b = low, c = target, rad = rad, kind = kind, side = side, ext = ext, sh = sh, scaleA = up.localScale, scaleB = low.localScale });
    }
    private void AddRot(Transform a, Transform c, float limit, float rad, float ext, int role)
    {
        // Rejects missing ends and pairs where both ends are the same transform. The chain holds
        // only the rotating bone a.
        if (a == null || c == null || a == c) return;
        _handles.Add(new Handle { type = 1, a = a, c = c, limit = limit, rad = rad, ext = ext, role = role, chain = new Transform[] { a } });
    }
    private void AddSpineBone(Transform a, Transform c, float limit, float rad)
    {
        if (a == null || c == null || a == c) return;
        // Same shape as AddRot, but with role fixed at 6 and zero ext; used for per-segment spine
        // handles.
        _handles.Add(new Handle { type = 1, a = a, c = c, limit = limit, rad = rad, ext = 0f, role = 6, chain = new Transform[] { a } });
    }
    private void BuildHandles()
    {
        // The list is rebuilt from scratch, and with no bone map it stays empty and nothing else
        // below runs.
        _handles.Clear();
        if (_bones == null) return;
        // Every size is a fraction of the clone's height, so for H = 1.8 the arm IK radius is
        // 0.035 × 1.8 = 0.063.
        float H = _height;
        Transform shR = Bone(HumanBodyBones.RightShoulder), shL = Bone(HumanBodyBones.LeftShoulder);
        Transform uaL = Bone(HumanBodyBones.LeftUpperArm), laL = Bone(HumanBodyBones.LeftLowerArm);
        Transform uaR = Bone(HumanBodyBones.RightUpperArm), laR = Bone(HumanBodyBones.RightLowerArm);
        Transform ulL = Bone(HumanBodyBones.LeftUpperLeg), llL = Bone(HumanBodyBones.LeftLowerLeg), flL = Bone(HumanBodyBones.LeftFoot);
        Transform ulR = Bone(HumanBodyBones.RightUpperLeg), llR = Bone(HumanBodyBones.RightLowerLeg), flR = Bone(HumanBodyBones.RightFoot);
        // Arm IK ends at the hand and also gets the matching shoulder bone.
        AddIk(uaL, laL, Bone(HumanBodyBones.LeftHand), 0.035f * H, 0, -1f, 0.03f * H, shL);
        AddIk(uaR, laR, Bone(HumanBodyBones.RightHand), 0.035f * H, 0, 1f, 0.03f * H, shR);
        // Legs use kind 1, a larger radius and no shoulder.
        AddIk(ulL, llL, flL, 0.045f * H, 1, -1f, 0.03f * H);
        AddIk(ulR, llR, flR, 0.045f * H, 1, 1f, 0.03f * H);
        Transform head = Bone(HumanBodyBones.Head), neck = Bone(HumanBodyBones.Neck);
        // Neck-to-head rotation handle with a 30° limit. When no neck is mapped, the head's parent
        // takes its place.
        if (head != null && neck != null) AddRot(neck, head, 30f, 0.07f * H, 0.03f * H, 1);
        else if (head != null && head.parent != null) AddRot(head.parent, head, 30f, 0.07f * H, 0.03f * H, 1);
        Transform spN = Bone(HumanBodyBones.Spine), ch = Bone(HumanBodyBones.Chest), upCh = Bone(HumanBodyBones.UpperChest);
        Transform upperChain = First(HumanBodyBones.Neck, HumanBodyBones.UpperChest, HumanBodyBones.Chest);
        // Per-segment mode adds up to three 30° handles. For example, a rig with Spine, Chest and
        // Neck but no UpperChest gets Spine→Chest and then Chest→Neck, giving n = 2.
        if (!PrefGrabWholeSpine.Value)
        {
            int n = 0;
            if (spN != null && ch != null) { AddSpineBone(spN, ch, 30f, 0.05f * H); n++; }
            if (ch != null && upCh != null) { AddSpineBone(ch, upCh, 30f, 0.05f * H); n++; }
            if (upCh != null && neck != null) { AddSpineBone(upCh, neck, 30f, 0.05f * H); n++; }
            else if (ch != null && neck != null) { AddSpineBone(ch, neck, 30f, 0.05f * H); n++; }
            else if (spN != null && neck != null) { AddSpineBone(spN, neck, 30f, 0.05f * H); n++; }
            MelonLogger.Msg($"[Clone] Spine handles: {n}");
        }
        else
        {
            // Whole-spine mode uses one 45° role-2 handle from Spine to the upper chain. AddRot
            // drops it if either end is missing.
            AddRot(spN, upperChain, 45f, 0.10f * H, 0f, 2);
        }
        // Shoulder rotation handles use role 3 and the shared shoulder limit.
        AddRot(shL, uaL, SHOULDER_LIMIT, 0.045f * H, 0.03f * H, 3);
        AddRot(shR, uaR, SHOULDER_LIMIT, 0.045f * H, 0.03f * H, 3);
        // Elbows (130°) and knees (95°) are role-4 rotation handles with zero ext.
        AddRot(uaL, laL, 130f, 0.035f * H, 0f, 4);
        AddRot(uaR, laR, 130f, 0.035f * H, 0f, 4);
        AddRot(ulL, llL, 95f, 0.05f * H, 0f, 4);
        AddRot(ulR, llR, 95f, 0.05f * H, 0f, 4);
        // The hips handle aims at Spine, else Chest, else the hips themselves.
        if (_hips != null) _handles.Add(new Handle { type = 2, a = _hips, c = First(HumanBodyBones.Spine, HumanBodyBones.Chest) ?? _hips, rad = 0.10f * H });
        var spineList = new List<Transform>();
        var spineBones = new HumanBodyBones[] { HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest };
        // Collects Spine, Chest and UpperChest in root-to-tip order, skipping missing bones and
        // any transform mapped twice. SpineCCD treats the last entry as the tip.
        for (int i = 0; i < spineBones.Length; i++) { Transform t = Bone(spineBones[i]); if (t != null && !spineList.Contains(t)) spineList.Add(t); }
        _spine = spineList.ToArray();
        // These calls append further handles after the core body handles.
        InitAnatomy();
        AddPhysBoneHandles();
        AddJawHandle();
        AddEyeHandles();
        // Spheres are built last, after every handle exists.
        if (PrefShowHandles.Value) BuildHandleSpheres();
    }

    // ---------------- eyes ----------------
    private void SetupEyes()
    {
        _leftEye = Bone(HumanBodyBones.LeftEye); _rightEye = Bone(HumanBodyBones.RightEye);
        // Fallback name search over all children, inactive ones included. A name must contain
        // "eye" plus "left" or "right", and must not contain lid, brow, lash or ball. The first
        // match fills each still-empty side, so "eyeball_left" is skipped and "LeftEye" is taken.
        if (_leftEye == null || _rightEye == null)
        {
            var named = _clone.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < named.Length; i++)
            {
                string nm = named[i].name.ToLowerInvariant();
                if (!nm.Contains("eye")) continue;
                if (nm.Contains("lid") || nm.Contains("brow") || nm.Contains("lash") || nm.Contains("ball")) continue;
                if (nm.Contains("left") && _leftEye == null) _leftEye = named[i];
                else if (nm.Contains("right") && _rightEye == null) _rightEye = named[i];
            }
        }
        // Both eyes and the head are required. Otherwise AddEyeHandles and UpdateEyes return at
        // once.
        _eyesReady = _leftEye != null && _rightEye != null && _head != null;
        if (!_eyesReady) { MelonLogger.Warning("[Clone] Eyes: eye bones not found; section inactive."); return; }
        CaptureEyesCalibration();
    }
    // Capture each bone's forward expressed in the CLONE-LOCAL frame (a direction that stays
    // constant no matter how the whole clone is moved/rotated/scaled around in the world),
    // for the head (used to derive eye baselines) and each eye.
    private void CaptureEyesCalibration()
    {
        // Needs the pivot because every rotation here is read through RotInPivot. Results are
        // keyed by instance ID so AimEye can look them up per eye.
        if (_leftEye == null || _rightEye == null || _head == null || _pivot == null) return;
        _headFwdLocal = BestLocalAxis(RotInPivot(_head), _fwdAnat);
        // The head's up axis is picked against pivot-frame up. AimEye combines it with the forward
        // axis to build the head frame.
        _headUpLocal = BestLocalAxis(RotInPivot(_head), Vector3.up);
        _eyeFwdLocal[_leftEye.GetInstanceID()] = BestLocalAxis(RotInPivot(_leftEye), _fwdAnat);
        _eyeFwdLocal[_rightEye.GetInstanceID()] = BestLocalAxis(RotInPivot(_rightEye), _fwdAnat);
        // The eye's rest orientation, expressed relative to the head bone.
        _restEyeRelHead[_leftEye.GetInstanceID()] = Quaternion.Inverse(RotInPivot(_head)) * RotInPivot(_leftEye);
        // Storing the rest pose relative to the head lets AimEye rebuild it as headRot × rel after
        // the head has turned.
        _restEyeRelHead[_rightEye.GetInstanceID()] = Quaternion.Inverse(RotInPivot(_head)) * RotInPivot(_rightEye);
    }

    // Among +/- each local X/Y/Z unit axis, pick the one best aligned with the target
    // pivot-frame direction.
    private static Vector3 BestLocalAxis(Quaternion boneRotPv, Vector3 wantPv)
    {
        // Tests six candidates in the order +X, −X, +Y, −Y, +Z, −Z. The largest dot product wins,
        // and a tie keeps the earlier one. For example, if the bone's local −Z points along
        // wantPv, that dot is 1 and −Z is returned.
        Vector3[] cand = { Vector3.right, Vector3.up, Vector3.forward };
        Vector3 best = Vector3.forward; float bd = -2f;
        foreach (var c in cand) foreach (var sgn in new float[] { 1f, -1f })
        {
            float d = Vector3.Dot(boneRotPv * (c * sgn), wantPv);
            if (d > bd) { bd = d; best = c * sgn; }
        }
        return best;
    }

    private void AddEyeHandles()
    {
        // Eye handles are type 5, with both ends on the eye bone and a radius of 0.04 × height.
        // Each is added only if its eye is enabled at build time.
        if (!_eyesReady) return;
        float r = 0.04f * _height;
        if (PrefEyesLeftEnabled.Value) _handles.Add(new Handle { type = 5, a = _leftEye, c = _leftEye, rad = r, eye = _leftEye, isLeftEye = true });
        if (PrefEyesRightEnabled.Value) _handles.Add(new Handle { type = 5, a = _rightEye, c = _rightEye, rad = r, eye = _rightEye, isLeftEye = false });
    }
    private void SetEyesBoth(EyesTargetSource src)
    {
        // Aims both eyes at one source with linked, continuous following. It sets the weight to
        // full and clears the limp and frozen flags so UpdateEyes aims on its next call, then
        // saves and refreshes the menu.
        PrefEyesMode.Value = (int)EyesMode.Target;
        PrefEyesLeftTarget.Value = (int)src;
        PrefEyesRightTarget.Value = (int)src;
        PrefEyesLinkTargets.Value = true;
        PrefEyesFollowAlways.Value = true;
        _eyeWeight = 1f; _eyesLimpActive = false; _eyeFrozenActive = false;
        _cat.SaveToFile(false); RefreshMenuValues(); MelonLogger.Msg($"[Clone] Eyes: BOTH -> {src}");
    }
    private void SetEyeSingle(bool leftEye, EyesTargetSource src)
    {
        PrefEyesMode.Value = (int)EyesMode.Target;
        if (leftEye) PrefEyesLeftTarget.Value = (int)src; else PrefEyesRightTarget.Value = (int)src;
        // A target for one eye unlinks the eyes ("Both" links them again), so the other eye keeps
        // its own target.
        PrefEyesLinkTargets.Value = false;
        PrefEyesFollowAlways.Value = true;
        _eyeWeight = 1f; _eyesLimpActive = false; _eyeFrozenActive = false;
        _cat.SaveToFile(false); RefreshMenuValues(); MelonLogger.Msg($"[Clone] {(leftEye ? "Left" : "Right")} eye -> {src}");
    }
    private void StopEyes()
    {
        // With spring return, the weight starts at 1 so UpdateEyes fades the eyes back to rest.
        // Without it, the eye bones' edited, held and velocity state is cleared and the limp flag
        // makes UpdateEyes stop touching them.
        PrefEyesMode.Value = (int)EyesMode.Off; _eyeFrozenActive = false;
        if (PrefEyesSpringReturn.Value) { _eyeWeight = 1f; _eyesLimpActive = false; }
        else { ClearEyesEdited(); _eyesLimpActive = true; }
        _cat.SaveToFile(false); RefreshMenuValues(); MelonLogger.Msg("[Clone] Eyes stopped.");
    }
    private void ToggleLookAtMe()
    {
        // Toggles between off and both eyes on the player's head.
        if ((EyesMode)PrefEyesMode.Value != EyesMode.Off) StopEyes(); else SetEyesBoth(EyesTargetSource.PlayerHead);
    }
    private void OnEyesModeChanged()
    {
        // Applies the same state changes as StopEyes and the Set methods, but without saving or
        // refreshing the menu.
        EyesMode m = (EyesMode)PrefEyesMode.Value;
        if (m == EyesMode.Off)
        {
            if (PrefEyesSpringReturn.Value) { _eyesLimpActive = false; _eyeWeight = 1f; }
            else { _eyesLimpActive = true; ClearEyesEdited(); }
        }
        else { _eyeWeight = 1f; _eyesLimpActive = false; _eyeFrozenActive = false; }
    }
    private void OnLeftEyeTargetChanged() { _cat.SaveToFile(false); }
    private void OnRightEyeTargetChanged() { _cat.SaveToFile(false); }
    /// <summary>
    /// Aim-once mode turns following off and clears the frozen flag. UpdateEyes aims until the
    /// weight is full and then freezes.
    /// </summary>
    private void LookNowOnce() { PrefEyesMode.Value = (int)EyesMode.Target; PrefEyesFollowAlways.Value = false; _eyeWeight = 1f; _eyesLimpActive = false; _eyeFrozenActive = false; _cat.SaveToFile(false); RefreshMenuValues(); MelonLogger.Msg("[Clone] Look Now: aim once, then hold."); }

    private Vector3 GetEyeTargetForSource(EyesTargetSource src)
    {
        // An exception, or a source whose transform is missing, falls through to the default: two
        // units ahead of the head, or world forward with no head.
        try
        {
            switch (src)
            {
                case EyesTargetSource.PlayerHead:
                    if (Player.RigManager != null) return Player.RigManager.physicsRig.m_head.position;
                    break;
                case EyesTargetSource.PlayerLeftHand:
                    Transform pl = HandT(true); if (pl != null) return pl.position;
                    break;
                case EyesTargetSource.PlayerRightHand:
                    Transform pr = HandT(false); if (pr != null) return pr.position;
                    break;
                case EyesTargetSource.CloneLeftHand:
                    Transform cl = Bone(HumanBodyBones.LeftHand); if (cl != null) return cl.position;
                    break;
                case EyesTargetSource.CloneRightHand:
                    Transform crh = Bone(HumanBodyBones.RightHand); if (crh != null) return crh.position;
                    break;
            }
        }
        catch {}
        return _head != null ? _head.position + _head.forward * 2f : Vector3.forward;
    }
    private Vector3 GetEyeTargetWorld(bool left)
    {
        // Linked targets make both eyes use the left eye's source.
        int s = PrefEyesLinkTargets.Value ? PrefEyesLeftTarget.Value : (left ? PrefEyesLeftTarget.Value : PrefEyesRightTarget.Value);
        return GetEyeTargetForSource((EyesTargetSource)s);
    }

    private void UpdateEyes(float dt)
    {
        if (!_eyesReady) return;
        EyesMode m = (EyesMode)PrefEyesMode.Value;
        // In off mode, limp or no spring return leaves the eyes alone. Otherwise the weight falls
        // at 4 per second, 1 to 0 in 0.25 s, and aiming continues with the shrinking weight until
        // it hits zero.
        if (m == EyesMode.Off)
        {
            if (_eyesLimpActive) return;
            if (!PrefEyesSpringReturn.Value) return;
            _eyeWeight = Mathf.MoveTowards(_eyeWeight, 0f, dt * 4f);
            if (_eyeWeight <= 0f) return;
        }
        else _eyeWeight = Mathf.MoveTowards(_eyeWeight, 1f, dt * 4f);
        // Near-zero frame times skip aiming once the weight has been updated.
        if (dt < 0.00001f) return;
        // In aim-once mode each frame lands on its goal, and once the weight is full the eyes hold
        // where they are until the mode or follow setting resets _eyeFrozenActive.
        if (m != EyesMode.Off && !PrefEyesFollowAlways.Value && _eyeFrozenActive) return;
        bool el = PrefEyesLeftEnabled.Value, er = PrefEyesRightEnabled.Value;
        if (!el && !er) return;
        Vector3 tl = GetEyeTargetWorld(true), tr = GetEyeTargetWorld(false);
        // Convergence off becomes 0, which AimEye turns into pushing the target out to at least 2
        // units.
        float convInt = PrefEyesConvergence.Value ? 1f : 0f;
        bool once = m != EyesMode.Off && !PrefEyesFollowAlways.Value;
        if (el) AimEye(_leftEye, tl, _eyeWeight, dt, convInt, once);
        if (er) AimEye(_rightEye, tr, _eyeWeight, dt, convInt, once);
        // Freezing waits until the weight is full, so aim-once eyes keep landing on a goal that
        // grows toward full strength until then.
        if (once && _eyeWeight >= 1f) _eyeFrozenActive = true;
    }
    private void ClearEyesEdited()
    {
        // _idx maps instance IDs to slots in the per-bone arrays. Only slots above 0 and inside
        // _edited are touched.
        if (_idx == null || _baseLr == null) return;
        int i;
        if (_leftEye != null && _idx.TryGetValue(_leftEye.GetInstanceID(), out i) && i > 0 && i < _edited.Length) { _edited[i] = false; _held[i] = false; _vel[i] = Vector3.zero; }
        if (_rightEye != null && _idx.TryGetValue(_rightEye.GetInstanceID(), out i) && i > 0 && i < _edited.Length) { _edited[i] = false; _held[i] = false; _vel[i] = Vector3.zero; }
    }
    private void ResetEyes()
    {
        if (_leftEye == null || _rightEye == null || _idx == null || _baseLr == null) { MelonLogger.Warning("[Clone] Eyes not ready."); return; }
        int i;
        // Restores each eye's base local rotation and clears its edit state.
        if (_idx.TryGetValue(_leftEye.GetInstanceID(), out i) && i > 0 && i < _baseLr.Length) { _leftEye.localRotation = _baseLr[i]; _edited[i] = false; _held[i] = false; _vel[i] = Vector3.zero; }
        if (_idx.TryGetValue(_rightEye.GetInstanceID(), out i) && i > 0 && i < _baseLr.Length) { _rightEye.localRotation = _baseLr[i]; _edited[i] = false; _held[i] = false; _vel[i] = Vector3.zero; }
        // A weight of 0 means any active mode fades back in from rest.
        _eyeWeight = 0f; _eyesLimpActive = false; _eyeFrozenActive = false;
        MelonLogger.Msg("[Clone] Eyes reset to rest.");
    }
    private void AimEye(Transform eye, Vector3 targetW, float weightIn, float dt, float convergence, bool once = false)
    {
        if (eye == null || _head == null || _pivot == null) return;
        Transform pv = _pivot.transform;
        // Head assist turns the neck partway toward the target: assist = clamp01(pref) × 0.5, so
        // pref 1 at full weight slerps halfway. The neck is then clamped to 50°. This runs on
        // every AimEye call, once per enabled eye.
        if (PrefEyesHeadAssist.Value > 0f)
        {
            Transform neck = Bone(HumanBodyBones.Neck);
            if (neck != null)
            {
                Vector3 neckP = pv.InverseTransformPoint(neck.position);
                Vector3 headP = pv.InverseTransformPoint(_head.position);
                Vector3 tgtP = pv.InverseTransformPoint(targetW);
                Vector3 toHead = headP - neckP, toTarget = tgtP - neckP;
                if (toHead.sqrMagnitude > 1e-6f && toTarget.sqrMagnitude > 1e-6f)
                {
                    float assist = Mathf.Clamp01(PrefEyesHeadAssist.Value) * 0.5f;
                    Quaternion step = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(toHead, toTarget), assist * weightIn);
                    SetRotInPivot(neck, step * RotInPivot(neck));
                    ClampToLimit(neck, 50f);
                    MarkEdited(neck, true);
                }
            }
        }
        // Builds the head frame from the calibrated axes, with right = up × forward.
        Quaternion headRot = RotInPivot(_head);
        Vector3 fwd = headRot * _headFwdLocal;
        Vector3 up = headRot * _headUpLocal;
        Vector3 right = Vector3.Cross(up, fwd).normalized;
        Vector3 eyeP = pv.InverseTransformPoint(eye.position);
        Vector3 toT = pv.InverseTransformPoint(targetW) - eyeP;
        // Without convergence, the target is pushed out along the same direction to at least 2
        // units, so a point 0.5 away is treated as 2 away and the eye directions become nearly
        // parallel.
        if (convergence < 0.5f) toT = toT.normalized * Mathf.Max(toT.magnitude, 2f);
        float dist = Mathf.Max(toT.magnitude, 0.35f);
        // A target at the eye's own position gives no direction and leaves the eye unchanged.
        if (toT.sqrMagnitude < 1e-8f) return;
        Vector3 dir = toT.normalized;
        Vector3 aimP = eyeP + dir * dist;
        dir = (aimP - eyeP).normalized;
        float dRight = Vector3.Dot(dir, right), dUp = Vector3.Dot(dir, up), dFwd = Vector3.Dot(dir, fwd);
        // Yaw comes from the right and forward parts, pitch from the up part. For example, dRight
        // 0.5, dFwd 0.866 and dUp 0 give yaw 30° and pitch 0°.
        float yaw = Mathf.Atan2(dRight, dFwd) * Mathf.Rad2Deg;
        float pitch = Mathf.Asin(Mathf.Clamp(dUp, -1f, 1f)) * Mathf.Rad2Deg;
        float off = Vector3.Angle(dir, fwd);
        // The weight fades smoothly to zero as the target moves behind the head. At BehindCutoff
        // degrees off forward it is still full, and at BehindCutoff + 40 it is zero. So
        // the eyes return to rest instead of snapping around.
        float w = weightIn * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(PrefEyesBehindCutoff.Value, PrefEyesBehindCutoff.Value + 40f, off)));
        // Yaw is symmetric, while pitch has separate down and up limits.
        yaw = Mathf.Clamp(yaw, -PrefEyesYawLimit.Value, PrefEyesYawLimit.Value);
        pitch = Mathf.Clamp(pitch, -PrefEyesPitchDown.Value, PrefEyesPitchUp.Value);
        // Turns the clamped angles back into a direction in the head frame.
        Vector3 aimDir = Quaternion.AngleAxis(yaw, up) * Quaternion.AngleAxis(-pitch, right) * fwd;
        int id = eye.GetInstanceID();
        // Missing calibration falls back to local forward and identity.
        Vector3 eyeFwd; if (!_eyeFwdLocal.TryGetValue(id, out eyeFwd)) eyeFwd = Vector3.forward;
        Quaternion rel; if (!_restEyeRelHead.TryGetValue(id, out rel)) rel = Quaternion.identity;
        Quaternion rest = headRot * rel;
        // aimed is the smallest rotation carrying the eye's rest forward onto aimDir, applied on
        // top of rest. With w = 0, goal is exactly the rest pose relative to the current head.
        Quaternion aimed = Quaternion.FromToRotation(rest * eyeFwd, aimDir) * rest;
        Quaternion goal = Quaternion.Slerp(rest, aimed, w);
        // This is frame-rate independent smoothing. At 60 fps dt≈0.0167, so k≈1−e^−0.3≈0.26 of the
        // remaining gap is closed each frame. Aiming once closes all of it, as the eyes hold next.
        float k = once ? 1f : 1f - Mathf.Exp(-18f * dt);
        SetRotInPivot(eye, Quaternion.Slerp(RotInPivot(eye), goal, k));
        MarkEdited(eye, true);
    }

    // ---------------- handle spheres ----------------
    private void BuildHandleSpheres()
    {
        // Old spheres are destroyed first, and nothing is built without a pivot.
        ClearHandleSpheres();
        if (_pivot == null) return;
        for (int i = 0; i < _handles.Count; i++)
        {
            Handle h = _handles[i];
            if (h.a == null) continue;
            GameObject s = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            s.name = "CloneHandle_" + i;
            // The diameter is 1.4 × the handle radius, at least 0.02, so a radius of 0.063 gives
            // 0.088.
            s.transform.localScale = Vector3.one * Mathf.Max(h.rad * 1.4f, 0.02f);
            Renderer r = s.GetComponent<Renderer>();
            if (r != null) r.material.color = new Color(1f, 0.4f, 0.8f, 0.4f);
            // The primitive's collider is removed so the marker cannot collide with anything.
            try { UnityEngine.Object.Destroy(s.GetComponent<Collider>()); } catch {}
            _handleSpheres.Add(s);
        }
    }
    private void ClearHandleSpheres()
    {
        for (int i = 0; i < _handleSpheres.Count; i++) if (_handleSpheres[i] != null) UnityEngine.Object.Destroy(_handleSpheres[i]);
        _handleSpheres.Clear();
    }
    private void UpdateHandleSpheres()
    {
        if (!PrefShowHandles.Value || _handleSpheres.Count == 0) return;
        // Sphere i always follows handle i, and the loop stops at the shorter list.
        for (int i = 0; i < _handleSpheres.Count && i < _handles.Count; i++)
        {
            GameObject s = _handleSpheres[i];
            Handle h = _handles[i];
            if (s == null || h == null) continue;
            try
            {
                Vector3 p0, p1;
                HandleSeg(h, out p0, out p1);
                // Each sphere sits at the midpoint of its handle's segment from HandleSeg.
                s.transform.position = (p0 + p1) * 0.5f;
            }
            catch {}
        }
    }

    // ---------------- spine ----------------
    private void SpineCCD(Vector3 targetW, float dt, int iters = 5)
    {
        // Cyclic coordinate descent: each pass walks from tip to root and rotates each bone
        // halfway toward lining the tip up with the target. The lean allowance LEAN_TOTAL is split
        // evenly, so three spine bones each get a third.
        if (_spine == null || _spine.Length == 0 || _pivot == null) return;
        Transform pv = _pivot.transform;
        Transform tip = _spine[_spine.Length - 1];
        float perBone = LEAN_TOTAL / _spine.Length;
        for (int it = 0; it < iters; it++)
        {
            for (int i = _spine.Length - 1; i >= 0; i--)
            {
                Transform j = _spine[i];
                Vector3 jp = pv.InverseTransformPoint(j.position);
                Vector3 toTip = pv.InverseTransformPoint(tip.position) - jp;
                Vector3 toTarget = pv.InverseTransformPoint(targetW) - jp;
                // For the tip itself toTip is zero, so only the bones below it rotate.
                if (toTip.sqrMagnitude < 1e-8f || toTarget.sqrMagnitude < 1e-8f) continue;
                Quaternion step = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(toTip, toTarget), 0.5f);
                Quaternion prev = j.localRotation;
                SetRotInPivot(j, step * RotInPivot(j));
                ClampToLimit(j, perBone);
                // The local rotation from before the change feeds TrackVel's velocity estimate.
                TrackVel(j, prev, dt);
                MarkEdited(j, true);
            }
        }
    }

    // ---------------- jaw ----------------
    private void CaptureJawCommandRestFromCurrentPose()
    {
        // Runs only after the rest has been captured and only once, until the synced flag is
        // cleared elsewhere.
        if (!_jawRestCaptured || _jawRestSynced) return;
        if (_jawBone != null) _jawRestLocalRotation = _jawBone.localRotation;
        for (int i = 0; i < _handles.Count; i++)
        {
            Handle h = _handles[i];
            // Only the first jaw handle (type 4) with a valid renderer and blend index is read.
            // Its current weight becomes the shared rest weight.
            if (h.type != 4 || h.jawBlendRenderer == null || h.jawBlendIndex < 0) continue;
            _jawRestBlendWeight = h.jawBlendRenderer.GetBlendShapeWeight(h.jawBlendIndex);
            h.jawBlendRestWeight = _jawRestBlendWeight;
            break;
        }
        _jawRestSynced = true;
    }
    private bool HasJawCommandTarget()
    {
        // True for a bone-driven jaw with a captured rest, or for any usable blendshape jaw
        // handle.
        if (_jawBone != null && _jawRestCaptured) return true;
        for (int i = 0; i < _handles.Count; i++)
        {
            Handle h = _handles[i];
            if (h.type == 4 && h.jawBlendRenderer != null && h.jawBlendIndex >= 0) return true;
        }
        return false;
    }
    private void RecomputeJawHinge()
    {
        // The default hinge is set first, so any early return leaves local X as the hinge.
        _jawHingeLocal = Vector3.right;
        if (_jawBone == null || _head == null || _pivot == null) return;
        // The side axis is up × anatomical forward, so forward (0,0,1) gives (1,0,0). If forward
        // is parallel to up, local X is used instead.
        Vector3 side = Vector3.Cross(Vector3.up, _fwdAnat);
        if (side.sqrMagnitude < 1e-6f) side = Vector3.right; else side.Normalize();
        Transform par = _jawBone.parent;
        Quaternion parRot = par != null ? RotInPivot(par) : Quaternion.identity;
        // Rotates the side axis into the jaw parent's frame so it can serve as the jaw's local
        // hinge.
        Vector3 local = Quaternion.Inverse(parRot) * side;
        if (local.sqrMagnitude < 1e-6f) local = Vector3.right;
        _jawHingeLocal = local.normalized;
    }
}
