using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Il2CppSLZ.Marrow;
using Il2CppInterop.Runtime;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;

namespace CloneMod;

public partial class CloneMod : MelonMod
{
    private void DespawnInternal()
    {
        ClearHereLabel();
        // Any pending hold-to-toggle is cancelled.
        _cdActive = false; _cdAction = null; // cancel any pending hold-to-toggle
        // Drop any grab overrides keyed on the clone's transforms before they are destroyed.
        if (_clone != null)
        {
            try
            {
                Transform[] all = _clone.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] == null) continue;
                    int id = all[i].GetInstanceID();
                    _physGrabOverride.Remove(id);
                    _physGrabOverrideActive.Remove(id);
                }
            }
            catch { }
        }
        ClearHandleSpheres();
        RemoveBodyColliders();
        RestoreFrozenPhysTuning();
        try
        {
            if (_clone != null) UnityEngine.Object.Destroy(_clone);
            if (_pivot != null) UnityEngine.Object.Destroy(_pivot);
            for (int i = 0; i < _parts.Count; i++)
                if (_parts[i].go != null) UnityEngine.Object.Destroy(_parts[i].go);
            // Each destroy is grouped in one try, so a failure still lets the state reset below
            // run.
            DestroyRag();
        }
        catch { }
        _parts.Clear(); _handles.Clear(); _bsSrc.Clear(); _bsDst.Clear(); _dbones.Clear();
        _physicsRestPose.Clear(); _physicsLivePairs.Clear(); _physicsLivePairIds.Clear();
        if (_clone != null)
        {
            try
            {
                Transform[] all = _clone.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] == null) continue;
                    int id = all[i].GetInstanceID();
                    _physGrabOverride.Remove(id);
                    _physGrabOverrideActive.Remove(id);
                }
            }
            catch { }
        }
        _cloneDboneIds.Clear(); _physSkipIds.Clear();
        _ragCols.Clear(); _pins.Clear();
        // The pelvis pin preference is cleared too, so a new spawn does not start pinned to the
        // old clone's position.
        _pelvisPinValid = false; if (PrefPelvisPinned != null) PrefPelvisPinned.Value = false;
        _pinPos = Vector3.zero; _pinHips = Vector3.zero; _pinRot = Quaternion.identity;
        ClearAllGrabs(false);
        _clone = null; _pivot = null; _srcGO = null; _srcT = null; _cloneT = null; _bones = null; _spine = null;
        _hips = null; _head = null; _baseLr = null; _edited = null; _held = null; _vel = null; _idx = null; _skip = null; _noPos = null;
        _frozen = false; _colOn = false; _colGrace = false; _pulled = false; _pivVel = Vector3.zero;
        _ragdolled = false; _ragLp = null; _ragLr = null;
        _jawBone = null; _jawRestLocalRotation = Quaternion.identity; _jawHingeLocal = Vector3.right;
        _jawRestBlendWeight = 0f; _jawRestCaptured = false; _jawRestSynced = false; _jawCommandActive = false; _jawCommandOpen = false;
        _leftEye = null; _rightEye = null; _eyesReady = false; _eyeFwdLocal.Clear();
        _restEyeRelHead.Clear();
        _eyeWeight = 0f; _eyesLimpActive = false; _eyeFrozenActive = false;
        // -1 forces the next collider pass to treat the count as changed.
        _lastColliderCount = -1; _spawnPending = false;
    }

    private static Vector3 FlatHeading(Vector3 v, Vector3 fb)
    {
        v.y = 0f;
        // A near-vertical vector has no usable horizontal direction (squared length under 0.0001),
        // so the fallback is returned instead of normalizing a tiny vector.
        return v.sqrMagnitude < 0.0001f ? fb : v.normalized;
    }

    private static Vector3 HeadForward()
    {
        try
        {
            if (Player.RigManager != null)
                return Player.RigManager.physicsRig.m_head.forward;
        }
        catch { }
        return Vector3.forward;
    }

    private void PlaceHere()
    {
        if (_clone == null || _srcT == null) return;
        _anchorPos     = _srcT[0].position;    // hip pivot - clone hip will sit here
        // The flattened head forward is preferred. The hip forward serves as a fallback, and world
        // forward is the last resort when both point straight up or down.
        _anchorHeading = FlatHeading(HeadForward(), FlatHeading(_srcT[0].forward, Vector3.forward));
    }

    private void SetPivot(Vector3 pos, Quaternion rot, bool flip)
    {
        // While frozen the pivot belongs to the pose editor and pelvis pin. Writing the live
        // placement here would override them every frame.
        if (_frozen) return;   // frozen clone: nothing moves it, don't fight SetPositionAndRotation each frame
        var t = _pivot.transform;
        Vector3 sc = flip ? new Vector3(-1f, 1f, 1f) : Vector3.one;
        // Setting the transform when nothing changed is skipped. The scale sign is read before it
        // is overwritten so a mirror toggle can be detected.
        if (t.localScale == sc && t.localPosition == pos && t.localRotation == rot) return;
        float oldSign = Mathf.Sign(t.localScale.x);
        t.SetPositionAndRotation(pos, rot);
        t.localScale = sc;
        float newSign = Mathf.Sign(sc.x);
        // Flipping between mirrored and normal reflects the whole hierarchy. PhysBone particles
        // still hold pre-flip positions and must be reset.
        if (oldSign != newSign) ResetClonePhysicsParticles();
    }

    private void ApplyLive()
    {
        Transform s = _srcT[0], c = _cloneT[0];
        Vector3 sPos = s.position; Quaternion sRot = s.rotation;

        // Distance is clamped to at least 0.1 so the clone cannot overlap the player at zero or a
        // negative setting.
        float d = Mathf.Max(0.1f, PrefDist.Value);
        Vector3 heading = Quaternion.AngleAxis(PrefAngle.Value, Vector3.up) * _anchorHeading;

        Vector3 lp; Quaternion lr;
        if (PrefMirror.Value)
        {
            // In mirror mode the pivot sits halfway between the anchor and the clone's spot
            // (distance d). Its rotation faces sideways, so the negative X scale reflects across
            // the plane through that midpoint. For d = 2, the mirror plane is 1 m out along the
            // heading.
            Vector3 m = _anchorPos + heading * (d * 0.5f);
            Quaternion mr = Quaternion.LookRotation(Vector3.Cross(heading, Vector3.up), Vector3.up);
            Quaternion inv = Quaternion.Inverse(mr);
            SetPivot(m, mr, true);
            // The source hip pose is expressed in the mirror pivot's local space. The pivot's
            // flipped scale then produces the reflected world pose.
            lp = inv * (sPos - m); lr = inv * sRot;
        }
        else
        {
            SetPivot(heading * d, Quaternion.identity, false);
            lp = sPos; lr = sRot;
        }
        c.localPosition = lp; c.localRotation = lr;
        // lossyScale is copied so the clone matches the avatar's world size even when the source
        // hierarchy is scaled.
        c.localScale = s.lossyScale;

        // While the eyes aim, UpdateEyes owns the eye bones: its smoothing goes on from the eye's
        // rotation of the frame before, so copying the player's eyes over it would hold them short.
        bool eyesAim = (EyesMode)PrefEyesMode.Value != EyesMode.Off;
        for (int i = 1; i < _cloneT.Length; i++)
        {
            if (_skip[i]) continue;
            Transform cl = _cloneT[i];
            if (eyesAim && (cl == _leftEye || cl == _rightEye)) continue;
            if (!_noPos[i]) cl.localPosition = _srcT[i].localPosition;
            cl.localRotation = _srcT[i].localRotation;
        }
        for (int i = 0; i < _bsSrc.Count; i++)
        {
            var src = _bsSrc[i]; var dst = _bsDst[i];
            if (src == null || dst == null) continue;
            // Weights are copied by index up to the destination's count. This relies on the
            // clone's mesh sharing the source's blendshape layout.
            int n = dst.sharedMesh.blendShapeCount;
            for (int k = 0; k < n; k++) dst.SetBlendShapeWeight(k, src.GetBlendShapeWeight(k));
        }
        // No jaw command running: the live pose becomes the jaw's rest.
        if (!_jawCommandActive) CaptureJawCommandRestFromCurrentPose();
    }

    public override void OnLateUpdate()
    {
        if (_isWorker)
        {
            OnLateUpdateInternal();
            return;
        }

        EnsureCloneSlots();
        ResolveInteractionWorker();

        for (int i = 0; i < _clones.Count; i++)
        {
            var rt = _clones[i] != null ? _clones[i].Runtime : null;
            if (rt != null) rt.OnLateUpdateInternal();
        }
    }

    private void OnLateUpdateInternal()
    {
        if (_clone == null) { ClearHereLabel(); return; }
        UpdateHereLabel();
        try
        {
            // Shortly after spawning, periodically re-mark the PhysBone particle
            // transforms and protect their rest pose until the setup is stable.
            if (_dbones != null && _dbones.Count > 0)
            {
                // The startup window is the first 180 frames after spawn. Resampling stops early
                // once the skip set has been stable for two frames.
                bool needsStartupWarm = Time.frameCount - _spawnFrame < 180;
                bool sampleStable = _physSkipStableFrames >= 2;
                bool restoreSample = needsStartupWarm && Time.frameCount % 10 == 0 && !sampleStable;
                if (restoreSample)
                {
                    MarkPhysicsParticleTransformsSkipped();
                    ProtectPhysicsRestTransformsFromLivePose();
                }
            }
            // Only the interaction owner may push controller input.
            bool interactionOwner = _manager == null || (_manager._interactionWorker != null ? _manager._interactionWorker : _manager.ActiveWorker) == this;

            if (_ragdolled)
            {
                // Player collisions are ignored for a short grace time after ragdolling, then the
                // ignore set is refreshed once when it expires.
                if (_ragGrace && Time.time >= _ragGraceUntil) { _ragGrace = false; RefreshPlayerIgnore(); }
                DriveRagdoll();
                if (interactionOwner)
                {
                    if (PrefRagdollGrab.Value) UpdateRagdollGrabToggle();
                    else UpdateRagdollGrab();   // hold-style (Unragdoll while holding) inside
                    if (PrefTouchUnragdoll.Value) UpdateTouchUnragdoll();
                }
                UpdateEyes(Time.deltaTime);   // eyes keep updating while ragdolled, independent of ragdoll grab
                // Ragdoll drives the bones itself, so the live, edit, collider and jaw steps below
                // are skipped.
                return;
            }

            if (!_frozen)
            {
                // The clone copies a specific avatar instance. If the player switched or lost
                // their avatar, the clone despawns rather than reading destroyed transforms.
                if (_srcGO == null || Player.Avatar == null || Player.Avatar.gameObject != _srcGO) { Despawn(); return; }
                ApplyLive();                  // full copy: clone sees the real player
            }
            else if (interactionOwner) UpdatePoseEdit(true);
            else if (_frozen) UpdatePoseEdit(false);
            else if (PelvisPinActive) SpringPivot(Time.deltaTime);

            UpdateEyes(Time.deltaTime);
            // The jaw command runs after ApplyLive, so the command wins jaw control.
            ApplyJawCommand();                // after ApplyLive: the command wins jaw control
            UpdateColliders();
            RestoreUnusedArmScales();
            UpdateHandleSpheres();
            if (PrefPlayerCollidersAffectClone.Value && Time.unscaledTime >= _colliderRescanAt)
            {
                // The collider rescan is throttled to once per second of unscaled time, so it
                // still runs while the game is paused or slowed.
                _colliderRescanAt = Time.unscaledTime + 1f;
                RescanColliders(false);
            }
        }
        catch (Exception e) { MelonLogger.Warning("OnLateUpdate:" + e.Message); }
    }

    private void LogPhysicsDebugOnce()
    {
    }

    // ---------- pelvis pin ----------

    private bool PelvisPinActive
    {
        get { return PrefPelvisPinned != null && PrefPelvisPinned.Value && _pelvisPinValid && _pivot != null; }
    }

    private void SetPelvisPin(bool pinned)
    {
        // Called on the manager, the request is forwarded to the active worker. Only workers hold
        // clone state.
        if (!_isWorker) { RunActive(w => w.SetPelvisPin(pinned), false); return; }
        if (!pinned)
        {
            if (PrefPelvisPinned != null) PrefPelvisPinned.Value = false;
            _pelvisPinValid = false;
            _pivVel = Vector3.zero;   // old captured velocities won't carry into the next pin
            if (_pivot != null) SyncRest();
            return;
        }
        // Pinning is allowed only on a frozen clone, because live mode moves the pivot every
        // frame.
        if (_clone == null || !_frozen || _pivot == null)
        {
            if (PrefPelvisPinned != null) PrefPelvisPinned.Value = false;
            _pelvisPinValid = false;
            // The menu toggle has already flipped on, so the menu is refreshed to show the pin
            // still off.
            RefreshMenuValues();
            Notify("Freeze first");
            return;
        }
        PrefPelvisPinned.Value = true;
        CapturePelvisPin();
        Notify("Pelvis pinned");
    }

    private void CapturePelvisPin()
    {
        if (_pivot == null) { _pelvisPinValid = false; return; }
        var t = _pivot.transform;
        _pinPos = t.position;
        _pinRot = t.rotation;
        _pinHips = _hips != null ? _hips.position : t.position;
        _pelvisPinValid = true;
        _pivVel = Vector3.zero;
    }

    private void ClearPelvisPin()
    {
        _pelvisPinValid = false;
        if (PrefPelvisPinned != null) PrefPelvisPinned.Value = false;
        _pivVel = Vector3.zero;
    }

    // ---------- freeze ----------

    // Stop the clone right now wherever it is: take the current pose as rest,
    // drop out of live copying, keep full bonemenu control.
    private void FreezeNow()
    {
        if (_clone == null || _frozen) return;
        // Unragdolling first lets the freeze bake the live pose.
        if (_ragdolled) UnragdollClone();          // come back from ragdoll first so the freeze bakes the live pose
        if (PrefResetPhysicsOnFreeze.Value)
        {
            // Put authored PhysBone bones and their particles back together
            // before the rest pose is captured.
            RestorePhysicsAuthoredRest();
            ResetClonePhysicsParticles();
        }
        // Every bone, root included, gets its current rotation as rest, and any edit, hold or
        // velocity state from earlier is dropped.
        for (int i = 0; i < _cloneT.Length; i++)
        {
            _baseLr[i] = _cloneT[i].localRotation; _edited[i] = false; _held[i] = false; _vel[i] = Vector3.zero;
        }
        SyncRest();                                // freeze exactly where it stands
        _pivVel = Vector3.zero;
        InitAnatomy();
        ClearAllGrabs(false);                      // unfrozen limb/body grips must not fight edits
        CaptureJawCommandRestFromCurrentPose();

        // This is set before the captures that follow, which may depend on the clone being frozen.
        _frozen = true;
        CaptureJawBlendshapeRest();
        CaptureGroundAnchors();
        ApplyFrozenPhysTuning();
        CaptureEyesCalibration();
        RecomputeJawHinge();
        ApplyPhysState();
        MelonLogger.Msg("Clone frozen.");
    }

    // Let go: back to live copying.
    private void Unfreeze()
    {
        if (_clone == null || !_frozen) return;
        ClearPelvisPin();
        RefreshMenuValues();
        if (_ragdolled) UnragdollClone();
        // Live copying needs the same avatar the clone was built from. On a mismatch the clone
        // stays frozen and this returns early.
        if (_srcGO == null || Player.Avatar == null || Player.Avatar.gameObject != _srcGO)
        { MelonLogger.Warning("Avatar changed."); return; }
        RestoreFrozenPhysTuning();
        RestorePhysicsAuthoredRest();
        ResetClonePhysicsParticles();
        ClearAllGrabs(false);                       // live mode: every body/limb grab is cancelled
        // The root is left out here. ApplyLive rewrites it from the player every frame.
        for (int i = 1; i < _cloneT.Length; i++)
        {
            _edited[i] = false; _held[i] = false; _vel[i] = Vector3.zero;
        }
        for (int i = 0; i < _handles.Count; i++) { _handles[i].anchorSet = false; _handles[i].gInit = false; _handles[i].restValid = false; }
        _pivVel = Vector3.zero;
        _frozen = false;
        ApplyPhysState();
    }

    // Capture each jaw handle's current blendshape weight as the rest position;
    // no-op for other handles and handles without a blendshape.
    private void CaptureJawBlendshapeRest()
    {
        for (int i = 0; i < _handles.Count; i++)
        {
            var hh = _handles[i];
            // Type 4 marks jaw handles. A negative blend index means the handle has no blendshape.
            if (hh.type != 4 || hh.jawBlendRenderer == null || hh.jawBlendIndex < 0) continue;
            hh.jawBlendRestWeight = hh.jawBlendRenderer.GetBlendShapeWeight(hh.jawBlendIndex);
            hh.jawBlendEdited = false;
            hh.jawBlendHeld = false;
        }
    }

    // ---------- pose save / load / undo / redo (.pose files) ----------
    // Bone keys are hierarchy paths relative to the clone root.
    // Undo/Redo live entirely in RAM (newest = end of the list).
    // CommitPose: fold the current (just loaded) pose in as the new rest so
    // per-bone edit trackers don't hold the previous pose.
    private void CommitPose()
    {
        if (_clone == null || !_frozen || _cloneT == null) return;
        for (int i = 0; i < _cloneT.Length; i++)
        {
            _baseLr[i] = _cloneT[i].localRotation;
            _edited[i] = false; _held[i] = false; _vel[i] = Vector3.zero;
        }
        SyncRest();
        _pivVel = Vector3.zero;
        // Refresh jaw blendshape rest from the just-loaded pose.
        CaptureJawBlendshapeRest();
        CaptureGroundAnchors();
        CaptureEyesCalibration();
        RecomputeJawHinge();
        MelonLogger.Msg("Pose saved as rest.");
    }

    // The rest = where the pivot sits right now.
    private void SyncRest()
    {
        if (_pivot == null) return;
        var t = _pivot.transform;
        _restPos = t.position; _restRot = t.rotation;
        // With no hips bone, the pivot position doubles as the hip rest, so pin and ground logic
        // still have a reference point.
        _restHips = _hips != null ? _hips.position : t.position;
    }

    private static void Notify(string msg)
    {
        MelonLogger.Msg("[Pose] " + msg);
        try { Notifier.Send(new Notification { Title = "CloneMod", Message = msg, PopupLength = 2f, ShowTitleOnPopup = true }); } catch { }
    }

    private string SerializeClonePose()
    {
        if (_clone == null || _cloneT == null || _pivot == null) return null;
        try
        {
            // This maps bone instance IDs to their index in _bones. Only the first index is kept
            // if a transform appears twice. Bones without a handle are written with -1.
            var handleIdx = new Dictionary<int, int>();
            if (_bones != null)
                for (int i = 0; i < _bones.Length; i++)
                    if (_bones[i] != null && !handleIdx.ContainsKey(_bones[i].GetInstanceID()))
                        handleIdx[_bones[i].GetInstanceID()] = i;

            var pivotT = _pivot.transform;
            var sb = new StringBuilder();
            sb.AppendLine("CLONEPOSE\t1");
            sb.AppendLine("avatar\t" + AvatarName());
            sb.AppendLine("height\t" + FormatFloat(_height));
            sb.AppendLine("time\t" + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            // The pivot is mirrored by a negative X scale (see SetPivot), so the sign of
            // localScale.x records the flip.
            int flip = pivotT.localScale.x < 0f ? 1 : 0;
            sb.AppendLine("flip\t" + flip);
            Vector3 pp = pivotT.position;
            Quaternion qp = pivotT.rotation;
            sb.AppendLine("pivot\t" + FormatFloat(pp.x) + "\t" + FormatFloat(pp.y) + "\t" + FormatFloat(pp.z) + "\t" +
                          FormatFloat(qp.x) + "\t" + FormatFloat(qp.y) + "\t" + FormatFloat(qp.z) + "\t" + FormatFloat(qp.w));
            if (_hips != null)
            {
                Vector3 hl = _hips.localPosition;
                sb.AppendLine("hips\t" + FormatFloat(hl.x) + "\t" + FormatFloat(hl.y) + "\t" + FormatFloat(hl.z));
            }
            for (int i = 1; i < _cloneT.Length; i++)
            {
                if (_skip[i]) continue;
                Transform cl = _cloneT[i];
                if (cl == null) continue;
                int hi;
                if (!handleIdx.TryGetValue(cl.GetInstanceID(), out hi)) hi = -1;
                Quaternion qr = cl.localRotation;
                sb.AppendLine("b\t" + PathOf(cl, _clone.transform) + "\t" + hi + "\t" +
                              FormatFloat(qr.x) + "\t" + FormatFloat(qr.y) + "\t" + FormatFloat(qr.z) + "\t" + FormatFloat(qr.w));
            }
            return sb.ToString();
        }
        catch (Exception e) { MelonLogger.Warning("SerializePose: " + e.Message); return null; }
    }

    private void PushUndoHistory(string snap, bool clearRedo)
    {
        if (string.IsNullOrEmpty(snap)) return;
        // Two identical consecutive snapshots would make one undo step appear to do nothing, so an
        // exact repeat of the newest entry is skipped.
        if (_undoHistory.Count > 0 && _undoHistory[_undoHistory.Count - 1] == snap) return;   // dedupe
        _undoHistory.Add(snap);
        while (_undoHistory.Count > MAX_HISTORY) _undoHistory.RemoveAt(0);                    // drop oldest
        if (clearRedo) _redoHistory.Clear();   // a fresh edit invalidates the redo branch
    }

    // Snapshot the CURRENT state onto the undo stack. Only meaningful while the
    // clone is frozen & editable - live mode follows the player and isn't an "edit".
    private void PushEditSnapshot()
    {
        if (_suppressHistory) return;
        // Ragdoll and live modes are driven every frame, so their pose is not a user edit worth
        // recording.
        if (_clone == null || !_frozen || _ragdolled) return;
        string snap = SerializeClonePose();
        if (!string.IsNullOrEmpty(snap)) PushUndoHistory(snap, true);   // live edit => redo branch is gone
    }

    private void PushRedoHistory(string snap)
    {
        if (string.IsNullOrEmpty(snap)) return;
        _redoHistory.Add(snap);
        while (_redoHistory.Count > MAX_HISTORY) _redoHistory.RemoveAt(0);
    }

    private void ClearHistory()
    {
        _undoHistory.Clear(); _redoHistory.Clear();
        Notify("Undo/Redo history cleared");
    }

    // ---------- pose files ----------
    // Poses live in UserData/CloneMod/Poses/.
    // Undo/Redo live in memory only and are wiped on game restart.

    private static string PoseDir()
    {
        string dir = Path.Combine(MelonEnvironment.UserDataDirectory, "CloneMod", "Poses");
        // A failure to create the folder is swallowed. Writes that follow will surface the error
        // through their own catch.
        try { Directory.CreateDirectory(dir); } catch { }
        return dir;
    }

    private static string PosePath(int slot)
    {
        // Negative slots are reserved names (-1 undo, -2 redo) and 0 is the quick slot. Positive
        // slots are zero-padded to two digits, so slot 3 becomes slot_03.pose.
        string name = slot == -1 ? "undo" : slot == -2 ? "redo" : (slot == 0 ? "quick" : "slot_" + slot.ToString("00"));
        return Path.Combine(PoseDir(), name + ".pose");
    }

    private static string SlotName(int slot)
    {
        return slot == -1 ? "Undo" : slot == -2 ? "Redo" : (slot == 0 ? "Quick" : "Slot " + slot);
    }

    private static string FormatFloat(float v)
    {
        // Writing with the round-trip format under invariant culture, and reading back with
        // ParseFloat, keeps decimal separators and exact float values stable across system locales.
        return v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }
    private static float ParseFloat(string s)
    {
        return float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string AvatarName()
    {
        try
        {
            if (Player.Avatar != null)
                return Player.Avatar.gameObject.name.Replace("(Clone)", "").Trim();
        }
        catch { }
        return "?";
    }

    private bool SavePose(int slot, bool notify)
    {
        if (_clone == null || _cloneT == null || _pivot == null)
        {
            if (notify) Notify("No clone - Spawn first");
            return false;
        }
        try
        {
            string text = SerializeClonePose();
            if (string.IsNullOrEmpty(text)) { if (notify) Notify("Pose save failed"); return false; }
            File.WriteAllText(PosePath(slot), text);
            if (notify)
            {
                int n = 0, at = 0;
                // Bone lines are counted by the "\nb\t" prefix. Line 0 is the header, so no bone
                // line can start without a preceding newline.
                while ((at = text.IndexOf("\nb\t", at, StringComparison.Ordinal)) >= 0) { n++; at += 3; }
                Notify(SlotName(slot) + ": pose saved (" + n + " bones)");
            }
            return true;
        }
        catch (Exception e) { MelonLogger.Warning("SavePose: " + e.Message); if (notify) Notify("Pose save failed"); return false; }
    }

    private bool LoadPose(int slot, bool makeUndo)
    {
        if (_clone == null || _cloneT == null || _pivot == null) { Notify("No clone - Spawn first"); return false; }
        string path = PosePath(slot);
        if (!File.Exists(path)) { Notify(SlotName(slot) + ": empty"); return false; }
        string content;
        try { content = File.ReadAllText(path); }
        catch (Exception e) { MelonLogger.Warning("LoadPose: " + e.Message); Notify("Pose load failed"); return false; }
        // The pre-load pose is pushed before applying, so UndoLoad restores exactly what was on
        // screen before this load.
        if (makeUndo) PushUndoHistory(SerializeClonePose(), true);
        return ApplyPoseText(content, SlotName(slot), true);
    }

    // CORE applier: parse a serialized pose and apply it. `content` is the same
    // text SavePose writes / SerializeClonePose returns, so Load reads it from
    // disk and Undo/Redo read it from RAM - one apply path, no disk for undo.
    private bool ApplyPoseText(string content, string label, bool notify)
    {
        if (_clone == null || _cloneT == null || _pivot == null)
        { if (notify) Notify("No clone - Spawn first"); return false; }
        if (string.IsNullOrEmpty(content)) { if (notify) Notify(label + ": empty"); return false; }
        // History pushes are blocked while the pose is applied, because FreezeNow and CommitPose
        // below would otherwise push snapshots of a half-applied pose. The finally block always
        // lifts this flag, even on early returns.
        _suppressHistory = true;
        try
        {
            string[] lines = content.Replace("\r\n", "\n").Split('\n');
            if (lines.Length == 0 || !lines[0].StartsWith("CLONEPOSE"))
            {
                if (notify) Notify(label + ": file corrupted");
                return false;
            }

            // Come back from ragdoll first, then make sure the clone is frozen.
            if (_ragdolled) UnragdollClone();
            if (!_frozen)
            {
                if (!PrefLoadFreeze.Value) { if (notify) Notify("Freeze first"); return false; }
                FreezeNow();
                // FreezeNow can return without freezing, for example if it has no clone. Posing
                // bones while live would be overwritten on the next frame anyway.
                if (!_frozen) return false;
            }
            ClearAllGrabs(false);                  // grab offsets belong to the current manual edit set, not this pose file

            var map = new Dictionary<string, int>();
            for (int i = 1; i < _cloneT.Length; i++)
            {
                string pth = PathOf(_cloneT[i], _clone.transform);
                if (!map.ContainsKey(pth)) map[pth] = i;
            }

            string savedAvatar = null;
            float bh = 0f; bool flip = false;
            bool havePiv = false, haveHips = false;
            Vector3 vp = Vector3.zero, vh = Vector3.zero; Quaternion qpi = Quaternion.identity;
            int applied = 0, total = 0;
            // Line 0 is the header checked above. Unknown keys and lines with fewer than two
            // tab-separated fields are ignored, so blank trailing lines are harmless.
            for (int li = 1; li < lines.Length; li++)
            {
                string[] f = lines[li].Split('\t');
                if (f.Length < 2) continue;
                try
                {
                    switch (f[0])
                    {
                        case "avatar": savedAvatar = f[1]; break;
                        case "height": bh = ParseFloat(f[1]); break;
                        case "flip": flip = f[1] == "1"; break;
                        case "pivot":
                            if (f.Length >= 8)
                            {
                                vp = new Vector3(ParseFloat(f[1]), ParseFloat(f[2]), ParseFloat(f[3]));
                                qpi = new Quaternion(ParseFloat(f[4]), ParseFloat(f[5]), ParseFloat(f[6]), ParseFloat(f[7])).normalized;
                                havePiv = true;
                            }
                            break;
                        case "hips":
                            if (f.Length >= 4) { vh = new Vector3(ParseFloat(f[1]), ParseFloat(f[2]), ParseFloat(f[3])); haveHips = true; }
                            break;
                        case "b":
                        {
                            if (f.Length < 7) break;
                            total++;
                            int hi = int.Parse(f[2], System.Globalization.CultureInfo.InvariantCulture);
                            int ci;
                            // Lookup is by hierarchy path first. Only when the path is missing
                            // does the saved handle index act as a fallback, so a pose from a
                            // differently named rig can still land on the matching handle bone.
                            if (!map.TryGetValue(f[1], out ci))
                            {
                                ci = -1;
                                if (hi >= 0 && _bones != null && hi < _bones.Length && _bones[hi] != null
                                    && _idx.TryGetValue(_bones[hi].GetInstanceID(), out int cx)) ci = cx;
                            }
                            // Index 0 is the clone root and is never posed from a file, so ci <= 0
                            // covers both "not found" (-1) and the root. Skipped bones stay
                            // untouched here, as they are in live copying.
                            if (ci <= 0 || _skip[ci]) break;
                            _cloneT[ci].localRotation = new Quaternion(ParseFloat(f[3]), ParseFloat(f[4]), ParseFloat(f[5]), ParseFloat(f[6])).normalized;
                            applied++;
                            break;
                        }
                    }
                }
                catch { }
            }
            if (haveHips && _hips != null)
            {
                // The saved hip offset is rescaled by the ratio of this clone's height to the
                // saved height, so a pose saved at height 1.8 and loaded at 0.9 puts the hips at
                // half the offset. Saved heights of 0.1 or less are treated as unusable and leave
                // the offset unscaled.
                _hips.localPosition = vh * (bh > 0.1f ? (_height / bh) : 1f);
            }

            // Saved on another avatar? Warn, but bend what matches. Bones the
            // clone doesn't have are skipped.

            // Restore segment scales on bone handles and re-init their grab state.
            for (int i = 0; i < _handles.Count; i++)
            {
                var h = _handles[i];
                if (h.type != 0 || h.a == null || h.b == null) continue;
                h.a.localScale = h.scaleA; h.b.localScale = h.scaleB;
                h.gInit = false;
            }

            Transform pv = _pivot.transform;
            bool havePivotSignFlip = false;
            // With saved placement, the pivot is restored exactly. Otherwise only the mirror flip
            // is matched, and the pivot is shifted by the hip displacement so the hips stay where
            // they were while the clone flips around them.
            if (havePiv && PrefLoadPlacement.Value)
            {
                float oldPivotSign = Mathf.Sign(pv.localScale.x);
                pv.position = vp; pv.rotation = qpi;
                pv.localScale = new Vector3(flip ? -1f : 1f, 1f, 1f);
                havePivotSignFlip = oldPivotSign != Mathf.Sign(pv.localScale.x);
            }
            else if (flip != (pv.localScale.x < 0f))
            {
                Vector3 anchor = _hips != null ? _hips.position : pv.position;
                float oldPivotSign = Mathf.Sign(pv.localScale.x);
                pv.localScale = new Vector3(flip ? -1f : 1f, 1f, 1f);
                havePivotSignFlip = oldPivotSign != Mathf.Sign(pv.localScale.x);
                Vector3 na = _hips != null ? _hips.position : pv.position;
                pv.position += anchor - na;        // keep the clone's hips in place
            }
            // A scale-sign change mirrors every particle's world position, so stale PhysBone
            // particles would be flung. They are reset only when the sign actually changed.
            if (havePivotSignFlip) ResetClonePhysicsParticles();
            _pivVel = Vector3.zero;
            if (PrefLoadGround.Value) FeetToGround();
            // This must run last so the rest pose, ground anchors and eye calibration are taken
            // from the fully loaded and grounded pose.
            CommitPose();                          // edits ride on top of the loaded pose

            string msg = label + ": pose loaded (" + applied + "/" + total + ")";
            if (savedAvatar != null && savedAvatar != AvatarName()) msg += " - saved on another avatar: " + savedAvatar;
            if (notify) Notify(msg);
            return true;
        }
        catch (Exception e) { MelonLogger.Warning("ApplyPoseText: " + e.Message); if (notify) Notify("Pose load failed"); return false; }
        finally { _suppressHistory = false; }
    }

    // Undo the LAST load: restore the pose the clone had just before that load.
    // Pure RAM - pops the undo stack. The current pose moves onto the Redo
    // stack so Redo can put the load back. Each call steps one load further back.
    private void UndoLoad()
    {
        if (_clone == null) { MelonLogger.Warning("[Clone] No clone."); return; }
        if (_undoHistory.Count == 0) { Notify("Undo: empty"); return; }

        string currentSnap = SerializeClonePose();               // current state (the load we're undoing)
        int last = _undoHistory.Count - 1;
        string snap = _undoHistory[last];
        _undoHistory.RemoveAt(last);
        // The popped snapshot goes back on the stack if it cannot be applied, so a failed undo
        // never loses history. The current pose is captured before applying, because applying
        // replaces it.
        if (!ApplyPoseText(snap, "Undo", true)) { _undoHistory.Add(snap); return; }   // couldn't apply - put it back
        PushRedoHistory(currentSnap);                            // so Redo can come back to this load
        MelonLogger.Msg("[Clone] Undo: " + _undoHistory.Count + " undo left, " + _redoHistory.Count + " redo");
    }

    // Redo the last undone load: put that pose back. Pops the redo stack (RAM).
    // The current pose moves back onto the Undo stack.
    private void RedoLoad()
    {
        if (_clone == null) { MelonLogger.Warning("[Clone] No clone."); return; }
        if (_redoHistory.Count == 0) { Notify("Redo: empty"); return; }

        string currentSnap = SerializeClonePose();               // current state (the undo we're redoing)
        int last = _redoHistory.Count - 1;
        string snap = _redoHistory[last];
        _redoHistory.RemoveAt(last);
        if (!ApplyPoseText(snap, "Redo", true)) { _redoHistory.Add(snap); return; }   // couldn't apply - put it back
        // clearRedo is false here, otherwise redoing one step would throw away the rest of the
        // redo chain.
        PushUndoHistory(currentSnap, false);                     // so Undo can step back again
        MelonLogger.Msg("[Clone] Redo: " + _undoHistory.Count + " undo, " + _redoHistory.Count + " redo left");
    }
}
