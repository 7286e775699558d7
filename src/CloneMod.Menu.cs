/*
 * Builds the BoneMenu tree for the mod and runs the shared countdown that triggers delayed actions
 * on a clone. The mod instance with `_isWorker` false acts as a controller. It keeps the clone
 * slots, forwards menu actions to the selected clone's worker, and drives each worker's update
 * from `OnUpdate`. A worker holds one clone's state. `FreezeCountdown` and
 * `StartFingerGestureCountdown` use the same `_cd*` fields, so only one countdown per worker can
 * run at a time. `ResetAll` restores every preference and then calls `ApplyPhysState`, which
 * re-enables the clone's physics components that `SetupDynamicBoneMirrorCopy` turned off.
 */
using MelonLoader;
using UnityEngine;
using BoneLib.BoneMenu;
using BoneLib;
using System;

namespace CloneMod;

public partial class CloneMod : MelonMod
{
    /// <summary>
    /// Builds every page and control at once. Most buttons wrap their action in `RunActive`, so the
    /// command goes to whichever clone slot is selected when the button is pressed, not when the
    /// menu was built.
    /// </summary>
    private void BuildMenu() {
        Color yellow = Color.yellow, magenta = Color.magenta, green = Color.green;
        Color orange = new Color(1f, 0.55f, 0.2f), gold = new Color(1f, 0.8f, 0.4f),
              cyan = Color.cyan, lilac = new Color(0.45f, 0.65f, 1f), mauve = new Color(0.9f, 0.6f, 1f),
              lightCyan = new Color(0.4f, 0.9f, 1f), mint = new Color(0.5f, 0.9f, 0.6f), gray = Color.gray;
        // The other pages all hang off this root page, and some of them have nested pages of their
        // own.
        var root = Page.Root.CreatePage("CloneMod v10", Color.white);
        // BoneLib's `CreateInt` takes a start value, step, minimum and maximum here, so the
        // selector runs from 1 to `MAX_CLONES` in steps of 1.
        var cloneSlot = root.CreateInt("Clone # (1-5)", Color.cyan, 1, 1, 1, MAX_CLONES, SetActiveSlot);
        // Stores the element with a getter that turns the zero-based `_active` into the one-based
        // number shown. For example, `_active` 2 displays as 3. This lets the selector be updated
        // later to show the current slot.
        _menuEls.Add((cloneSlot, () => _active + 1));
        root.CreateFunction("Spawn Clone", Color.green, Spawn);
        root.CreateFunction("Despawn",     Color.red, Despawn);
        root.CreateFunction("Despawn All", Color.red, DespawnAll);
        // Freeze acts on the selected clone only.
        root.CreateFunction("Freeze (countdown)", Color.cyan, () => RunActive(w => w.FreezeCountdown()));
        root.CreateFunction("Freeze Now", Color.cyan, () => RunActive(w => w.FreezeNow()));
        root.CreateFunction("Unfreeze", yellow, () => RunActive(w => w.Unfreeze()));
        // With `requireSpawn: false`, the callback reaches the worker even when no clone is
        // spawned, so the pin choice is still passed on.
        AddBool(root, "Pelvis: PINNED / FREE", gold, PrefPelvisPinned,
            v => RunActive(w => w.SetPelvisPin(v), requireSpawn: false));
        // Undo/Redo act on the selected clone only.
        root.CreateFunction("Undo", cyan, () => RunActive(w => w.UndoLoad()));
        root.CreateFunction("Redo", cyan, () => RunActive(w => w.RedoLoad()));
        // Quick save and quick load use pose slot 0. The Slot selector on the Poses page starts at
        // 1, so the quick slot can't be picked there.
        root.CreateFunction("Quick Save Pose", Color.green, () => RunActive(w => w.SavePose(0, true)));
        root.CreateFunction("Quick Load Pose", Color.cyan, () => RunActive(w => w.LoadPose(0, true)));

        AddBool(root, "Body Follow (body follows the hand)", yellow, PrefPullBody);
        AddBool(root, "Rigid Attach", magenta, PrefRigid);
        AddReturnEnum(root, "Return: Keep / Spring", yellow);
        root.CreateFunction("Feet To Ground", green,
            () => RunActive(w => w.FeetToGround()));

        var pose = root.CreatePage("Pose", yellow);
        AddBool(pose, "Touch Pose", yellow, PrefTouch);
        AddBool(pose, "Rotate Part With Hand", yellow, PrefRotateHand);
        AddBool(pose, "Elbow/Twist Fix", yellow, PrefTwistFix);
        AddBool(pose, "Shoulder Assist", yellow, PrefShoulder);
        AddBool(pose, "Pelvis Rotate", yellow, PrefPelvisRot);
        AddBool(pose, "Re-pin on release", gold, PrefRepinOnRelease);
        pose.CreateFunction("Save Current Pose as Rest", yellow,
            () => RunActive(w => w.CommitPose()));
        AddFloat(pose, "Spring Speed", yellow, PrefSpringSpeed, 1f, 2f, 20f);

        var grab = root.CreatePage("Grab Tuning", magenta);
        AddFloat(grab, "Grab Reach", magenta, PrefReach, 0.02f, 0.02f, 0.3f);
        AddFloat(grab, "Grab Strength", magenta, PrefGrabStrength, 0.25f, 0.25f, 5f);
        AddFloat(grab, "Hand Follow Speed", magenta, PrefHandSpeed, 2f, 5f, 40f);
        AddFloat(grab, "Hand Stretch", magenta, PrefHandStretch, 0.05f, 1f, 1.6f);
        AddFloat(grab, "Pull Limit (x height)", magenta, PrefStretchLimit, 0.05f, 0.1f, 1.5f);
        AddFloat(grab, "Body Max Speed", magenta, PrefMaxSpeed, 0.25f, 0.5f, 8f);
        AddFloat(grab, "Body Accel", magenta, PrefMaxAccel, 1f, 2f, 40f);

        // Pose save/load slots
        var store = root.CreatePage("Poses (save/load)", cyan);
        // Changing the slot only calls `PoseInfo` for that slot. It doesn't need a spawned clone
        // and doesn't load anything.
        AddInt(store, "Slot", cyan, PrefSlot, 1, 1, POSE_SLOTS,
            v => RunActive(w => w.PoseInfo(v), requireSpawn: false));
        // `PrefSlot.Value` is read when the button is pressed, so it uses whatever slot the
        // selector shows at that moment.
        store.CreateFunction("Save To Slot", cyan, () => RunActive(w => w.SavePose(PrefSlot.Value, true)));
        store.CreateFunction("Load Slot", cyan, () => RunActive(w => w.LoadPose(PrefSlot.Value, true)));
        store.CreateFunction("Save To Next Free Slot", cyan, () => RunActive(w => w.SaveNextFree()));
        store.CreateFunction("Delete Slot", Color.red, () => RunActive(w => w.DeletePose(PrefSlot.Value)));
        AddBool(store, "Auto-Freeze On Load", cyan, PrefLoadFreeze);
        AddBool(store, "Feet To Ground On Load", cyan, PrefLoadGround);
        AddBool(store, "Load Placement (pos/rot)", cyan, PrefLoadPlacement);

        var ground = root.CreatePage("Ground Lock", green);
        // The anchors are captured only when the lock is switched on. Switching it off leaves the
        // anchors as they are and just clears the preference.
        AddBool(ground, "Legs Ground Lock", green, PrefGroundLegs, v =>
            {
                CloneMod w = ActiveWorker;
                if (v && w != null) w.CaptureGroundAnchors();
            });
        AddBool(ground, "Arms Ground Lock", green, PrefGroundArms, v =>
            {
                CloneMod w = ActiveWorker;
                if (v && w != null) w.CaptureGroundAnchors();
            });
        AddFloat(ground, "Ground Pull Strength", green, PrefGroundStrength, 1f, 2f, 25f);
        ground.CreateFunction("Re-capture Ground Anchors", green,
            () => RunActive(w => w.CaptureGroundAnchors()));

        Color jawColor = new Color(1f, 0.75f, 0.2f);
        var jaw = root.CreatePage("Jaw / Fingers", jawColor);
        // This slider allows negative angles down to -90, not just opening angles.
        AddFloat(jaw, "Jaw Open Angle", jawColor, PrefJawAngle, 5f, -90f, 90f);
        jaw.CreateFunction("Open Jaw", yellow, () => RunActive(w => w.OpenJaw()));
        jaw.CreateFunction("Close Jaw", yellow, () => RunActive(w => w.CloseJaw()));
        jaw.CreateFunction("Toggle Jaw", yellow, () => RunActive(w => w.ToggleJaw()));
        jaw.CreateFunction("Resume Avatar Jaw", Color.white, () => RunActive(w => w.ResumeAvatarJaw()));
        AddFloat(jaw, "Finger Capture Countdown", yellow, PrefFingerGestureDelay, 1f, 1f, 10f);
        // This only starts a countdown. The hand is captured when the countdown ends, which gives
        // the player time to form the gesture.
        jaw.CreateFunction("Capture LEFT Hand", yellow,
            () => RunActive(w => w.StartFingerGestureCountdown(left: true)));
        jaw.CreateFunction("Capture RIGHT Hand", yellow,
            () => RunActive(w => w.StartFingerGestureCountdown(left: false)));

        // Eye targets for the selected clone. "Both" sets the left and right eye together.
        var eyes = root.CreatePage("Eyes", lightCyan);
        // The "Both" buttons and the Separate pages choose from the same five target sources. The
        // Separate pages pass true for the left eye and false for the right.
        eyes.CreateFunction("Both: Player Head", lightCyan, () => RunActive(w => w.SetEyesBoth(EyesTargetSource.PlayerHead)));
        eyes.CreateFunction("Both: Player Left Hand", lightCyan, () => RunActive(w => w.SetEyesBoth(EyesTargetSource.PlayerLeftHand)));
        eyes.CreateFunction("Both: Player Right Hand", lightCyan, () => RunActive(w => w.SetEyesBoth(EyesTargetSource.PlayerRightHand)));
        eyes.CreateFunction("Both: Clone Left Hand", lightCyan, () => RunActive(w => w.SetEyesBoth(EyesTargetSource.CloneLeftHand)));
        eyes.CreateFunction("Both: Clone Right Hand", lightCyan, () => RunActive(w => w.SetEyesBoth(EyesTargetSource.CloneRightHand)));
        eyes.CreateFunction("Look At Me", lightCyan, () => RunActive(w => w.ToggleLookAtMe()));
        eyes.CreateFunction("Stop", Color.red, () => RunActive(w => w.StopEyes()));
        var separate = eyes.CreatePage("Separate", lightCyan);
        var left = separate.CreatePage("Left Eye", lightCyan);
        left.CreateFunction("Player Head", lightCyan, () => RunActive(w => w.SetEyeSingle(true, EyesTargetSource.PlayerHead)));
        left.CreateFunction("Player Left Hand", lightCyan, () => RunActive(w => w.SetEyeSingle(true, EyesTargetSource.PlayerLeftHand)));
        left.CreateFunction("Player Right Hand", lightCyan, () => RunActive(w => w.SetEyeSingle(true, EyesTargetSource.PlayerRightHand)));
        left.CreateFunction("Clone Left Hand", lightCyan, () => RunActive(w => w.SetEyeSingle(true, EyesTargetSource.CloneLeftHand)));
        left.CreateFunction("Clone Right Hand", lightCyan, () => RunActive(w => w.SetEyeSingle(true, EyesTargetSource.CloneRightHand)));
        var right = separate.CreatePage("Right Eye", lightCyan);
        right.CreateFunction("Player Head", lightCyan, () => RunActive(w => w.SetEyeSingle(false, EyesTargetSource.PlayerHead)));
        right.CreateFunction("Player Left Hand", lightCyan, () => RunActive(w => w.SetEyeSingle(false, EyesTargetSource.PlayerLeftHand)));
        right.CreateFunction("Player Right Hand", lightCyan, () => RunActive(w => w.SetEyeSingle(false, EyesTargetSource.PlayerRightHand)));
        right.CreateFunction("Clone Left Hand", lightCyan, () => RunActive(w => w.SetEyeSingle(false, EyesTargetSource.CloneLeftHand)));
        right.CreateFunction("Clone Right Hand", lightCyan, () => RunActive(w => w.SetEyeSingle(false, EyesTargetSource.CloneRightHand)));
        eyes.CreateFunction("Reset Eyes", Color.red, () => RunActive(w => w.ResetEyes()));

        var ragPage = root.CreatePage("Ragdoll", orange);
        ragPage.CreateFunction("Toggle Ragdoll", orange,
            () => RunActive(w => w.ToggleRagdoll()));
        // `requireSpawn: false` lets the mode change reach the active worker even when no clone is
        // spawned.
        AddBool(ragPage, "Grab Mode (grab = toggle)", orange, PrefRagdollGrab,
            v => RunActive(w => w.OnRagdollModeChanged(v), requireSpawn: false));
        AddBool(ragPage, "Rigid Grab", orange, PrefRagRigidGrab);
        AddFloat(ragPage, "Ragdoll Grab Strength", orange, PrefRagGrabStrength, 0.25f, 0.25f, 5f);
        var advRag = ragPage.CreatePage("Advanced", orange);
        AddBool(advRag, "Touch Push", orange, PrefRagTouchPush);
        AddBool(advRag, "Touch to Un-Ragdoll", orange, PrefTouchUnragdoll);
        var rpins = ragPage.CreatePage("Pins", gold);
        AddBool(rpins, "Pin On Release", gold, PrefRagPinOnRelease);
        AddBool(rpins, "Pin All On Start", gold, PrefRagPinAllOnStart);
        AddFloat(rpins, "Pin Stiffness", gold, PrefRagPinStiff, 25f, 25f, 600f);
        rpins.CreateFunction("Pin All Parts", gold, () => RunActive(w => w.PinAll()));
        rpins.CreateFunction("Pin Held Parts", gold, () => RunActive(w => w.PinHeldParts()));
        rpins.CreateFunction("Unpin All", Color.red, () => RunActive(w => w.UnpinAll()));

        var moveP = root.CreatePage("Placement", lilac);
        moveP.CreateFunction("Re-anchor Here", lilac, () => RunActive(w => w.PlaceHere()));
        AddBool(moveP, "Mirror Image", lilac, PrefMirror);
        AddFloat(moveP, "Side Angle", lilac, PrefAngle, 15f, 0f, 360f);
        AddFloat(moveP, "Distance", lilac, PrefDist, 0.1f, 0.2f, 6f);

        var colP = root.CreatePage("Colliders", mint);
        // The player-ignore set is refreshed right away only while the clone is ragdolled.
        // Otherwise the new value just sits in the preference.
        AddBool(colP, "Clone Colliders (pose + ragdoll)", mint, PrefColliders, v =>
            {
                CloneMod w = ActiveWorker;
                if (w != null && w._ragdolled) w.RefreshPlayerIgnore();
            });
        AddBool(colP, "Player Can Push Standing Clones", mint, PrefPlayerCanPushClones);
        AddBool(colP, "Player Colliders Affect Clone", mint, PrefPlayerCollidersAffectClone,
            v =>
            {
                CloneMod w = ActiveWorker;
                if (v && w != null) w.RescanColliders(log: true);
            });
        AddBool(colP, "Include Avatar Colliders", mint, PrefIncludeAvatarColliders,
            v =>
            {
                CloneMod w = ActiveWorker;
                if (v && w != null) w.RescanColliders(log: true);
            });
        // The body colliders are built or removed only when a clone exists. With no clone, the
        // toggle only changes the preference.
        AddBool(colP, "Body Colliders For Clone Physics", mint, PrefBodyCollidersForClonePhysics,
            v =>
            {
                CloneMod w = ActiveWorker;
                if (w != null && w._clone != null)
                {
                    if (v) w.BuildBodyColliders();
                    else w.RemoveBodyColliders();
                }
            });
        colP.CreateFunction("Rescan Colliders", mint,
            () => RunActive(w => w.RescanColliders(log: true)));

        var physP = root.CreatePage("Physics", mauve);
        AddBool(physP, "Reset Physics On Freeze", mauve, PrefResetPhysicsOnFreeze);
        AddFloat(physP, "Frozen Physics Strength", mauve, PrefFrozenPhysStrength, 0.05f, 0.5f, 2.5f);
        AddFloat(physP, "Frozen Inertia", mauve, PrefFrozenInertia, 0.05f, 0f, 1f);
        // The physics mode is reapplied right away only during ragdoll. Otherwise the setting
        // waits in the preference.
        AddBool(physP, "Keep Dynamic Bone Physics During Ragdoll", mauve, PrefRagDynamicBones,
            v =>
            {
                CloneMod w = ActiveWorker;
                if (w != null && w._ragdolled) w.ApplyRagdollDynamicPhysicsMode();
            });

        var misc = root.CreatePage("Misc", gray);
        AddFloat(misc, "Freeze Countdown (sec)", gray, PrefFreezeDelay, 1f, 1f, 15f);
        AddBool(misc, "Countdown Beeps", gray, PrefBeeps);
        // `ResetAll` forwards to the active worker when called on the controller, so the reset
        // lands on the selected clone's instance.
        misc.CreateFunction("RESET SETTINGS", Color.red, ResetAll);
    }

    // Return every preference to its default value, save, refresh the menu
    // entries and apply the defaults immediately.
    private void ResetAll()
    {
        // On the controller with a clone selected, the worker does the full reset and save. The
        // controller then only refreshes its own menu values. With no clone selected, the
        // controller runs the reset itself.
        if (!_isWorker && ActiveWorker != null) { ActiveWorker.ResetAll(); RefreshMenuValues(); return; }
        PrefAngle.ResetToDefault();          PrefDist.ResetToDefault();        PrefMirror.ResetToDefault();
        PrefFreezeDelay.ResetToDefault();    PrefBeeps.ResetToDefault();
        PrefReturn.ResetToDefault();         PrefSpringSpeed.ResetToDefault();
        PrefReach.ResetToDefault();          PrefGrabStrength.ResetToDefault();
        PrefJawAngle.ResetToDefault();       PrefFingerGestureDelay.ResetToDefault();
        // Clears any jaw open/close command as well, because the jaw preferences it relied on are
        // being reset.
        _jawCommandActive = false;
        _jawCommandOpen = false;
        // The pin is cleared before its preference is reset, so the live pin and the stored value
        // end up matching.
        ClearPelvisPin();                    PrefPelvisPinned.ResetToDefault();
        PrefRepinOnRelease.ResetToDefault(); PrefPelvisRot.ResetToDefault();
        PrefPullBody.ResetToDefault();       PrefColliders.ResetToDefault();
        PrefPlayerCanPushClones.ResetToDefault();
        PrefHeadFix.ResetToDefault();        PrefCleanModel.ResetToDefault();
        PrefTrackHead.ResetToDefault();      PrefGrabBones.ResetToDefault();
        PrefStickyGrab.ResetToDefault();     PrefHandSpeed.ResetToDefault();
        PrefHandStretch.ResetToDefault();    PrefGroundLegs.ResetToDefault();
        PrefGroundArms.ResetToDefault();     PrefGroundStrength.ResetToDefault();
        PrefMaxSpeed.ResetToDefault();       PrefMaxAccel.ResetToDefault();
        PrefStretchLimit.ResetToDefault();   PrefLoadPlacement.ResetToDefault();
        PrefLoadFreeze.ResetToDefault();     PrefLoadGround.ResetToDefault();
        PrefRigid.ResetToDefault();          PrefRotateHand.ResetToDefault();
        PrefTwistFix.ResetToDefault();       PrefShoulder.ResetToDefault();
        PrefTouch.ResetToDefault();          PrefTouchMargin.ResetToDefault();
        PrefRagdollGrab.ResetToDefault();    PrefRagGrabStrength.ResetToDefault();
        PrefTouchUnragdoll.ResetToDefault(); PrefRagPinOnRelease.ResetToDefault();
        PrefRagPinAllOnStart.ResetToDefault(); PrefRagTouchPush.ResetToDefault();
        PrefRagPinStiff.ResetToDefault();    PrefRagRigidGrab.ResetToDefault();
        PrefRagDynamicBones.ResetToDefault();
        PrefResetPhysicsOnFreeze.ResetToDefault(); PrefFrozenPhysStrength.ResetToDefault();
        PrefFrozenInertia.ResetToDefault();  PrefPhysDebug.ResetToDefault();
        PrefGrabWholeSpine.ResetToDefault(); PrefSpineChainFollow.ResetToDefault();
        PrefSpineCCD.ResetToDefault();       PrefShowHandles.ResetToDefault();
        PrefEyesMode.ResetToDefault();       PrefEyesLeftTarget.ResetToDefault();
        PrefEyesRightTarget.ResetToDefault(); PrefEyesLinkTargets.ResetToDefault();
        PrefEyesFollowAlways.ResetToDefault(); PrefEyesConvergence.ResetToDefault();
        PrefEyesLeftEnabled.ResetToDefault(); PrefEyesRightEnabled.ResetToDefault();
        PrefEyesYawLimit.ResetToDefault();   PrefEyesPitchUp.ResetToDefault();
        PrefEyesPitchDown.ResetToDefault();  PrefEyesBehindCutoff.ResetToDefault();
        PrefEyesHeadAssist.ResetToDefault(); PrefEyesSpringReturn.ResetToDefault();
        PrefPlayerCollidersAffectClone.ResetToDefault();
        PrefIncludeAvatarColliders.ResetToDefault();
        PrefBodyCollidersForClonePhysics.ResetToDefault();
        // Writes the defaults to the preferences file before the menu reads them back.
        _cat.SaveToFile(false);
        RefreshMenuValues();
        // If `_dbones` is null, for example on a controller with no clone, this does nothing.
        ApplyPhysState();   // resolve the live flags to their (now default) values at once
        MelonLogger.Msg("All settings reset to default.");
    }

    // ---------- freeze / countdown ----------

    private void FreezeCountdown() {
        // A controller has no countdown state of its own, so it passes the request to the selected
        // worker.
        if (!_isWorker) { RunActive(w => w.FreezeCountdown()); return; }
        if (_clone == null) { MelonLogger.Warning("No clone."); return; }
        // Stops here if the clone is already frozen or any countdown is running, including a
        // finger capture. This keeps a second countdown from overwriting `_cdAction`.
        if (_frozen || _cdActive) return;
        _cdAction = FreezeNow;
        // Rounds the delay and keeps it at least 1. For example, a 2.4-second setting gives 2 beep
        // ticks, and the freeze fires about 2 seconds after the start.
        _cdLeft = Mathf.Max(1, Mathf.RoundToInt(PrefFreezeDelay.Value));
        _cdBeeps = PrefBeeps.Value;
        // Sets the first tick to now, so the first beep plays on the next update.
        _cdNext = Time.unscaledTime;
        _cdActive = true;
    }

    public override void OnUpdate() {
        // A worker running as its own mod instance does its update directly. Only the controller
        // sweeps the slots.
        if (_isWorker) { OnUpdateInternal(); return; }
        // `EnsureCloneSlots` runs before the loop that indexes `_clones`.
        EnsureCloneSlots();
        for (int i = 0; i < _clones.Count; i++)
        {
            CloneInstance inst = _clones[i];
            CloneMod w = inst != null ? inst.Runtime : null; if (w == null) continue;
            // Frees the slot once its clone is gone and no spawn is pending. If that was the
            // selected slot, the menu is refreshed so it stops showing stale values.
            if (w._clone == null && !w._spawnPending) { _clones[i] = null; if (i == _active) RefreshMenuValues(); continue; }
            w.OnUpdateInternal();
        }
    }
    private void OnUpdateInternal() {
        // Ticks are scheduled on `Time.unscaledTime`, so slow-motion or a paused time scale
        // doesn't stretch the countdown.
        if (!_cdActive || Time.unscaledTime < _cdNext) return;
        if (_cdLeft > 0) {
            if (_cdBeeps) PlayBeep();
            _cdLeft--;
            // Moves the next tick forward from the scheduled time, not from the current frame, so
            // late frames don't add up to drift. After a long stall, the missed ticks play one per
            // frame.
            _cdNext += 1f;
        } else {
            _cdActive = false;
            // The action may start a new countdown and set `_cdAction` again. Clearing it after
            // the call would wipe out that new action.
            Action a = _cdAction; _cdAction = null;   // clear BEFORE invoking
            a?.Invoke();
        }
    }

    private void StartFingerGestureCountdown(bool left) {
        if (_clone == null) { MelonLogger.Warning("[Clone] Spawn a clone first."); return; }
        // The clone must already be frozen, and the capture checks this again when the countdown
        // ends.
        if (!_frozen) { MelonLogger.Warning("[Clone] Freeze the clone before capturing a finger gesture."); return; }
        if (_cdActive) { MelonLogger.Warning("[Clone] Another countdown is already active."); return; }
        if (_srcGO == null || _srcT == null || _cloneT == null || _bones == null) {
            MelonLogger.Warning("[Clone] Skeleton not ready."); return;
        }
        HumanBodyBones[] fingers = left ? LEFT_FINGER_BONES : RIGHT_FINGER_BONES;
        // Stops before starting the countdown if none of the hand's finger bones exist on both the
        // clone and the source.
        int mapped = CountMappedFingerBones(fingers);
        if (mapped == 0) { MelonLogger.Warning("[Clone] No mapped finger bones."); return; }
        // The delay is kept between 1 and 10 seconds, whatever the slider is set to.
        int delay = Mathf.Clamp(Mathf.RoundToInt(PrefFingerGestureDelay.Value), 1, 10);
        _cdAction = () => CaptureFingerGesture(left);
        _cdLeft = delay;
        _cdBeeps = PrefBeeps.Value;
        _cdNext = Time.unscaledTime;
        _cdActive = true;
        MelonLogger.Msg($"[Clone] {(left ? "Left" : "Right")} hand gesture capture in {delay}s.");
    }

    /// <summary>
    /// Counts a finger only if it resolves on the clone and also has a matching source bone. For
    /// example, with 15 fingers of which 2 are missing on the source, the result is 13.
    /// </summary>
    private int CountMappedFingerBones(HumanBodyBones[] fingerBones) {
        if (fingerBones == null) return 0;
        int n = 0;
        for (int i = 0; i < fingerBones.Length; i++)
            if (Bone(fingerBones[i]) != null && SourceBone(fingerBones[i]) != null) n++;
        return n;
    }

    /// <summary>
    /// Finds a clone bone's source bone by its position in the paired `_cloneT` and `_srcT` arrays.
    /// It scans for the matching index, and only up to the shorter array's length.
    /// </summary>
    private Transform SourceBone(HumanBodyBones bone) {
        Transform cloneBone = Bone(bone); if (cloneBone == null || _cloneT == null || _srcT == null) return null;
        int n = Mathf.Min(_cloneT.Length, _srcT.Length);
        for (int i = 0; i < n; i++) if (_cloneT[i] == cloneBone) return _srcT[i];
        return null;
    }

    private void CaptureFingerGesture(bool left) {
        // Checks the state again because it can change during the countdown, for example through
        // an unfreeze or despawn. The capture is cancelled rather than applied to a clone that is
        // no longer valid.
        if (_clone == null || !_frozen || _cloneT == null || _idx == null) {
            MelonLogger.Warning("[Clone] Finger capture cancelled."); return;
        }
        // Takes a snapshot before changing anything, so Undo can bring back the earlier finger
        // pose.
        PushEditSnapshot();
        HumanBodyBones[] fingers = left ? LEFT_FINGER_BONES : RIGHT_FINGER_BONES;
        int captured = 0;
        for (int i = 0; i < fingers.Length; i++) {
            HumanBodyBones bone = fingers[i];
            Transform src = SourceBone(bone), dst = Bone(bone);
            if (src == null || dst == null) continue;
            // Copies the source's local rotation, so the finger pose is the same relative to each
            // parent bone wherever the two bodies stand.
            Quaternion rot = src.localRotation;
            dst.localRotation = rot;
            // If the bone has a tracked index, the same rotation is written into `_baseLr`. That
            // bone's edit flag, hold flag and velocity are cleared, so the captured pose becomes
            // its stored base.
            if (_idx.TryGetValue(dst.GetInstanceID(), out int idx) && idx >= 0 && idx < _baseLr.Length) {
                _baseLr[idx] = rot;
                _edited[idx] = false;
                _held[idx] = false;
                _vel[idx] = Vector3.zero;
            }
            captured++;
        }
        // `captured` counts bones whose rotation was copied, even ones with no tracked index.
        if (captured == 0) MelonLogger.Warning("[Clone] Could not capture the " + (left ? "left" : "right") + " hand.");
        else MelonLogger.Msg($"[Clone] Captured {(left ? "left" : "right")} hand gesture ({captured} joints).");
    }

    private static void PlayBeep() {
        try {
            if (Player.RigManager == null) return;
            // Builds the tone once and reuses it for every later beep. It is a mono clip of 4410
            // samples at 44100 Hz, which is a tenth of a second.
            if (_beepClip == null) {
                _beepClip = AudioClip.Create("beep", 4410, 1, 44100, false);
                float[] s = new float[4410];
                for (int i = 0; i < s.Length; i++) s[i] = Mathf.Sin(5529.203f * i / 44100f);
                _beepClip.SetData(s, 0);
            }
            // Plays the beep at the player's head position at half volume. Any failure, such as
            // the rig not being fully set up, is swallowed so the countdown keeps running.
            AudioSource.PlayClipAtPoint(_beepClip, Player.RigManager.physicsRig.m_head.position, 0.5f);
        } catch { }
    }

    // Enable the physics components that belong to the clone, after clearing
    // any mirror links to the player.
    private void ApplyPhysState() {
        // With no list of clone physics components there is nothing to enable, and the mirror
        // links are not cleared either.
        if (_dbones == null) return;
        ClearDynamicBoneMirrorLinks();
        int enabled = 0;
        for (int i = 0; i < _dbones.Count; i++) {
            Behaviour b = _dbones[i]; if (b == null) continue;
            // The count also includes components that were already enabled, so it reports how many
            // are now active, not how many were switched on.
            try { if (!b.enabled) b.enabled = true; enabled++; }
            catch (Exception ex) { MelonLogger.Warning("Could not enable clone physics component " + b.name + ": " + ex.Message); }
        }
        if (enabled > 0) MelonLogger.Msg($"[Clone] Independent physics active on {enabled} clone components.");
    }

    /// <summary>
    /// The opposite step to `ApplyPhysState`. It clears the mirror links and switches every clone
    /// physics component off. Each toggle is wrapped on its own, so one failing component doesn't
    /// stop the rest.
    /// </summary>
    private void SetupDynamicBoneMirrorCopy() {
        ClearDynamicBoneMirrorLinks();
        if (_dbones == null) return;
        for (int i = 0; i < _dbones.Count; i++) {
            Behaviour c = _dbones[i]; if (c == null) continue;
            try { if (c.enabled) c.enabled = false; } catch { }
        }
        if (_dbones.Count > 0)
            MelonLogger.Msg("[Clone] Clone-side physics initialized independently; mirror links are cleared.");
        // The patches are installed even when `_dbones` is null, because the early return only
        // skips the loop.
        InstallMirrorPhysicsPatches();
        InstallPhysGrabPatches();
    }
}
