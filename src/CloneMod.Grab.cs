/*
 * Lets a hand grab and pose a clone. Acquire finds the handle nearest the hand, stores starting
 * offsets and rotations in the Grab, and the solvers here read them back. Limbs are driven by
 * two-bone IK, end bones and hands follow the hand's rotation, handles a hand brushes get pushed
 * aside, and the shoulder, the spine and then the whole pivot take over once a target is out of
 * reach. Most work is done in the pivot's local space (pv.InverseTransformPoint). The methods
 * share _pivot, _pivVel, _handles, _grab and _restPos, and DetachGrab reverses what Acquire set
 * up.
 */
using System;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace CloneMod;

public partial class CloneMod : MelonMod
{
    /// <summary>
    /// Bends chain a→b→c so that c heads toward target, which is already in pivot-local
    /// coordinates. Each bone is turned by pre-multiplying its RotInPivot rotation with a delta
    /// computed from pivot-local positions.
    /// </summary>
    private void SolveTwoBone(Handle h, Vector3 target)
    {
        Transform pv = _pivot.transform;
        Vector3 A = pv.InverseTransformPoint(h.a.position);
        Vector3 B = pv.InverseTransformPoint(h.b.position);
        Vector3 C = pv.InverseTransformPoint(h.c.position);

        // Optional arm stretch. k is the target distance over 98% of the chain, capped by
        // PrefHandStretch. For example, with l1 = l2 = 0.3, d0 = 0.7 and a pref of 1.5, k =
        // min(1.5, 0.7/0.588) ≈ 1.19. The upper bone scales by k and the lower by 1/k. The 0.35
        // lerp eases toward that over several calls.
        if (h.kind == 0 && h.scaleA != Vector3.zero)
        {
            float l1 = (B - A).magnitude, l2 = (C - B).magnitude, lt = l1 + l2;
            float d0 = (target - A).magnitude;
            float k = 1f;
            if (PrefHandStretch.Value > 1.01f && lt > 0.0001f && d0 > lt * 0.98f)
                k = Mathf.Min(PrefHandStretch.Value, d0 / (lt * 0.98f));

            Vector3 wU = h.scaleA * k, wF = h.scaleB / k;
            h.a.localScale = Vector3.Lerp(h.a.localScale, wU, 0.35f);
            h.b.localScale = Vector3.Lerp(h.b.localScale, wF, 0.35f);

            // Re-read the positions, because the scale change can move b and c.
            A = pv.InverseTransformPoint(h.a.position);
            B = pv.InverseTransformPoint(h.b.position);
            C = pv.InverseTransformPoint(h.c.position);
        }

        float l1b = (B - A).magnitude, l2b = (C - B).magnitude;
        // A zero-length bone gives no triangle to solve, so the pose is left as is.
        if (l1b < 0.0001f || l2b < 0.0001f) return;

        Vector3 dT = target - A;
        float d = dT.magnitude;
        if (d < 0.0001f) return;
        Vector3 axis = dT / d;

        // maxBend sets the smallest interior elbow angle, and the law of cosines turns that into
        // the closest the wrist may get. With l1 = l2 = 0.3 and maxBend 150: dMin² = 0.18 −
        // 0.18·cos30° ≈ 0.024, so dMin ≈ 0.155. The |l1−l2| floor keeps the triangle valid. The
        // 0.999 factor on dMax keeps a slight bend, so y stays above 0 and the pole still decides
        // the elbow side.
        float cosMin = Mathf.Cos((180f - h.maxBend) * Mathf.Deg2Rad);
        float dMin = Mathf.Sqrt(Mathf.Max(0f, l1b * l1b + l2b * l2b - 2f * l1b * l2b * cosMin));
        dMin = Mathf.Max(dMin, Mathf.Abs(l1b - l2b) + 0.002f);
        float dMax = (l1b + l2b) * 0.999f;
        // Soft cushion for targets inside dMin. The smoothstepped depth f pushes d out by up to
        // pm/4. With a 0.6 chain, pm = 0.048, so a target 0.024 inside gives f = 0.5 and d = dMin
        // + 0.006.
        if (d < dMin)
        {
            float pm = Mathf.Max(0.01f, (l1b + l2b) * 0.08f);
            float f = Mathf.Clamp01((dMin - d) / pm);
            f = f * f * (3f - 2f * f);
            d = Mathf.Lerp(dMin, Mathf.Min(dMax, dMin + pm * 0.25f), f);
        }
        d = Mathf.Clamp(d, dMin, dMax);

        // The rest frame is captured on demand. If that still leaves it invalid, the code falls
        // back to the heuristic pole.
        bool twistFix = PrefTwistFix.Value;
        if (twistFix && !h.restValid) CaptureRestFrame(h);
        twistFix = twistFix && h.restValid;

        Vector3 pole;
        if (twistFix)
        {
            // true twist reference: the bend plane swings rigidly with the segment from its rest angle.
            Quaternion parentDelta = h.a.parent != null ? RotInPivot(h.a.parent) : Quaternion.identity;
            // The stored rest direction and rest pole are carried by the parent's current
            // rotation.
            Vector3 restDir = parentDelta * h.restDirP;
            Vector3 restPole = parentDelta * h.restPoleP;
            // Swing the rest pole by the minimal rotation from the rest direction to the current
            // axis, then strip its component along the axis.
            pole = Quaternion.FromToRotation(restDir, axis) * restPole;
            pole -= axis * Vector3.Dot(pole, axis);
            // A degenerate pole is replaced by any perpendicular: cross with up, or with right
            // when the axis is vertical.
            if (pole.sqrMagnitude < 1e-8f)
            {
                Vector3 alt = Vector3.Cross(axis, Vector3.up);
                if (alt.sqrMagnitude < 1e-6f) alt = Vector3.Cross(axis, Vector3.right);
                pole = alt.normalized;
            }
            else pole.Normalize();
        }
        else
        {
            // Heuristic pole. It uses the elbow's current sideways offset and h.anat, each with
            // the axis component removed. Each counts only above its threshold: 8% of the upper
            // length for the elbow, and 0.25 in length for anat.
            Vector3 vMid = B - A;
            Vector3 vMidPerp = vMid - axis * Vector3.Dot(vMid, axis);
            Vector3 vAnatPerp = h.anat - axis * Vector3.Dot(h.anat, axis);
            bool hasMid = vMidPerp.magnitude > 0.08f * l1b;
            bool hasAnat = vAnatPerp.magnitude > 0.25f;
            // When the two roughly agree (dot > −0.2), the elbow direction leads and anat is mixed
            // in at 0.3 weight. Otherwise either one alone is used, then last call's h.pole, then
            // a cross-product fallback.
            if (hasMid && hasAnat && Vector3.Dot(vMidPerp.normalized, vAnatPerp.normalized) > -0.2f)
                pole = (vMidPerp.normalized + vAnatPerp.normalized * 0.3f).normalized;
            else if (hasAnat)
                pole = vAnatPerp.normalized;
            else if (hasMid)
                pole = vMidPerp.normalized;
            else
            {
                Vector3 carried = h.pole - axis * Vector3.Dot(h.pole, axis);
                if (carried.sqrMagnitude > 1e-6f) pole = carried.normalized;
                else
                {
                    Vector3 alt = Vector3.Cross(axis, Vector3.up);
                    if (alt.sqrMagnitude < 1e-6f) alt = Vector3.Cross(axis, Vector3.right);
                    pole = alt.normalized;
                }
            }
        }
        // Kept so the next call can reuse it as the carried fallback.
        h.pole = pole;

        // Law of cosines. x is the elbow's distance along the axis and y its height toward the
        // pole. With l1 = l2 = 0.3 and d = 0.4: x = 0.16/0.8 = 0.2 and y = √(0.09−0.04) ≈ 0.224.
        // newC sits at the clamped d, so it can fall short of the target.
        float x = (l1b * l1b - l2b * l2b + d * d) / (2f * d);
        float y = Mathf.Sqrt(Mathf.Max(0f, l1b * l1b - x * x));
        Vector3 newB = A + axis * x + pole * y;
        Vector3 newC = A + axis * d;

        // A minimal rotation aims the upper bone at newB, but it leaves the roll about the bone
        // free. The twist-fix block below sets that roll.
        Quaternion q1 = Quaternion.FromToRotation(B - A, newB - A);
        SetRotInPivot(h.a, q1 * RotInPivot(h.a));

        if (twistFix)
        {
            // Rolls the upper bone about its own direction so its hingeA axis lines up with the
            // bend-plane normal cross(axis, pole). Both are projected onto the plane across na
            // before the signed angle is taken. Rolls under 0.05° are skipped.
            Vector3 na = (newB - A).normalized;
            Quaternion qCur = RotInPivot(h.a);
            Vector3 cU = qCur * h.hingeA;
            Vector3 des = Vector3.Cross(axis, pole);
            Vector3 cURej = cU - na * Vector3.Dot(cU, na);
            Vector3 desRej = des - na * Vector3.Dot(des, na);
            if (cURej.sqrMagnitude > 1e-8f && desRej.sqrMagnitude > 1e-8f)
            {
                float twAng = Vector3.SignedAngle(cURej, desRej, na);
                if (Mathf.Abs(twAng) > 0.05f)
                    SetRotInPivot(h.a, Quaternion.AngleAxis(twAng, na) * qCur);
            }
        }

        // Re-read after rotating a, since b and c moved with it. Then aim the lower bone from b at
        // newC.
        Vector3 C2 = pv.InverseTransformPoint(h.b.position);
        Vector3 E2 = pv.InverseTransformPoint(h.c.position);
        Quaternion q2 = Quaternion.FromToRotation(E2 - C2, newC - C2);
        SetRotInPivot(h.b, q2 * RotInPivot(h.b));
    }

    /// <summary>
    /// The end bone follows the hand's rotation since the grab began, applied on top of rotStartPv.
    /// k = 1 − e^(−speed·gs·dt) keeps the easing independent of frame rate. With speed 10, gs 1 and
    /// dt 1/90, k ≈ 0.105. ShareTwist runs before c is set, and pc is captured before the set so
    /// TrackVel sees the change.
    /// </summary>
    private void ApplyEndRotation(Grab g, Handle h, Transform hand, float dt, bool rigid, float gs)
    {
        Quaternion dW = hand.rotation * Quaternion.Inverse(g.handStartRot);
        Quaternion desC = WorldToPivotDelta(dW) * g.rotStartPv;
        float k = rigid ? 1f : Mathf.Clamp01(1f - Mathf.Exp(-PrefHandSpeed.Value * gs * dt));
        Quaternion nC = k >= 0.999f ? desC : Quaternion.Slerp(RotInPivot(h.c), desC, k);
        if (PrefTwistFix.Value) ShareTwist(h, nC, h.kind == 0 ? 70f : 45f);
        Quaternion pc = h.c.localRotation;
        SetRotInPivot(h.c, nC);
        ClampToLimit(h.c, h.kind == 0 ? 170f : 100f);
        TrackVel(h.c, pc, dt); MarkEdited(h.c, true);
    }

    /// <summary>
    /// When the desired end rotation twists past lim about the end bone's axis, the excess goes
    /// into b. The twist is measured on desiredC taken relative to b's rotation, against the stored
    /// _baseLr entry for c. For example, with ta = 90 and lim = 70, b is rolled 20° about the axis.
    /// It needs c in _idx at an index above 0.
    /// </summary>
    private void ShareTwist(Handle h, Quaternion desiredC, float lim)
    {
        if (h.b == null || h.c == null || _idx == null) return;
        int cIdx;
        if (!_idx.TryGetValue(h.c.GetInstanceID(), out cIdx) || cIdx <= 0) return;

        Vector3 axis = h.c.localPosition;
        if (axis.sqrMagnitude < 1e-10f) return;
        axis.Normalize();

        Quaternion nc = Quaternion.Inverse(RotInPivot(h.b)) * desiredC;
        Quaternion twist = nc * Quaternion.Inverse(_baseLr[cIdx]);

        float ta = TwistAngle(twist, axis);
        float td = 0f;
        if (ta > lim) td = ta - lim;
        else if (ta < -lim) td = ta + lim;
        if (Mathf.Abs(td) < 0.01f) return;

        h.b.localRotation = h.b.localRotation * Quaternion.AngleAxis(td, axis);
        ClampToLimit(h.b, 150f);
    }

    /// <summary>
    /// Spreads the hand's roll about axisFrom→axisTo over bones. g.twistDone holds the roll already
    /// applied, so only the change since the last call is used. DeltaAngle wraps this, so going
    /// from 170 to −170 gives +20, not −340.
    /// </summary>
    private void ApplyHandTwist(Grab g, Transform hand, Transform axisFrom, Transform axisTo, Transform[] bones, float limPerBone, float dt)
    {
        if (bones == null || bones.Length == 0 || axisFrom == null || axisTo == null) return;
        Transform pv = _pivot.transform;
        Vector3 a0 = pv.InverseTransformPoint(axisFrom.position);
        Vector3 a1 = pv.InverseTransformPoint(axisTo.position);
        Vector3 axis = a1 - a0;
        if (axis.sqrMagnitude < 1e-8f) return;
        axis.Normalize();

        Quaternion dW = hand.rotation * Quaternion.Inverse(g.handStartRot);
        Quaternion dL = WorldToPivotDelta(dW);
        float twist = TwistAngle(dL, axis);
        float delta = Mathf.DeltaAngle(g.twistDone, twist);
        g.twistDone = twist;
        if (Mathf.Abs(delta) < 0.01f) return;

        // Each bone gets an equal share, for example 30° over 3 bones is 10° each. Null entries
        // are skipped but still count in the divisor.
        Quaternion dq = Quaternion.AngleAxis(delta / bones.Length, axis);
        for (int i = 0; i < bones.Length; i++)
        {
            Transform b = bones[i];
            if (b == null) continue;
            Quaternion pr = b.localRotation;
            SetRotInPivot(b, dq * RotInPivot(b));
            ClampToLimit(b, limPerBone);
            TrackVel(b, pr, dt);
            MarkEdited(b, true);
        }
    }

    /// <summary>
    /// Pushes handles the hand overlaps out of its way. A handle is penetrated when the hand is
    /// within rad + margin of its segment, and the push is 85% of the overlap, away from the hand.
    /// With rad 0.05, margin 0.02 and d 0.04, the push is 0.03·0.85 = 0.0255.
    /// </summary>
    private void TouchHand(Vector3 handPos, float dt)
    {
        if (_pivot == null) return;
        Transform pv = _pivot.transform;
        float margin = Mathf.Max(0f, PrefTouchMargin.Value);

        for (int i = 0; i < _handles.Count; i++)
        {
            Handle h = _handles[i];
            // Types 3, 4, 5 and neck/head handles (type 1, role 1) are never pushed by touch.
            if (h.type == 3 || h.type == 4 || h.type == 5) continue;
            if (h.type == 1 && h.role == 1) continue;
            if (h.a == null || h.c == null) continue;
            if (h.type == 0 && h.b == null) continue;       // two-bone handles read both bones

            // Skip handles a hand is actively dragging -- the drag already moves them
            bool grabbed = false;
            for (int gi = 0; gi < 2; gi++)
                if (_grab[gi].attached && _grab[gi].limb == h) { grabbed = true; break; }
            if (grabbed) continue;

            Vector3 hp, tip; HandleSeg(h, out hp, out tip);
            Vector3 cp = ClosestOnSeg(handPos, hp, tip);
            Vector3 toSeg = cp - handPos;  // direction from hand toward closest seg point
            float d = toSeg.magnitude;

            float thr = h.rad + margin;
            // A zero distance gives no push direction, so that handle is skipped.
            if (d >= thr || d < 0.00001f) continue;

            Vector3 wPush = toSeg / d * ((thr - d) * 0.85f);

            if (h.type == 0)
            {
                Quaternion aP = h.a.localRotation, bP = h.b.localRotation;
                // Seed the follow state the first time, as Acquire does for grabbed limbs.
                if (!h.gInit) { h.gPos = h.c.position; h.gVel = Vector3.zero; h.gInit = true; }
                SolveTwoBone(h, pv.InverseTransformPoint(h.c.position + wPush));
                ClampToLimit(h.a, h.kind == 0 ? 168f : 153f);
                TrackVel(h.a, aP, dt); TrackVel(h.b, bP, dt);
                MarkEdited(h.a, false); MarkEdited(h.b, false);
            }
            else if (h.type == 1)
            {
                // Single-bone handle: a is turned so the direction from a to c swings toward the
                // pushed point.
                Vector3 o = pv.InverseTransformPoint(h.a.position);
                Vector3 cur = pv.InverseTransformPoint(h.c.position);
                Vector3 tw = pv.InverseTransformPoint(h.c.position + wPush);
                Vector3 cr = cur - o; Vector3 dl = tw - o;
                if (cr.sqrMagnitude < 1e-8f || dl.sqrMagnitude < 1e-8f) continue;
                Quaternion pA = h.a.localRotation;
                SetRotInPivot(h.a, Quaternion.FromToRotation(cr, dl) * RotInPivot(h.a));
                ClampToLimit(h.a, h.limit);
                TrackVel(h.a, pA, dt); MarkEdited(h.a, false);
            }
            else if (h.type == 2)
            {
                // root bone moves whole clone slightly when touched
                if (_hips != null && !PelvisPinActive)
                {
                    // Half the push is converted into pivot-local space and back, then added to
                    // the pivot.
                    Vector3 lp = pv.InverseTransformDirection(wPush) * 0.5f;
                    _pivot.transform.position += _pivot.transform.TransformDirection(lp);
                    _pivVel = Vector3.zero;  // don't accumulate velocity from touch
                }
            }
        }
    }

    /// <summary>
    /// Chooses the handle a hand grabs. ed is the distance to the capsule surface, plus a penalty
    /// of 5% of height for type 2 and 0.03 for type 3, so those lose close calls. A new candidate
    /// wins outright only if it beats the current best by more than 0.01. Within 0.01, the one
    /// whose segment midpoint is closer wins.
    /// </summary>
    private void Acquire(Grab g, Transform hand, float reach)
    {
        g.limb = null;
        if (_handles.Count == 0 || hand == null) return;
        Vector3 hp = hand.position;

        Handle best = null; float bd = float.MaxValue; float bmid = float.MaxValue;
        for (int i = 0; i < _handles.Count; i++)
        {
            Handle h = _handles[i];
            if (h.type == 3 && !PrefGrabBones.Value) continue;  // bone handles only when the grab-bones pref is on
            if (h.a == null || h.c == null) continue;
            if (h.type == 0 && h.b == null) continue;
            Vector3 segStart, tip; HandleSeg(h, out segStart, out tip);
            Vector3 p = ClosestOnSeg(hp, segStart, tip);
            float cd = (p - hp).magnitude;
            if (cd > h.rad + reach) continue;
            float ed = cd - h.rad + (h.type == 2 ? 0.05f * _height : 0f);
            if (h.type == 3) ed += 0.03f;
            float mid = (hp - (segStart + tip) * 0.5f).magnitude;  // distance to capsule center, tie-breaker
            if (ed < bd - 0.01f) { bd = ed; best = h; bmid = mid; }
            else if (Mathf.Abs(ed - bd) < 0.01f && mid < bmid) { best = h; bmid = mid; }
        }
        if (best == null) return;

        Transform pv = _pivot.transform;

        // An undo snapshot is taken only for a frozen, non-ragdolled clone while history isn't
        // suppressed. An empty serialization counts as no snapshot.
        if (_frozen && !_ragdolled && !_suppressHistory)
        {
            g.preGrabSnapshot = SerializeClonePose();
            g.preGrabSnapshotValid = !string.IsNullOrEmpty(g.preGrabSnapshot);
            if (g.preGrabSnapshotValid) PushUndoHistory(g.preGrabSnapshot, true);
        }

        g.limb = best; g.attached = true;
        g.handStartRot = hand.rotation; g.handStartPosition = hand.position;
        // The reference rotation for ApplyEndRotation. It is bone a for type 1 role 5, otherwise c
        // when present, otherwise a.
        g.rotStartPv = RotInPivot(best.type == 1 && best.role == 5 ? best.a :
                                  best.c != null ? best.c :
                                  best.a);
        g.twistDone = 0f;

        if (best.type == 4 && best.jawBlendRenderer != null && best.jawBlendIndex >= 0)
            g.jawBlendStartWeight = best.jawBlendRenderer.GetBlendShapeWeight(best.jawBlendIndex);

        // Each handle type records what its drag needs. Type 2 stores the hips (or pivot) offset
        // and both start rotations. Type 3 stores the bone's start pose and registers a physics
        // override at its current position, keyed by instance ID. Neck/head handles store the
        // start values FollowHeadAroundNeck reads.
        if (best.type == 2)
        {
            Vector3 joint = _hips != null ? _hips.position : pv.position;
            g.offset = hand.InverseTransformPoint(joint); g.worldOff = joint - hand.position;
            g.handStartRot = hand.rotation; g.pivotStartRot = pv.rotation;
        }
        else if (best.type == 3)
        {
            g.offset = hand.InverseTransformPoint(best.a.position);
            g.handStartRot = hand.rotation;
            g.boneStartRot = best.a.rotation;
            g.boneStartLocalRot = best.a.localRotation;
            g.disabledPhys = null;
            g.physWasEnabled = false;
            int id = best.a.GetInstanceID();
            _physGrabOverride[id] = best.a.position;
            _physGrabOverrideActive[id] = true;
        }
        else
        {
            g.offset = hand.InverseTransformPoint(best.c.position);
            if (best.type == 1 && best.role == 1)
            {
                g.headStartWorldPosition = best.c.position;
                g.neckStartWorldPosition = best.a.position;
                g.neckStartPv = RotInPivot(best.a);
                g.headStartPv = RotInPivot(best.c);
            }
        }

        if (best.type == 0)
        {
            // The rest frame is taken at grab time, so the twist fix works from the pose the limb
            // had when grabbed.
            CaptureRestFrame(best);
            best.gPos = best.c.position; best.gVel = Vector3.zero; best.gInit = true;
        }

        // DetachGrab undoes these collision ignores through RestoreIgnored.
        CollectHandCols(hand, g.handCols);
        IgnoreGrabParts(g);
    }

    /// <summary>
    /// Undoes Acquire in order: collision ignores, a disabled physics component, then a held
    /// ragdoll bone. Each step is wrapped in its own try so one failure doesn't skip the rest. A
    /// held ragdoll bone is made non-kinematic again unless it is frozen.
    /// </summary>
    private void DetachGrab(Grab g, bool record = true)
    {
        g.preGrabSnapshot = null;
        g.preGrabSnapshotValid = false;
        RestoreIgnored(g);

        // Re-enable a physics component that was switched off for the grab.
        if (g.disabledPhys != null)
        {
            try { g.disabledPhys.enabled = g.physWasEnabled; } catch { }
            g.disabledPhys = null;
        }
        // Hand a held ragdoll bone back to the physics simulation.
        if (g.ragBone != null)
        {
            // Restore the bone's collision with the hand's colliders.
            try
            {
                if (g.ragBone.col != null && g.handCols.Count > 0)
                {
                    for (int o = 0; o < g.handCols.Count; o++)
                        Physics.IgnoreCollision(g.handCols[o], g.ragBone.col, false);
                }
            }
            catch { }
            try { if (g.ragBone.rb != null && !g.ragBone.frozen && g.ragBone.rb.isKinematic) g.ragBone.rb.isKinematic = false; } catch { }
            g.ragBone = null;
        }

        if (g.attached && g.limb != null)
        {
            Handle h = g.limb;
            h.jawBlendHeld = false;
            if (h.type == 4 && PrefReturn.Value == ReturnMode.Keep) h.jawBlendEdited = false;
            if (h.type == 3)
            {
                // An instance ID of 0 stands for no bone. The override entry stays but is marked
                // inactive.
                int id = h.a != null ? h.a.GetInstanceID() : 0;
                if (id != 0) _physGrabOverrideActive[id] = false;
            }
            if (h.type == 2 && PelvisPinActive && PrefRepinOnRelease.Value) CapturePelvisPin();

            h.gInit = false;
            // In Keep mode the released pose becomes the new rest. SyncRest runs, a two-bone limb
            // re-anchors at its end and retakes its rest frame, and a type-2 grab recaptures the
            // ground anchors.
            if (PrefReturn.Value == ReturnMode.Keep)
            {
                if (_pivot != null) SyncRest();
                if (h.type == 0 && h.c != null)
                { h.anchor = h.c.position; h.anchorSet = true; CaptureRestFrame(h); }
                if (h.type == 2) CaptureGroundAnchors();
            }
        }
        g.attached = false; g.limb = null;
    }

    private void ClearAllGrabs(bool record = false)
    {
        // Always release any held hand cleanly instead of dropping the reference.
        for (int i = 0; i < 2; i++) { DetachGrab(_grab[i], record); _grab[i].prev = false; }
    }

    /// <summary>
    /// Spring mode: cap trail from rest so the clone can't be dragged infinitely.
    /// </summary>
    private Vector3 LimitStretch(Vector3 desiredPivotPos)
    {
        // While the pelvis is pinned the pivot stays where it is, whatever is requested.
        if (PelvisPinActive) return _pivot != null ? _pivot.transform.position : desiredPivotPos;
        Vector3 off = desiredPivotPos - _restPos;
        float dist = off.magnitude;
        if (dist < 0.00001f) return desiredPivotPos;

        // With a height of 1.8 and a pref of 0.5, maxDist = 0.9. A 0.9 pull then lands at
        // 0.9·tanh(1) ≈ 0.685, a 2.7 pull at about 0.896, and small pulls pass almost unchanged.
        float maxDist = Mathf.Max(0.05f, PrefStretchLimit.Value * _height);

        // Tanh-shaped soft clamp: pulling far never moves farther than maxDist.
        return _restPos + (off / dist) * (maxDist * (float)Math.Tanh(dist / maxDist));
    }

    // Moves the clone's pivot by delta with acceleration-limited velocity that eases into the target.
    // gs scales both speed and acceleration.
    private void MovePivotSmooth(Vector3 delta, float dt, float gs, bool allowPinnedPelvis = false)
    {
        if (dt < 0.00001f || (PelvisPinActive && !allowPinnedPelvis)) return;  // pinned pelvis: don't relocate the clone
        // _pulled is set even when rigid mode moves the pivot instantly.
        _pulled = true;
        Transform pvT = _pivot.transform;
        if (PrefRigid.Value)
        {
            pvT.position += delta;
            _pivVel = Vector3.zero;
            return;
        }

        Vector3 target = pvT.position + delta;
        if (!allowPinnedPelvis && PrefReturn.Value == ReturnMode.Spring) target = LimitStretch(target);

        Vector3 needed = target - pvT.position;
        float dist = needed.magnitude;
        float speed = Mathf.Max(0.2f, PrefMaxSpeed.Value) * gs;
        float accel = Mathf.Max(1.0f, PrefMaxAccel.Value) * gs;

        // Speed that could still stop exactly at the end from here if braking started right now
        // (v = sqrt(2 * accel * d)), capped at full speed.
        Vector3 desiredVel = Vector3.zero;
        if (dist > 0.0001f)
        {
            // Braking is planned with 70% of the acceleration, leaving margin. With accel 4 and
            // dist 0.1, the allowed speed is √(0.56) ≈ 0.75.
            const float HEADROOM = 0.7f;
            float allowedSpeed = Mathf.Min(speed, Mathf.Sqrt(2f * accel * HEADROOM * dist));
            desiredVel = (needed / dist) * allowedSpeed;
        }

        // Velocity changes by at most accel·dt per call, which gives the eased start.
        _pivVel = Vector3.MoveTowards(_pivVel, desiredVel, accel * dt);

        Vector3 step = _pivVel * dt;
        if (step.sqrMagnitude > needed.sqrMagnitude)  // never overshoot the target in one frame
        {
            step = needed;
            // On arrival, the velocity is set to the desired one so the next call starts from it.
            _pivVel = desiredVel;
        }
        pvT.position += step;
    }

    // Pulls the pivot toward err through MovePivotSmooth, leaving a small residual scaled by height.
    private void RigidPull(Vector3 err, float dt, float gs, bool allowPinnedPelvis = false)
    {
        if (PelvisPinActive && !allowPinnedPelvis) return;
        // With a height of 1.8, resid = 0.027. An error of 0.1 then moves the pivot 0.073, leaving
        // 0.027 in place.
        float resid = 0.015f * _height;
        float mag = err.magnitude;
        if (mag <= resid) return;  // close enough
        MovePivotSmooth(err * (1f - resid / mag), dt, gs, allowPinnedPelvis);
    }

    // Decelerates any leftover pivot velocity to a stop instead of halting abruptly.
    private void CoastPivot(float dt)
    {
        if (PelvisPinActive) { _pivVel = Vector3.zero; return; }  // pelvis pinned: drop any residual glide
        if (_pivVel.sqrMagnitude < 0.000001f) { _pivVel = Vector3.zero; return; }
        float accel = Mathf.Max(1.0f, PrefMaxAccel.Value);
        _pivVel = Vector3.MoveTowards(_pivVel, Vector3.zero, accel * dt);
        _pivot.transform.position += _pivVel * dt;
        // SyncRest runs after the glide so the rest position follows the coasting pivot.
        SyncRest();
    }

    // Leans the spine chain so that pt moves toward wantW; returns true if a bone hit its limit.
    private bool LeanSpine(Transform pt, Vector3 wantW, float k, float dt)
    {
        // A missing spine returns true, so callers treat it like a bone at its limit.
        if (_spine == null || _spine.Length == 0) return true;
        Transform pv = _pivot.transform;

        Vector3 want = pv.InverseTransformPoint(wantW);

        int n = _spine.Length;
        float perBone = LEAN_TOTAL / n;
        bool clipped = false;
        for (int i = 0; i < n; i++)
        {
            Transform b = _spine[i];
            Vector3 bp = pv.InverseTransformPoint(b.position);
            Vector3 vTarget = pv.InverseTransformPoint(pt.position) - bp;
            Vector3 vWant = want - bp;
            if (vTarget.sqrMagnitude < 0.00000001f || vWant.sqrMagnitude < 0.00000001f) continue;
            // Each bone takes its share of the rotation still remaining for the bones after it.
            Quaternion kq = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(vTarget, vWant), k / (n - i));
            Quaternion pr = b.localRotation;
            SetRotInPivot(b, kq * RotInPivot(b));
            if (ClampToLimit(b, perBone)) clipped = true;
            TrackVel(b, pr, dt); MarkEdited(b, true);
        }
        return clipped;
    }

    private bool ShoulderReach(Handle h, Vector3 wantW, float k, float dt)
    {
        Transform sh = h.sh;
        if (sh == null) return true;
        Transform pv = _pivot.transform;
        Vector3 sp = pv.InverseTransformPoint(sh.position);
        Vector3 vT = pv.InverseTransformPoint(h.a.position) - sp;
        Vector3 vW = pv.InverseTransformPoint(wantW) - sp;
        if (vT.sqrMagnitude < 0.00000001f || vW.sqrMagnitude < 0.00000001f) return true;
        Quaternion dq = Quaternion.FromToRotation(vT, vW);
        // ang is the full remaining swing, measured before k scales it.
        dq.ToAngleAxis(out float ang, out _);
        Quaternion kq = Quaternion.Slerp(Quaternion.identity, dq, k);
        Quaternion pr = sh.localRotation;
        SetRotInPivot(sh, kq * RotInPivot(sh));
        bool clip = ClampToLimit(sh, SHOULDER_LIMIT);
        TrackVel(sh, pr, dt); MarkEdited(sh, true);
        // True means the shoulder can add nothing: it hit SHOULDER_LIMIT, it is already within
        // 0.3°, or it is missing or degenerate.
        return clip || ang < 0.3f;
    }

    private void PullChainLimb(Handle h, Vector3 targetW, float dt, float gs)
    {
        // When the target is beyond the limb's reach: shoulder first, then spine lean, then the body.
        if (!PrefPullBody.Value || h == null || h.a == null || h.b == null || h.c == null) return;
        // Reach is escalated only when the target lies more than 10% beyond the straight chain
        // length. For example, with a 0.6 chain, a pull starts past 0.66.
        float chain = (h.b.position - h.a.position).magnitude + (h.c.position - h.b.position).magnitude;
        if (chain < 0.0001f) return;
        Vector3 A = h.a.position;
        Vector3 toT = targetW - A;
        float reach = toT.magnitude;
        float slack = chain * 0.1f;
        if (reach <= chain + slack || reach < 0.00001f) return;
        Vector3 dir = toT / reach;
        bool rigid = PrefRigid.Value;

        if (h.kind == 0 && h.sh != null && PrefShoulder.Value)
        {
            float k = rigid ? 1f : Mathf.Clamp01(1f - Mathf.Exp(-10f * gs * dt));
            // The shoulder aims a at the point just short of the target by the chain length.
            // Afterwards the reach is measured again.
            Vector3 wantSh = A + dir * Mathf.Max(0f, reach - chain);
            bool shDone = ShoulderReach(h, wantSh, k, dt);
            A = h.a.position; toT = targetW - A; reach = toT.magnitude;
            if (reach < 0.00001f) return;
            dir = toT / reach;
            // If the shoulder still has room and the target is now reachable, the spine and body
            // stay put.
            if (!shDone && reach <= chain + slack) return;
        }

        float k2 = rigid ? 1f : Mathf.Clamp01(1f - Mathf.Exp(-8f * gs * dt));
        bool clipped = LeanSpine(h.a, A + dir * Mathf.Max(0f, reach - chain), k2, dt);

        A = h.a.position;
        toT = targetW - A; reach = toT.magnitude;
        if (reach < 0.00001f || reach <= chain + slack) return;
        dir = toT / reach;
        // Whatever is still past chain + slack moves the pivot, unless the pelvis is pinned.
        float left = reach - chain - slack;
        if (left > 0f && !PelvisPinActive) MovePivotSmooth(dir * left, dt, gs);
    }

    private void FollowHeadAroundNeck(Grab g, Transform hand, Vector3 targetWorld, float dt, bool rigid, float gs)
    {
        Handle h = g.limb;
        if (h == null || h.a == null || h.c == null || hand == null || _pivot == null) return;

        Transform pivotT = _pivot.transform;
        Transform neck = h.a;
        Transform head = h.c;

        // Floors on speed (1) and gs (0.05) keep the easing from stalling.
        float speedK = rigid ? 1f : Mathf.Clamp01(
            1f - Mathf.Exp(-Mathf.Max(1f, PrefHandSpeed.Value) * Mathf.Max(0.05f, gs) * dt));

        // Both vectors are measured from the neck's start position, re-read in the pivot's current
        // frame, so moving the pivot doesn't skew the swing.
        Vector3 neckStartLocal = pivotT.InverseTransformPoint(g.neckStartWorldPosition);
        Vector3 vStart = pivotT.InverseTransformPoint(g.headStartWorldPosition) - neckStartLocal;
        Vector3 vTarget = pivotT.InverseTransformPoint(targetWorld) - neckStartLocal;

        Quaternion swing = Quaternion.identity;
        if (vStart.sqrMagnitude > 0.000001f && vTarget.sqrMagnitude > 0.000001f)
        {
            swing = Quaternion.FromToRotation(vStart, vTarget);
            // The swing is capped at 100°.
            swing = Quaternion.RotateTowards(Quaternion.identity, swing, 100f);
        }

        // The neck takes 35% of the swing and the head the full swing. Each result goes through
        // ClampAnat with its own limits before easing.
        Quaternion partialSwing = Quaternion.Slerp(Quaternion.identity, swing, 0.35f);

        // Neck: follows only part of the swing.
        Quaternion desiredNeck = partialSwing * g.neckStartPv;
        desiredNeck = ClampAnat(neck, desiredNeck, NECK_DOWN, NECK_UP, NECK_YAW, NECK_ROLL);

        Quaternion pn = neck.localRotation;
        Quaternion nextNeck = speedK >= 0.999f
            ? desiredNeck
            : Quaternion.Slerp(RotInPivot(neck), desiredNeck, speedK);

        SetRotInPivot(neck, nextNeck);
        TrackVel(neck, pn, dt);

        // Head: the full swing, optionally plus the hand's rotation.
        Quaternion desiredHead = swing * g.headStartPv;

        if (PrefRotateHand.Value)
        {
            Quaternion dW = hand.rotation * Quaternion.Inverse(g.handStartRot);
            Quaternion dL = WorldToPivotDelta(dW);
            desiredHead = dL * desiredHead;
        }

        desiredHead = ClampAnat(head, desiredHead, HEAD_DOWN, HEAD_UP, HEAD_YAW, HEAD_ROLL);

        Quaternion ph = head.localRotation;
        Quaternion nextHead = speedK >= 0.999f
            ? desiredHead
            : Quaternion.Slerp(RotInPivot(head), desiredHead, speedK);

        SetRotInPivot(head, nextHead);
        TrackVel(head, ph, dt);

        MarkEdited(neck, true);
        MarkEdited(head, true);
    }

    private bool BodyPullNeeded(Handle h, Vector3 targetWorld)
    {
        if (h == null || h.a == null || h.c == null) return false;
        // The straight distance from a to c serves as the chain. A zero length falls back to 5% of
        // height (height at least 0.1). A 0.5 chain needs a reach above 0.55.
        float chain = Vector3.Distance(h.a.position, h.c.position);
        if (chain < 0.0001f) chain = 0.05f * Mathf.Max(0.1f, _height);
        float reach = Vector3.Distance(h.a.position, targetWorld);
        return reach > chain * 1.1f;
    }

}
