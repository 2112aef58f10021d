// Stand-in for the engine's rigidbodies, colliders and collision reports (UnityEngine), written from the mod's
// calls; not the engine's code. Nothing is simulated: a body keeps its values, its position and rotation are
// its transform's, and forces change its velocity directly.
using System;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezeRotation = 112
    }

    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        Acceleration = 5
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public Vector3 centerOfMass { get; set; }

        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation;
            set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation;
        }

        /// <summary>The transform's world position.</summary>
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        /// <summary>The transform's world rotation.</summary>
        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        /// <summary>centerOfMass (local) in world space.</summary>
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        /// <summary>Changes the velocity at once, as one fixed step of the force would.</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            // The velocity changes the moment this is called, so a read straight after sees it;
            // Unity instead gathers forces and applies them in the next physics step, leaving
            // velocity unchanged until then.
            velocity += VelocityChange(force, mode);
        }

        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);

        /// <summary>The force plus the torque it makes about the world centre of mass.</summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            velocity += VelocityChange(force, mode);
            // The torque goes into angularVelocity divided at most by the mass, with no inertia
            // tensor; Unity divides torque by the body's inertia tensor, so the same call spins a
            // body at a different rate there.
            angularVelocity += VelocityChange(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        private Vector3 VelocityChange(Vector3 amount, ForceMode mode)
        {
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force: return amount / m * Time.fixedDeltaTime;
                case ForceMode.Acceleration: return amount * Time.fixedDeltaTime;
                case ForceMode.Impulse: return amount / m;
                default: return amount;
            }
        }
    }

    public class Collider : Component
    {
        public Collider() => Physics.s_Colliders.Add(this);

        // The box the physics queries hold for this collider, and the scene epoch it was taken in.
        [NonSerialized] internal Bounds m_Box;
        [NonSerialized] internal int m_BoxEpoch = -1;

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;

        /// <summary>The Rigidbody on this object or the nearest parent.</summary>
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>World-space box around the collider.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>Closest point on the collider to a world position; a point inside is returned as is.</summary>
        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        internal Matrix4x4 LocalToWorld => transform.localToWorldMatrix;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => Bounds.Transformed(new Bounds(center, size), LocalToWorld);

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Matrix4x4 toWorld = LocalToWorld;
            Vector3 local = toWorld.inverse.MultiplyPoint3x4(position);
            Vector3 half = size * 0.5f;
            Vector3 min = center - half, max = center + half;
            return toWorld.MultiplyPoint3x4(Vector3.Min(Vector3.Max(local, min), max));
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private float WorldRadius
        {
            get
            {
                Vector3 s = LocalToWorld.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        public override Bounds bounds
        {
            get
            {
                float r = WorldRadius;
                return new Bounds(LocalToWorld.MultiplyPoint3x4(center), new Vector3(r, r, r) * 2f);
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = LocalToWorld.MultiplyPoint3x4(center);
            Vector3 offset = position - c;
            float r = WorldRadius;
            return offset.sqrMagnitude <= r * r ? position : c + offset.normalized * r;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        /// <summary>Axis of the capsule: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        private void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Matrix4x4 toWorld = LocalToWorld;
            Vector3 s = toWorld.lossyScale;
            float axisScale, sideScale;
            Vector3 axis;
            switch (direction)
            {
                case 0: axis = Vector3.right; axisScale = Math.Abs(s.x); sideScale = Math.Max(Math.Abs(s.y), Math.Abs(s.z)); break;
                case 2: axis = Vector3.forward; axisScale = Math.Abs(s.z); sideScale = Math.Max(Math.Abs(s.x), Math.Abs(s.y)); break;
                default: axis = Vector3.up; axisScale = Math.Abs(s.y); sideScale = Math.Max(Math.Abs(s.x), Math.Abs(s.z)); break;
            }
            r = radius * sideScale;
            float halfLine = Math.Max(0f, height * axisScale * 0.5f - r);
            Vector3 c = toWorld.MultiplyPoint3x4(center);
            Vector3 worldAxis = toWorld.MultiplyVector(axis).normalized;
            a = c - worldAxis * halfLine;
            b = c + worldAxis * halfLine;
        }

        public override Bounds bounds
        {
            get
            {
                Segment(out Vector3 a, out Vector3 b, out float r);
                Bounds result = new Bounds(a, Vector3.one * (2f * r));
                result.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
                return result;
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(position - a, ab) / ab.sqrMagnitude) : 0f;
            Vector3 onLine = a + ab * t;
            Vector3 offset = position - onLine;
            return offset.sqrMagnitude <= r * r ? position : onLine + offset.normalized * r;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        public override Bounds bounds
        {
            get
            {
                if (sharedMesh == null) return base.bounds;
                return Bounds.Transformed(sharedMesh.bounds, LocalToWorld);
            }
        }
    }

    /// <summary>One contact of a collision report.</summary>
    public struct ContactPoint
    {
        public ContactPoint(Vector3 point, Vector3 normal, Collider thisCollider, Collider otherCollider, float separation)
        {
            this.point = point;
            this.normal = normal;
            this.thisCollider = thisCollider;
            this.otherCollider = otherCollider;
            this.separation = separation;
        }

        public Vector3 point { get; }
        public Vector3 normal { get; }
        public Collider thisCollider { get; }
        public Collider otherCollider { get; }
        public float separation { get; }
    }

    /// <summary>A collision report, as the engine hands to OnCollisionEnter/Stay/Exit.</summary>
    public class Collision
    {
        private readonly ContactPoint[] m_Contacts;

        public Collision()
        {
            m_Contacts = new ContactPoint[0];
        }

        /// <param name="collider">The other collider that was hit.</param>
        public Collision(Collider collider, Vector3 relativeVelocity, Vector3 impulse, params ContactPoint[] contacts)
        {
            this.collider = collider;
            this.relativeVelocity = relativeVelocity;
            this.impulse = impulse;
            m_Contacts = contacts != null ? (ContactPoint[])contacts.Clone() : new ContactPoint[0];
        }

        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
        public Vector3 impulse { get; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public int contactCount => m_Contacts.Length;

        public ContactPoint GetContact(int index) => m_Contacts[index];
    }
}
