/*
 * Turns a clone's humanoid skeleton into a physics ragdoll, copies the simulated pose back onto
 * the bones, and handles hand grabs, pins and per-part freezing. BuildRagdoll saves every clone
 * transform's local pose, then creates one GameObject per found bone with a Rigidbody, a collider
 * and usually a ConfigurableJoint linked to the nearest ancestor body. DriveRagdoll maps each
 * body's pose back to its bone through the matrix saved at build time. RagdollClone and the
 * grab-build path create the ragdoll; UnragdollClone destroys it and restores the saved pose.
 * Bodies live in _rag, pins in _pins, and the two hands in _grab, where slot 0 is the left hand.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MelonLoader;

namespace CloneMod;

public partial class CloneMod : MelonMod
{
    // Anatomical ragdoll (humanoid colliders at bone joints)
    private bool BuildRagdoll(bool startFrozen = false)
    {
        // Returns false before changing any state when a skeleton reference is missing. Otherwise
        // it first saves each clone transform's local pose, indexed like _cloneT, which
        // UnragdollClone and FreezeRagBone later restore.
        if (_bones == null || _hips == null || _cloneT == null || _pivot == null) return false;
        int ct = _cloneT.Length;
        _ragLp = new Vector3[ct]; _ragLr = new Quaternion[ct];
        for (int i = 0; i < ct; i++) { _ragLp[i] = _cloneT[i].localPosition; _ragLr[i] = _cloneT[i].localRotation; }

        // The map skips bones that cannot be found, and gives one body to two RAG_BONES entries
        // that resolve to the same transform.
        var map = new Dictionary<Transform, RagBone>();
        var bones = new List<RagBone>();
        for (int i = 0; i < RAG_BONES.Length; i++)
        {
            Transform t = Bone(RAG_BONES[i]);
            if (t == null || map.ContainsKey(t)) continue;
            var rb = new RagBone { hb = RAG_BONES[i], t = t };
            map[t] = rb; bones.Add(rb);
        }
        // Fewer than five bodies counts as a failed build, and nothing has been created yet at
        // this point.
        if (bones.Count < 5) return false;

        // Body-axis basis in pivot space.
        Transform pv = _pivot.transform;
        Vector3 rightLocal = Vector3.right;
        var leftLegT = Bone(HumanBodyBones.LeftUpperLeg);
        var rightLegT = Bone(HumanBodyBones.RightUpperLeg);
        if (leftLegT != null && rightLegT != null)
        {
            // The body's right axis runs from the left to the right upper leg in pivot space,
            // flattened to horizontal. If the legs coincide it falls back to pivot +X.
            rightLocal = pv.InverseTransformPoint(rightLegT.position) - pv.InverseTransformPoint(leftLegT.position);
            rightLocal.y = 0f;
            if (rightLocal.sqrMagnitude < 1e-6f) rightLocal = Vector3.right;
            rightLocal.Normalize();
        }
        // Side is right × up. For right (1,0,0) this gives (0,0,1), pivot +Z.
        Vector3 sideLocal = Vector3.Cross(rightLocal, Vector3.up);
        Vector3 rightW = pv.TransformVector(rightLocal).normalized;
        Vector3 sideW = pv.TransformVector(sideLocal).normalized;
        Vector3 upW = pv.TransformVector(Vector3.up).normalized;
        float h = _height;

        for (int i = 0; i < bones.Count; i++)
        {
            RagBone rb = bones[i];
            Transform tr = rb.t;
            RagParams(rb.hb, out float rRatio, out float mass);
            float radius = rRatio * h;

            Transform parentT = null;
            // The parent is the nearest ancestor that has a body, so transforms without a body in
            // between are skipped.
            for (Transform p = tr.parent; p != null; p = p.parent) if (map.ContainsKey(p)) { parentT = p; break; }
            RagBone parent = parentT != null ? map[parentT] : null;

            Transform childT = null; RagBone child = null;
            // The child is the first body, in list order, whose ancestor chain reaches this bone
            // before any other body. A bone with several direct body children, such as the hips,
            // gets only that first one.
            for (int j = 0; j < bones.Count; j++)
            {
                Transform c = bones[j].t;
                if (c == tr) continue;
                for (Transform p = c.parent; p != null; p = p.parent)
                {
                    if (p == tr) { childT = c; child = bones[j]; break; }
                    if (map.ContainsKey(p)) break;
                }
                if (childT != null) break;
            }

            Transform fallbackJoint = null;
            // End bones with no child body aim their capsule at a finger proximal joint or at the
            // toes.
            if (childT == null)
            {
                switch (rb.hb)
                {
                    case HumanBodyBones.LeftHand: fallbackJoint = First(HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftIndexProximal); break;
                    case HumanBodyBones.RightHand: fallbackJoint = First(HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightIndexProximal); break;
                    case HumanBodyBones.LeftFoot: fallbackJoint = Bone(HumanBodyBones.LeftToes); break;
                    case HumanBodyBones.RightFoot: fallbackJoint = Bone(HumanBodyBones.RightToes); break;
                }
            }

            Transform capTarget = childT != null ? childT : fallbackJoint;
            Vector3 start = tr.position;
            float segLen = 0f;
            Vector3 dir;
            if (capTarget != null)
            {
                Vector3 d = capTarget.position - start;
                segLen = d.magnitude;
                // If the target sits on the joint, the capsule length falls back to 5% of height
                // along up, e.g. 0.09 for a height of 1.8.
                if (segLen < 0.0001f)
                {
                    d = upW * 0.05f * h;
                    segLen = d.magnitude;
                }
                dir = d / segLen;
            }
            else
            {
                // Without a target the bone gets a sphere, and its direction continues the line
                // from the parent through this bone, or is world up.
                Vector3 d = parentT != null ? start - parentT.position : upW;
                if (d.sqrMagnitude < 1e-8f) d = upW;
                dir = d.normalized;
            }

            // Segment frame: +Y along bone; +Z bent toward the body side.
            Vector3 bend = sideW - dir * Vector3.Dot(sideW, dir);
            if (bend.sqrMagnitude < 1e-4f) bend = rightW - dir * Vector3.Dot(rightW, dir);
            if (bend.sqrMagnitude < 1e-6f) bend = Vector3.Cross(dir, Vector3.right);
            bend.Normalize();

            var go = new GameObject("CloneRag_" + rb.hb.ToString());
            go.layer = 0; // Default
            // LookRotation(bend, dir) makes local +Y follow the bone and +Z the bend, so the
            // collider extends along +Y from the joint.
            go.transform.SetPositionAndRotation(start, Quaternion.LookRotation(bend, dir));
            rb.go = go; rb.px = go.transform;
            // rel holds the bone's world matrix expressed in the segment frame. DriveRagdoll
            // multiplies the live segment pose by it to get the bone pose back.
            rb.rel = Matrix4x4.TRS(go.transform.position, go.transform.rotation, Vector3.one).inverse * tr.localToWorldMatrix;

            var rbody = go.AddComponent<Rigidbody>();
            rbody.mass = mass; rbody.drag = 0.1f; rbody.angularDrag = 1.0f; rbody.useGravity = true; rbody.isKinematic = false;
            try { rbody.solverIterations = 6; rbody.solverVelocityIterations = 2; } catch { }
            try { rbody.maxAngularVelocity = 25f; rbody.maxDepenetrationVelocity = 2.5f; } catch { }
            try { rbody.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative; } catch { }
            try { rbody.interpolation = RigidbodyInterpolation.Interpolate; } catch { }
            rb.rb = rbody;

            if (capTarget != null)
            {
                var cap = go.AddComponent<CapsuleCollider>();
                cap.direction = 1; // Y
                cap.radius = radius;
                // Example: segLen 0.3 and radius 0.05 give height 0.35 and center 0.15, so the
                // capsule spans −0.025 to 0.325, just covering both joints. The floor of 2r+0.001
                // keeps the height valid for very short segments.
                cap.height = Mathf.Max(segLen + radius, 2f * radius + 0.001f);
                cap.center = new Vector3(0f, segLen * 0.5f, 0f);
                rb.col = cap;
            }
            else
            {
                var sc = go.AddComponent<SphereCollider>();
                // The sphere is pushed one radius along +Y so it sits past the joint rather than
                // centred on it.
                sc.radius = radius; sc.center = new Vector3(0f, radius, 0f);
                rb.col = sc;
            }
            _ragCols.Add(rb.col);

            rb.parent = parent; rb.hingeChild = child;
            Transform segT = go.transform;
            bool isArm = rb.hb == HumanBodyBones.LeftLowerArm || rb.hb == HumanBodyBones.RightLowerArm;
            bool isLeg = rb.hb == HumanBodyBones.LeftLowerLeg || rb.hb == HumanBodyBones.RightLowerLeg;
            // Heavier parts get more damping: mass 6 gives 0.6 + 5.4 × 0.5 = 3.3, and mass 12 or
            // more gives 6.
            float slerpDamper = Mathf.Lerp(0.6f, 6f, Mathf.Clamp01(mass / 12f));

            // Lower arms and legs with both a parent and a child body get a hinge-like joint.
            // parentDir is the upper-limb direction, and sign mirrors the reference for the left
            // side.
            if ((isArm || isLeg) && parent != null && childT != null)
            {
                Vector3 parentDir = (start - parent.px.position).normalized;
                Vector3 childDirW = (childT.position - start).normalized;
                float sign = (rb.hb == HumanBodyBones.LeftLowerArm || rb.hb == HumanBodyBones.LeftLowerLeg) ? -1f : 1f;
                Vector3 hRef = isLeg
                    ? (sideW + upW * 0.5f + rightW * sign * 0.1f)
                    : (-sideW - upW * 0.35f + rightW * sign * 0.2f);
                // The hinge is the reference made perpendicular to the upper limb. If less than
                // 0.2 of its length remains, the cross of the limb with the right axis is used
                // instead.
                Vector3 hinge = hRef - parentDir * Vector3.Dot(hRef, parentDir);
                if (hinge.sqrMagnitude < 0.04f) hinge = Vector3.Cross(parentDir, rightW);
                hinge.Normalize();
                Vector3 swing2 = Vector3.Cross(hinge, parentDir);
                if (swing2.sqrMagnitude < 1e-6f) swing2 = rightW;
                swing2.Normalize();

                // When the limb is already bent more than 15°, the normal of the real bend plane
                // replaces swing2, but only if it roughly agrees with the heuristic (dot > 0.3).
                float bendDeg = Vector3.Angle(parentDir, childDirW);
                if (bendDeg > 15f)
                {
                    Vector3 toChild = Vector3.Cross(parentDir, childDirW);
                    if (toChild.sqrMagnitude > 1e-6f)
                    {
                        toChild.Normalize();
                        if (Vector3.Dot(toChild, swing2) > 0.3f) swing2 = toChild;
                    }
                }

                Vector3 axis = childDirW - swing2 * Vector3.Dot(childDirW, swing2);
                if (axis.sqrMagnitude < 1e-6f) axis = parentDir - swing2 * Vector3.Dot(parentDir, swing2);
                if (axis.sqrMagnitude < 1e-6f) axis = upW;
                axis.Normalize();

                var jc = go.AddComponent<ConfigurableJoint>();
                jc.connectedBody = parent.rb;
                jc.enablePreprocessing = false;
                jc.configuredInWorldSpace = false;
                // The primary axis is swing2 in segment space, so the angular X limits govern
                // elbow or knee flexion.
                jc.axis = segT.InverseTransformDirection(swing2);
                jc.secondaryAxis = segT.InverseTransformDirection(axis);
                jc.xMotion = ConfigurableJointMotion.Locked;
                jc.yMotion = ConfigurableJointMotion.Locked;
                jc.zMotion = ConfigurableJointMotion.Locked;
                jc.angularXMotion = ConfigurableJointMotion.Limited;
                jc.angularYMotion = ConfigurableJointMotion.Limited;
                jc.angularZMotion = ConfigurableJointMotion.Limited;

                float kneeMax = isLeg ? 145f : 150f;
                float baseMin = -3f;
                // The limits are offset by the built bend. A leg bent 30° gets −33 and 115, which
                // keeps the 148° span around the straight pose.
                SetXLimits(jc, Mathf.Max(-170f, baseMin - bendDeg), Mathf.Clamp(kneeMax - bendDeg, 5f, 170f));
                // Swing of ±5° on the other axes makes the joint close to a pure hinge.
                SetSwingLimits(jc, 5f, 5f);
                try { jc.projectionMode = JointProjectionMode.PositionAndRotation; jc.projectionDistance = 0.01f; jc.projectionAngle = 5f; } catch { }
                SetJointDamping(jc, slerpDamper);
                rb.cj = jc;
                rb.hinge = true;
            }
            else if (parent != null)
            {
                // All other bodies with a parent use the body's right and up axes and per-bone
                // limits. The root has no joint and moves freely.
                FrameLimits(rb.hb, out float xmin, out float xmax, out float s1, out float s2);
                var jc = go.AddComponent<ConfigurableJoint>();
                jc.connectedBody = parent.rb;
                jc.enablePreprocessing = false;
                jc.configuredInWorldSpace = false;
                jc.axis = segT.InverseTransformDirection(rightW);
                jc.secondaryAxis = segT.InverseTransformDirection(upW);
                jc.xMotion = ConfigurableJointMotion.Locked;
                jc.yMotion = ConfigurableJointMotion.Locked;
                jc.zMotion = ConfigurableJointMotion.Locked;
                jc.angularXMotion = ConfigurableJointMotion.Limited;
                jc.angularYMotion = ConfigurableJointMotion.Limited;
                jc.angularZMotion = ConfigurableJointMotion.Limited;
                SetXLimits(jc, xmin, xmax);
                SetSwingLimits(jc, s1, s2);
                try { jc.projectionMode = JointProjectionMode.PositionAndRotation; jc.projectionDistance = 0.01f; jc.projectionAngle = 5f; } catch { }
                SetJointDamping(jc, slerpDamper);
                rb.cj = jc;
            }

            _rag.Add(rb);
        }

        // Every pair of ragdoll colliders ignores each other, so neighbouring capsules that
        // overlap at the joints do not push apart.
        for (int i = 0; i < _rag.Count; i++)
        {
            for (int j = i + 1; j < _rag.Count; j++)
            {
                RagBone a = _rag[i], b = _rag[j];
                if (a.col == null || b.col == null) continue;
                IgnoreRagPair(a, b);
            }
        }

        _ragTotalMass = 0f;
        for (int i = 0; i < _rag.Count; i++) if (_rag[i].rb != null) _ragTotalMass += _rag[i].rb.mass;
        // A total mass under 1 falls back to 75.
        if (_ragTotalMass < 1f) _ragTotalMass = 75f;

        // The clone's regular part capsules are turned off while the ragdoll bodies carry the
        // collisions.
        for (int i = 0; i < _parts.Count; i++) if (_parts[i].cap != null) _parts[i].cap.enabled = false;
        _colOn = false;

        // Sets a grace flag that expires 0.6 s from now. UnragdollClone clears it.
        _ragGrace = true; _ragGraceUntil = Time.time + 0.6f;
        RefreshPlayerIgnore();

        // A frozen start makes every body kinematic and still, so each part holds its pose until a
        // grab thaws it.
        if (startFrozen)
            for (int i = 0; i < _rag.Count; i++)
            {
                RagBone rb = _rag[i];
                if (rb.rb != null) { rb.rb.velocity = Vector3.zero; rb.rb.angularVelocity = Vector3.zero; rb.rb.isKinematic = true; }
                rb.frozen = true;
            }
        return true;
    }

    private static void SetJointDamping(ConfigurableJoint j, float damper)
    {
        try
        {
            // Zero spring with only a damper resists angular speed without pulling toward any
            // target pose.
            var d = new JointDrive { positionSpring = 0f, positionDamper = damper, maximumForce = 1e6f };
            j.angularXDrive = d; j.angularYZDrive = d;
        }
        catch { }
    }

    private static void IgnoreRagPair(RagBone a, RagBone b)
    {
        // Used for each pair of ragdoll colliders during the build. It returns without acting when
        // either bone or collider is missing.
        if (a == null || b == null || a.col == null || b.col == null) return;
        try { Physics.IgnoreCollision(a.col, b.col, true); } catch { }
    }

    private void DriveRagdoll()
    {
        if (_pivot == null) return;
        // Each bone's world matrix comes from its segment pose times rel, converted to pivot
        // space. Rotation is rebuilt from the forward and up columns.
        Matrix4x4 wtl = _pivot.transform.worldToLocalMatrix;
        for (int i = 0; i < _rag.Count; i++)
        {
            RagBone rb = _rag[i];
            if (rb.px == null || rb.t == null) continue;
            Matrix4x4 cw = Matrix4x4.TRS(rb.px.position, rb.px.rotation, Vector3.one) * rb.rel;
            Matrix4x4 pl = wtl * cw;
            Vector3 fwd = V3(pl.GetColumn(2)), up = V3(pl.GetColumn(1));
            if (fwd.sqrMagnitude > 1e-12f && up.sqrMagnitude > 1e-12f) SetRotInPivot(rb.t, Quaternion.LookRotation(fwd, up));
            // Only the root gets a position. Children follow through the hierarchy, so bone
            // lengths stay as they are.
            if (rb.parent == null) rb.t.position = V3(cw.GetColumn(3));
        }
    }

    private void ApplyRagdollDynamicPhysicsMode()
    {
        // While ragdolled, dynamic-bone behaviours are switched on or off to match the preference,
        // after mirror links are cleared.
        if (!_ragdolled || _dbones == null) return;
        bool on = PrefRagDynamicBones != null && PrefRagDynamicBones.Value;
        ClearDynamicBoneMirrorLinks();
        for (int i = 0; i < _dbones.Count; i++)
        {
            Behaviour db = _dbones[i];
            if (db == null) continue;
            try { db.enabled = on; } catch { }
        }
    }

    private void DestroyRag()
    {
        for (int i = 0; i < _rag.Count; i++)
            try { if (_rag[i].go != null) UnityEngine.Object.Destroy(_rag[i].go); } catch { }
        // The saved rest pose in _ragLp and _ragLr is kept, so UnragdollClone can still restore
        // it.
        _rag.Clear(); _ragCols.Clear();
    }

    private void ToggleRagdoll()
    {
        if (_clone == null) { MelonLogger.Warning("No clone."); return; }
        if (_ragdolled) UnragdollClone();
        else RagdollClone();
    }

    private void RagdollClone()
    {
        if (_clone == null) { MelonLogger.Warning("No clone."); return; }
        if (_ragdolled) return;
        // Grabs are released and the clone is frozen before the build. If the build fails, any
        // bodies it made are destroyed.
        ClearAllGrabs(false);
        if (!_frozen) FreezeNow();
        if (!BuildRagdoll(false)) { DestroyRag(); MelonLogger.Warning("Ragdoll: humanoid bones not found."); return; }
        _ragdolled = true;
        ApplyPhysState();
        ApplyRagdollDynamicPhysicsMode();
        if (_manager != null) _manager.RefreshInterCloneCollisionIgnores();
        // Pinning every part at start is optional and controlled by a preference.
        if (PrefRagPinAllOnStart.Value) PinAll();
        MelonLogger.Msg("Clone ragdolled (" + _rag.Count + " bodies).");
    }

    private void UnragdollClone()
    {
        if (_clone == null || !_ragdolled) return;
        ClearAllGrabs(false);
        // Pins are cleared together with the bodies they point to. The restore loop is bounded by
        // both array lengths.
        _pins.Clear(); DestroyRag(); _ragGrace = false;
        if (_ragLp != null && _cloneT != null)
            for (int i = 0; i < _cloneT.Length && i < _ragLp.Length; i++)
            { _cloneT[i].localPosition = _ragLp[i]; _cloneT[i].localRotation = _ragLr[i]; }
        // After the bones return to the saved pose, rest state, anatomy, ground anchors and
        // physics state are recomputed from it.
        _ragdolled = false; SyncRest(); InitAnatomy(); CaptureGroundAnchors(); ApplyPhysState();
        if (_manager != null) _manager.RefreshInterCloneCollisionIgnores();
        MelonLogger.Msg("Clone unragdolled.");
    }

    private void RemovePin(RagBone b)
    {
        // Iterates backward so RemoveAt does not skip entries.
        for (int i = _pins.Count - 1; i >= 0; i--) if (_pins[i].b == b) _pins.RemoveAt(i);
    }
    private void AddPin(RagBone b)
    {
        if (b == null || b.px == null) return;
        // Removing first keeps at most one pin per bone. The pin records the segment's current
        // world pose.
        RemovePin(b);
        _pins.Add(new RagPin { b = b, pos = b.px.position, rot = b.px.rotation });
    }
    private void UnpinAll() { _pins.Clear(); }
    private void PinAll()
    {
        if (!_ragdolled) return;
        // Frozen parts are skipped, since they are already kinematic.
        for (int i = 0; i < _rag.Count; i++) if (!_rag[i].frozen) AddPin(_rag[i]);
        MelonLogger.Msg("[Clone] Ragdoll: all parts pinned.");
    }
    private void PinHeldParts()
    {
        if (!_ragdolled) return;
        for (int s = 0; s < 2; s++)
        {
            Grab g = _grab[s];
            // Held parts are pinned first, then detached with allowPin false so they are not
            // pinned a second time.
            if (g.ragBone != null) { AddPin(g.ragBone); DetachRagGrab(g, false); }
        }
    }

    private RagBone FindRagNear(Vector3 hp, float reach)
    {
        RagBone best = null; float bd = float.MaxValue;
        for (int i = 0; i < _rag.Count; i++)
        {
            RagBone b = _rag[i];
            if (b.col == null || b.rb == null || b.px == null) continue;
            // A point inside the collider has distance 0. Reach is checked on surface distance
            // only.
            float dc = (b.col.ClosestPoint(hp) - hp).magnitude;
            if (dc > reach) continue;
            // The ranking adds 0.1 × the distance to the joint origin. When the hand is inside two
            // colliders, the one whose origin is nearer wins.
            float key = dc + 0.1f * (hp - b.px.position).magnitude;
            if (key < bd) { bd = key; best = b; }
        }
        return best;
    }

    private void DetachRagGrab(Grab g, bool allowPin = true)
    {
        RagBone bone = g.ragBone;
        if (bone != null)
        {
            try
            {
                // Hand-to-body collisions, turned off in AttachRagGrab, are turned back on.
                if (bone.col != null && g.handCols.Count > 0)
                {
                    for (int k = 0; k < g.handCols.Count; k++)
                        Physics.IgnoreCollision(g.handCols[k], bone.col, false);
                }
            }
            catch { }
        }
        g.attached = false; g.ragBone = null;
        // A non-frozen bone that is still kinematic becomes dynamic again with zero velocity.
        if (bone != null && bone.rb != null && !bone.frozen && bone.rb.isKinematic)
        { bone.rb.isKinematic = false; bone.rb.velocity = Vector3.zero; bone.rb.angularVelocity = Vector3.zero; }
        // With the pin-on-release preference set, the released part stops and is pinned where it
        // was let go.
        if (allowPin && bone != null && _ragdolled && !bone.frozen && PrefRagPinOnRelease.Value)
        {
            if (bone.rb != null) { bone.rb.velocity = Vector3.zero; bone.rb.angularVelocity = Vector3.zero; }
            AddPin(bone);
        }
        RefreshPlayerIgnore();
    }

    private void FreezeRagBone(RagBone rb)
    {
        if (rb == null) return;
        rb.frozen = true; RemovePin(rb);
        if (rb.rb == null) return;
        // Restores the bone's saved local pose and moves the segment back to the bone origin,
        // which is where the segment was placed at build time. Index 0 is not restored.
        if (_ragLp != null && _ragLr != null && _idx != null && rb.t != null && rb.px != null
            && _idx.TryGetValue(rb.t.GetInstanceID(), out int ci) && ci > 0 && ci < _ragLp.Length)
        {
            rb.t.localPosition = _ragLp[ci]; rb.t.localRotation = _ragLr[ci]; rb.px.position = rb.t.position;
            // The segment frame is not the bone's own frame: it is the bone's matrix undone by rel,
            // so DriveRagdoll reads the rest pose back from it.
            Matrix4x4 pm = rb.t.localToWorldMatrix * rb.rel.inverse;
            rb.px.rotation = Quaternion.LookRotation(V3(pm.GetColumn(2)), V3(pm.GetColumn(1)));
        }
        // The frozen body stays still until AttachRagGrab makes it dynamic again.
        rb.rb.velocity = Vector3.zero; rb.rb.angularVelocity = Vector3.zero; rb.rb.isKinematic = true;
    }

    private void AttachRagGrab(Grab g, RagBone rb, Transform hand)
    {
        // Grabbing a frozen part thaws it.
        if (rb.frozen)
        {
            rb.frozen = false;
            if (rb.rb != null) { rb.rb.isKinematic = false; rb.rb.velocity = Vector3.zero; rb.rb.angularVelocity = Vector3.zero; }
        }
        g.ragBone = rb; g.attached = true;
        // The hand offset in segment space and both start rotations are saved at the moment of the
        // grab.
        g.ragOffset = rb.px.InverseTransformPoint(hand.position);
        g.ragHandRot0 = hand.rotation; g.ragBoneRot0 = rb.px.rotation;
        // The pin is removed so a pin and a hand never hold the same part at once.
        RemovePin(rb);
        CollectHandCols(hand, g.handCols);
        try
        {
            if (rb.col != null)
            {
                // The hand's colliders ignore the held body so they do not shove it. DetachRagGrab
                // undoes this.
                for (int k = 0; k < g.handCols.Count; k++)
                    Physics.IgnoreCollision(g.handCols[k], rb.col, true);
            }
        }
        catch { }
    }

    private void HandleRagdollGrabToggleInput(Grab g, Transform hand, float reach, bool allowBuild)
    {
        bool left = (g == _grab[0]);
        // Press and release are edges of the grip state compared with g.prev, so holding the grip
        // triggers only once.
        bool held = HandGripHeld(left);
        bool press = held && !g.prev;
        bool release = !held && g.prev;
        g.prev = held;

        if (press && !g.attached)
        {
            // The build path needs the clone frozen and builds every part frozen, so the ragdoll
            // appears posed and only the touched part changes.
            if (allowBuild && !_ragdolled)
            {
                if (!_frozen) FreezeNow();
                if (!_frozen) { MelonLogger.Warning("Ragdoll Grab: Freeze first."); return; }
                if (!BuildRagdoll(true)) { MelonLogger.Warning("Ragdoll: build failed."); return; }
                _ragdolled = true;
                ApplyPhysState();
                ApplyRagdollDynamicPhysicsMode();
                if (_manager != null) _manager.RefreshInterCloneCollisionIgnores();
            }
            // The search radius is at least 0.25. For example, a reach of 0.09 gives max(0.27,
            // 0.25) = 0.27.
            RagBone f = FindRagNear(hand.position, Mathf.Max(reach * 3f, 0.25f));
            for (int s = 0; s < 2; s++)
                if (_grab[s] != g && _grab[s].attached && _grab[s].ragBone != null && _grab[s].ragBone == f) f = null;
            if (f != null)
            {
                // A frozen part becomes attached to the hand ("ON"). A loose part is frozen
                // instead ("OFF") and not attached, so the release that follows does nothing.
                if (f.frozen) { AttachRagGrab(g, f, hand); Notify("Ragdoll: " + f.hb + " ON"); }
                else { FreezeRagBone(f); Notify("Ragdoll: " + f.hb + " OFF"); }
            }
        }
        if (release && g.attached) DetachRagGrab(g);
    }

    // Single-hand mode: only `g` (one hand).
    private void UpdateRagdollGrabSingle(Grab g, Transform hand, float dt, float reach)
    {
        HandleRagdollGrabToggleInput(g, hand, reach, true);
    }

    private void UpdateRagdollGrabToggle()
    {
        // Reach scales with the clone's height. This toggle path never builds the ragdoll.
        float reach = PrefReach.Value * _height;
        for (int s = 0; s < 2; s++)
        {
            bool left = (s == 0);
            Transform hand = HandT(left);
            if (hand == null) continue;
            HandleRagdollGrabToggleInput(_grab[s], hand, reach, false);
        }
    }

    private void UpdateTouchUnragdoll()
    {
        for (int s = 0; s < 2; s++)
        {
            Transform hand = HandT(s == 0);
            if (hand == null) continue;
            Grab g = _grab[s];
            for (int i = 0; i < _rag.Count; i++)
            {
                RagBone b = _rag[i];
                // A part is skipped when it is already frozen or held by this same hand. Any other
                // part with its surface within 0.08 of a hand is frozen on touch.
                if (b.frozen || b.col == null) continue;
                if (g.attached && g.ragBone == b) continue;
                float d = (b.col.ClosestPoint(hand.position) - hand.position).magnitude;
                if (d < 0.08f) { FreezeRagBone(b); Notify("Ragdoll: " + b.hb + " OFF (touch)"); }
            }
        }
    }

    private void UpdateRagdollGrab()
    {
        float reach = PrefReach.Value * _height;
        for (int s = 0; s < 2; s++)
        {
            bool left = (s == 0);
            Transform hand = HandT(left);
            if (hand == null) continue;
            Grab g = _grab[s];

            bool held = HandGripHeld(left);
            bool press = held && !g.prev;
            bool release = !held && g.prev;
            g.prev = held;

            if (press && !g.attached)
            {
                // Free-grab mode uses a minimum radius of 0.3 and never freezes parts.
                RagBone f = FindRagNear(hand.position, Mathf.Max(reach * 3f, 0.3f));
                if (f != null)
                {
                    bool taken = false;
                    // A part already held by the other hand cannot be taken.
                    for (int k = 0; k < 2; k++) if (_grab[k] != g && _grab[k].attached && _grab[k].ragBone == f) taken = true;
                    if (!taken) AttachRagGrab(g, f, hand);
                }
            }
            if (release && g.attached) DetachRagGrab(g);

            // The grab drops when the hand moves farther than ATTACH_DROP_DIST from the segment
            // origin.
            if (g.attached && g.ragBone != null && g.ragBone.px != null && Vector3.Distance(hand.position, g.ragBone.px.position) > ATTACH_DROP_DIST)
                DetachRagGrab(g);
        }
    }

    private bool IsRagHeld(RagBone b)
    {
        // Checks both hand slots.
        for (int s = 0; s < 2; s++) if (_grab[s].attached && _grab[s].ragBone == b) return true;
        return false;
    }
}
