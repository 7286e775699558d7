/*
 * Holds the per-instance state of the clone mod: one manager instance keeps a list of clone slots,
 * and each slot's Runtime is a separate worker instance of this same class with its own pose,
 * ragdoll, eye and preference state. Menu and action code reach a clone through ActiveWorker,
 * which returns the instance itself on a worker and the active slot's runtime on the manager.
 * Preference reads and writes go through reflection on that worker's CloneValue fields. Hand input
 * is routed by ResolveInteractionWorker, which has each spawned worker score its handles or
 * ragdoll colliders against the hand positions and keeps the lowest score. Reflection helpers
 * reach game members by name, and a short-lived row of dots marks the selected clone.
 */
using MelonLoader;
using UnityEngine;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

[assembly: MelonInfo(typeof(CloneMod.CloneMod), "CloneMod", "1.0.0", "ModAuthor")]
[assembly: MelonGame(null, null)]

namespace CloneMod
{
    public partial class CloneMod : MelonMod
    {
        #region CloneInstance
        // MAX_CLONES = maximum clones. POSE_SLOTS = maximum saved poses.
        private const int MAX_CLONES = 5, POSE_SLOTS = 30;

        // Declares all saved preferences for clone movement, grabbing, physics, eyes, and collision values.
        private static MelonPreferences_Category _cat;
        /// <summary>
        /// CloneValue fields are per instance, so each worker carries its own; CopyClonePrefsFrom
        /// and the menu helpers find them by reflection through ICloneValue, while the static
        /// MelonPreferences_Entry fields are shared by every instance.
        /// </summary>
        private CloneValue<float> PrefAngle, PrefDist, PrefSpringSpeed, PrefGrabStrength;
        /// <summary>
        /// These static entries are read directly by any instance; for example,
        /// ResolveInteractionWorker multiplies PrefReach by a worker's height, so changing one
        /// affects every clone at once.
        /// </summary>
        private static MelonPreferences_Entry<float> PrefFreezeDelay, PrefReach, PrefHandSpeed;
        private static MelonPreferences_Entry<bool> PrefPlayerCanPushClones;

        private CloneValue<float> PrefJawAngle, PrefFingerGestureDelay;
        private CloneValue<bool> PrefMirror, PrefPelvisRot, PrefPullBody;
        private static MelonPreferences_Entry<bool> PrefBeeps;
        private CloneValue<bool> PrefLoadFreeze, PrefLoadGround;

        // Selects which file slot poses are saved to and loaded from.
        private static MelonPreferences_Entry<int> PrefSlot;
        private CloneValue<bool> PrefColliders, PrefHeadFix, PrefCleanModel, PrefTrackHead;
        private CloneValue<bool> PrefGrabBones, PrefStickyGrab, PrefGroundLegs, PrefGroundArms;
        private CloneValue<bool> PrefLoadPlacement;
        private CloneValue<bool> PrefRigid, PrefRotateHand, PrefTwistFix, PrefShoulder;
        private CloneValue<bool> PrefTouch, PrefRagdollGrab, PrefTouchUnragdoll, PrefRagPinOnRelease, PrefRagPinAllOnStart;
        private CloneValue<bool> PrefRagTouchPush, PrefRagRigidGrab, PrefRagDynamicBones;
        private CloneValue<bool> PrefResetPhysicsOnFreeze;
        private CloneValue<bool>  PrefPhysDebug, PrefGrabWholeSpine, PrefSpineCCD, PrefShowHandles;
        private CloneValue<bool> PrefEyesLinkTargets, PrefEyesFollowAlways, PrefEyesConvergence, PrefEyesLeftEnabled, PrefEyesRightEnabled, PrefEyesSpringReturn;
        private CloneValue<bool> PrefPlayerCollidersAffectClone, PrefIncludeAvatarColliders, PrefBodyCollidersForClonePhysics, PrefPelvisPinned, PrefRepinOnRelease;
        private CloneValue<int> PrefEyesMode, PrefEyesLeftTarget, PrefEyesRightTarget;
        private CloneValue<float> PrefMaxSpeed, PrefMaxAccel, PrefStretchLimit;
        private CloneValue<float> PrefRagGrabStrength, PrefRagPinStiff, PrefFrozenPhysStrength, PrefFrozenInertia;
        private CloneValue<float> PrefSpineChainFollow, PrefEyesYawLimit, PrefEyesPitchUp, PrefEyesPitchDown, PrefEyesBehindCutoff, PrefEyesHeadAssist;
        private CloneValue<float> PrefHandStretch, PrefGroundStrength;
        private CloneValue<float> PrefTouchMargin;
        private CloneValue<ReturnMode> PrefReturn;

        // Selects the runtime copy represented by this Melon instance.
        private GameObject _clone, _pivot, _srcGO;
        /// <summary>
        /// _isWorker separates the two roles: on a worker, ActiveWorker returns this and
        /// ResolveInteractionWorker forwards to _manager, while on the manager both index into
        /// _clones.
        /// </summary>
        private bool _isWorker, _spawnPending;
        private CloneMod _manager;
        /// <summary>
        /// Zero-based; SetActiveSlot takes a one-based slot number and clamps it into
        /// 0..MAX_CLONES-1.
        /// </summary>
        private int _active = 0;             // active clone index.
        /// <summary>
        /// Remembers the last routed worker so SetInteractionWorker can tell when ownership of the
        /// hand input moves to a different clone.
        /// </summary>
        private CloneMod _interactionWorker;
        private GameObject _hereLabelObject;
        /// <summary>
        /// Unscaled-time deadline: UpdateHereLabel destroys the marker once it passes, and
        /// ClearHereLabel resets it to zero.
        /// </summary>
        private float _hereLabelUntil;
        private bool _pelvisPinValid;
        private Vector3 _pinPos, _pinHips;
        private bool _suppressWorkerRemoval;

        // Bone tables of the source body and the clone.
        private Transform[] _srcT, _cloneT, _bones, _spine;
        private bool[] _skip, _noPos;
        private Transform _hips, _head, _jawBone;
        private float _jawRestBlendWeight;
        private bool _jawRestCaptured, _jawRestSynced, _jawCommandActive, _jawCommandOpen;
        private bool _frozen;
        private Vector3 _anchorPos;
        private Quaternion[] _baseLr;
        private bool[] _edited, _held;
        private Vector3[] _vel;
        private Dictionary<int, int> _idx;
        private const int MAX_HISTORY = 10;
        private Vector3 _restPos, _restHips, _pivVel;
        private float _rUA, _rFA, _rTh, _rCa, _rPel, _rChest, _rHead, _rFoot;
        private bool _pulled, _colOn, _colGrace;
        private float _colGraceUntil;
        private static GameObject _prefab;

        // Ragdoll state.
        private bool _ragdolled, _ragGrace;
        private float _ragGraceUntil;
        private Vector3[] _ragLp;
        private Quaternion[] _ragLr;
        private const float RAG_GRAB_GAIN = 14f, RAG_GRAB_SPEED = 10f, RAG_TOUCH_MARGIN = 0.06f, RAG_TOUCH_ACCEL = 35f;
        private const float ATTACH_DROP_DIST = 2f;

        // Pose limits in degrees.
        private const float LEAN_TOTAL = 40f, SHOULDER_LIMIT = 35f;
        private const float NECK_DOWN = 28f, NECK_UP = 42f, NECK_YAW = 50f, NECK_ROLL = 45f;
        private const float HEAD_DOWN = 35f, HEAD_UP = 60f, HEAD_YAW = 65f, HEAD_ROLL = 50f;

        // Countdown state.
        private Action _cdAction;
        private bool _cdActive;
        private int _cdLeft;
        private float _cdNext;
        private bool _cdBeeps;
        private static AudioClip _beepClip;

        private int _physSkipStableFrames, _spawnFrame;
        private float _dbgMaxErr;

        // Eye state.
        private Transform _leftEye, _rightEye;
        private float _eyeWeight;
        private bool _eyesReady, _eyesLimpActive, _eyeFrozenActive;

        private bool _suppressHistory;
        private float _colliderRescanAt;
        /// <summary>
        /// Being static, the patch owner and Harmony instance are shared by the manager and all
        /// workers rather than held per clone.
        /// </summary>
        private static CloneMod _physicsMirrorPatchOwner;
        private static Harmony _physicsMirrorHarmony;
        private static MethodInfo _gripM;
        private static bool _gripFloat, _gripSearched;

        // Converts a 4D Unity vector into a normal Vector3 by dropping the fourth component.
        private static Vector3 V3(Vector4 v) { return new Vector3(v.x, v.y, v.z); }

        // Reads an instance field by name, searching base types too, with each lookup cached.
        private static object ReadField(object owner, string name)
        {
            // Returns null both for a null owner and for a field that does not exist, so callers
            // cannot tell a missing field from a field holding null.
            if (owner == null) return null;
            // The key pairs the runtime type with the name, so the same name on different types
            // gets separate cache entries.
            var key = (owner.GetType(), name);
            if (!_fiCache.TryGetValue(key, out var f))
            {
                f = null;
                // GetField on a derived type does not return private fields of its base classes,
                // so the loop asks each type in the chain for its own declared field and stops at
                // the first, most derived, match.
                for (var t = owner.GetType(); t != null && f == null; t = t.BaseType)
                    f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                // A failed lookup is cached as null too, so a missing field is searched for only
                // once per type and name.
                _fiCache[key] = f;
            }
            return f != null ? f.GetValue(owner) : null;
        }

        /// <summary>
        /// Uses the same lookup and the same cache as ReadField, returning false when the owner is
        /// null, when the field is not found or when SetValue throws, for example on a value of the
        /// wrong type.
        /// </summary>
        private static bool SetField(object owner, string name, object value)
        {
            if (owner == null) return false;
            var key = (owner.GetType(), name);
            if (!_fiCache.TryGetValue(key, out var f))
            {
                f = null;
                for (var t = owner.GetType(); t != null && f == null; t = t.BaseType)
                    f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                _fiCache[key] = f;
            }
            if (f == null) return false;
            try { f.SetValue(owner, value); return true; } catch { return false; }
        }

        // Creates one saved preference and wraps it with fallback behavior for worker instances.
        private CloneValue<T> CreateClonePref<T>(string key, T defaultValue, string displayName)
        {
            // The entry is registered in _cat, so _cat must exist before this runs; the default is
            // passed twice, once to the entry and once to the wrapper.
            return new CloneValue<T>(_cat.CreateEntry(key, defaultValue, displayName), defaultValue);
        }

        // Gives a spawned worker its own preference-wrapper object using the manager's current values.
        private void CopyClonePrefsFrom(CloneMod source)
        {
            // A null source leaves every wrapper as it is.
            if (source == null) return;
            var fields = typeof(CloneMod).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < fields.Length; i++)
            {
                var f = fields[i];
                // Only instance fields whose type implements ICloneValue are touched; each is
                // replaced by what CloneForWorker returns for the source's wrapper, and fields
                // that are null on the source are left alone.
                if (f.IsStatic || !typeof(ICloneValue).IsAssignableFrom(f.FieldType)) continue;
                var v = f.GetValue(source) as ICloneValue;
                if (v != null) f.SetValue(this, v.CloneForWorker());
            }
        }

        // Finds a preference field name generically before a generic value is passed to the menu setter.
        private string FindClonePrefField(object value)
        {
            var fields = typeof(CloneMod).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Compares with object ==, which is reference equality here, so only a field holding
            // that very wrapper object matches and value-type fields never do; the first match
            // wins, and null comes back when nothing matches.
            for (int i = 0; i < fields.Length; i++) if (!fields[i].IsStatic && fields[i].GetValue(this) == value) return fields[i].Name;
            return null;
        }

        // Loads a preference through the active worker so menu values show that clone's settings.
        private object GetClonePrefValue(string fieldName, object fallback)
        {
            var worker = ActiveWorker;
            // The caller's fallback is returned with no active worker or an empty name, and also
            // when the field is missing, holds no ICloneValue, or reflection throws.
            if (worker == null || string.IsNullOrEmpty(fieldName)) return fallback;
            try { var f = typeof(CloneMod).GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); return f != null && f.GetValue(worker) is ICloneValue v ? v.BoxedValue : fallback; }
            catch { return fallback; }
        }

        // Saves a preference through the active worker so a clone keeps its own settings.
        private void SetClonePrefValue(string fieldName, object value, object defaultEntry)
        {
            var worker = ActiveWorker;
            // With no active worker the value goes into the wrapper passed as defaultEntry, if it
            // is an ICloneValue; with a worker, a missing field or an exception leaves everything
            // unchanged without a message.
            if (worker == null) { if (defaultEntry is ICloneValue defaultValue) defaultValue.BoxedValue = value; return; }
            try { var f = typeof(CloneMod).GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); if (f != null && f.GetValue(worker) is ICloneValue v) v.BoxedValue = value; }
            catch { }
        }
        #endregion

        #region CloneRules
        // Extends the active slot list used by the menu and cycle/return actions.
        private void EnsureCloneSlots() { while (_clones.Count < MAX_CLONES) _clones.Add(null); }

        // Returns the currently active worker instance used by menu/action code.
        private CloneMod ActiveWorker
        {
            get
            {
                if (_isWorker) return this;
                EnsureCloneSlots();
                // On the manager, null comes back for an empty active slot; a slot can also hold a
                // worker whose clone is not spawned yet, which RunActive checks separately.
                return _active >= 0 && _active < _clones.Count && _clones[_active] != null ? _clones[_active].Runtime : null;
            }
        }

        // Runs a requested action against the active clone worker.
        private void RunActive(Action<CloneMod> action, bool requireSpawn = true)
        {
            var worker = ActiveWorker;
            // requireSpawn false lets an action run on a worker that exists but has no _clone yet.
            if (worker == null || (requireSpawn && worker._clone == null)) { MelonLogger.Warning("[Clone] Active slot has no spawned clone."); return; }
            try { if (action == null) return; action(worker); }
            catch (Exception ex) { MelonLogger.Error("[Clone] Action failed: " + ex.Message); }
        }

        // Makes the requested clone slot current, then refreshes menu values and movement markers.
        private void SetActiveSlot(int oneBasedSlot)
        {
            // Workers ignore this, since only the manager owns the slot list.
            if (_isWorker) return;
            // Example: slot 7 gives 6, clamped to index 4, and slot 0 gives -1, clamped to 0;
            // every marker is cleared first, so only the newly selected clone shows one, and only
            // if it is spawned.
            EnsureCloneSlots(); _active = Mathf.Clamp(oneBasedSlot - 1, 0, MAX_CLONES - 1); ClearAllHereLabels();
            var worker = ActiveWorker; if (worker != null && worker._clone != null) worker.ShowHereLabel();
            RefreshMenuValues(); Notify("Clone " + (_active + 1) + " selected");
        }

        // Removes all temporary clone selection markers.
        private void ClearAllHereLabels()
        {
            // A worker clears only its own marker, while the manager walks every slot.
            if (_isWorker) { ClearHereLabel(); return; }
            EnsureCloneSlots();
            for (int i = 0; i < _clones.Count; i++) { var worker = _clones[i] != null ? _clones[i].Runtime : null; if (worker != null) worker.ClearHereLabel(); }
        }
        #endregion

        #region RuntimeObjects
        // Finds an Il2Cpp class currently loaded by this game.
        private static Type FindLoadedRuntimeType(string fullName)
        {
            try
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                // Each assembly's GetType is wrapped separately, so an assembly that throws does
                // not stop the search; the first assembly that resolves the full name wins, and
                // null means none did.
                for (int i = 0; i < assemblies.Length; i++)
                {
                    try { var type = assemblies[i].GetType(fullName, false); if (type != null) return type; }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        // Calls a runtime property or field without compile-time linking against an unavailable API.
        private static bool TrySetRuntimeMember(object target, string memberName, object value)
        {
            if (target == null) return false;
            try
            {
                var type = target.GetType();
                var property = type.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.CanWrite) { property.SetValue(target, value, null); return true; }
                var field = type.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) { field.SetValue(target, value); return true; }
            }
            catch { }
            return false;
        }

        // Reads a static runtime property or field through loaded-type reflection.
        private static object TryGetRuntimeStaticMember(Type type, string memberName)
        {
            if (type == null) return null;
            // Property first, then field, each in its own try; every failure ends in null, so a
            // member holding null looks the same as a missing one.
            try { var property = type.GetProperty(memberName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); if (property != null && property.CanRead) return property.GetValue(null, null); }
            catch { }
            try { var field = type.GetField(memberName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); if (field != null) return field.GetValue(null); }
            catch { }
            return null;
        }

        // Locates usable default TMP font resources for the small HERE label text.
        private static object FindRuntimeTmpFont()
        {
            // TMP_Settings.defaultFontAsset is tried first; if it yields nothing, the first
            // non-null TMP_FontAsset among all loaded objects is used.
            var settingsType = FindLoadedRuntimeType("Il2CppTMPro.TMP_Settings");
            object settings = TryGetRuntimeStaticMember(settingsType, "defaultFontAsset");
            if (settings != null) return settings;
            var fontType = FindLoadedRuntimeType("Il2CppTMPro.TMP_FontAsset");
            if (fontType == null) return null;
            // Il2CppType.From turns the managed wrapper type into the Il2Cpp type object that
            // Resources.FindObjectsOfTypeAll takes.
            try { var fonts = Resources.FindObjectsOfTypeAll(Il2CppType.From(fontType)); if (fonts != null) for (int i = 0; i < fonts.Length; i++) if (fonts[i] != null) return fonts[i]; }
            catch { }
            return null;
        }

        // Creates an Il2Cpp component wrapper from a raw component pointer when AddComponent type lookup is unavailable.
        private static object WrapIl2Cpp(Type wrapperType, Component c)
        {
            if (wrapperType == null || c == null) return null;
            try
            {
                // Il2CppInterop wrapper types expose a constructor taking the native object
                // pointer, so passing c.Pointer gives a typed view of the same native component;
                // null comes back when that constructor is absent or throws.
                var ctor = wrapperType.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(IntPtr) }, null);
                if (ctor == null) return null; return ctor.Invoke(new object[] { c.Pointer });
            }
            catch { return null; }
        }

        // Creates a blocky overhead marker so the active clone can be identified.
        private void ShowHereLabel()
        {
            // Any previous marker is destroyed first, so repeated selection does not stack markers
            // on one clone.
            ClearHereLabel();
            if (_clone == null || _head == null) return;

            try
            {
                // The dot count shows the slot: _slotIndex 0 gives one dot, 2 gives three, and
                // larger values stop at MAX_CLONES dots.
                int dotCount = Mathf.Clamp(_slotIndex + 1, 1, MAX_CLONES);
                // Size follows clone height within 0.08 to 0.14: a height of 1.8 gives 0.126,
                // while a height of 3 would give 0.21 and is clamped to 0.14; the gap between dot
                // centres is 1.5 times the size.
                float dotSize = Mathf.Clamp(_height * 0.07f, 0.08f, 0.14f);
                float gap = dotSize * 1.5f;

                var root = new GameObject("CloneMod_HERE_Label");

                Material baseMat = null;
                string[] shaderNames =
                {
                    "Universal Render Pipeline/Unlit",
                    "Unlit/Color",
                    "Sprites/Default"
                };

                // Shaders are tried in order until one is found; if none is, the cubes keep the
                // material CreatePrimitive gave them.
                for (int i = 0; i < shaderNames.Length && baseMat == null; i++)
                {
                    try
                    {
                        Shader sh = Shader.Find(shaderNames[i]);
                        if (sh != null)
                            baseMat = new Material(sh);
                    }
                    catch
                    {
                    }
                }

                Color c = new Color(1f, 0.88f, 0.12f, 1f);

                for (int i = 0; i < dotCount; i++)
                {
                    GameObject dot = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    dot.name = "CloneMod_HERE_Dot" + i;

                    try
                    {
                        // Removing the primitive's collider leaves the dots without any physics
                        // presence.
                        UnityEngine.Object.Destroy(dot.GetComponent<Collider>());
                    }
                    catch
                    {
                    }

                    dot.transform.SetParent(root.transform, false);
                    dot.transform.localScale = Vector3.one * dotSize;
                    // Dots are centred on the root: with three dots and a gap of 0.15, i = 0, 1, 2
                    // give x = -0.15, 0 and 0.15.
                    dot.transform.localPosition = new Vector3((i - (dotCount - 1) * 0.5f) * gap, 0f, 0f);

                    Renderer r = dot.GetComponent<Renderer>();
                    if (r != null)
                    {
                        if (baseMat != null)
                            r.material = baseMat;

                        // Both the plain color property and URP's _BaseColor are set, each in its
                        // own try, because which one applies depends on the shader that was found.
                        try { r.material.color = c; } catch { }
                        try { r.material.SetColor("_BaseColor", c); } catch { }
                    }
                }

                _hereLabelObject = root;
                // The marker lasts two seconds of unscaled time, so a changed Time.timeScale does
                // not change how long it shows; UpdateHereLabel runs once here to place it above
                // the head instead of leaving it at the origin.
                _hereLabelUntil = Time.unscaledTime + 2f;
                UpdateHereLabel();
            }
            catch (Exception ex)
            {
                ClearHereLabel();
                MelonLogger.Warning("[Clone] Could not create selection marker: " + ex.Message);
            }
        }

        // Keeps the selection marker above the active clone and oriented toward the player.
        private void UpdateHereLabel()
        {
            if (_hereLabelObject == null) return;
            // Expiry, or a missing head or clone, removes the marker, so callers need not check
            // these themselves.
            if (Time.unscaledTime >= _hereLabelUntil || _head == null || _clone == null) { ClearHereLabel(); return; }
            // A height of 1.8 lifts the marker 0.252 above the head; below a height of about 1.79
            // the 0.25 floor applies.
            var pos = _head.position + Vector3.up * Mathf.Max(0.25f, _height * 0.14f); _hereLabelObject.transform.position = pos;
            try
            {
                var playerHead = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.physicsRig.m_head : null;
                if (playerHead != null)
                {
                    // Dropping y keeps the row upright, and LookRotation on the reversed direction
                    // turns it about the vertical axis toward the player; a near-zero direction is
                    // skipped because LookRotation cannot use it.
                    var toPlayer = playerHead.position - pos; toPlayer.y = 0f;
                    if (toPlayer.sqrMagnitude > 0.0001f) _hereLabelObject.transform.rotation = Quaternion.LookRotation(-toPlayer.normalized, Vector3.up);
                }
            }
            catch { }
        }

        // Destroys the overhead marker for the selected clone.
        private void ClearHereLabel()
        {
            try { if (_hereLabelObject != null) UnityEngine.Object.Destroy(_hereLabelObject); } catch { }
            _hereLabelObject = null; _hereLabelUntil = 0f;
        }
        #endregion

        #region InteractionRouting
        // Returns true when at least one Hand already holds movable clone geometry.
        private bool HasAttachedHandInteraction()
        {
            // Only grabs flagged attached count; a grip that is pressed but not attached does not
            // hold this clone.
            for (int i = 0; i < _grab.Length; i++) if (_grab[i] != null && _grab[i].attached) return true;
            return false;
        }

        // Scores nearby rigid clone geometry against this active Melon instance.
        private float HandleTargetScore(Vector3 handPosition, float maxSurfaceGap)
        {
            // float.MaxValue means no handle is in range; callers compare these scores across
            // workers and keep the lowest.
            if (_handles == null || _handles.Count == 0) return float.MaxValue;
            float best = float.MaxValue;

            for (int i = 0; i < _handles.Count; i++)
            {
                Handle h = _handles[i];
                if (h == null || h.a == null || h.c == null)
                    continue;
                // Type 3 handles count only when bone grabbing is enabled, and type 0 handles also
                // need transform b.
                if (h.type == 3 && !PrefGrabBones.Value)
                    continue;
                if (h.type == 0 && h.b == null)
                    continue;

                HandleSeg(h, out Vector3 segA, out Vector3 segB);
                // Distance is measured to the closest point on the handle's segment, so with the
                // radius it describes a capsule around that segment.
                Vector3 closest = ClosestOnSeg(handPosition, segA, segB);
                float rawDistance = (closest - handPosition).magnitude;
                // Example: rad 0.05, hand 0.12 from the segment and gap 0.1 passes because 0.12 is
                // at most 0.15, and the score becomes 0.07.
                if (rawDistance > h.rad + maxSurfaceGap)
                    continue;

                // Subtracting the radius makes a hand inside the handle score negative, so it
                // beats a hand that is only near some surface.
                float paddedDistance = rawDistance - h.rad;
                if (paddedDistance < best) best = paddedDistance;
            }

            return best;
        }

        // Scores nearby physical-ragdoll rigidbodies against this active Melon instance.
        private float RagTargetScore(Vector3 handPosition, float maxDistance)
        {
            if (_rag == null || _rag.Count == 0) return float.MaxValue;
            float best = float.MaxValue;
            for (int i = 0; i < _rag.Count; i++)
            {
                RagBone ragBone = _rag[i];
                if (ragBone == null || ragBone.col == null || ragBone.rb == null || ragBone.px == null) continue;
                // Collider.ClosestPoint returns the hand position itself when the hand is inside a
                // convex collider, so these scores bottom out at zero, unlike HandleTargetScore;
                // bones lacking a collider, rigidbody or px are skipped.
                float rawDistance = (ragBone.col.ClosestPoint(handPosition) - handPosition).magnitude;
                if (rawDistance > maxDistance) continue;
                if (rawDistance < best) best = rawDistance;
            }
            return best;
        }

        // Stores the chosen worker for this frame and clears grip state left by a previous interaction.
        private CloneMod SetInteractionWorker(CloneMod target)
        {
            // When routing switches to a different worker, prev is reset on that worker's
            // unattached grabs so each starts without grip state from its last interaction;
            // attached grabs keep theirs.
            if (!ReferenceEquals(target, _interactionWorker) && target != null)
            {
                for (int i = 0; i < target._grab.Length; i++)
                    if (target._grab[i] != null && !target._grab[i].attached) target._grab[i].prev = false;
            }
            _interactionWorker = target;
            return target;
        }

        // Picks the one clone that owns the current Hand input.
        private CloneMod ResolveInteractionWorker()
        {
            // Workers forward to the manager, so every instance gets the same decision, stored on
            // the manager's _interactionWorker.
            if (_isWorker && _manager != null) return _manager.ResolveInteractionWorker();
            EnsureCloneSlots();
            // First priority: a worker already holding an attached grab keeps the input, and the
            // earliest such slot wins.
            for (int i = 0; i < _clones.Count; i++)
            {
                var worker = _clones[i] != null ? _clones[i].Runtime : null;
                if (worker != null && worker._clone != null && worker.HasAttachedHandInteraction())
                    return SetInteractionWorker(worker);
            }

            bool leftGrip = HandGripHeld(true), rightGrip = HandGripHeld(false);
            Transform leftHand = HandT(true), rightHand = HandT(false);
            bool gripPressed = leftGrip || rightGrip;
            // Second priority, with a grip held: only frozen or ragdolled clones compete, each
            // scored by its nearest gripping hand; if none is in range, input falls back to the
            // active slot.
            if (gripPressed)
            {
                CloneMod gripWorker = null;
                float bestGrip = float.MaxValue;
                for (int i = 0; i < _clones.Count; i++)
                {
                    var worker = _clones[i] != null ? _clones[i].Runtime : null;
                    if (worker == null || worker._clone == null || (!worker._ragdolled && !worker._frozen)) continue;
                    bool useRagdoll = worker._ragdolled || worker.PrefRagdollGrab.Value;
                    // Reach scales with the worker's height with a 0.02 floor, and ragdoll
                    // grabbing triples it with a 0.3 floor; for example, reach 0.1 at height 1.8
                    // gives 0.18, or 0.54 in ragdoll mode.
                    float pose = Mathf.Max(0.02f, PrefReach.Value * worker._height);
                    float maxGap = useRagdoll ? Mathf.Max(pose * 3f, 0.3f) : pose;
                    float workerBest = float.MaxValue;
                    if (leftGrip && leftHand != null)
                    {
                        // Ragdolled workers score against their ragdoll colliders; all others
                        // score against their handles, even when PrefRagdollGrab has widened the
                        // gap.
                        float score = worker._ragdolled ? worker.RagTargetScore(leftHand.position, maxGap) : worker.HandleTargetScore(leftHand.position, maxGap);
                        if (score < workerBest) workerBest = score;
                    }
                    if (rightGrip && rightHand != null)
                    {
                        float score = worker._ragdolled ? worker.RagTargetScore(rightHand.position, maxGap) : worker.HandleTargetScore(rightHand.position, maxGap);
                        if (score < workerBest) workerBest = score;
                    }
                    // Strict less-than means a worker with no hit, still at float.MaxValue, is
                    // never picked, and the earlier slot wins a tie.
                    if (workerBest < bestGrip) { bestGrip = workerBest; gripWorker = worker; }
                }
                return SetInteractionWorker(gripWorker ?? ActiveWorker);
            }

            // If grip is not pressed, prefer the clone nearest either Hand that can react to touch:
            // frozen clones with touch enabled, or ragdolled clones that resume on touch.
            CloneMod touchWorker = null;
            float bestTouch = float.MaxValue;
            for (int i = 0; i < _clones.Count; i++)
            {
                var worker = _clones[i] != null ? _clones[i].Runtime : null;
                if (worker == null || worker._clone == null) continue;
                float workerBest = float.MaxValue;
                if (worker._frozen && !worker._ragdolled && worker.PrefTouch.Value)
                {
                    // The margin is clamped to at least zero, so even a negative setting still
                    // lets a hand that overlaps a handle register.
                    float maxTouchGap = Mathf.Max(0f, worker.PrefTouchMargin.Value);
                    if (leftHand != null) workerBest = Mathf.Min(workerBest, worker.HandleTargetScore(leftHand.position, maxTouchGap));
                    if (rightHand != null) workerBest = Mathf.Min(workerBest, worker.HandleTargetScore(rightHand.position, maxTouchGap));
                }
                if (worker._ragdolled && worker.PrefTouchUnragdoll.Value)
                {
                    // The resume distance is a fixed 0.08 from the collider surface and does not
                    // scale with clone height.
                    const float RESUME_DISTANCE = 0.08f;
                    if (leftHand != null) workerBest = Mathf.Min(workerBest, worker.RagTargetScore(leftHand.position, RESUME_DISTANCE));
                    if (rightHand != null) workerBest = Mathf.Min(workerBest, worker.RagTargetScore(rightHand.position, RESUME_DISTANCE));
                }
                if (workerBest < bestTouch) { bestTouch = workerBest; touchWorker = worker; }
            }
            return SetInteractionWorker(touchWorker ?? ActiveWorker);
        }

        // Removes a destroyed worker from the owner list without deleting the full slot list.
        private void RemoveWorkerSlot(CloneMod worker)
        {
            if (worker == null || _isWorker) return;
            EnsureCloneSlots();
            // The matching slot is set to null rather than removed, so other slot indices and
            // _active stay valid; menu values refresh only when the active slot was cleared, and
            // inter-clone collision ignores are rebuilt afterwards.
            for (int i = 0; i < _clones.Count; i++) if (_clones[i] != null && ReferenceEquals(_clones[i].Runtime, worker)) { _clones[i] = null; if (i == _active) RefreshMenuValues(); RefreshInterCloneCollisionIgnores(); return; }
        }

        // Collects this clone's runtime colliders while skipping global instance IDs already in the result set.
        private static List<Collider> CollectCloneColliders(CloneMod worker)
        {
            var result = new List<Collider>();
            if (worker == null) return result;
            // Instance IDs drop colliders reached by more than one route, such as one found both
            // in the hierarchy and in one of the lists below.
            var seen = new HashSet<int>();
            Action<Collider> add = c =>
            {
                if (c == null) return; try { if (seen.Add(c.GetInstanceID())) result.Add(c); } catch { }
            };
            try
            {
                // The pivot's hierarchy is searched when it exists, otherwise the clone's, and the
                // true argument includes colliders on inactive objects.
                if (worker._pivot != null)
                {
                    var kids = worker._pivot.GetComponentsInChildren<Collider>(true);
                    for (int i = 0; i < kids.Length; i++) add(kids[i]);
                }
                else if (worker._clone != null)
                {
                    var kids = worker._clone.GetComponentsInChildren<Collider>(true);
                    for (int i = 0; i < kids.Length; i++) add(kids[i]);
                }
            }
            catch { }
            // These lists are added outside the try, so a failed hierarchy search does not skip
            // them; entries of _cloneBodyColliders that are not Colliders become null through as
            // and are dropped by add.
            for (int i = 0; i < worker._parts.Count; i++) add(worker._parts[i] != null ? worker._parts[i].cap : null);
            for (int i = 0; i < worker._ragCols.Count; i++) add(worker._ragCols[i]);
            for (int i = 0; i < worker._cloneBodyColliders.Count; i++) add(worker._cloneBodyColliders[i] as Collider);
            return result;
        }
        #endregion
    }
}
