/*
 * Registers the mod's preferences, builds BoneMenu controls bound to them, handles load, unload
 * and level-change cleanup, and makes spawned clones ignore collisions with one another.
 * Preferences made with CreateClonePref are read and written by name through FindClonePrefField,
 * GetClonePrefValue and SetClonePrefValue. Plain category entries are read and written directly.
 * Each menu control is stored in _menuEls with a getter, so RefreshMenuValues can push stored
 * values back into the controls later. A worker instance hands menu refreshes and collision
 * refreshes to its _manager, so both run over the manager's own _menuEls and _clones.
 */
using System;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using HarmonyLib;

namespace CloneMod;

public partial class CloneMod : MelonMod
{
    /// <summary>
    /// Each unordered pair of live clones is visited once (j starts at i + 1), and every collider
    /// of one is set to ignore every collider of the other. For example, three live clones give the
    /// pairs (0,1), (0,2) and (1,2). Colliders inside the same clone are never passed to
    /// IgnoreCollision here, and the method only ever turns ignoring on, never off.
    /// </summary>
    void RefreshInterCloneCollisionIgnores()
    {
        if (_isWorker) { if (_manager != null) _manager.RefreshInterCloneCollisionIgnores(); return; }
        EnsureCloneSlots();
        for (int i = 0; i < _clones.Count; i++)
        {
            // A slot can be null, have no Runtime, or have a runtime whose _clone is not spawned;
            // any of these is skipped without ending the loop.
            CloneMod a = _clones[i] != null ? _clones[i].Runtime : null;
            if (a == null || a._clone == null) continue;
            // The colliders for `a` are gathered once per outer pass, but the colliders for `b`
            // are gathered again for every pairing, so each clone's list is rebuilt several times.
            var aCols = CollectCloneColliders(a);
            for (int j = i + 1; j < _clones.Count; j++)
            {
                CloneMod b = _clones[j] != null ? _clones[j].Runtime : null;
                if (b == null || b._clone == null) continue;
                var bCols = CollectCloneColliders(b);
                // Null entries are skipped, and an exception from IgnoreCollision is swallowed so
                // one bad collider pair does not stop the remaining pairs.
                for (int x = 0; x < aCols.Count; x++)
                    for (int y = 0; y < bCols.Count; y++)
                        if (aCols[x] != null && bCols[y] != null) { try { Physics.IgnoreCollision(aCols[x], bCols[y], true); } catch { } }
            }
        }
    }

    /// <summary>
    /// The category must exist before any entry is created, and every entry must exist before
    /// BuildMenu runs, because the Add* helpers read each entry's value when they create its
    /// control. MelonPreferences finds saved values by identifier, so changing an identifier string
    /// here drops the saved value and falls back to the default.
    /// </summary>
    public override void OnInitializeMelon()
    {
        _cat = MelonPreferences.CreateCategory("CloneMod", "Clone Mod");

        PrefAngle = CreateClonePref("SideAngle", 90f, "Side Angle");
        PrefDist = CreateClonePref("Distance", 1.2f, "Distance");
        PrefMirror = CreateClonePref("MirrorImage", true, "Mirror Image");
        // Values created with _cat.CreateEntry are single shared settings, and the menu helpers
        // handle them with their MelonPreferences_Entry overloads.
        PrefFreezeDelay = _cat.CreateEntry("FreezeDelay", 3f, "Freeze Countdown");
        PrefBeeps = _cat.CreateEntry("Beeps", true, "Countdown Beeps");
        PrefPlayerCanPushClones = _cat.CreateEntry("PlayerCanPushClones_v1003", false, "Player Can Push Standing Clones");
        PrefReturn = CreateClonePref("ReturnMode_v10", ReturnMode.Keep, "Return Mode");
        PrefSpringSpeed = CreateClonePref("SpringSpeed_v8", 8f, "Spring Speed");
        PrefReach = _cat.CreateEntry("GrabReach_v8", 0.06f, "Grab Reach");
        PrefGrabStrength = CreateClonePref("GrabStrength_v8", 1f, "Grab Strength");
        PrefJawAngle = CreateClonePref("JawOpenAngle_v952", 35f, "Jaw Open Angle (degrees; negative reverses)");
        PrefFingerGestureDelay = CreateClonePref("FingerGestureDelay_v9510", 3f, "Finger Gesture Countdown (seconds)");
        PrefPelvisRot = CreateClonePref("PelvisRotate_v8", true, "Pelvis Rotate");
        PrefPullBody = CreateClonePref("PullBody_v8", false, "Body Follow (body follows the hand)");
        PrefColliders = CreateClonePref("CloneColliders_v8", false, "Clone Colliders");
        PrefHeadFix = CreateClonePref("HeadNeckFix", true, "Head/Neck offset automation");
        PrefCleanModel = CreateClonePref("CleanModel", false, "Legacy clean-model option (disabled)");
        PrefTrackHead = CreateClonePref("TrackHead", true, "Head tracking automation");
        PrefGrabBones = CreateClonePref("GrabPhysBones_v82", true, "Grab Physics Bones");
        PrefStickyGrab = CreateClonePref("StickyGrab_v9", true, "Sticky Grab");
        PrefHandSpeed = _cat.CreateEntry("HandFollowSpeed_v83", 20f, "Hand Follow Speed");
        PrefHandStretch = CreateClonePref("HandStretch_v83", 1f, "Hand Stretch");
        PrefGroundLegs = CreateClonePref("GroundLegs_v9", false, "Legs Ground Lock");
        PrefGroundArms = CreateClonePref("GroundArms_v9", false, "Arms Ground Lock");
        PrefGroundStrength = CreateClonePref("GroundStrength_v9", 10f, "Ground Pull Strength");
        PrefMaxSpeed = CreateClonePref("BodyMaxSpeed_v9", 2.5f, "Body Max Speed");
        PrefMaxAccel = CreateClonePref("BodyAccel_v9", 10f, "Body Accel");
        PrefStretchLimit = CreateClonePref("PullLimit_v9", 0.35f, "Pull Limit (x height)");
        PrefLoadPlacement = CreateClonePref("PoseLoadPlacement_v9", false, "Pose Load Placement");
        PrefLoadFreeze = CreateClonePref("PoseLoadFreeze_v91", true, "Auto-Freeze On Load");
        PrefLoadGround = CreateClonePref("PoseLoadGround_v91", true, "Feet To Ground On Load");
        PrefSlot = _cat.CreateEntry("PoseSlot_v91", 1, "Pose Slot");
        PrefRigid = CreateClonePref("RigidAttach_v92", true, "Rigid Attach");
        PrefRotateHand = CreateClonePref("RotateWithHand_v92", true, "Rotate Part With Hand");
        PrefTwistFix = CreateClonePref("TwistFix_v92", true, "Elbow/Twist Fix");
        PrefShoulder = CreateClonePref("ShoulderAssist_v92", true, "Shoulder Assist");
        PrefTouch = CreateClonePref("TouchPose_v93", false, "Touch Pose (push parts)");
        PrefTouchMargin = CreateClonePref("TouchMargin_v93", 0.06f, "Touch Margin (m)");
        PrefRagdollGrab = CreateClonePref("RagdollGrab_v94", false, "Ragdoll Grab Mode");
        PrefRagGrabStrength = CreateClonePref("RagGrabStrength_v94", 1f, "Ragdoll Grab Strength");
        PrefTouchUnragdoll = CreateClonePref("TouchUnragdoll_v941", false, "Touch to Un-Ragdoll");
        PrefRagPinOnRelease = CreateClonePref("RagPinOnRelease_v95", false, "Ragdoll: Pin On Release");
        PrefRagPinAllOnStart = CreateClonePref("RagPinAllOnStart_v95", false, "Ragdoll: Pin All On Start");
        PrefRagTouchPush = CreateClonePref("RagTouchPush_v95", false, "Ragdoll: Touch Push");
        PrefRagPinStiff = CreateClonePref("RagPinStiff_v95", 200f, "Ragdoll: Pin Stiffness");
        PrefRagRigidGrab = CreateClonePref("RagRigidGrab_v95", true, "Ragdoll: Rigid Grab");
        PrefRagDynamicBones = CreateClonePref("RagdollDynamicPhysics_v10", false, "Ragdoll: Keep Dynamic Bone Physics");
        PrefResetPhysicsOnFreeze = CreateClonePref("ResetPhysicsOnFreeze_v96", false, "Physics: Reset On Freeze");
        PrefFrozenPhysStrength = CreateClonePref("FrozenPhysicsStrength_v96", 1f, "Physics: Frozen Strength");
        PrefFrozenInertia = CreateClonePref("FrozenInertia_v96", 0.3f, "Physics: Frozen Inertia");
        PrefPhysDebug = CreateClonePref("PhysicsDebug_v96", false, "Legacy physics debug (disabled)");
        PrefGrabWholeSpine = CreateClonePref("GrabWholeSpine_v96", false, "Legacy whole-spine grab (disabled)");
        PrefSpineChainFollow = CreateClonePref("SpineChainFollow_v96", 0.35f, "Spine Chain Follow");
        PrefSpineCCD = CreateClonePref("SpineCCD_v96", false, "Legacy spine CCD (disabled)");
        PrefShowHandles = CreateClonePref("ShowHandles_v96", false, "Legacy handle spheres (disabled)");

        // Legacy options are registered for config compatibility, but no longer selectable.
        PrefCleanModel.Value = false;
        // These assignments run after the entries load, so any saved value for these legacy
        // options is overwritten at every start.
        PrefHeadFix.Value = true;
        PrefTrackHead.Value = true;
        PrefPhysDebug.Value = false;
        PrefGrabWholeSpine.Value = false;
        PrefSpineCCD.Value = false;
        PrefShowHandles.Value = false;

        // The label gives the meaning of each number: 0 is Off, 1 is Follow and 2 is Manual.
        PrefEyesMode = CreateClonePref("EyesMode_v96", 0, "Eyes Mode (0=Off,1=Follow,2=Manual)");
        PrefEyesLeftTarget = CreateClonePref("EyesLeftTarget_v96", 0, "Eyes: Left Target");
        PrefEyesRightTarget = CreateClonePref("EyesRightTarget_v96", 0, "Eyes: Right Target");
        PrefEyesLinkTargets = CreateClonePref("EyesLinkTargets_v96", true, "Eyes: Link Targets (right = left)");
        PrefEyesFollowAlways = CreateClonePref("EyesFollowAlways_v96", true, "Eyes: Follow Always");
        PrefEyesConvergence = CreateClonePref("EyesConvergence_v96", true, "Eyes: Convergence");
        PrefEyesLeftEnabled = CreateClonePref("EyesLeftEnabled_v96", true, "Eyes: Left Eye Enabled");
        PrefEyesRightEnabled = CreateClonePref("EyesRightEnabled_v96", true, "Eyes: Right Eye Enabled");
        PrefEyesYawLimit = CreateClonePref("EyesYawLimit_v96", 45f, "Eyes: Yaw Limit");
        PrefEyesPitchUp = CreateClonePref("EyesPitchUp_v96", 35f, "Eyes: Pitch Up");
        PrefEyesPitchDown = CreateClonePref("EyesPitchDown_v96", 40f, "Eyes: Pitch Down");
        PrefEyesBehindCutoff = CreateClonePref("EyesBehindCutoff_v96", 120f, "Eyes: Behind Cutoff");
        PrefEyesHeadAssist = CreateClonePref("EyesHeadAssist_v96", 0f, "Eyes: Head Assist");
        PrefEyesSpringReturn = CreateClonePref("EyesSpringReturn_v96", false, "Eyes: Spring Return (off = limp)");
        PrefPlayerCollidersAffectClone = CreateClonePref("PlayerCollidersAffectClone_v96", true, "Colliders: Player Affects Clone");
        PrefIncludeAvatarColliders = CreateClonePref("IncludeAvatarColliders_v96", true, "Colliders: Include Avatar");
        PrefBodyCollidersForClonePhysics = CreateClonePref("BodyCollidersForClonePhysics_v96", false, "Colliders: Body Colliders");

        // AddBool refuses to change this value when there is no ActiveWorker.
        PrefPelvisPinned = CreateClonePref("PelvisPinned_v10", false, "Pelvis: PINNED / FREE");
        PrefRepinOnRelease = CreateClonePref("RepinOnRelease_v10", false, "Re-pin on release");

        EnsureCloneSlots();
        BuildMenu();
        // Unload clears this shared owner only if it still points at this instance.
        _physicsMirrorPatchOwner = this;
        // The handler is removed again in OnDeinitializeMelon, so the despawn on level load stops
        // once the mod unloads.
        Hooking.OnLevelLoaded += OnLevelLoaded;
        MelonLogger.Msg("CloneMod v10.0.1 loaded!");
    }

    public override void OnDeinitializeMelon()
    {
        // The hook is removed before despawning, so a level load during teardown cannot fire the
        // handler again.
        Hooking.OnLevelLoaded -= OnLevelLoaded;
        DespawnAll();
        // Remove the mirror-physics patches when the melon unloads.
        try { if (_physicsMirrorHarmony != null) _physicsMirrorHarmony.UnpatchAll(_physicsMirrorHarmony.Id); } catch { }
        _physicsMirrorHarmony = null;
        // The sets of patched methods are cleared so that they match the now-unpatched state.
        _patchedMirrorPhysicsMethods.Clear();
        _patchedPhysGrabMethods.Clear();
        if (ReferenceEquals(_physicsMirrorPatchOwner, this)) _physicsMirrorPatchOwner = null;
    }

    void OnLevelLoaded(LevelInfo info)
    {
        // The cached prefab and crate pointer are dropped together, with IntPtr.Zero meaning no
        // crate, so nothing spawned from the previous level is reused.
        DespawnAll();
        _prefab = null; _prefabCratePtr = IntPtr.Zero;
    }

    /// <summary>
    /// The field name is resolved once and captured by both closures, and e.Value is the fallback
    /// passed to GetClonePrefValue. For PrefPelvisPinned with no ActiveWorker, the callback calls
    /// RefreshMenuValues to put the toggle back to its stored value, shows "Freeze first" and
    /// returns before anything is written or saved. Every accepted change saves the whole category
    /// file and then runs the optional extra action.
    /// </summary>
    void AddBool(Page p, string name, Color col, CloneValue<bool> e, Action<bool> extra = null)
    {
        // Uses a per-clone backing field selected by pref name; keep the menu name as-is.
        string field = FindClonePrefField(e);
        bool initial = (bool)GetClonePrefValue(field, e.Value);
        var el = p.CreateBool(name, col, initial,
            v => { if (field == "PrefPelvisPinned" && ActiveWorker == null) { RefreshMenuValues(); Notify("Freeze first"); return; } SetClonePrefValue(field, v, e); _cat.SaveToFile(false); extra?.Invoke(v); });
        _menuEls.Add((el, () => GetClonePrefValue(field, e.Value)));
    }
    /// <summary>
    /// Writes straight to the shared entry and saves the file on each toggle.
    /// </summary>
    void AddBool(Page p, string name, Color col, MelonPreferences_Entry<bool> e, Action<bool> extra = null)
    {
        var el = p.CreateBool(name, col, e.Value,
            v => { e.Value = v; _cat.SaveToFile(false); extra?.Invoke(v); });
        _menuEls.Add((el, () => e.Value));
    }
    /// <summary>
    /// The increment, minimum and maximum go to the BoneMenu element. Nothing in this method clamps
    /// the value it reads or writes.
    /// </summary>
    void AddFloat(Page p, string name, Color col, CloneValue<float> e,
                  float inc, float min, float max)
    {
        string field = FindClonePrefField(e);
        float initial = (float)GetClonePrefValue(field, e.Value);
        var el = p.CreateFloat(name, col, initial, inc, min, max,
            v => { SetClonePrefValue(field, v, e); _cat.SaveToFile(false); });
        _menuEls.Add((el, () => GetClonePrefValue(field, e.Value)));
    }
    void AddFloat(Page p, string name, Color col, MelonPreferences_Entry<float> e,
                  float inc, float min, float max)
    {
        var el = p.CreateFloat(name, col, e.Value, inc, min, max,
            v => { e.Value = v; _cat.SaveToFile(false); });
        _menuEls.Add((el, () => e.Value));
    }
    /// <summary>
    /// Works like the float version but also runs the optional extra callback after the file is
    /// saved.
    /// </summary>
    void AddInt(Page p, string name, Color col, CloneValue<int> e,
                int inc, int min, int max, Action<int> extra = null)
    {
        string field = FindClonePrefField(e);
        int initial = (int)GetClonePrefValue(field, e.Value);
        var el = p.CreateInt(name, col, initial, inc, min, max,
            v => { SetClonePrefValue(field, v, e); _cat.SaveToFile(false); extra?.Invoke(v); });
        _menuEls.Add((el, () => GetClonePrefValue(field, e.Value)));
    }
    void AddInt(Page p, string name, Color col, MelonPreferences_Entry<int> e,
                int inc, int min, int max, Action<int> extra = null)
    {
        var el = p.CreateInt(name, col, e.Value, inc, min, max,
            v => { e.Value = v; _cat.SaveToFile(false); extra?.Invoke(v); });
        _menuEls.Add((el, () => e.Value));
    }
    /// <summary>
    /// The element's value is cast back to ReturnMode before it is stored. Then, for each worker
    /// RunActive visits whose return mode is Spring after the change, CommitPose is called.
    /// </summary>
    void AddReturnEnum(Page p, string name, Color col)
    {
        string field = FindClonePrefField(PrefReturn);
        var el = p.CreateEnum(name, col, (ReturnMode)GetClonePrefValue(field, PrefReturn.Value),
            v => {
                SetClonePrefValue(field, (ReturnMode)v, PrefReturn);
                _cat.SaveToFile(false);
                RunActive(w => { if (w.PrefReturn.Value == ReturnMode.Spring) w.CommitPose(); }, false);
            });
        _menuEls.Add((el, () => GetClonePrefValue(field, PrefReturn.Value)));
    }

    /// <summary>
    /// Each stored getter is evaluated again, so a control that was changed without its value being
    /// stored, such as a rejected pelvis toggle, shows the stored value again.
    /// </summary>
    void RefreshMenuValues()
    {
        // The menu elements belong to the manager, so a worker hands the refresh to it.
        if (_isWorker) { if (_manager != null) _manager.RefreshMenuValues(); return; }
        for (int i = 0; i < _menuEls.Count; i++)
        {
            // Controls are written by reflection on a writable Value property. A control type
            // without one is skipped, and an exception is swallowed per control so the others
            // still refresh.
            try { var prop = _menuEls[i].Item1.GetType().GetProperty("Value"); if (prop != null && prop.CanWrite) prop.SetValue(_menuEls[i].Item1, _menuEls[i].Item2()); }
            catch {  }
        }
    }
}
