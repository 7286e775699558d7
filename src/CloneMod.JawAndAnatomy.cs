/*
 * Part of the clone's posing code: it handles the clone's jaw, adds handles for physics-driven
 * bones, sets up the body's anatomical axes, and holds the rotation and spring math the rest of
 * the class uses. Open, close and toggle each capture the jaw rest, check for a target, push a
 * snapshot, set the two jaw command flags and call ApplyJawCommand; ResumeAvatarJaw clears the
 * flags and puts back the captured rest. AddJawHandle picks a jaw bone by humanoid mapping or by
 * name score, and also looks for a jaw blend shape. Most rotations here are pivot-relative
 * (RotInPivot), and per-bone state lives in arrays indexed through _idx.
 */
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using BoneLib;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
namespace CloneMod
{
    public partial class CloneMod : MelonMod
    {
        // --- Conversion ----------------------------------------------------------
        private void SetRotInPivot(Transform t, Quaternion desired)
        {
            // The parent's pivot-relative rotation is removed from the desired one, so afterwards
            // RotInPivot(t) returns desired; with no parent, desired goes straight into
            // localRotation.
            Quaternion pivotWorld = t.parent != null ? RotInPivot(t.parent) : Quaternion.identity;
            t.localRotation = Quaternion.Inverse(pivotWorld) * desired;
        }

        // --- Jaw -------------------------------------------------------------
        private void OpenJaw()
        {
            if (_clone == null) return;
            // The rest is captured before the target check, so the check sees whatever state that
            // capture leaves.
            CaptureJawCommandRestFromCurrentPose();
            if (!HasJawCommandTarget())
            {
                MelonLogger.Warning("No jaw target.");
                return;
            }
            // The snapshot is pushed only once a target exists, so a command with no jaw adds
            // nothing to the snapshot stack.
            PushEditSnapshot();
            _jawCommandActive = true;
            _jawCommandOpen = true;
            ApplyJawCommand();
        }

        private void CloseJaw()
        {
            if (_clone == null) return;
            CaptureJawCommandRestFromCurrentPose();
            if (!HasJawCommandTarget())
            {
                MelonLogger.Warning("No jaw target.");
                return;
            }
            PushEditSnapshot();
            _jawCommandActive = true;
            _jawCommandOpen = false;
            ApplyJawCommand();
        }

        private void ToggleJaw()
        {
            if (_clone == null) return;
            CaptureJawCommandRestFromCurrentPose();
            if (!HasJawCommandTarget())
            {
                MelonLogger.Warning("No jaw target.");
                return;
            }
            PushEditSnapshot();
            // The open state is flipped before the command is marked active; since ResumeAvatarJaw
            // leaves it false, the first toggle after a resume opens the jaw.
            _jawCommandOpen = !_jawCommandOpen;
            _jawCommandActive = true;
            ApplyJawCommand();
        }

        private void ResumeAvatarJaw()
        {
            if (_clone == null) return;
            // A snapshot is taken only when a jaw command was in effect, so calling this twice in
            // a row pushes just one.
            if (_jawCommandActive) PushEditSnapshot();
            _jawCommandActive = false;
            _jawCommandOpen = false;
            // Without a captured rest the bone keeps its current rotation rather than being reset
            // to an unknown value.
            if (_jawBone != null && _jawRestCaptured) _jawBone.localRotation = _jawRestLocalRotation;
            for (int i = 0; i < _handles.Count; i++)
            {
                Handle h = _handles[i];
                // Every blend-shape jaw handle is reset to the shared _jawRestBlendWeight, not to
                // its own jawBlendRestWeight.
                if (h.type == 4 && h.jawBlendRenderer != null && h.jawBlendIndex >= 0 && _jawRestCaptured)
                    h.jawBlendRenderer.SetBlendShapeWeight(h.jawBlendIndex, _jawRestBlendWeight);
            }
        }

        private void ApplyJawCommand()
        {
            if (!_jawCommandActive || _clone == null) return;
            // An open jaw uses the preference angle clamped to [-90, 90] degrees; a closed jaw
            // uses 0, which turns the bone back to exactly its rest rotation.
            float jawAngle = _jawCommandOpen
                ? Mathf.Clamp(PrefJawAngle.Value, -90f, 90f)
                : 0f;
            if (_jawBone != null && _jawRestCaptured)
            {
                // The angle-axis rotation sits to the left of the rest local rotation, so
                // _jawHingeLocal is read in the parent's frame.
                _jawBone.localRotation =
                    Quaternion.AngleAxis(jawAngle, _jawHingeLocal) * _jawRestLocalRotation;
                int bone;
                // The jaw's per-bone edit, held and velocity entries are cleared so they no longer
                // apply over the commanded pose; the bounds check uses _edited's length for all
                // three arrays.
                if (_idx != null && _idx.TryGetValue(_jawBone.GetInstanceID(), out bone)
                    && bone >= 0 && bone < _edited.Length)
                {
                    _edited[bone] = false;
                    _held[bone] = false;
                    _vel[bone] = Vector3.zero;
                }
            }
            // Shape opening grows linearly up to 45 degrees: a 30 degree angle gives 30/45 =
            // 0.667, so 66.7; any angle of 45 or more either way gives 100. Closed uses the rest
            // weight.
            float blend = _jawCommandOpen
                ? Mathf.Clamp01(Mathf.Abs(jawAngle) / 45f) * 100f
                : _jawRestBlendWeight;
            for (int i = 0; i < _handles.Count; i++)
            {
                Handle h = _handles[i];
                if (h.type != 4 || h.jawBlendRenderer == null || h.jawBlendIndex < 0)
                    continue;
                // Open weight adds to each handle's own rest weight and caps at 100: rest 20 plus
                // 66.7 gives 86.7, rest 50 gives 100.
                float weight = _jawCommandOpen
                    ? Mathf.Clamp(h.jawBlendRestWeight + blend, 0f, 100f)
                    : h.jawBlendRestWeight;
                h.jawBlendRenderer.SetBlendShapeWeight(h.jawBlendIndex, weight);
                // The handle's edit and held flags are cleared as well.
                h.jawBlendEdited = false;
                h.jawBlendHeld = false;
            }
        }

        private void AddJawHandle()
        {
            if (_clone == null) return;
            // Jaw state is reset first, so a failed search leaves no earlier jaw bone or rest
            // behind.
            _jawBone = null;
            _jawRestCaptured = false;
            _jawRestSynced = false;
            // The humanoid mapping is tried first; only without it are all transforms, inactive
            // ones included, scored by name.
            Transform h = Bone(HumanBodyBones.Jaw);
            if (h == null)
            {
                Transform[] all = _clone.GetComponentsInChildren<Transform>(true);
                int best = int.MinValue;
                for (int i = 0; i < all.Length; i++)
                {
                    Transform t = all[i];
                    if (t == null || !IsJawTransform(t)) continue;
                    string n = t.name.ToLowerInvariant().Replace("_", "").Replace("-", "").Replace(" ", "");
                    // Names are lowercased with '_', '-' and spaces removed: "mandible" scores
                    // 100, "lowerjaw" 95, a name ending in "jaw" 90, any other IsJawTransform
                    // match 75. "Lower_Jaw" on a leaf bone scores 95 - 10 = 85.
                    int score = n.Contains("mandible") ? 100
                        : n.Contains("lowerjaw") ? 95
                        : (n == "jaw" || n.EndsWith(":jaw") || n.EndsWith("jaw")) ? 90
                        : 75;
                    if (IsHumanoidTransform(t)) score += 20;
                    if (t.childCount == 0) score -= 10;
                    // Strict greater-than keeps the first transform found among equal scores.
                    if (score > best)
                    {
                        best = score;
                        h = t;
                    }
                }
            }
            // With no jaw bone at all, only a blend-shape jaw is tried.
            if (h == null) AddJawBlendShapeHandle();
            else
            {
                Transform ch = null;
                // The farthest descendant more than 0.02 m away (0.0004 squared) becomes the
                // second transform passed to AddRot; if none is that far, the jaw's parent is
                // used.
                float best = 0.0004f;
                Transform[] descendantTransforms = h.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < descendantTransforms.Length; i++)
                {
                    Transform t = descendantTransforms[i];
                    if (t == null || t == h) continue;
                    float d = (t.position - h.position).sqrMagnitude;
                    if (d > best)
                    {
                        best = d;
                        ch = t;
                    }
                }
                if (ch == null) ch = h.parent;
                if (ch == null || ch == h) AddJawBlendShapeHandle();
                else
                {
                    _jawBone = h;
                    // The rest local rotation is recorded here, when the handle is made, and the
                    // rest is flagged as not yet synced.
                    _jawRestLocalRotation = h.localRotation;
                    _jawRestCaptured = true;
                    _jawRestSynced = false;
                    RecomputeJawHinge();
                    // Handle sizes scale with _height: at a height of 1.8 they are 0.063 and
                    // 0.027.
                    AddRot(h, ch, 42f, 0.035f * _height, 0.015f * _height, 5);
                    // A blend-shape handle is added as well, so a jaw bone and a jaw shape can
                    // both be driven.
                    AddJawBlendShapeHandle();
                }
            }
        }
        private void AddJawBlendShapeHandle()
        {
            // Only renderers in _bsDst are searched; an empty or missing list adds nothing.
            if (_bsDst == null || _bsDst.Count == 0) return;
            SkinnedMeshRenderer bestR = null;
            int bestI = -1;
            int bestScore = 0;
            for (int i = 0; i < _bsDst.Count; i++)
            {
                SkinnedMeshRenderer r = _bsDst[i];
                if (r == null || r.sharedMesh == null) continue;
                for (int j = 0; j < r.sharedMesh.blendShapeCount; j++)
                {
                    string n = r.sharedMesh.GetBlendShapeName(j)
                        .ToLowerInvariant()
                        .Replace("_", "")
                        .Replace("-", "")
                        .Replace(" ", "")
                        .Replace(".", "");
                    // After removing '_', '-', ' ' and '.', "Jaw_Open" becomes "jawopen" (100) and
                    // "mouth.open" becomes "mouthopen" (88). Unmatched shapes score 0 and can
                    // never win, since bestScore starts at 0 and must be beaten strictly.
                    int score = n.Contains("jawopen") ? 100
                        : n.Contains("openjaw") ? 95
                        : n.Contains("jawdrop") ? 92
                        : n.Contains("mouthopen") ? 88
                        : 0;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestR = r;
                        bestI = j;
                    }
                }
            }
            Transform head = Bone(HumanBodyBones.Head);
            // The head bone is required because the virtual jaw segment is placed relative to it.
            if (bestR == null || bestI < 0 || head == null) return;
            float rad = 0.055f * _height;
            // The shape's current weight becomes the shared rest weight, and the rest counts as
            // captured even when no jaw bone was found.
            _jawRestBlendWeight = bestR.GetBlendShapeWeight(bestI);
            _jawRestCaptured = true;
            _jawRestSynced = false;
            // Both ends point at the head; HandleSeg recognises virtualJaw and builds a chin
            // segment from the head instead.
            _handles.Add(new Handle
            {
                type = 4,
                role = 5,
                a = head,
                c = head,
                rad = rad,
                ext = 0f,
                virtualJaw = true,
                jawBlendRenderer = bestR,
                jawBlendIndex = bestI,
                jawBlendRestWeight = _jawRestBlendWeight
            });
        }
        private void AddPhysBoneHandles()
        {
            if (_dbones == null || _dbones.Count == 0) return;
            // Skeleton bones are put into the set first, so a physics particle that is also a
            // regular bone gets no second handle.
            var seen = new HashSet<Transform>();
            if (_bones != null)
                for (int k = 0; k < _bones.Length; k++) if (_bones[k] != null) seen.Add(_bones[k]);

            int total = 0;
            for (int v = 0; v < _dbones.Count; v++)
            {
                Behaviour db = _dbones[v];
                if (db == null) continue;
                try
                {
                    // Reflection walks m_ParticleTrees, then each tree's m_Particles, then each
                    // particle's m_Transform; a missing field or null value skips that level, and
                    // any exception skips the rest of that component.
                    System.Type dt = db.GetType();
                    System.Reflection.FieldInfo fTrees = dt.GetField("m_ParticleTrees",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Public);
                    if (fTrees == null) continue;
                    System.Collections.IEnumerable trees = fTrees.GetValue(db) as System.Collections.IEnumerable;
                    if (trees == null) continue;
                    foreach (object tree in trees)
                    {
                        if (tree == null) continue;
                        System.Reflection.FieldInfo fPt = tree.GetType().GetField("m_Particles",
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic
                            | System.Reflection.BindingFlags.Public);
                        if (fPt == null) continue;
                        System.Collections.IEnumerable parts = fPt.GetValue(tree) as System.Collections.IEnumerable;
                        if (parts == null) continue;
                        foreach (object part in parts)
                        {
                            if (part == null) continue;
                            System.Reflection.FieldInfo fT = part.GetType().GetField("m_Transform",
                                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic
                                | System.Reflection.BindingFlags.Public);
                            if (fT == null) continue;
                            Transform t = fT.GetValue(part) as Transform;
                            // HashSet.Add returns false for a transform already present, so each
                            // transform gets at most one handle.
                            if (t == null || !seen.Add(t)) continue;
                            _handles.Add(new Handle
                            {
                                type = 3,
                                a = t,
                                c = t,
                                rad = 0.025f * _height,
                                ext = 0f,
                                phys = db
                            });
                            total++;
                        }
                    }
                }
                catch { }
            }
            // Live physics pairs contribute their clone transforms too, deduplicated against the
            // same set, with no physics component attached.
            for (int i = 0; i < _physicsLivePairs.Count; i++)
            {
                PhysicsLivePair pair = _physicsLivePairs[i];
                Transform clone = pair != null ? pair.clone : null;
                if (clone == null || !seen.Add(clone)) continue;
                _handles.Add(new Handle
                {
                    type = 3,
                    a = clone,
                    c = clone,
                    rad = 0.025f * _height,
                    ext = 0f,
                    phys = null
                });
                total++;
            }
            // The log line is written only when at least one handle was added.
            if (total > 0) MelonLogger.Msg("[Clone] Added " + total + " physics bone handles.");
        }

        // --- Anatomy -------------------------------------------------------
        // Work out the body's sideways and forward axes once, at spawn, from the
        // bones themselves, and give every limb chain its anatomical bend direction.
        private void InitAnatomy()
        {
            if (_pivot == null) return;
            Transform pv = _pivot.transform;

            // Left -> right upper leg gives us the body's sideways axis. Projecting
            // it flat about the pivot up axis keeps the forward axis level.
            Vector3 side = Vector3.right;
            Transform cl = Bone(HumanBodyBones.LeftUpperLeg), cr = Bone(HumanBodyBones.RightUpperLeg);
            if (cl != null && cr != null)
            {
                // Both hip points are taken in pivot space: left at x = -0.1 and right at x = +0.1
                // give side (1,0,0), and Cross(side, up) then gives forward (0,0,1).
                side = pv.InverseTransformPoint(cr.position) - pv.InverseTransformPoint(cl.position);
                side.y = 0f;
                // If the hips coincide once flattened, pivot right is used so the axis never
                // becomes zero.
                if (side.sqrMagnitude < 1e-6f) side = Vector3.right;
                side.Normalize();
            }
            Vector3 fwd = Vector3.Cross(side, Vector3.up);
            _fwdAnat = fwd;

            for (int i = 0; i < _handles.Count; i++)
            {
                Handle h = _handles[i];
                if (h.type != 0) continue;   // only limb chains have a hinge constraint
                // Kind 0 bends backward and down with a 0.2 sideways lean by h.side; other kinds
                // bend forward and up with 0.1. With side (1,0,0), forward (0,0,1) and h.side 1,
                // kind 0 is (0.2, -0.35, -1) before normalising.
                Vector3 bend = (h.kind == 0)
                    ? -fwd + Vector3.down * 0.35f + side * h.side * 0.2f
                    : fwd + Vector3.up * 0.5f + side * h.side * 0.1f;
                h.anat = bend.normalized;
                // The pole starts out equal to the anatomical bend direction.
                h.pole = h.anat;
            }
        }

        // --- Player vs clone -----------------------------------------------
        // Read the player's hand off the physics rig.
        private Transform HandT(bool left)
        {
            try
            {
                // Any failure while reading the rig, such as the player rig not existing yet,
                // returns null.
                RigManager rm = BoneLib.Player.RigManager;
                if (rm == null) return null;
                PhysicsRig pr = rm.physicsRig;
                if (pr == null) return null;
                Hand hand = left ? pr.leftHand : pr.rightHand;
                return hand != null ? hand.transform : null;
            }
            catch { return null; }
        }
        // --- Per-hand grip ------------------------------------------------
        // Find whichever grip method the controller exposes once and invoke it per side.
        private static void FindGripMethod(object ctrl)
        {
            // The searched flag is set first, so a controller with no grip method is not searched
            // again on every call. _gripM is static and found from the first controller's type,
            // then used for both hands.
            _gripSearched = true;
            System.Type t = ctrl.GetType();
            string[] names = { "GetGrabbedButton", "GetGripButton", "GetGrabButton",
                "GetGrabbed", "GetGrip", "GetGrab" };
            // Named candidates are tried in order and must take no parameters and return bool or
            // float; the loop stops at the first match.
            for (int i = 0; i < names.Length && _gripM == null; i++)
                try
                {
                    var m = t.GetMethod(names[i], System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                        null, System.Type.EmptyTypes, null);
                    if (m != null && (m.ReturnType == typeof(bool) || m.ReturnType == typeof(float))) _gripM = m;
                }
                catch { }
            // Otherwise any parameterless bool or float method with "grip" or "grab" in its name
            // is accepted, except names containing "down" or "up".
            if (_gripM == null)
                foreach (var m in t.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                {
                    if (m.GetParameters().Length != 0) continue;
                    if (m.ReturnType != typeof(bool) && m.ReturnType != typeof(float)) continue;
                    string n = m.Name.ToLowerInvariant();
                    if (!n.Contains("grip") && !n.Contains("grab")) continue;
                    if (n.Contains("down") || n.Contains("up")) continue;
                    _gripM = m;
                    break;
                }
            // The return type is recorded so callers know whether the result is a button or an
            // analog value.
            if (_gripM != null) _gripFloat = _gripM.ReturnType == typeof(float);
        }
        // Whether the grip for one hand is down right now.
        private static bool HandGripHeld(bool left)
        {
            try
            {
                BaseController ctrl = left ? BoneLib.Player.LeftController : BoneLib.Player.RightController;
                if (ctrl == null) return false;
                if (!_gripSearched) FindGripMethod(ctrl);
                if (_gripM == null) return false;
                object r = _gripM.Invoke(ctrl, null);
                if (r is bool) return (bool)r;
                // A float result counts as held above 0.5, so 0.6 is held and 0.5 is not; any
                // exception reports not held.
                if (r is float) return (float)r > 0.5f;
            }
            catch { }
            return false;
        }

        // Rotation of a transform, expressed relative to the pivot. This keeps
        // the math immune to the pivot itself rotating.
        private Quaternion RotInPivot(Transform t)
        {
            // Local rotations are multiplied from t up to, but not including, the pivot. If t is
            // not under the pivot the loop climbs to the root and the result is a world rotation.
            // _pivot must be set.
            Quaternion q = Quaternion.identity;
            Transform pv = _pivot.transform;
            for (Transform c = t; c != null && c != pv; c = c.parent)
                q = c.localRotation * q;
            return q;
        }
        private Quaternion WorldToPivotDelta(Quaternion dW)
        {
            Transform t = _pivot.transform;
            Quaternion pw = t.rotation;
            // Conjugating by the pivot's rotation re-expresses a world-space delta rotation in the
            // pivot's frame.
            Quaternion dP = Quaternion.Inverse(pw) * dW * pw;
            // Negative scale is a reflection the matrices absorb, but it also swaps the
            // sense of rotation about the other two axes. Negate y and z together for it.
            if (t.localScale.x < 0f) dP = new Quaternion(dP.x, -dP.y, -dP.z, dP.w);
            return dP;
        }
        private static float TwistAngle(Quaternion q, Vector3 axis)
        {
            // This is the twist part of a swing-twist split, and axis must be unit length. For 90
            // degrees about y, q = (0, 0.707, 0, 0.707): s = 0.707, atan2 gives 45, doubled to 90,
            // then wrapped into [-180, 180].
            Vector3 v = new Vector3(q.x, q.y, q.z);
            float s = Vector3.Dot(v, axis);
            return Mathf.DeltaAngle(0f, 2f * Mathf.Atan2(s, q.w) * Mathf.Rad2Deg);
        }

        // Rotate a transform about a point rather than about its own origin.
        private static void RotateAbout(Transform pv, Vector3 point, Quaternion desiredWorldRot)
        {
            // dW is the change from the current rotation to the desired one. Rotating the offset
            // from point by dW keeps point fixed in the world while the transform turns.
            Quaternion dW = desiredWorldRot * Quaternion.Inverse(pv.rotation);
            pv.position = point + dW * (pv.position - point);
            pv.rotation = desiredWorldRot;
        }

        // --- Rotation math ---------------------------------------------------
        // Closest point on segment AB to P.
        private static Vector3 ClosestOnSeg(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float d = ab.sqrMagnitude;
            // u is the projection parameter clamped to [0, 1]. For a=(0,0,0), b=(2,0,0),
            // p=(3,1,0), u = 6/4 = 1.5, clamped to 1, which returns b. A zero-length segment
            // returns a.
            float u = d > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / d) : 0f;
            return a + ab * u;
        }

        private static void HandleSeg(Handle h, out Vector3 s0, out Vector3 s1)
        {
            if (h.virtualJaw && h.a != null)
            {
                // A blend-shape jaw has no bone of its own: place the segment below
                // and in front of the head bone, where the chin is.
                Vector3 mandible = h.a.position - h.a.up * (h.rad * 0.65f) + h.a.forward * (h.rad * 0.35f);
                s0 = mandible;
                s1 = mandible - h.a.up * (h.rad * 1.15f);
                return;
            }
            if (h.type == 5 && h.a != null)
            {
                s0 = h.a.position;
                // A type 5 handle runs from a to c, or collapses to a point when c is missing or
                // equal to a.
                s1 = (h.c != null && h.c != h.a) ? h.c.position : h.a.position;
                return;
            }
            // All other types need both the start transform and c to be set. ext pushes the far
            // end further out along the segment; a zero-length segment is left as it is.
            Transform from = (h.type == 0) ? h.b : h.a;   // pole end / parent end
            s0 = from.position;
            s1 = h.c.position;
            if (h.ext > 0f)
            {
                Vector3 d = s1 - s0;
                if (d.sqrMagnitude > 1e-8f) s1 = s1 + d.normalized * h.ext;
            }
        }

        private void MarkEdited(Transform t, bool held)
        {
            int i;
            // Index 0 is never marked. The held flag is only ever set here, never cleared.
            if (t != null && _idx != null && _idx.TryGetValue(t.GetInstanceID(), out i) && i > 0)
            {
                _edited[i] = true;
                if (held) _held[i] = true;
            }
        }

        // Note how a bone is currently moving, so its spring can carry that motion on.
        // Measured here, after a rotation, from the change in the bone's local rotation.
        private void TrackVel(Transform t, Quaternion before, float dt)
        {
            int i;
            if (t == null || dt < 1e-5f
                || !_idx.TryGetValue(t.GetInstanceID(), out i) || i <= 0) return;
            // d is the change in local rotation since before. ToAngleAxis gives 0 to 360, and
            // subtracting 360 above 180 picks the shorter signed turn.
            Quaternion d = t.localRotation * Quaternion.Inverse(before);
            float ang; Vector3 ax; d.ToAngleAxis(out ang, out ax);
            if (ang > 180f) ang -= 360f;
            // The angle becomes radians per second: 9 degrees in 0.02 s is 0.157 / 0.02 = 7.85
            // rad/s. Speed is capped at 12, then the stored velocity moves 40% of the way toward
            // the new value.
            Vector3 v = ax * (ang * Mathf.Deg2Rad / dt);
            if (v.magnitude > 12f) v = v.normalized * 12f;
            _vel[i] = Vector3.Lerp(_vel[i], v, 0.4f);
        }

        // Clamp a bone's local rotation to within limitDeg of its captured base pose.
        private bool ClampToLimit(Transform t, float limitDeg)
        {
            int i;
            if (t == null || _idx == null || !_idx.TryGetValue(t.GetInstanceID(), out i) || i <= 0)
                return false;
            Quaternion lr = t.localRotation;
            // RotateTowards by limitDeg from the base lands exactly limitDeg away along the path
            // toward the current rotation. Returns true only when a clamp happened.
            if (Quaternion.Angle(_baseLr[i], lr) > limitDeg)
            {
                t.localRotation = Quaternion.RotateTowards(_baseLr[i], lr, limitDeg);
                return true;
            }
            return false;
        }

        // A bone may swing only within limits around its base pose, measured along
        // the body's own axes:
        //   down / upLim : about the sideways axis
        //   yaw          : about the up axis
        //   roll         : about the forward axis
        private Quaternion ClampAnat(Transform bone, Quaternion desiredPv,
                                     float down, float upLim, float yaw, float roll)
        {
            int i;
            if (bone == null || _idx == null || !_idx.TryGetValue(bone.GetInstanceID(), out i) || i <= 0)
                return desiredPv;
            // The base local rotation is lifted into pivot space through the parent, so the delta
            // d is measured in the same frame as desiredPv.
            Quaternion parentRot = bone.parent != null ? RotInPivot(bone.parent) : Quaternion.identity;
            Quaternion baseWorld = parentRot * _baseLr[i];
            Quaternion d = desiredPv * Quaternion.Inverse(baseWorld);
            float a; Vector3 ax; d.ToAngleAxis(out a, out ax);
            if (a > 180f) a -= 360f;
            // A near-zero delta, or the NaN axis ToAngleAxis can give for one, returns the base
            // rotation itself.
            if (Mathf.Abs(a) < 1e-3f || float.IsNaN(ax.x)) return baseWorld;
            Vector3 f = _fwdAnat;
            // Cross(up, forward) gives the sideways axis: forward (0,0,1) yields (1,0,0), which
            // matches the side axis InitAnatomy used.
            Vector3 side = Vector3.Cross(Vector3.up, f).normalized;
            Vector3 aa = ax * a;
            // The delta as an angle-axis vector in degrees is split along the three body axes and
            // each part is clamped separately: 60 degrees about side with down = 40 becomes 40.
            // The parts are then recombined into one rotation applied to the base.
            float cf = Mathf.Clamp(Vector3.Dot(aa, side), -upLim, down);
            float cs = Mathf.Clamp(Vector3.Dot(aa, Vector3.up), -yaw, yaw);
            float cl = Mathf.Clamp(Vector3.Dot(aa, f), -roll, roll);
            Vector3 v = side * cf + Vector3.up * cs + f * cl;
            float m = v.magnitude;
            if (m < 1e-4f) return baseWorld;
            return Quaternion.AngleAxis(m, v / m) * baseWorld;
        }


        private void RestoreUnusedArmScales()
        {
            if (_handles.Count == 0) return;
            // Nothing is restored while the ground-arms preference is on and the clone is frozen.
            if (PrefGroundArms != null && PrefGroundArms.Value && _frozen) return;
            for (int i = 0; i < _handles.Count; i++)
            {
                Handle h = _handles[i];
                if (h.type != 0 || h.kind != 0) continue;
                if (h.a == null || h.b == null) continue;
                bool used = false;
                // A chain counts as used when either grab slot is attached to it.
                for (int g = 0; g < 2; g++) if (_grab[g].attached && _grab[g].limb == h) { used = true; break; }
                if (used) continue;
                // Each call eases the scales 20% toward the captured scaleA and scaleB, so an x
                // scale of 1.5 moves to 1.4 on the next call when its target is 1.
                h.a.localScale = Vector3.Lerp(h.a.localScale, h.scaleA, 0.2f);
                h.b.localScale = Vector3.Lerp(h.b.localScale, h.scaleB, 0.2f);
            }
        }

        // --- Springs ---------------------------------------------------------
        // Critically damped spring toward a target. Sub-stepped so it stays stable
        // at any frame rate: a large jump in one frame would otherwise explode it.
        private static void SpringStep(ref Vector3 pos, ref Vector3 vel,
                                       Vector3 target, float w, float dt)
        {
            // The number of substeps is ceil(w * dt / 0.25), clamped to 1..6: w = 20 at dt = 1/60
            // gives 1.33, so 2 steps; dt = 0.1 gives 8, capped at 6.
            int sub = Mathf.Clamp(Mathf.CeilToInt(w * dt / 0.25f), 1, 6);
            float s = dt / sub;
            for (int i = 0; i < sub; i++)
            {
                // Velocity is updated before position, and the position step uses the new
                // velocity; a damping of 2w makes the spring critically damped.
                vel = vel + ((target - pos) * (w * w) - vel * (2f * w)) * s;
                pos = pos + vel * s;
            }
        }

        // --- Pose capture --------------------------------------------------------
        // Capture a limb chain's rest direction, pole direction and hinge axis,
        // expressed relative to its parent within the pivot.
        private void CaptureRestFrame(Handle h)
        {
            if (h == null || h.type != 0 || h.a == null || h.b == null || h.c == null || _pivot == null) return;
            try
            {
                Transform pv = _pivot.transform;
                // All three joint positions are taken in pivot space, so the captured frame does
                // not depend on where the pivot stands or how it is turned.
                Vector3 pa = pv.InverseTransformPoint(h.a.position);
                Vector3 pb = pv.InverseTransformPoint(h.b.position);
                Vector3 pc = pv.InverseTransformPoint(h.c.position);
                Vector3 along = pc - pa;
                if (along.sqrMagnitude < 1e-8f) return;
                Vector3 dir = along.normalized;

                Vector3 mid = pb - pa;
                // The pole is the part of a-to-b that is perpendicular to a-to-c, meaning how far
                // the middle joint sits off the line through the chain's ends.
                Vector3 pole = mid - dir * Vector3.Dot(mid, dir);
                Vector3 pd;
                // Poles for geometrically straight chains are chosen from the anatomy,
                // not measured from the nearly degenerate triangle.
                if (mid.magnitude > 1e-5f && pole.magnitude > 0.12f * mid.magnitude)
                    pd = pole.normalized;
                else
                {
                    Vector3 bend = h.anat - dir * Vector3.Dot(h.anat, dir);
                    if (bend.sqrMagnitude > 1e-6f) pd = bend.normalized;
                    else
                    {
                        // With no usable anatomy direction, a vector perpendicular to the chain is
                        // used, taken from Cross with right when the chain lies along up.
                        pd = Vector3.Cross(dir, Vector3.up);
                        if (pd.sqrMagnitude < 1e-6f) pd = Vector3.Cross(dir, Vector3.right);
                        pd.Normalize();
                    }
                }

                // Rest and pole directions are stored in the parent's frame so they turn with the
                // parent; hingeA is stored in a's own frame.
                Quaternion parentRot = h.a.parent != null ? RotInPivot(h.a.parent) : Quaternion.identity;
                Quaternion inv = Quaternion.Inverse(parentRot);
                h.restDirP = inv * dir;
                h.restPoleP = inv * pd;
                h.hingeA = Quaternion.Inverse(RotInPivot(h.a)) * Vector3.Cross(dir, pd);
                // restValid is set only on success; an exception leaves it as it was.
                h.restValid = true;
            }
            catch { }
        }
    }
}
