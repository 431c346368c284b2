// Stand-in for UnityEngine's physics types (colliders, Rigidbody, joints, Physics queries, ...): plain
// holders that keep what is set on them. Nothing is simulated (bodies do not move or push each other);
// but each collider is a box (a box collider's own; a sphere's, capsule's, character controller's or
// mesh's the box around it) placed by its transform, which Collider.Raycast and Physics.Raycast,
// RaycastAll and OverlapSphere hit, and each fixed step sends the trigger and collision messages of
// the boxes that overlap (Physics.Step). Linecast, SphereCast and CheckSphere (no caller) hit nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Every query and Step begins with Live, a fresh list of the enabled, shaped colliders on
    /// active scene objects, read from EngineHost. Collider.Cast tests one ray against one box in
    /// the collider's local space. RaycastAll gathers those hits, and Raycast keeps the nearest.
    /// Step pairs the live colliders and keeps the pairs that touch in the static touching set
    /// between calls, so it can tell Enter from Stay and Exit. Each event goes to Send, which
    /// builds a Collision through Contact for non-trigger pairs. Reset clears touching and the
    /// ignored pairs.
    /// </summary>
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2 }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112, FreezeAll = 126
    }
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class PhysicMaterial : Object
    {
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Rigidbody rigidbody { get { return collider != null ? collider.attachedRigidbody : null; } }
        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    public struct ContactPoint
    {
        public Vector3 point;
        public Vector3 normal;
        public Collider thisCollider;
        public Collider otherCollider;
    }

    public class Collision
    {
        public Vector3 relativeVelocity;
        public Rigidbody rigidbody;
        public Collider collider;
        public ContactPoint[] contacts = new ContactPoint[0];
        /// <summary>
        /// Step never sets this, so it stays zero, unlike Unity, which gives the total impulse
        /// applied to resolve the contact.
        /// </summary>
        public Vector3 impulse;
        public Transform transform { get { return collider != null ? collider.transform : null; } }
        public GameObject gameObject { get { return collider != null ? collider.gameObject : null; } }
    }

    public class Collider : Component
    {
        bool _enabled = true;
        public bool enabled { get { return _enabled; } set { _enabled = value; } }
        public bool isTrigger;
        public PhysicMaterial material;
        public PhysicMaterial sharedMaterial { get { return material; } set { material = value; } }
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody r = (Rigidbody)t.GetComponent(typeof(Rigidbody));
                    if (r != null) return r;
                }
                return null;
            }
        }
        // The world box around the collider's box (its corners placed by the transform), as Unity gives it.
        public Bounds bounds
        {
            get
            {
                Vector3 e = LocalSize * 0.5f, min = Vector3.one * float.PositiveInfinity, max = -min;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = transform.TransformPoint(LocalCenter + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                    min = -Vector3.Max(-min, -p);
                    max = Vector3.Max(max, p);
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
        protected virtual Vector3 LocalCenter { get { return Vector3.zero; } }
        protected virtual Vector3 LocalSize { get { return Vector3.zero; } }
        internal bool HasShape { get { return LocalSize != Vector3.zero; } }
        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            Bounds b = bounds;
            Vector3 min = b.min, max = b.max;
            return new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y), Mathf.Clamp(position.z, min.z, max.z));
        }
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float distance)
        {
            hitInfo = new RaycastHit();
            return enabled && gameObject.active && Cast(ray.origin, ray.direction, distance, out hitInfo);
        }

        // The ray (a unit direction) against the box in the transform's space; as in Unity, a ray that
        // starts inside does not hit it.
        internal bool Cast(Vector3 origin, Vector3 direction, float distance, out RaycastHit hit)
        {
            hit = new RaycastHit();
            Vector3 o = transform.InverseTransformPoint(origin), d = transform.InverseTransformPoint(origin + direction) - o;
            Vector3 lo = LocalCenter - LocalSize * 0.5f, hi = LocalCenter + LocalSize * 0.5f, normal = Vector3.zero;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float oi = Axis(o, i), di = Axis(d, i), l = Axis(lo, i), h = Axis(hi, i);
                if (di == 0f)
                {
                    if (oi < l || oi > h) return false;
                    continue;
                }
                float a = (l - oi) / di, b = (h - oi) / di;
                if (Math.Min(a, b) > enter)
                {
                    enter = Math.Min(a, b);
                    normal = new Vector3(i == 0 ? -Math.Sign(di) : 0, i == 1 ? -Math.Sign(di) : 0, i == 2 ? -Math.Sign(di) : 0);
                }
                exit = Math.Min(exit, Math.Max(a, b));
            }
            if (enter < 0f || enter > exit || enter > distance) return false;
            hit.point = origin + direction * enter;
            hit.normal = transform.TransformDirection(normal);
            hit.distance = enter;
            hit.collider = this;
            return true;
        }

        // The point of the box nearest to a world point (the point itself inside it).
        internal Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 p = transform.InverseTransformPoint(position), lo = LocalCenter - LocalSize * 0.5f, hi = LocalCenter + LocalSize * 0.5f;
            return transform.TransformPoint(new Vector3(Mathf.Clamp(p.x, lo.x, hi.x), Mathf.Clamp(p.y, lo.y, hi.y), Mathf.Clamp(p.z, lo.z, hi.z)));
        }

        static float Axis(Vector3 v, int i) { return i == 0 ? v.x : i == 1 ? v.y : v.z; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        protected override Vector3 LocalCenter { get { return center; } }
        protected override Vector3 LocalSize { get { return size; } }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        protected override Vector3 LocalCenter { get { return center; } }
        protected override Vector3 LocalSize { get { return Vector3.one * (radius * 2f); } }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;
        protected override Vector3 LocalCenter { get { return center; } }
        protected override Vector3 LocalSize
        {
            get
            {
                float d = radius * 2f, h = Mathf.Max(height, d);
                return new Vector3(direction == 0 ? h : d, direction == 1 ? h : d, direction == 2 ? h : d);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        protected override Vector3 LocalCenter { get { return sharedMesh != null ? sharedMesh.bounds.center : Vector3.zero; } }
        protected override Vector3 LocalSize { get { return sharedMesh != null ? sharedMesh.bounds.size : Vector3.zero; } }
    }

    public struct WheelFrictionCurve
    {
        public float stiffness;
    }

    public struct JointSpring
    {
        public float spring, damper, targetPosition;
    }

    public struct WheelHit
    {
        public Collider collider;
        public Vector3 point, normal, forwardDir, sidewaysDir;
        public float force, forwardSlip, sidewaysSlip;
    }

    public class WheelCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float suspensionDistance = 0.1f;
        public JointSpring suspensionSpring;
        public WheelFrictionCurve forwardFriction, sidewaysFriction;
        public float mass = 1f;
        public float motorTorque, brakeTorque, steerAngle;
        /// <summary>
        /// isGrounded, rpm and GetGroundHit give a fixed false, zero and no hit whatever lies under
        /// the wheel, while Unity reports the wheel's real ground contact and spin.
        /// </summary>
        public bool isGrounded { get { return false; } }
        public float rpm { get { return 0f; } }
        public bool GetGroundHit(out WheelHit hit) { hit = new WheelHit(); return false; }
        protected override Vector3 LocalCenter { get { return center; } }
        protected override Vector3 LocalSize { get { return Vector3.one * (radius * 2f); } }
    }

    // Move moves the transform by the whole motion; nothing stops it and it never lands.
    public class CharacterController : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        Vector3 lastVelocity;
        public bool isGrounded { get { return false; } }
        public Vector3 velocity { get { return lastVelocity; } }
        public CollisionFlags collisionFlags { get { return CollisionFlags.None; } }
        public CollisionFlags Move(Vector3 motion)
        {
            transform.position += motion;
            lastVelocity = Time.deltaTime > 0 ? motion / Time.deltaTime : Vector3.zero;
            return CollisionFlags.None;
        }
        protected override Vector3 LocalCenter { get { return center; } }
        protected override Vector3 LocalSize { get { return new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f); } }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public float drag;
        public float angularDrag = 0.05f;
        public float mass = 1f;
        public bool useGravity = true;
        public bool isKinematic;
        public bool freezeRotation;
        public RigidbodyConstraints constraints;
        public CollisionDetectionMode collisionDetectionMode;
        public RigidbodyInterpolation interpolation;
        public Vector3 centerOfMass;
        public Vector3 inertiaTensor = Vector3.one;
        public Quaternion inertiaTensorRotation = Quaternion.identity;
        public bool useConeFriction;
        public float sleepAngularVelocity = 0.14f;
        public float maxAngularVelocity = 7f;
        bool sleeping;

        /// <summary>
        /// Reading and setting go straight to the transform. In Unity, setting Rigidbody.position
        /// moves the body, and the transform follows only after the next physics step.
        /// </summary>
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        public Vector3 worldCenterOfMass { get { return transform.TransformPoint(centerOfMass); } }

        /// <summary>
        /// The transform moves at once here, while in Unity the move takes effect during the next
        /// physics step.
        /// </summary>
        public void MovePosition(Vector3 position) { transform.position = position; }
        public void MoveRotation(Quaternion rot) { transform.rotation = rot; }
        /// <summary>
        /// IsSleeping is true only between a call to Sleep and one to WakeUp. Unity also puts slow
        /// bodies to sleep by itself and wakes them on contact.
        /// </summary>
        public void Sleep() { sleeping = true; }
        public void WakeUp() { sleeping = false; }
        public bool IsSleeping() { return sleeping; }

        // Nothing is simulated: forces and torques change nothing.
        public void AddForce(Vector3 force) { }
        public void AddForce(Vector3 force, ForceMode mode) { }
        public void AddForce(float x, float y, float z) { }
        public void AddTorque(Vector3 torque) { }
        public void AddTorque(Vector3 torque, ForceMode mode) { }
        public void AddForceAtPosition(Vector3 force, Vector3 position) { }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode) { }
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius) { }
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier) { }
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier, ForceMode mode) { }
    }

    public struct SoftJointLimit
    {
        public float limit;
    }

    public struct JointDrive
    {
        public float positionSpring;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody;
        public Vector3 axis = Vector3.right;
        public Vector3 anchor;
        public float breakForce = float.PositiveInfinity;
        public float breakTorque = float.PositiveInfinity;
    }

    public class FixedJoint : Joint { }

    public class SpringJoint : Joint
    {
        public float spring = 2f, damper = 0.2f, minDistance, maxDistance;
    }

    public class HingeJoint : Joint
    {
        public JointSpring spring;
        public bool useSpring;
    }

    public class CharacterJoint : Joint
    {
        public Vector3 swingAxis = Vector3.up;
        public SoftJointLimit lowTwistLimit, highTwistLimit, swing1Limit, swing2Limit;
        public JointDrive rotationDrive;
        public Vector3 targetAngularVelocity;
        public Quaternion targetRotation = Quaternion.identity;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        // Unity's masks: a query without one skips the Ignore Raycast layer (2), except OverlapSphere.
        const int DefaultRaycastLayers = ~4, AllLayers = -1;

        public static bool Raycast(Vector3 origin, Vector3 direction) { RaycastHit hit; return Raycast(origin, direction, out hit, Mathf.Infinity, DefaultRaycastLayers); }
        public static bool Raycast(Vector3 origin, Vector3 direction, float distance) { RaycastHit hit; return Raycast(origin, direction, out hit, distance, DefaultRaycastLayers); }
        public static bool Raycast(Vector3 origin, Vector3 direction, float distance, int layerMask) { RaycastHit hit; return Raycast(origin, direction, out hit, distance, layerMask); }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) { return Raycast(origin, direction, out hitInfo, Mathf.Infinity, DefaultRaycastLayers); }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float distance) { return Raycast(origin, direction, out hitInfo, distance, DefaultRaycastLayers); }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float distance, int layerMask)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, distance, layerMask);
            hitInfo = hits.Length > 0 ? hits[0] : new RaycastHit();
            return hits.Length > 0;
        }
        public static bool Raycast(Ray ray) { return Raycast(ray.origin, ray.direction); }
        public static bool Raycast(Ray ray, float distance) { return Raycast(ray.origin, ray.direction, distance); }
        public static bool Raycast(Ray ray, float distance, int layerMask) { return Raycast(ray.origin, ray.direction, distance, layerMask); }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) { return Raycast(ray.origin, ray.direction, out hitInfo); }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float distance) { return Raycast(ray.origin, ray.direction, out hitInfo, distance); }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float distance, int layerMask) { return Raycast(ray.origin, ray.direction, out hitInfo, distance, layerMask); }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction) { return RaycastAll(origin, direction, Mathf.Infinity, DefaultRaycastLayers); }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float distance) { return RaycastAll(origin, direction, distance, DefaultRaycastLayers); }
        // Every collider on the ray, nearest first.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float distance, int layerMask)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            RaycastHit hit;
            foreach (Collider c in Live(layerMask))
                if (c.Cast(origin, direction.normalized, distance, out hit)) hits.Add(hit);
            // Sorting by distance is this stub's own behaviour, since Unity's RaycastAll returns
            // its hits in no set order.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }
        public static RaycastHit[] RaycastAll(Ray ray) { return RaycastAll(ray.origin, ray.direction); }
        public static RaycastHit[] RaycastAll(Ray ray, float distance) { return RaycastAll(ray.origin, ray.direction, distance); }
        public static RaycastHit[] RaycastAll(Ray ray, float distance, int layerMask) { return RaycastAll(ray.origin, ray.direction, distance, layerMask); }
        public static bool Linecast(Vector3 start, Vector3 end) { return false; }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) { return false; }
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo) { hitInfo = new RaycastHit(); return false; }
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask) { hitInfo = new RaycastHit(); return false; }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo) { hitInfo = new RaycastHit(); return false; }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float distance) { hitInfo = new RaycastHit(); return false; }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float distance, int layerMask) { hitInfo = new RaycastHit(); return false; }
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float distance) { hitInfo = new RaycastHit(); return false; }
        public static Collider[] OverlapSphere(Vector3 position, float radius) { return OverlapSphere(position, radius, AllLayers); }
        // The colliders whose box reaches into the sphere.
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            return Live(layerMask).FindAll(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
        }
        public static bool CheckSphere(Vector3 position, float radius) { return false; }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask) { return false; }
        public static void IgnoreCollision(Collider collider1, Collider collider2) { IgnoreCollision(collider1, collider2, true); }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); }
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
        }

        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        // The enabled colliders (with a shape) of the active scene objects on the mask's layers.
        static List<Collider> Live(int layerMask)
        {
            List<Collider> live = new List<Collider>();
            foreach (GameObject go in EngineHost.GameObjects())
                if (go.activeFlag && (layerMask & (1 << go.layer)) != 0)
                    foreach (Component c in go.components)
                        if (c is Collider collider && !c.destroyed && collider.enabled && collider.HasShape) live.Add(collider);
            return live;
        }

        /// The fixed step's contacts (EngineHost.Frame, after FixedUpdate), by Unity's rule: a pair of
        /// overlapping boxes where one carries a Rigidbody (for triggers a CharacterController counts too)
        /// gets OnTriggerEnter/Stay/Exit if either is a trigger, else, if a body is not kinematic,
        /// OnCollisionEnter/Stay/Exit; both objects' scripts get them. Colliders of one body, and pairs
        /// set to ignore each other, touch nothing.
        internal static void Step()
        {
            List<Collider> live = Live(AllLayers);
            Bounds[] bounds = live.ConvertAll(c => c.bounds).ToArray();
            Rigidbody[] bodies = live.ConvertAll(c => c.attachedRigidbody).ToArray();
            HashSet<(Collider, Collider)> now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < live.Count; i++)
                for (int j = i + 1; j < live.Count; j++)
                {
                    Collider a = live[i], b = live[j];
                    Rigidbody ra = bodies[i], rb = bodies[j];
                    bool contact = a.isTrigger || b.isTrigger ? ra || rb || a is CharacterController || b is CharacterController
                        : ra && !ra.isKinematic || rb && !rb.isKinematic;
                    if (!contact || ra && ra == rb || ignored.Contains((a, b)) || !Overlap(bounds[i], bounds[j])) continue;
                    now.Add((a, b));
                }
            HashSet<(Collider, Collider)> before = touching;
            touching = now;
            foreach (var pair in now) Send(pair.Item1, pair.Item2, before.Contains(pair) ? "Stay" : "Enter");
            HashSet<Collider> alive = new HashSet<Collider>(live);
            foreach (var pair in before)
                if (!now.Contains(pair) && alive.Contains(pair.Item1) && alive.Contains(pair.Item2)) Send(pair.Item1, pair.Item2, "Exit");
        }

        internal static void Reset() { ignored.Clear(); touching.Clear(); }

        static bool Overlap(Bounds a, Bounds b)
        {
            Vector3 lo = Vector3.Max(a.min, b.min), hi = -Vector3.Max(-a.max, -b.max);
            return lo.x <= hi.x && lo.y <= hi.y && lo.z <= hi.z;
        }

        static void Send(Collider a, Collider b, string phase)
        {
            bool trigger = a.isTrigger || b.isTrigger;
            Tell(a, (trigger ? "OnTrigger" : "OnCollision") + phase, trigger ? (object)b : Contact(a, b));
            Tell(b, (trigger ? "OnTrigger" : "OnCollision") + phase, trigger ? (object)a : Contact(b, a));
        }

        // To the collider's object, and to its rigidbody's if that is another one.
        static void Tell(Collider c, string message, object value)
        {
            Messages.Send(c.gameObject, message, value);
            Rigidbody r = c.attachedRigidbody;
            if (r && r.gameObject != c.gameObject) Messages.Send(r.gameObject, message, value);
        }

        // One contact in the middle of the overlap, its normal from the other box to this one along the
        // axis where they overlap least.
        static Collision Contact(Collider self, Collider other)
        {
            Bounds s = self.bounds, o = other.bounds;
            Vector3 lo = Vector3.Max(s.min, o.min), hi = -Vector3.Max(-s.max, -o.max), d = hi - lo, away = s.center - o.center;
            Vector3 normal = d.x <= d.y && d.x <= d.z ? new Vector3(Math.Sign(away.x), 0f, 0f)
                : d.y <= d.z ? new Vector3(0f, Math.Sign(away.y), 0f) : new Vector3(0f, 0f, Math.Sign(away.z));
            Collision collision = new Collision();
            collision.collider = other;
            collision.rigidbody = other.attachedRigidbody;
            collision.relativeVelocity = (collision.rigidbody ? collision.rigidbody.velocity : Vector3.zero) - (self.attachedRigidbody ? self.attachedRigidbody.velocity : Vector3.zero);
            collision.contacts = new ContactPoint[] { new ContactPoint { point = (lo + hi) * 0.5f, normal = normal, thisCollider = self, otherCollider = other } };
            return collision;
        }
    }
}
