// Stand-in for Unity's 2D physics (Rigidbody2D, Collider2D, BoxCollider2D, CircleCollider2D, Physics2D, ...): not
// Unity; only the members src/ calls. Bodies move each fixed step by gravity, forces, velocity, damping and
// MovePosition; colliders are world-space shapes from their transforms; there is no contact solver.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic = 0, Kinematic = 1, Static = 2 }
    public enum CollisionDetectionMode2D { Discrete = 0, Continuous = 1 }

    public class PhysicsMaterial2D : Object
    {
        public float friction = 0.4f;
        public float bounciness;
        public PhysicsMaterial2D(string name) { this.name = name; }
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public struct ContactFilter2D
    {
        public bool useTriggers, useLayerMask, useDepth;
        public ContactFilter2D NoFilter() { useTriggers = true; useLayerMask = false; useDepth = false; return this; }
        /// <summary>
        /// Only useTriggers is checked here, so useLayerMask and useDepth change nothing, whereas
        /// Unity also filters by layer mask and depth range when they are set.
        /// </summary>
        internal bool Accepts(Collider2D c) => useTriggers || !c.isTrigger;
    }

    public struct RaycastHit2D
    {
        public Collider2D collider;
        public Vector2 normal;
        public float distance;
    }

    public class Rigidbody2D : Component
    {
        internal static readonly List<Rigidbody2D> All = new List<Rigidbody2D>();
        public bool simulated = true;
        public float gravityScale = 1f;
        public float linearDamping;
        /// <summary>
        /// freezeRotation, useFullKinematicContacts and collisionDetectionMode are stored but
        /// nothing in this stub reads them, while Unity applies them in its solver.
        /// </summary>
        public bool freezeRotation, useAutoMass, useFullKinematicContacts;
        public CollisionDetectionMode2D collisionDetectionMode;
        private RigidbodyType2D type;
        private Vector2 velocity, force, moveTarget;
        private bool hasMoveTarget, hasRotation;
        private float pendingRotation;

        public Rigidbody2D() { All.Add(this); }

        public RigidbodyType2D bodyType
        {
            get => type;
            set { type = value; if (value == RigidbodyType2D.Static) velocity = Vector2.zero; }
        }
        public Vector2 linearVelocity
        {
            get => velocity;
            set { if (type != RigidbodyType2D.Static) velocity = value; }
        }
        /// <summary>Degrees; a value set here reaches the Transform at the next fixed step.</summary>
        public float rotation
        {
            // The rotation can only be set in this stub, while Unity's Rigidbody2D.rotation can
            // also be read. Here it turns the Transform directly instead of being simulated.
            set { pendingRotation = value; hasRotation = true; }
        }
        public void AddForce(Vector2 f) { if (type == RigidbodyType2D.Dynamic) force += f; }
        /// <summary>The body reaches the position during the next fixed step.</summary>
        public void MovePosition(Vector2 position) { moveTarget = position; hasMoveTarget = true; }

        /// <summary>Auto mass is density times area summed over the attached colliders; otherwise 1.</summary>
        private float Mass()
        {
            // Without auto mass this stub always uses a mass of 1, and there is no mass property
            // to set, unlike Unity's Rigidbody2D.mass.
            if (!useAutoMass) return 1f;
            float m = 0f;
            foreach (var c in Collider2D.All)
                if (c != null && c.enabled && c.AttachedBody == this) m += c.density * c.Area();
            return m > 0f ? m : 1f;
        }

        private void Step(float dt)
        {
            if (!gameObject.activeInHierarchy) return;
            if (hasRotation)
            {
                hasRotation = false;
                transform.eulerAngles = new Vector3(0, 0, pendingRotation);
            }
            if (!simulated || type == RigidbodyType2D.Static) { force = Vector2.zero; hasMoveTarget = false; return; }
            if (type == RigidbodyType2D.Dynamic)
            {
                float invMass = 1f / Mass();
                velocity += (Physics2D.gravity * gravityScale + force * invMass) * dt;
                velocity *= 1f / (1f + dt * linearDamping);
            }
            force = Vector2.zero;
            Vector3 p = transform.position;
            if (hasMoveTarget)
            {
                hasMoveTarget = false;
                transform.position = new Vector3(moveTarget.x, moveTarget.y, p.z);
            }
            else if (velocity.x != 0f || velocity.y != 0f)
                transform.position = new Vector3(p.x + velocity.x * dt, p.y + velocity.y * dt, p.z);
        }

        internal static void StepAll(float dt)
        {
            All.RemoveAll(b => b == null);
            Collider2D.All.RemoveAll(c => c == null);
            foreach (var b in All.ToArray()) if (b != null) b.Step(dt);
        }
    }

    public abstract class Collider2D : Behaviour
    {
        internal static readonly List<Collider2D> All = new List<Collider2D>();
        public bool isTrigger;
        public float density = 1f;
        /// <summary>
        /// The material's friction and bounciness are never read here, so unlike Unity they have no
        /// effect on motion.
        /// </summary>
        public PhysicsMaterial2D sharedMaterial;
        public Vector2 offset;

        protected Collider2D() { All.Add(this); }

        /// <summary>The Rigidbody2D on this object or the nearest parent.</summary>
        internal Rigidbody2D AttachedBody => GetComponentInParent<Rigidbody2D>();
        /// <summary>In the physics world: enabled, active, and its body (if any) simulated.</summary>
        internal bool InWorld
        {
            get
            {
                if (this == null || !isActiveAndEnabled) return false;
                var b = AttachedBody;
                return b == null || b.simulated;
            }
        }
        internal abstract Shape2D WorldShape();
        internal abstract float Area();

        public Bounds bounds
        {
            get
            {
                var s = WorldShape();
                Vector2 min, max;
                if (s.Points == null)
                {
                    min = s.Center - new Vector2(s.Radius, s.Radius);
                    max = s.Center + new Vector2(s.Radius, s.Radius);
                }
                else
                {
                    min = max = s.Points[0];
                    foreach (var p in s.Points) { min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
                }
                Vector2 c = (min + max) * 0.5f;
                return new Bounds(new Vector3(c.x, c.y, transform.position.z), max - min);
            }
        }

        /// <summary>Fills results with the other colliders whose shapes overlap this one; returns how many.</summary>
        public int Overlap(ContactFilter2D filter, Collider2D[] results)
        {
            if (!InWorld) return 0;
            var me = WorldShape();
            var body = AttachedBody;
            int n = 0;
            foreach (var c in All.ToArray())
            {
                if (n >= results.Length) break;
                if (c == this || !c.InWorld || !filter.Accepts(c)) continue;
                if (body != null && c.AttachedBody == body) continue;
                if (Shape2D.Overlaps(me, c.WorldShape())) results[n++] = c;
            }
            return n;
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;

        internal override Shape2D WorldShape()
        {
            float hx = size.x * 0.5f, hy = size.y * 0.5f;
            var pts = new Vector2[4];
            pts[0] = transform.TransformPoint(new Vector3(offset.x - hx, offset.y - hy, 0));
            pts[1] = transform.TransformPoint(new Vector3(offset.x + hx, offset.y - hy, 0));
            pts[2] = transform.TransformPoint(new Vector3(offset.x + hx, offset.y + hy, 0));
            pts[3] = transform.TransformPoint(new Vector3(offset.x - hx, offset.y + hy, 0));
            // A mirrored (negative) scale flips the winding; edges must run counter-clockwise.
            if (Shape2D.Cross(pts[1] - pts[0], pts[2] - pts[1]) < 0) { var t = pts[1]; pts[1] = pts[3]; pts[3] = t; }
            return new Shape2D { Points = pts };
        }
        internal override float Area()
        {
            Vector3 s = transform.lossyScale;
            return Math.Abs(size.x * s.x * size.y * s.y);
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;

        private float WorldRadius()
        {
            Vector3 s = transform.lossyScale;
            return radius * Math.Max(Math.Abs(s.x), Math.Abs(s.y));
        }
        internal override Shape2D WorldShape() =>
            new Shape2D { Center = transform.TransformPoint(new Vector3(offset.x, offset.y, 0)), Radius = WorldRadius() };
        internal override float Area() { float r = WorldRadius(); return Mathf.PI * r * r; }
    }

    /// <summary>A world-space convex polygon (counter-clockwise Points) or, when Points is null, a circle.</summary>
    internal struct Shape2D
    {
        public Vector2[] Points;
        public Vector2 Center;
        public float Radius;

        internal static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;
        private static Vector2 EdgeNormal(Vector2[] p, int i)
        {
            Vector2 e = p[(i + 1) % p.Length] - p[i];
            return new Vector2(e.y, -e.x).normalized;
        }

        /// <summary>Touching counts as overlapping.</summary>
        internal static bool Overlaps(Shape2D a, Shape2D b)
        {
            if (a.Points == null && b.Points == null)
                return (a.Center - b.Center).sqrMagnitude <= (a.Radius + b.Radius) * (a.Radius + b.Radius);
            if (a.Points == null) return CirclePolygon(a, b.Points);
            if (b.Points == null) return CirclePolygon(b, a.Points);
            return !Separates(a.Points, b.Points) && !Separates(b.Points, a.Points);
        }

        /// <summary>Separating axis test over the edge normals of a.</summary>
        private static bool Separates(Vector2[] a, Vector2[] b)
        {
            for (int i = 0; i < a.Length; i++)
            {
                Vector2 n = EdgeNormal(a, i);
                float edge = Vector2.Dot(n, a[i]), min = float.MaxValue;
                foreach (var p in b) min = Math.Min(min, Vector2.Dot(n, p));
                if (min > edge) return true;
            }
            return false;
        }

        private static bool Inside(Vector2[] poly, Vector2 p)
        {
            for (int i = 0; i < poly.Length; i++) if (Vector2.Dot(EdgeNormal(poly, i), p - poly[i]) > 0f) return false;
            return true;
        }

        private static bool CirclePolygon(Shape2D c, Vector2[] poly)
        {
            if (Inside(poly, c.Center)) return true;
            for (int i = 0; i < poly.Length; i++)
            {
                Vector2 a = poly[i], e = poly[(i + 1) % poly.Length] - a;
                float t = e.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(c.Center - a, e) / e.sqrMagnitude) : 0f;
                if ((a + e * t - c.Center).sqrMagnitude <= c.Radius * c.Radius) return true;
            }
            return false;
        }

        /// <summary>
        /// Ray (unit direction d) against the shape within maxDistance. A ray that starts inside hits at its origin
        /// with the normal facing back along the ray (Unity's queriesStartInColliders, on by default).
        /// </summary>
        internal bool Raycast(Vector2 o, Vector2 d, float maxDistance, out float t, out Vector2 normal)
        {
            t = 0f; normal = -d;
            if (Points == null)
            {
                Vector2 m = o - Center;
                float c = m.sqrMagnitude - Radius * Radius;
                if (c <= 0f) return true;
                float b = Vector2.Dot(m, d), disc = b * b - c;
                if (b > 0f || disc < 0f) return false;
                t = -b - (float)Math.Sqrt(disc);
                if (t > maxDistance) return false;
                normal = (m + d * t).normalized;
                return true;
            }
            if (Inside(Points, o)) return true;
            float lower = 0f, upper = maxDistance;
            int index = -1;
            for (int i = 0; i < Points.Length; i++)
            {
                Vector2 n = EdgeNormal(Points, i);
                float num = Vector2.Dot(n, Points[i] - o), den = Vector2.Dot(n, d);
                if (den == 0f) { if (num < 0f) return false; }
                else if (den < 0f && num < lower * den) { lower = num / den; index = i; }
                else if (den > 0f && num < upper * den) upper = num / den;
                if (upper < lower) return false;
            }
            if (index < 0) return false;
            t = lower;
            normal = EdgeNormal(Points, index);
            return true;
        }
    }

    public static class Physics2D
    {
        private static readonly Vector2 DefaultGravity = new Vector2(0f, -9.81f);
        public static Vector2 gravity = DefaultGravity;

        /// <summary>Hits of the ray sorted by distance, up to results.Length; returns how many.</summary>
        public static int Raycast(Vector2 origin, Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results,
            float distance = float.PositiveInfinity)
        {
            Vector2 d = direction.normalized;
            if (d == Vector2.zero) return 0;
            var hits = new List<RaycastHit2D>();
            foreach (var c in Collider2D.All.ToArray())
            {
                if (!c.InWorld || !contactFilter.Accepts(c)) continue;
                if (!c.WorldShape().Raycast(origin, d, distance, out float t, out Vector2 n)) continue;
                hits.Add(new RaycastHit2D
                {
                    collider = c, normal = n, distance = t
                });
            }
            // Hits with equal distance have no defined order between them, because List.Sort is
            // not stable.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        /// <summary>One fixed step (the player loop calls it after FixedUpdate).</summary>
        internal static void Simulate(float dt) => Rigidbody2D.StepAll(dt);

        internal static void ResetState()
        {
            Rigidbody2D.All.Clear();
            Collider2D.All.Clear();
            gravity = DefaultGravity;
        }
    }
}
