// Stand-in for Unity's physics module: Rigidbody, Collider (sphere, capsule, box),
// ConfigurableJoint with its drive and limit structs, RaycastHit and the Physics queries the mod
// calls. Nothing is simulated. Bodies and joints keep what is set. ClosestPoint and RaycastAll are
// computed from each collider's shape and transform.
using System.Collections.Generic;

namespace UnityEngine
{
    // Values as in Unity, so a cast or a printed value matches the real enum.
    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5
    }

    public enum CollisionDetectionMode
    {
        Discrete = 0,
        ContinuousSpeculative = 3
    }

    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1
    }

    public enum QueryTriggerInteraction
    {
        Ignore = 1
    }

    public enum ConfigurableJointMotion
    {
        Locked = 0,
        Limited = 1,
        Free = 2
    }

    public enum JointProjectionMode
    {
        None = 0,
        PositionAndRotation = 1
    }

    public class Rigidbody : Component
    {
        // Defaults are Unity's documented defaults for a newly added Rigidbody.
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxDepenetrationVelocity { get; set; } = 10f;
        public CollisionDetectionMode collisionDetectionMode { get; set; } = CollisionDetectionMode.Discrete;
        public RigidbodyInterpolation interpolation { get; set; } = RigidbodyInterpolation.None;

        // Nothing integrates forces, so the forces the mod applies are summed here for a test to
        // read. Vectors are kept as passed (not converted by ForceMode) since nothing uses them further.
        public Vector3 AccumulatedForce { get; private set; }

        public void ClearAccumulated()
        {
            AccumulatedForce = new Vector3(0f, 0f, 0f);
        }

        // The physics step is not run, so the body is placed at once instead of on the next step.
        public void MovePosition(Vector3 position)
        {
            transform.position = position;
        }

        public void MoveRotation(Quaternion rot)
        {
            transform.rotation = rot;
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (!TakesForces())
            {
                return;
            }
            AccumulatedForce = AccumulatedForce + force;
        }

        // The torque part of an off-centre force depends on the centre of mass, which is not
        // computed here, so only the force is recorded.
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
        }

        // Unity documents that forces have no effect on a kinematic body or an inactive object.
        private bool TakesForces()
        {
            GameObject go = gameObject;
            return !isKinematic && go != null && go.activeInHierarchy;
        }
    }

    public class Collider : Component
    {
        // Collider is not a Behaviour in Unity but has its own enabled flag.
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // Unity computes this only for sphere, capsule, box and convex mesh colliders; other
        // shapes do not exist here, so the base answers with the position itself.
        public virtual Vector3 ClosestPoint(Vector3 position)
        {
            return position;
        }

        // Entry of a ray (unit direction) into the shape within maxDistance. A ray that starts
        // inside does not hit, as Unity documents for raycasts.
        internal virtual bool IntersectRay(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            return false;
        }

        internal RaycastHit MakeHit(Vector3 origin, Vector3 dir, float t)
        {
            RaycastHit hit = new RaycastHit();
            hit.point = origin + dir * t;
            hit.distance = t;
            hit.collider = this;
            return hit;
        }

        internal static float MaxAbs(float a, float b)
        {
            return Mathf.Max(Mathf.Abs(a), Mathf.Abs(b));
        }

        // Entry distance of a ray into a sphere; false when it misses, points away or starts
        // inside.
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d);
            float cc = Vector3.Dot(m, m) - r * r;
            if (cc < 0f || b > 0f)
            {
                return false;
            }
            float disc = b * b - cc;
            if (disc < 0f)
            {
                return false;
            }
            t = -b - Mathf.Sqrt(disc);
            return t >= 0f;
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            if (len2 < 1e-12f)
            {
                return a;
            }
            float s = Mathf.Clamp(Vector3.Dot(p - a, ab) / len2, 0f, 1f);
            return a + ab * s;
        }

        // Closest point of a solid ball: the position itself when inside, else on the surface.
        internal static Vector3 ClosestOnBall(Vector3 p, Vector3 c, float r)
        {
            Vector3 d = p - c;
            if (d.sqrMagnitude <= r * r)
            {
                return p;
            }
            return c + d.normalized * r;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        // Unity keeps a sphere round by scaling the radius with the largest scale axis.
        private void WorldSphere(out Vector3 c, out float r)
        {
            Vector3 s = transform.lossyScale;
            c = transform.TransformPoint(center);
            r = Mathf.Abs(radius) * Mathf.Max(MaxAbs(s.x, s.y), Mathf.Abs(s.z));
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            WorldSphere(out Vector3 c, out float r);
            return ClosestOnBall(position, c, r);
        }

        internal override bool IntersectRay(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            WorldSphere(out Vector3 c, out float r);
            if (!RaySphere(origin, dir, c, r, out float t) || t > maxDistance)
            {
                return false;
            }
            hit = MakeHit(origin, dir, t);
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // 0, 1, 2 = the local X, Y, Z axis.
        public int direction { get; set; } = 1;

        // Unity keeps a capsule round: the radius takes the larger scale of the two side axes and
        // the height the axis scale, so the hemisphere centres are found from the world height
        // and radius rather than by scaling the local segment.
        private void WorldSegment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            Vector3 axis;
            float axisScale;
            float sideScale;
            if (direction == 0)
            {
                axis = new Vector3(1f, 0f, 0f);
                axisScale = Mathf.Abs(s.x);
                sideScale = MaxAbs(s.y, s.z);
            }
            else if (direction == 2)
            {
                axis = new Vector3(0f, 0f, 1f);
                axisScale = Mathf.Abs(s.z);
                sideScale = MaxAbs(s.x, s.y);
            }
            else
            {
                axis = new Vector3(0f, 1f, 0f);
                axisScale = Mathf.Abs(s.y);
                sideScale = MaxAbs(s.x, s.z);
            }
            r = Mathf.Abs(radius) * sideScale;
            float half = Mathf.Max(0f, Mathf.Abs(height) * axisScale * 0.5f - r);
            Vector3 c = transform.TransformPoint(center);
            Vector3 u = transform.TransformDirection(axis);
            a = c - u * half;
            b = c + u * half;
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            WorldSegment(out Vector3 a, out Vector3 b, out float r);
            return ClosestOnBall(position, ClosestOnSegment(position, a, b), r);
        }

        // The capsule is the sphere swept along the segment: the first entry is the nearest of
        // the cylinder wall (within the segment) and the two end spheres.
        internal override bool IntersectRay(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            WorldSegment(out Vector3 a, out Vector3 b, out float r);
            if ((origin - ClosestOnSegment(origin, a, b)).sqrMagnitude < r * r)
            {
                return false;
            }

            float best = float.PositiveInfinity;
            if (RaySphere(origin, dir, a, r, out float ta))
            {
                best = ta;
            }
            if (RaySphere(origin, dir, b, r, out float tb) && tb < best)
            {
                best = tb;
            }

            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = ab / len;
                Vector3 m = origin - a;
                Vector3 dp = dir - u * Vector3.Dot(dir, u);
                Vector3 mp = m - u * Vector3.Dot(m, u);
                float qa = Vector3.Dot(dp, dp);
                float qb = 2f * Vector3.Dot(mp, dp);
                float qc = Vector3.Dot(mp, mp) - r * r;
                float disc = qb * qb - 4f * qa * qc;
                // A ray parallel to the axis can only enter through an end sphere.
                if (qa > 1e-12f && disc >= 0f)
                {
                    float t = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
                    float along = Vector3.Dot(m + dir * t, u);
                    if (t >= 0f && along >= 0f && along <= len && t < best)
                    {
                        best = t;
                    }
                }
            }

            if (float.IsInfinity(best) || best > maxDistance)
            {
                return false;
            }
            hit = MakeHit(origin, dir, best);
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        // The box is axis-aligned in its local space, so both queries work there and map back.
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 p = transform.InverseTransformPoint(position);
            Vector3 c = center;
            Vector3 h = HalfSize();
            Vector3 q = new Vector3(
                Mathf.Clamp(p.x, c.x - h.x, c.x + h.x),
                Mathf.Clamp(p.y, c.y - h.y, c.y + h.y),
                Mathf.Clamp(p.z, c.z - h.z, c.z + h.z));
            return transform.TransformPoint(q);
        }

        private Vector3 HalfSize()
        {
            Vector3 s = size;
            return new Vector3(Mathf.Abs(s.x) * 0.5f, Mathf.Abs(s.y) * 0.5f, Mathf.Abs(s.z) * 0.5f);
        }

        internal override bool IntersectRay(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            // The local map is affine, so the ray keeps its parameter: t in local space is still
            // the world distance along the unit world direction.
            Vector3 lo = transform.InverseTransformPoint(origin);
            Vector3 ld = transform.InverseTransformPoint(origin + dir) - lo;
            Vector3 c = center;
            Vector3 h = HalfSize();
            float[] o = { lo.x, lo.y, lo.z };
            float[] d = { ld.x, ld.y, ld.z };
            float[] min = { c.x - h.x, c.y - h.y, c.z - h.z };
            float[] max = { c.x + h.x, c.y + h.y, c.z + h.z };

            float tEnter = float.NegativeInfinity;
            float tExit = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < min[i] || o[i] > max[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i];
                float t2 = (max[i] - o[i]) / d[i];
                float near = Mathf.Min(t1, t2);
                float far = Mathf.Max(t1, t2);
                if (near > tEnter)
                {
                    tEnter = near;
                }
                if (far < tExit)
                {
                    tExit = far;
                }
            }
            // No entry ahead: the box is missed, behind, or holds the origin.
            if (tEnter > tExit || tEnter < 0f || tEnter > maxDistance)
            {
                return false;
            }
            hit = MakeHit(origin, dir, tEnter);
            return true;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        // Unordered collider pairs by instance ID. Instance IDs are never reused, so pairs of
        // destroyed colliders can stay without harm.
        private static readonly HashSet<(int, int)> s_IgnoredPairs = new HashSet<(int, int)>();

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (!(len > 1e-12f) || !(maxDistance >= 0f))
            {
                return hits.ToArray();
            }
            Vector3 dir = direction / len;
            bool hitTriggers = queryTriggerInteraction != QueryTriggerInteraction.Ignore;

            foreach (Collider col in Object.Alive<Collider>())
            {
                if (!col.enabled || (col.isTrigger && !hitTriggers))
                {
                    continue;
                }
                GameObject go = col.gameObject;
                if (go == null || !go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0)
                {
                    continue;
                }
                if (col.IntersectRay(origin, dir, maxDistance, out RaycastHit hit))
                {
                    hits.Add(hit);
                }
            }
            return hits.ToArray();
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            (int, int) key = PairKey(collider1, collider2);
            if (ignore)
            {
                s_IgnoredPairs.Add(key);
            }
            else
            {
                s_IgnoredPairs.Remove(key);
            }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
        {
            return s_IgnoredPairs.Contains(PairKey(collider1, collider2));
        }

        private static (int, int) PairKey(Collider a, Collider b)
        {
            // A missing or destroyed collider is an error in Unity too; the mod guards its calls.
            if (a == null || b == null)
            {
                throw new System.ArgumentNullException(a == null ? "collider1" : "collider2");
            }
            int ia = a.GetInstanceID();
            int ib = b.GetInstanceID();
            return ia < ib ? (ia, ib) : (ib, ia);
        }
    }

    public struct JointDrive
    {
        public float positionSpring;
        public float positionDamper;
        public float maximumForce;
    }

    public struct SoftJointLimit
    {
        public float limit;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 axis { get; set; } = new Vector3(1f, 0f, 0f);
        public bool enablePreprocessing { get; set; } = true;
    }

    // Holds its settings only; no constraint is solved.
    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = new Vector3(0f, 1f, 0f);
        public bool configuredInWorldSpace { get; set; }

        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;

        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularYLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }

        // Unity's drives start with no spring and an unlimited maximum force.
        public JointDrive angularXDrive { get; set; } = new JointDrive { maximumForce = float.MaxValue };
        public JointDrive angularYZDrive { get; set; } = new JointDrive { maximumForce = float.MaxValue };

        public JointProjectionMode projectionMode { get; set; } = JointProjectionMode.None;
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;
    }
}
