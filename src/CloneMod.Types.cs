/*
 * Declares the nested data types, bone tables, caches and per-instance state that the partial
 * CloneMod class shares, plus the ragdoll force routine run on each step. Preference values are
 * wrapped so that a live MelonLoader entry and a detached local copy are read and written through
 * the same interface. Handle, Grab, ColPart, RagBone and RagPin are plain mutable records that
 * other methods fill in and read; Grab is kept once per hand in a two-element array.
 * ApplyRagdollForces works through _rag, _grab and _pins in a fixed order: it caps the speed of
 * free bones, drives held bones toward the hands, pushes bones away from empty hands, and then
 * springs pinned bones back toward their stored pose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using MelonLoader;
using UnityEngine;

namespace CloneMod
{
    public partial class CloneMod : MelonMod
    {
        // Preference value that can be read from a MelonLoader entry or held as a detached local copy.
        private interface ICloneValue
        {
            /// <summary>
            /// Untyped access, so callers can hold entries of different T in one collection and
            /// read or write them alike.
            /// </summary>
            object BoxedValue { get; set; }

            /// <summary>
            /// Returns a copy detached from any preference entry; writes to the copy never reach
            /// the saved setting.
            /// </summary>
            ICloneValue CloneForWorker();

            void ResetToDefault();
        }

        /// <summary>
        /// When _backing is set, Value reads and writes the entry directly and _localValue is never
        /// read again; when it is null, _localValue is the only store.
        /// </summary>
        private sealed class CloneValue<T> : ICloneValue
        {
            private readonly MelonPreferences_Entry<T> _backing;
            private readonly T _defaultValue;
            private T _localValue;

            public CloneValue(MelonPreferences_Entry<T> backing, T defaultValue)
            {
                _backing = backing;
                _defaultValue = defaultValue;
                // Seeds the local copy from the entry when one exists, otherwise from the default.
                _localValue = backing != null ? backing.Value : defaultValue;
            }

            /// <summary>
            /// Used only by CloneForWorker to build an unbacked copy.
            /// </summary>
            private CloneValue(T value, T defaultValue)
            {
                _backing = null;
                _defaultValue = defaultValue;
                _localValue = value;
            }

            public T Value
            {
                get { return _backing != null ? _backing.Value : _localValue; }
                set
                {
                    if (_backing != null) _backing.Value = value;
                    else _localValue = value;
                }
            }

            public object BoxedValue
            {
                get { return Value; }
                set
                {
                    // An exact T is stored directly, and null becomes default(T) (0, false or
                    // null). Anything else goes through Convert.ChangeType with the invariant
                    // culture, so a boxed double 0.5 becomes 0.5f for a float entry and the string
                    // "1.5" parses with a dot in any locale. Values that cannot be converted
                    // throw.
                    if (value is T) Value = (T)value;
                    else if (value == null) Value = default(T);
                    else Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                }
            }

            public ICloneValue CloneForWorker()
            {
                // Captures the current value, read from the entry if there is one, together with
                // the same default.
                return new CloneValue<T>(Value, _defaultValue);
            }

            public void ResetToDefault()
            {
                // Goes through the Value setter, so a backed instance writes the default into its
                // preference entry.
                Value = _defaultValue;
            }
        }

        /// <summary>
        /// Pairs a CloneMod runtime with the slot number it occupies.
        /// </summary>
        private sealed class CloneInstance
        {
            public CloneMod Runtime;
            public int Slot;
        }
        // sublimb pose handles
        private class Handle
        {
            public int type; public int role; public int kind; public float side;
            public Transform a, b, c;
            public float rad, ext;
            public Behaviour phys;
            public SkinnedMeshRenderer jawBlendRenderer;
            /// <summary>
            /// Starts at -1, which is not a valid blend-shape index.
            /// </summary>
            public int jawBlendIndex = -1;
            public bool virtualJaw;
            public bool jawBlendEdited, jawBlendHeld;
            public float jawBlendRestWeight;
            public Vector3 gPos, gVel; public bool gInit;
            public Vector3 anchor; public bool anchorSet;
            public Transform sh; public Transform[] chain; public Vector3 restDirP, restPoleP, hingeA; public bool restValid;
            /// <summary>
            /// Both axes start as local forward until they are set elsewhere.
            /// </summary>
            public Vector3 anat = Vector3.forward, pole = Vector3.forward;
            public float limit = 180f, maxBend = 150f; // Anatomical twist/bend
            public Transform eye; public bool isLeftEye;
            public Vector3 scaleA = Vector3.one; public Vector3 scaleB = Vector3.one;
        }
        /// <summary>
        /// Per-hand grab state: what is held, and the hand and bone poses captured when the grab
        /// began, so later frames can apply the change since then.
        /// </summary>
        private class Grab
        {
            public bool prev; public bool attached; public bool prevTouch;
            public Handle limb;
            public Vector3 offset;
            public Vector3 worldOff;
            public Quaternion handStartRot, pivotStartRot;
            public Behaviour disabledPhys;
            public bool physWasEnabled;
            /// <summary>
            /// Each Grab allocates its own lists, so the two hands never share collider
            /// bookkeeping.
            /// </summary>
            public List<Collider> handCols = new List<Collider>();
            public List<Collider> ignoredCols = new List<Collider>();
            public Quaternion boneStartRot;
            public Quaternion boneStartLocalRot = Quaternion.identity;
            public Quaternion parentStartLocalRot = Quaternion.identity;
            public float twistDone;
            public Vector3 handStartPosition, headStartWorldPosition, neckStartWorldPosition;
            public Quaternion headStartWorldRot = Quaternion.identity;
            public Quaternion rotStartPv = Quaternion.identity, neckStartPv = Quaternion.identity, headStartPv = Quaternion.identity;
            public float jawBlendStartWeight;
            public RagBone ragBone; public Vector3 ragOffset; // Ragdoll mode: picked up bone and grab offset.
            public Quaternion ragHandRot0 = Quaternion.identity, ragBoneRot0 = Quaternion.identity;
            public string preGrabSnapshot; public bool preGrabSnapshotValid; // Scene state saved before the held limb was moved, for undo.
        }
        private class ColPart
        {
            public GameObject go; public Rigidbody rb; public CapsuleCollider cap;
            public Transform a, b;
            public float rad, ext;
            public bool useFwd;
            public Vector3 tp; public Quaternion tr = Quaternion.identity;
        }
        /// <summary>
        /// Local position and rotation of a transform, kept with the source transform it was taken
        /// from.
        /// </summary>
        private sealed class PhysicsRestPose
        {
            public Transform transform;
            public Transform sourceTransform;
            public Vector3 localPosition;
            public Quaternion localRotation;
        }
        private sealed class PhysicsLivePair
        {
            public Transform source;
            public Transform clone;
        }
        /// <summary>
        /// Holds a component's damping, elasticity, stiffness and inert values so that they can be
        /// restored.
        /// </summary>
        private sealed class PhysTuneSnapshot
        {
            public Behaviour component;
            public float damping, elasticity, stiffness, inert;
        }
        /// <summary>
        /// One physics body in the ragdoll. ApplyRagdollForces reads rb for velocity and forces, px
        /// for the body's world pose, col for touch distance, and frozen to exclude the bone from
        /// all forces.
        /// </summary>
        private class RagBone
        {
            public HumanBodyBones hb; public Transform t; public GameObject go; public Transform px;
            public Rigidbody rb; public Collider col; public RagBone parent; public RagBone hingeChild;
            public ConfigurableJoint cj; public bool hinge; public Matrix4x4 rel; public bool frozen;
        }
        /// <summary>
        /// Target world position and rotation; ApplyRagdollForces springs b.px toward pos and rot.
        /// </summary>
        private class RagPin { public RagBone b; public Vector3 pos; public Quaternion rot; }
        public enum EyesMode
        {
            Off,
            Target,
            Manual
        }

        public enum ReturnMode
        {
            Keep,
            Spring
        }

        public enum EyesTargetSource
        {
            PlayerHead,
            PlayerLeftHand,
            PlayerRightHand,
            CloneLeftHand,
            CloneRightHand
        }

        /// <summary>
        /// Eighteen humanoid bones: the six from hips to head, then the upper arm, lower arm and
        /// hand on each side, then the upper leg, lower leg and foot on each side.
        /// </summary>
        private static readonly HumanBodyBones[] RAG_BONES = {
            HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest, HumanBodyBones.Neck, HumanBodyBones.Head,
            HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
            HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand,
            HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot,
            HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot
        };

        /// <summary>
        /// Fifteen bones, three per finger from proximal to distal, in order from thumb to little
        /// finger.
        /// </summary>
        private static readonly HumanBodyBones[] LEFT_FINGER_BONES =
        {
            HumanBodyBones.LeftThumbProximal, HumanBodyBones.LeftThumbIntermediate, HumanBodyBones.LeftThumbDistal,
            HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftIndexDistal,
            HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftMiddleIntermediate, HumanBodyBones.LeftMiddleDistal,
            HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftRingIntermediate, HumanBodyBones.LeftRingDistal,
            HumanBodyBones.LeftLittleProximal, HumanBodyBones.LeftLittleIntermediate, HumanBodyBones.LeftLittleDistal
        };

        /// <summary>
        /// Mirrors LEFT_FINGER_BONES in the same order, so index i names the same joint on each
        /// hand.
        /// </summary>
        private static readonly HumanBodyBones[] RIGHT_FINGER_BONES =
        {
            HumanBodyBones.RightThumbProximal, HumanBodyBones.RightThumbIntermediate, HumanBodyBones.RightThumbDistal,
            HumanBodyBones.RightIndexProximal, HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightIndexDistal,
            HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightMiddleIntermediate, HumanBodyBones.RightMiddleDistal,
            HumanBodyBones.RightRingProximal, HumanBodyBones.RightRingIntermediate, HumanBodyBones.RightRingDistal,
            HumanBodyBones.RightLittleProximal, HumanBodyBones.RightLittleIntermediate, HumanBodyBones.RightLittleDistal
        };

        private static IntPtr _prefabCratePtr = IntPtr.Zero;
        /// <summary>
        /// FieldInfo cache keyed by the pair of type and field name.
        /// </summary>
        private static readonly Dictionary<ValueTuple<Type, string>, FieldInfo> _fiCache = new Dictionary<ValueTuple<Type, string>, FieldInfo>();
        /// <summary>
        /// Static, so these maps are shared by every CloneMod instance rather than held per clone.
        /// </summary>
        private static readonly Dictionary<int, Vector3> _physGrabOverride = new Dictionary<int, Vector3>();
        private static readonly Dictionary<int, bool> _physGrabOverrideActive = new Dictionary<int, bool>();
        /// <summary>
        /// Sets of methods, so adding the same method twice has no effect.
        /// </summary>
        private static readonly HashSet<MethodBase> _patchedMirrorPhysicsMethods = new HashSet<MethodBase>();
        private static readonly HashSet<MethodBase> _patchedPhysGrabMethods = new HashSet<MethodBase>();

        // Ragdoll
        private void ApplyRagdollForces()
        {
            // Velocity caps on free bones.
            float grabStrength = Mathf.Max(0.05f, PrefRagGrabStrength.Value);
            // sqrMagnitude is compared against squared limits: 64 stands for 8 m/s and 225 for 15
            // rad/s. A velocity of (10,0,0) has a squared magnitude of 100, which is over 64, so
            // it is rescaled to (8,0,0) and keeps its direction.
            for (int i = 0; i < _rag.Count; i++)
            {
                RagBone rb = _rag[i];
                if (rb.rb == null || rb.frozen || IsRagHeld(rb)) continue; // Held bone tracks the hand instead
                if (rb.rb.velocity.sqrMagnitude > 64f) rb.rb.velocity = rb.rb.velocity.normalized * 8f;
                if (rb.rb.angularVelocity.sqrMagnitude > 225f) rb.rb.angularVelocity = rb.rb.angularVelocity.normalized * 15f;
            }
            // Grab: drive whichever bone was actually picked up.
            for (int s = 0; s < 2; s++)
            {
                Grab gg = _grab[s];
                // Only an attached grab with a live, unfrozen bone is driven.
                if (gg.ragBone == null || gg.ragBone.rb == null || gg.ragBone.px == null || !gg.attached) continue;
                if (gg.ragBone.frozen) continue;
                Transform hand = HandT(s == 0);
                if (hand == null) continue;
                RagBone b = gg.ragBone;
                Rigidbody rb = b.rb;
                // Rigid mode makes the body kinematic and moves it with MovePosition and
                // MoveRotation. Velocities are zeroed once, on the switch, so no leftover motion
                // remains.
                if (PrefRagRigidGrab.Value)
                {
                    // Rigid: kinematic bone follows the hand.
                    if (!rb.isKinematic) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; rb.isKinematic = true; }
                    // With hand rotation on, the bone turns by the same amount the hand has turned
                    // since the grab (current hand rotation times the inverse of the grab-time
                    // hand rotation, applied to the grab-time bone rotation). Otherwise the bone
                    // keeps its present rotation.
                    Quaternion tgtQ = PrefRotateHand.Value
                        ? hand.rotation * Quaternion.Inverse(gg.ragHandRot0) * gg.ragBoneRot0 : b.px.rotation;
                    // Places the bone so that its grab offset, rotated by tgtQ, lands exactly on
                    // the hand.
                    rb.MovePosition(hand.position - (tgtQ * gg.ragOffset));
                    rb.MoveRotation(tgtQ);
                }
                else
                {
                    // Dynamic: capped velocity toward the hand.
                    if (rb.isKinematic) rb.isKinematic = false;
                    // World point on the bone that was grabbed; this is the point pulled toward
                    // the hand.
                    Vector3 worldOff = b.px.TransformPoint(gg.ragOffset);
                    // Velocity grows with the gap, scaled by gain times strength, and is then
                    // capped at speed times strength. grabStrength is floored at 0.05, so both
                    // factors stay above zero; at a strength of 0.5 the pull and the cap are both
                    // halved.
                    Vector3 toTarget = (hand.position - worldOff) * (RAG_GRAB_GAIN * grabStrength);
                    float maxSpeed = RAG_GRAB_SPEED * grabStrength;
                    if (toTarget.sqrMagnitude > maxSpeed * maxSpeed) toTarget = toTarget.normalized * maxSpeed;
                    rb.velocity = toTarget;
                    // Removes 20% of spin on each call, so a dragged bone settles instead of
                    // tumbling.
                    rb.angularVelocity = rb.angularVelocity * 0.8f;
                }
            }
            // Push free bones away from an empty hand that touches them.
            if (PrefRagTouchPush.Value)
            {
                for (int h = 0; h < 2; h++)
                {
                    if (_grab[h].attached) continue; // Never fling a bone currently held.
                    Transform hand = HandT(h == 0);
                    if (hand == null) continue;
                    for (int i = 0; i < _rag.Count; i++)
                    {
                        RagBone rb = _rag[i];
                        if (rb.frozen || rb.rb == null || rb.col == null) continue;
                        if (IsRagHeld(rb)) continue;
                        // Uses the nearest point on the collider. If the hand is inside the
                        // collider that point is the hand itself, giving a distance of 0, which
                        // the check below skips to avoid dividing by zero.
                        Vector3 cp = rb.col.ClosestPoint(hand.position);
                        Vector3 dlt = cp - hand.position; float dist = dlt.magnitude;
                        if (dist >= RAG_TOUCH_MARGIN || dist < 0.0001f) continue;
                        // Pushes away from the hand. The push falls off linearly from
                        // RAG_TOUCH_ACCEL at contact to zero at RAG_TOUCH_MARGIN; at half the
                        // margin it is half the full acceleration.
                        rb.rb.AddForceAtPosition((dlt / dist) * (RAG_TOUCH_ACCEL * (1f - dist / RAG_TOUCH_MARGIN)), cp, ForceMode.Acceleration);
                    }
                }
            }
            // Damped spring toward the pinned pose.
            float k = Mathf.Max(25f, PrefRagPinStiff.Value), d = Mathf.Sqrt(k) * 1.4f;
            // Stiffness k is floored at 25 and damping is d = 1.4·√k; for example, k = 100 gives d
            // = 14.
            for (int i = 0; i < _pins.Count; i++)
            {
                RagPin p = _pins[i];
                if (p.b == null || p.b.rb == null || p.b.px == null) continue;
                // Skip frozen and held bones.
                if (p.b.frozen || IsRagHeld(p.b)) continue;
                Rigidbody brb = p.b.rb;
                Vector3 f = (p.pos - p.b.px.position) * k - brb.velocity * d;
                // Caps the linear pull at 250 so that a pin far away cannot launch the bone.
                if (f.magnitude > 250f) f = f.normalized * 250f;
                brb.AddForce(f, ForceMode.Acceleration);
                // Rotation still needed to reach the pinned orientation from the current one.
                Quaternion dq = p.rot * Quaternion.Inverse(p.b.px.rotation);
                dq.ToAngleAxis(out float ang, out Vector3 ax);
                // ToAngleAxis returns 0–360°. Wrapping makes 350° become −10°, so the torque takes
                // the short way round.
                if (ang > 180f) ang -= 360f;
                Vector3 tq = ax * (ang * Mathf.Deg2Rad);
                // Rotational spring and damping use 0.6 of the linear gains.
                brb.AddTorque(tq * (k * 0.6f) - brb.angularVelocity * (d * 0.6f), ForceMode.Acceleration);
            }
        }

		/// <summary>
		/// Only logs a message; bone ragdoll states are left as they are.
		/// </summary>
		private void OnRagdollModeChanged(bool on)
		{
			// Unfrozen bones keep their last state — no bulk unragdoll on mode change.
			if (on) MelonLogger.Msg("[Clone] Ragdoll Grab ON - grab part to ragdoll/unragdoll per-bone.");
			else MelonLogger.Msg("[Clone] Ragdoll Grab OFF - parts keep their ragdoll state.");
		}

		/// <summary>
		/// -1 until a slot is assigned.
		/// </summary>
		private int _slotIndex = -1;
        private readonly List<CloneInstance> _clones = new List<CloneInstance>();
        private readonly List<Handle> _handles = new List<Handle>();
        private readonly Grab[] _grab = { new Grab(), new Grab() }; // 0=left 1=right
        private readonly List<Behaviour> _dbones = new List<Behaviour>();
        /// <summary>
        /// Maps keyed by integer id; _physicsLivePairIds sits alongside _physicsLivePairs, so
        /// membership can be checked by id without scanning the list.
        /// </summary>
        private readonly Dictionary<int, PhysicsRestPose> _physicsRestPose = new Dictionary<int, PhysicsRestPose>();
        private readonly List<PhysicsLivePair> _physicsLivePairs = new List<PhysicsLivePair>();
        private readonly HashSet<int> _physicsLivePairIds = new HashSet<int>();
        private readonly List<PhysTuneSnapshot> _physTuneSnapshots = new List<PhysTuneSnapshot>();
        private readonly HashSet<int> _warnedNonUniformPhys = new HashSet<int>();
        private readonly List<ColPart> _parts = new List<ColPart>();
        private Quaternion _pinRot = Quaternion.identity;
        private Quaternion _restRot = Quaternion.identity;
        private Vector3 _fwdAnat = Vector3.forward;
        private Quaternion _jawRestLocalRotation = Quaternion.identity;
        private Vector3 _jawHingeLocal = Vector3.right;
        /// <summary>
        /// Default height of 1.8, in Unity units.
        /// </summary>
        private float _height = 1.8f;
        private Vector3 _anchorHeading = Vector3.forward;
        private readonly List<RagBone> _rag = new List<RagBone>();
        private readonly List<Collider> _ragCols = new List<Collider>();
        /// <summary>
        /// Default total ragdoll mass of 75.
        /// </summary>
        private float _ragTotalMass = 75f;
        private readonly List<RagPin> _pins = new List<RagPin>();
        private readonly HashSet<int> _cloneDboneIds = new HashSet<int>();
        private readonly HashSet<int> _physSkipIds = new HashSet<int>();
        private readonly List<SkinnedMeshRenderer> _bsSrc = new List<SkinnedMeshRenderer>();
        private readonly List<SkinnedMeshRenderer> _bsDst = new List<SkinnedMeshRenderer>();
        private readonly Dictionary<int, Vector3> _eyeFwdLocal = new Dictionary<int, Vector3>();
        private Vector3 _headFwdLocal = Vector3.forward, _headUpLocal = Vector3.up;
        private readonly Dictionary<int, Quaternion> _restEyeRelHead = new Dictionary<int, Quaternion>();
        private readonly List<GameObject> _handleSpheres = new List<GameObject>();
        // Menu settings
        private readonly List<ValueTuple<object, Func<object>>> _menuEls = new List<ValueTuple<object, Func<object>>>();
        // Full-state undo/redo as serialized-save snapshots.
        private readonly List<string> _undoHistory = new List<string>();
        /// <summary>
        /// Redo entries are serialized snapshot strings of the same kind as the undo list.
        /// </summary>
        private readonly List<string> _redoHistory = new List<string>();
        private readonly List<Component> _cloneBodyColliders = new List<Component>();
        /// <summary>
        /// Starts at -1, which no real collider count can equal.
        /// </summary>
        private int _lastColliderCount = -1;
        /// <summary>
        /// Every entry is a lower-case name with no spaces or separators.
        /// </summary>
        private static readonly string[] BLACKLIST = {
            "rigmanager", "controllerrig", "opencontrollerrig", "physicsrig", "animationrig",
            "bodyvitals", "health", "aibrain", "puppetmaster", "puppetbrain",
            "networkobject", "networkentity", "networkplayer", "networkrig", "networkavatar",
            "inputrig", "actionmap", "openxr", "xrbasecontroller", "xrcontroller",
            "playerrigger", "playerrig", "playermovement", "playerhealth",
            "avatarmanager", "avatarcrate", "constrainer", "constrainerutility",
            "audioimpact", "footstepsfx", "impactfx", "bonelabplayeraudio"
        };
    }
}
