/*
 * Edits a clone's pose each frame from hand input, then relaxes it. UpdatePoseEdit clears the
 * per-frame held flags and springs the pivot. For each hand it detects grip presses and releases
 * and calls FollowHand on the attached handle. FollowHand picks a branch by the handle's numeric
 * type and role. Some branches move one bone or the pivot, some solve a two-bone chain, and some
 * drive a jaw blendshape weight. Afterward, ground, coasting, the rotation springs and the jaw
 * spring run in a fixed order. The static helpers at the end supply ragdoll collider sizes,
 * masses, joint limits and tree distance.
 */
using System;
using MelonLoader;
using UnityEngine;

namespace CloneMod;

public partial class CloneMod : MelonMod
{
    // ------------------------------------------------------------------
    // Manipulation
    // ------------------------------------------------------------------

    /// <summary>
    /// Drag the grabbed handle so it follows the hand. Hands use the two-bone IK;
    /// the pelvis moves the pivot directly; other joints bend one bone toward the target.
    /// </summary>
    void FollowHand(Grab g, Transform hand, float dt)
    {
        var limb = g.limb;
        if (limb == null) return;
        Transform pivot = _pivot.transform;
        // Grab strength is floored at 0.05 so the exponential smoothing rates below never collapse
        // to zero.
        float s = Mathf.Max(0.05f, PrefGrabStrength.Value);

        bool rigid = PrefRigid.Value;

        if (limb.type == 3)
        {
            Transform bs = limb.a;
            // Frame-rate-independent smoothing: with s=1 and dt=0.02 the factor is 1-exp(-0.5),
            // about 0.39 of the remaining gap per frame. Rigid mode snaps fully.
            float bp = rigid ? 1f : Mathf.Clamp01(1f - Mathf.Exp(-25f * s * dt));
            // The grab offset is kept in the hand's local space.
            Vector3 bt = hand.TransformPoint(g.offset);
            bs.position = Vector3.Lerp(bs.position, bt, bp);
            // Rotate with the hand, limited to 82 deg away from the bone's start rotation.
            Quaternion dRot = hand.rotation * Quaternion.Inverse(g.handStartRot);
            Quaternion tgt = dRot * g.boneStartRot;
            Quaternion parRot = bs.parent != null ? Quaternion.Inverse(bs.parent.rotation) * tgt : tgt;
            // lRot is the change relative to the bone's start local rotation, so the cap below
            // limits deviation from the grab start rather than absolute rotation.
            Quaternion lRot = parRot * Quaternion.Inverse(g.boneStartLocalRot);
            lRot.ToAngleAxis(out float ba, out Vector3 bax);
            // ToAngleAxis returns 0..360; folding 300 deg to 60 deg with a flipped axis gives the
            // shortest arc before the cap is tested.
            if (ba > 180f) { ba = 360f - ba; bax = -bax; }
            // A near-zero axis means no usable direction, so the rotation is left uncapped instead
            // of building AngleAxis from a degenerate vector.
            if (ba > 82f && bax.sqrMagnitude > 1e-6f) lRot = Quaternion.AngleAxis(82f, bax.normalized);
            bs.localRotation = lRot * g.boneStartLocalRot;
            // Record the position the mod set so the physics sync keeps it.
            int bid = bs.GetInstanceID();
            // The override is keyed by instance ID and flagged active, so the entry stays valid
            // across frames as long as the Transform lives.
            _physGrabOverride[bid] = bs.position;
            _physGrabOverrideActive[bid] = true;
            return;
        }

        if (limb.type == 4 && limb.jawBlendRenderer != null && limb.jawBlendIndex >= 0)
        {
            // Held is cleared every frame in UpdatePoseEdit, so setting it here each frame keeps
            // the jaw spring from pulling against the hand. Edited lets the spring return it after
            // release.
            limb.jawBlendHeld = true;
            limb.jawBlendEdited = true;

            Vector3 down = limb.a != null ? -limb.a.up : Vector3.down;
            // Only the hand's travel along the bone's down axis counts. Sideways motion does not
            // change the weight.
            float drag = Vector3.Dot(hand.position - g.handStartPosition, down.normalized);
            float range = Mathf.Max(0.06f, _height * 0.1f);
            // Example: height 1.7 gives a range of 0.17. A 0.085 drag adds 50 to the start weight,
            // clamped to 0..100.
            float w = Mathf.Clamp(g.jawBlendStartWeight + drag / range * 100f, 0f, 100f);
            limb.jawBlendRenderer.SetBlendShapeWeight(limb.jawBlendIndex, w);
            return;
        }

        if (limb.type == 5) // eye
        {
            Vector3 handPos = hand.position;
            // Convergence is passed as a 0/1 factor so AimEye can scale its effect directly.
            float e = rigid ? 1f : Mathf.Clamp01(1f - Mathf.Exp(-15f * s * dt));
            float conv = PrefEyesConvergence.Value ? 1f : 0f;
            if (limb.isLeftEye)
            {
                if (_leftEye != null) AimEye(_leftEye, handPos, e, dt, conv);
            }
            else
            {
                if (_rightEye != null) AimEye(_rightEye, handPos, e, dt, conv);
            }
            return;
        }

        Vector3 target = hand.TransformPoint(g.offset);
        if (limb.type == 1 && limb.role == 1)
        {
            // This branch uses only hand translation from the grab start, ignoring the rotated
            // offset computed above.
            target = g.headStartWorldPosition + (hand.position - g.handStartPosition);
            FollowHeadAroundNeck(g, hand, target, dt, rigid, s);
            return;
        }

        if (limb.type == 2)
        {
            bool pelvisRot = PrefPelvisRot.Value;
            if (pelvisRot)
            {
                // This factor only feeds the non-rigid Slerp. RotateTowards then also caps the
                // turn at 360*s degrees per second.
                float p = Mathf.Clamp01(1f - Mathf.Exp(-12f * s * dt));
                Quaternion nR = hand.rotation * Quaternion.Inverse(g.handStartRot) * g.pivotStartRot;
                Vector3 hips = _hips != null ? _hips.position : pivot.position;
                Quaternion want;
                if (rigid) want = nR;
                else
                {
                    want = Quaternion.Slerp(pivot.rotation, nR, p);
                    want = Quaternion.RotateTowards(pivot.rotation, want, 360f * s * dt);
                }
                // Rotating about the hips rather than the pivot origin keeps the pelvis in place
                // while the body turns.
                RotateAbout(pivot, hips, want);
            }
            // With pelvis rotation on, the offset rotates with the hand. Otherwise a fixed world
            // offset gives pure translation.
            Vector3 moveTarget = pelvisRot ? hand.TransformPoint(g.offset) : hand.position + g.worldOff;
            Vector3 hipsMove = _hips != null ? _hips.position : pivot.position;
            // The move is the gap from the hips, not the pivot origin, to the target, so the pivot
            // moves by whatever brings the hips to the target.
            MovePivotSmooth(moveTarget - hipsMove, dt, s, true);
            return;
        }

        bool pull = PrefPullBody.Value;
        // The same smoothing factor is shared by the remaining single-bone, spine and default
        // branches.
        float pLerp = rigid ? 1f : Mathf.Clamp01(1f - Mathf.Exp(-PrefHandSpeed.Value * s * dt));

        if (limb.type == 1 && limb.role == 5)
        {
            // Positions are taken in pivot space so the bend is computed independently of where
            // the whole pivot sits in the world.
            Vector3 j = pivot.InverseTransformPoint(limb.a.position);
            Vector3 f = pivot.InverseTransformPoint(limb.c.position);
            Vector3 tipC = Vector3.Lerp(f, pivot.InverseTransformPoint(target), pLerp);
            Vector3 vOld = f - j, vNew = tipC - j;
            Quaternion lrA = RotInPivot(limb.a), want = lrA;
            float handTw = Quaternion.Angle(Quaternion.identity, hand.rotation * Quaternion.Inverse(g.handStartRot));
            // Degenerate vectors, with the tip on the joint, would make FromToRotation undefined,
            // so the current rotation is kept.
            if (vOld.sqrMagnitude > 1e-8f && vNew.sqrMagnitude > 1e-8f)
                want = Quaternion.FromToRotation(vOld, vNew) * lrA;
            if (PrefRotateHand.Value && handTw > 1f)
            {
                Quaternion dHand = WorldToPivotDelta(hand.rotation * Quaternion.Inverse(g.handStartRot)) * g.rotStartPv;
                // The wrist blend grows with hand roll: a 30 deg twist gives weight 0.4, and 75
                // deg or more follows the hand fully.
                want = Quaternion.Slerp(want, dHand, Mathf.Clamp01(handTw / 75f));
            }
            Quaternion before = limb.a.localRotation;
            // TrackVel receives the pre-edit local rotation so it can derive motion over dt.
            SetRotInPivot(limb.a, rigid ? want : Quaternion.Slerp(lrA, want, pLerp));
            ClampToLimit(limb.a, limb.limit);
            TrackVel(limb.a, before, dt); MarkEdited(limb.a, true);
            return;
        }

        if (limb.type == 1 && limb.role == 6)
        {
            Vector3 j = pivot.InverseTransformPoint(limb.a.position);
            Vector3 f = pivot.InverseTransformPoint(limb.c.position);
            Vector3 tipC = Vector3.Lerp(f, pivot.InverseTransformPoint(target), pLerp);
            Vector3 vOld = f - j, vNew = tipC - j;
            if (vOld.sqrMagnitude > 1e-8f && vNew.sqrMagnitude > 1e-8f)
            {
                Quaternion before = limb.a.localRotation;
                // This branch applies the full bend without pLerp. Only the target tip is
                // smoothed.
                SetRotInPivot(limb.a, Quaternion.FromToRotation(vOld, vNew) * RotInPivot(limb.a));
                ClampToLimit(limb.a, limb.limit);
                TrackVel(limb.a, before, dt); MarkEdited(limb.a, true);
            }

            // Chain-follow: nudge the neighbouring spine bone in the same direction, weighted by SpineChainFollow.
            float chainW = Mathf.Clamp01(PrefSpineChainFollow.Value);
            if (chainW > 0f && limb.a != null)
            {
                Transform chainNext = null;
                if (_spine != null && _spine.Length > 0)
                {
                    for (int k = 0; k < _spine.Length; k++)
                    {
                        if (_spine[k] == limb.a)
                        {
                            // The neighbour is the previous spine entry, or the next one when the
                            // bent bone is first. A bone not in _spine gets no neighbour.
                            if (k > 0) chainNext = _spine[k - 1];
                            else if (k + 1 < _spine.Length) chainNext = _spine[k + 1];
                            break;
                        }
                    }
                }
                if (chainNext != null && _idx != null)
                {
                    Quaternion chainBefore = chainNext.localRotation;
                    // The neighbour receives the same swing scaled by chainW. vOld and vNew are
                    // from this frame even if the main bend was skipped.
                    Quaternion chainDelta = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(vOld, vNew), chainW);
                    SetRotInPivot(chainNext, chainDelta * RotInPivot(chainNext));
                    ClampToLimit(chainNext, limb.limit);   // reuse the same cap
                    TrackVel(chainNext, chainBefore, dt); MarkEdited(chainNext, true);
                }
            }

            if (PrefSpineCCD.Value) SpineCCD(target, dt, 5);

            // Twist with the wrist roll.
            if (PrefRotateHand.Value)
                ApplyHandTwist(g, hand, limb.a, limb.c, limb.chain, 35f, dt);

            if (pull)
            {
                float spLerp = rigid ? 1f : Mathf.Clamp01(1f - Mathf.Exp(-8f * s * dt));
                // The body is moved only after the spine lean reports it moved, or unconditionally
                // in rigid mode once BodyPullNeeded agrees.
                bool leaned = LeanSpine(limb.c, target, spLerp, dt);
                if (BodyPullNeeded(limb, target))
                {
                    if (rigid) RigidPull(target - limb.c.position, dt, s, false);
                    else if (leaned) MovePivotSmooth(target - limb.c.position, dt, s, false);
                }
            }
            return;
        }

        // Left/right hand IK: capture positions in pivot-local, solve, set localRotation.
        if (limb.type == 0)
        {
            Quaternion beforeUpA = limb.a.localRotation, beforeLowA = limb.b.localRotation;
            if (rigid)
            {
                // Rigid mode puts the spring state at the target with zero velocity. gInit stays
                // true, so switching back to smooth mode continues from here without reseeding.
                limb.gPos = target;
                limb.gVel = Vector3.zero;
                limb.gInit = true;
            }
            else
            {
                // Stiffness is floored at 3 so a low hand speed or grab strength still converges.
                float stiff = Mathf.Max(3f, PrefHandSpeed.Value * s * 0.9f);
                // On first use the spring is seeded at the chain end so it starts from the current
                // pose, not the origin.
                if (!limb.gInit) { limb.gPos = limb.c.position; limb.gVel = Vector3.zero; limb.gInit = true; }
                SpringStep(ref limb.gPos, ref limb.gVel, target, stiff, dt);
            }
            SolveTwoBone(limb, pivot.InverseTransformPoint(limb.gPos));
            if (pull) PullChainLimb(limb, target, dt, s);
            // Solving again after PullChainLimb re-converts gPos into pivot space, so the arm is
            // solved against wherever the pivot and chain ended up after the pull.
            SolveTwoBone(limb, pivot.InverseTransformPoint(limb.gPos));
            TrackVel(limb.a, beforeUpA, dt); TrackVel(limb.b, beforeLowA, dt);
            MarkEdited(limb.a, true); MarkEdited(limb.b, true);
            if (PrefRotateHand.Value)
                ApplyEndRotation(g, limb, hand, dt, rigid, s);
            return;
        }

        // Records whether the joint limit clamped the bend. Later, outside rigid mode, only a
        // clamped bend lets the body be pulled smoothly.
        bool limitMoved = false;
        {
            Vector3 j = pivot.InverseTransformPoint(limb.a.position);
            Vector3 f = pivot.InverseTransformPoint(limb.c.position);
            Vector3 tipC = Vector3.Lerp(f, pivot.InverseTransformPoint(target), pLerp);
            Vector3 vOld = f - j, vNew = tipC - j;
            if (vOld.sqrMagnitude > 1e-8f && vNew.sqrMagnitude > 1e-8f)
            {
                Quaternion before = limb.a.localRotation;
                SetRotInPivot(limb.a, Quaternion.FromToRotation(vOld, vNew) * RotInPivot(limb.a));
                limitMoved = ClampToLimit(limb.a, limb.limit);
                TrackVel(limb.a, before, dt); MarkEdited(limb.a, true);
            }
        }
        if (PrefRotateHand.Value)
        {
            if (limb.role == 1 && limb.c != null)
            {
                Quaternion dHand = WorldToPivotDelta(hand.rotation * Quaternion.Inverse(g.handStartRot)) * g.rotStartPv;
                // Rigid mode sets the hand rotation outright. Otherwise the end bone eases toward
                // it by pLerp.
                Quaternion want = rigid ? dHand : Quaternion.Slerp(RotInPivot(limb.c), dHand, pLerp);
                bool splitOk = limb.a != null && limb.a != limb.c;
                Quaternion befLow = limb.c.localRotation;
                SetRotInPivot(limb.c, want);
                // When the end bone has a separate upper bone it gets a tighter 55 deg cap,
                // because any excess can be handed up the chain.
                bool lowerClamped = ClampToLimit(limb.c, splitOk ? 55f : 75f);
                TrackVel(limb.c, befLow, dt); MarkEdited(limb.c, true);
                if (splitOk && lowerClamped)
                {
                    Quaternion achieved = RotInPivot(limb.c);
                    // Residual is the part of the wanted rotation the clamp refused. Applying it
                    // to the upper bone, itself capped at 35 deg, spreads the twist over two
                    // joints.
                    Quaternion residual = want * Quaternion.Inverse(achieved);
                    Quaternion befUp = limb.a.localRotation;
                    SetRotInPivot(limb.a, residual * RotInPivot(limb.a));
                    ClampToLimit(limb.a, 35f);
                    TrackVel(limb.a, befUp, dt); MarkEdited(limb.a, true);
                }
            }
            else if (limb.role == 2)
                ApplyHandTwist(g, hand, limb.a, limb.c, _spine, 35f, dt);
            else if (limb.role == 4)
                ApplyHandTwist(g, hand, limb.a, limb.c, limb.chain, 110f, dt);
        }
        if (!pull) return;
        // Roles 1 and 3 lean the spine before moving the body. Other roles gate the smooth pull on
        // the limit having clamped.
        if (limb.role == 1 || limb.role == 3)
        {
            float spLerp = rigid ? 1f : Mathf.Clamp01(1f - Mathf.Exp(-8f * s * dt));
            bool leaned = LeanSpine(limb.c, target, spLerp, dt);
            if (BodyPullNeeded(limb, target))
            {
                if (rigid) RigidPull(target - limb.c.position, dt, s, false);
                else if (leaned) MovePivotSmooth(target - limb.c.position, dt, s, false);
            }
        }
        else if (BodyPullNeeded(limb, target))
        {
            if (rigid) RigidPull(target - limb.c.position, dt, s, false);
            else if (limitMoved) MovePivotSmooth(target - limb.c.position, dt, s, false);
        }
    }

    /// <summary>
    /// Springs the pivot back: rotates it about the hips toward the rest (or pinned) rotation,
    /// then moves the hips toward the rest (or pinned) position with a damped spring.
    /// </summary>
    void SpringPivot(float dt)
    {
        Transform p = _pivot.transform;
        // k is both the spring's natural frequency and the slerp rate, floored at 1.
        float k = Mathf.Max(1f, PrefSpringSpeed.Value);
        bool pin = PelvisPinActive;
        Quaternion restRot = pin ? _pinRot : _restRot;
        Vector3 targetHips = pin ? _pinHips : _restHips;
        Vector3 hips = _hips != null ? _hips.position : p.position;
        // The 0.05 deg dead zone avoids slerping on every frame once aligned.
        if (Quaternion.Angle(p.rotation, restRot) > 0.05f)
        {
            float lerp = 1f - Mathf.Exp(-k * dt);
            RotateAbout(p, hips, Quaternion.Slerp(p.rotation, restRot, lerp));
            // Hips are re-read because rotating about them can shift the hips transform if it is
            // not the pivot itself.
            hips = _hips != null ? _hips.position : p.position;
        }
        Vector3 d = targetHips - hips;
        // Snap when close and slow: remaining gaps under 2 mm with little velocity are closed
        // exactly and velocity is zeroed.
        if (d.magnitude < 0.002f && _pivVel.magnitude < 0.02f)
        {
            p.position += d;
            _pivVel = Vector3.zero;
        }
        else
        {
            float inner = dt * 0.5f;
            // Two half-steps of semi-implicit Euler keep the stiff spring stable at the capped
            // frame time.
            for (int i = 0; i < 2; i++)
            {
                // Damping 1.7k against a critical 2k gives a damping ratio of 0.85, a slight
                // overshoot. Velocity is capped at 6 per second.
                _pivVel += (d * (k * k) - _pivVel * (1.7f * k)) * inner;
                _pivVel = Vector3.ClampMagnitude(_pivVel, 6f);
                p.position += _pivVel * inner;
                hips = _hips != null ? _hips.position : p.position;
                d = targetHips - hips;
            }
        }
    }

    /// <summary>
    /// Spring Return mode: springs every edited child rotation back toward its build-time
    /// rest rotation. Held and skipped bones are left alone.
    /// </summary>
    void UpdateSprings(float dt)
    {
        bool spring = PrefReturn.Value == ReturnMode.Spring;
        float w = Mathf.Max(1f, PrefSpringSpeed.Value);
        float omega2 = w * w, omega = w;
        // Index 0 is skipped and never springs.
        for (int i = 1; i < _cloneT.Length; i++)
        {
            if (!_edited[i] || _held[i] || _skip[i]) continue;
            // Outside Spring mode, velocities are zeroed so switching modes later starts from
            // rest.
            if (!spring) { _vel[i] = Vector3.zero; continue; }
            Transform t = _cloneT[i];
            Quaternion cur = t.localRotation;
            // err is the rotation taking the current local rotation to the rest one. It becomes a
            // rotation vector x in radians.
            Quaternion err = _baseLr[i] * Quaternion.Inverse(cur);
            err.ToAngleAxis(out float errAng, out Vector3 errAxis);
            // Wrapping above 180 deg to a negative angle makes the spring take the short way
            // round.
            if (errAng > 180f) errAng -= 360f;
            Vector3 x = errAxis * (errAng * Mathf.Deg2Rad);
            // Converged bones snap to rest and are unflagged, so they cost nothing until edited
            // again.
            if (x.magnitude < 0.003f && _vel[i].magnitude < 0.02f)
            {
                t.localRotation = _baseLr[i];
                _vel[i] = Vector3.zero;
                _edited[i] = false;
                continue;
            }
            // Gain omega squared with damping omega gives a damping ratio of 0.5, so bones
            // overshoot and settle.
            _vel[i] += (x * omega2 - _vel[i] * omega) * dt;
            Vector3 step = _vel[i] * dt;
            float m = step.magnitude;
            // The velocity step is applied as a world-free incremental rotation on the left of the
            // current local rotation.
            if (m > 1e-6f) cur = Quaternion.AngleAxis(m * Mathf.Rad2Deg, step / m) * cur;
            t.localRotation = cur;
        }
    }

    // ------------------------------------------------------------------
    // Frame loop
    // ------------------------------------------------------------------

    /// <summary>Per-frame pose editing: pivot spring, hand grabs and touches, then ground, coasting and springs.</summary>
    void UpdatePoseEdit(bool processHandInput)
    {
        // dt is capped at 0.033 so a frame hitch cannot inject a huge spring or smoothing step.
        float dt = Mathf.Min(Time.deltaTime, 0.033f);

        // Held flags are rebuilt each frame by the grab code. Clearing them first lets released
        // bones rejoin the springs.
        Array.Clear(_held, 0, _held.Length);
        for (int ji = 0; ji < _handles.Count; ji++)
            if (_handles[ji].type == 4) _handles[ji].jawBlendHeld = false;
        _pulled = false;
        bool pivotGripping = false;
        bool anyBodyGrip = false;
        for (int gi = 0; gi < 2; gi++)
        {
            if (!_grab[gi].attached || _grab[gi].limb == null) continue;
            anyBodyGrip = true;
            if (_grab[gi].limb.type == 2) pivotGripping = true;
        }

        bool rigidPin = PelvisPinActive;
        // The pivot springs only when the pelvis is not gripped, and rigid body grips do not hold
        // it. Spring mode or an active pelvis pin is also required; the pin overrides both the
        // rigid and mode conditions.
        if (!pivotGripping && (rigidPin || !(PrefRigid.Value && anyBodyGrip)) && (rigidPin || PrefReturn.Value == ReturnMode.Spring)) SpringPivot(dt);

        if (processHandInput)
        {
            float reach = PrefReach.Value * _height;
            for (int i = 0; i < 2; i++)
            {
                bool left = i == 0;
                Transform hand = HandT(left);
                if (hand == null) continue;
                Grab g = _grab[i];

                if (PrefRagdollGrab.Value)
                {
                    // Ragdoll grab mode replaces the grip handling below entirely for this hand.
                    UpdateRagdollGrabSingle(g, hand, dt, reach);
                    continue;
                }

                bool held = HandGripHeld(left);
                // Edge detection uses the previous frame's grip, stored before any early continue,
                // so press and release fire once.
                bool pressed = held && !g.prev;
                bool released = !held && g.prev;
                g.prev = held;

                if (pressed && !g.attached) Acquire(g, hand, reach);
                // A release both detaches and skips following, so the handle is not moved on the
                // frame it is let go.
                if (released && g.attached)
                {
                    DetachGrab(g, true);
                    continue;
                }
                if (g.attached && g.limb != null)
                {
                    if (!PrefRigid.Value)
                    {
                        var limb = g.limb;
                        // The distance check uses the point each handle type moves: the hips for
                        // the pelvis type, the bone itself for type 3, otherwise the chain end.
                        Vector3 limbPos = limb.type == 2
                            ? (_hips != null ? _hips.position : _pivot.transform.position)
                            : (limb.type == 3 ? limb.a.position : limb.c.position);
                        if (Vector3.Distance(hand.position, limbPos) > ATTACH_DROP_DIST)
                        {
                            DetachGrab(g, true);
                            continue;
                        }
                    }
                    FollowHand(g, hand, dt);
                }
                else if (PrefTouch.Value && !g.attached)
                {
                    // Beyond 1.5 heights from the pivot, touch is disarmed so the next approach
                    // counts as a fresh edit.
                    if (Vector3.Distance(hand.position, _pivot.transform.position) > 1.5f * _height)
                    {
                        g.prevTouch = false;
                        continue;
                    }
                    if (!g.prevTouch)
                    {
                        // A fresh touch is a distinct edit - snapshot it, but don't snapshot every frame the hand lingers near.
                        PushEditSnapshot();
                        g.prevTouch = true;
                    }
                    TouchHand(hand.position, dt);
                }
            }
        }

        // Ground runs after all hand edits so it sees this frame's final pose, and the springs run
        // last.
        UpdateGround(dt);
        // Keep mode retains the pose forever, so an un-held pivot has to come to rest on its own.
        if (!_pulled && !PelvisPinActive && PrefReturn.Value == ReturnMode.Keep) CoastPivot(dt);
        UpdateSprings(dt);
        UpdateJawBlendshapeSpring(dt);
    }

    /// <summary>Spring jaw weight back to its rest weight (only while Return is Spring).</summary>
    void UpdateJawBlendshapeSpring(float dt)
    {
        // The null guard on the preference lets this run before preferences exist.
        if (_handles == null || PrefReturn == null) return;
        
        if (PrefReturn.Value != ReturnMode.Spring) return;
        // Example: speed 1 and dt 0.033 give 1-exp(-0.132), about 12% of the gap per frame. That
        // is four times faster than the rotation springs' base rate.
        float w = 1f - Mathf.Exp(-Mathf.Max(1f, PrefSpringSpeed.Value) * 4f * dt);
        for (int hi = 0; hi < _handles.Count; hi++)
        {
            var limb = _handles[hi];
            if (limb.type != 4 || limb.jawBlendRenderer == null || limb.jawBlendIndex < 0 || !limb.jawBlendEdited || limb.jawBlendHeld)
                continue;
            float cur = limb.jawBlendRenderer.GetBlendShapeWeight(limb.jawBlendIndex);
            float rest = limb.jawBlendRestWeight;
            float next = Mathf.Lerp(cur, rest, w);
            // Within 0.25 of rest the weight snaps and the edit flag clears, stopping further
            // updates.
            if (Mathf.Abs(next - rest) < 0.25f)
            {
                next = rest;
                limb.jawBlendEdited = false;
            }
            limb.jawBlendRenderer.SetBlendShapeWeight(limb.jawBlendIndex, next);
        }
    }

    // ------------------------------------------------------------------
    // Ragdoll parameters
    // ------------------------------------------------------------------

    /// <summary>Per-bone collider radius and rigidbody mass for a mapped human bone.</summary>
    static void RagParams(HumanBodyBones hb, out float rad, out float mass)
    {
        // Defaults cover any bone not listed. The shoulder cases keep these defaults explicitly.
        rad = 0.030f; mass = 2.0f;
        switch (hb)
        {
            case HumanBodyBones.Hips:          rad = 0.070f; mass = 12f;  break;
            case HumanBodyBones.Spine:         rad = 0.060f; mass = 8f;   break;
            case HumanBodyBones.Chest:         rad = 0.075f; mass = 12f;  break;
            case HumanBodyBones.UpperChest:    rad = 0.070f; mass = 6f;   break;
            case HumanBodyBones.Neck:          rad = 0.025f; mass = 1.5f; break;
            case HumanBodyBones.Head:          rad = 0.055f; mass = 5f;   break;
            case HumanBodyBones.LeftUpperArm:
            case HumanBodyBones.RightUpperArm: rad = 0.028f; mass = 2.2f; break;
            case HumanBodyBones.LeftLowerArm:
            case HumanBodyBones.RightLowerArm: rad = 0.024f; mass = 1.4f; break;
            case HumanBodyBones.LeftHand:
            case HumanBodyBones.RightHand:     rad = 0.022f; mass = 0.6f; break;
            case HumanBodyBones.LeftUpperLeg:
            case HumanBodyBones.RightUpperLeg: rad = 0.048f; mass = 7.5f; break;
            case HumanBodyBones.LeftLowerLeg:
            case HumanBodyBones.RightLowerLeg: rad = 0.036f; mass = 3.5f; break;
            case HumanBodyBones.LeftFoot:
            case HumanBodyBones.RightFoot:     rad = 0.030f; mass = 1.2f; break;
            case HumanBodyBones.LeftShoulder:
            case HumanBodyBones.RightShoulder: break;
        }
    }

    /// <summary>Joint swing limits (degrees) for a mapped human bone.</summary>
    static void FrameLimits(HumanBodyBones hb, out float xLow, out float xHigh, out float yLim, out float zLim)
    {
        // Every bone starts with symmetric 30 deg limits. Listed bones override them; the
        // break-only cases keep the defaults.
        xLow = -30f; xHigh = 30f; yLim = 30f; zLim = 30f;
        switch (hb)
        {
            case HumanBodyBones.Spine:         xLow = -20f; xHigh = 40f;  yLim = 25f;  zLim = 20f;  break;
            case HumanBodyBones.Chest:         xLow = -15f; xHigh = 30f;  yLim = 20f;  zLim = 15f;  break;
            case HumanBodyBones.UpperChest:    xLow = -10f; xHigh = 20f;  yLim = 15f;  zLim = 12f;  break;
            case HumanBodyBones.Neck:          xLow = -35f; xHigh = 40f;  yLim = 40f;  zLim = 25f;  break;
            case HumanBodyBones.Head:          xLow = -40f; xHigh = 45f;  yLim = 50f;  zLim = 25f;  break;
            case HumanBodyBones.LeftUpperArm:
            case HumanBodyBones.RightUpperArm: xLow = -160f; xHigh = 60f; yLim = 80f; zLim = 100f; break;
            case HumanBodyBones.LeftHand:
            case HumanBodyBones.RightHand:     xLow = -70f;  xHigh = 70f;  yLim = 20f;  zLim = 25f;  break;
            case HumanBodyBones.LeftUpperLeg:
            case HumanBodyBones.RightUpperLeg: xLow = -120f; xHigh = 30f; yLim = 40f; zLim = 40f; break;
            case HumanBodyBones.LeftFoot:
            case HumanBodyBones.RightFoot:     xLow = -45f;  xHigh = 40f; yLim = 15f; zLim = 15f; break;
            case HumanBodyBones.LeftLowerLeg:
            case HumanBodyBones.RightLowerLeg:
            case HumanBodyBones.LeftShoulder:
            case HumanBodyBones.RightShoulder:
            case HumanBodyBones.LeftLowerArm:
            case HumanBodyBones.RightLowerArm: break;
        }
    }

    /// <summary>
    /// Joint limits are structs returned by value, so each is copied, edited and assigned back.
    /// Editing the property in place would not compile.
    /// </summary>
    static void SetXLimits(ConfigurableJoint j, float low, float high)
    {
        var soft = j.lowAngularXLimit; soft.limit = low; j.lowAngularXLimit = soft;
        soft = j.highAngularXLimit; soft.limit = high; j.highAngularXLimit = soft;
    }

    static void SetSwingLimits(ConfigurableJoint j, float y, float z)
    {
        var soft = j.angularYLimit; soft.limit = y; j.angularYLimit = soft;
        soft = j.angularZLimit; soft.limit = z; j.angularZLimit = soft;
    }

    /// <summary>Tree distance = hops from a up to b + hops from b up to a, through their common ancestor.</summary>
    static int RagDist(RagBone a, RagBone b)
    {
        // For each ancestor x of a, at a steps, b's ancestors are scanned. The first match is the
        // lowest common ancestor. Example: siblings give 1 + 1 = 2, and a child of b gives 1 + 0.
        int hops = 0;
        for (RagBone x = a; x != null; x = x.parent, hops++)
        {
            int up = 0;
            for (RagBone y = b; y != null; y = y.parent, up++)
                if (object.ReferenceEquals(x, y)) return hops + up;
        }
        // 99 means no common ancestor was found, including a null a or bones in separate trees.
        return 99;
    }
}
