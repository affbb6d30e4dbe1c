// A plain stand-in for Unity: rigidbodies, colliders and physics queries, written from the game's
// calls and Unity's documented behaviour, not from Unity's source. No simulation: a Rigidbody moves
// by its linearVelocity on each fixed step (no gravity, no collisions). Queries test each collider's
// world bounds (the box round its shape); a MeshCollider whose mesh has triangles is tested against
// its triangles, so a ray down onto generated ground finds the ground's height there.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Rigidbody : Component
    {
        private const float FixedStep = 0.02f;
        private static readonly List<Rigidbody> bodies = new List<Rigidbody>();

        static Rigidbody()
        {
            Engine.PhysicsStep += Step;
            Engine.Cleared += () => bodies.Clear();
        }

        public Rigidbody() { bodies.Add(this); }

        public Vector3 linearVelocity { get; set; }
        public bool freezeRotation { get; set; }

        private static void Step()
        {
            int w = 0;
            for (int i = 0; i < bodies.Count; i++)
            {
                var body = bodies[i];
                if (body.destroyed) continue;
                bodies[w++] = body;
                if (body.go == null || !body.go.activeInHierarchy) continue;
                var v = body.linearVelocity;
                if (v.x != 0f || v.y != 0f || v.z != 0f) body.go.tr.position += v * FixedStep;
            }
            bodies.RemoveRange(w, bodies.Count - w);
        }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    public class Collider : Component
    {
        private static readonly List<Collider> all = new List<Collider>();
        private bool isEnabled = true;

        static Collider() { Engine.Cleared += () => all.Clear(); }

        public Collider() { all.Add(this); }

        public bool enabled { get => isEnabled; set => isEnabled = value; }

        // Empty while the collider is disabled or its object inactive, as in Unity.
        public Bounds bounds => isEnabled && go != null && go.activeInHierarchy ? WorldBounds() : default;

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
        internal virtual bool HasShape => true;

        // This collider only.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!isEnabled || go == null || !go.activeInHierarchy || !HasShape) return false;
            return Intersect(ray, maxDistance, out hitInfo);
        }

        // A ray starting inside the shape does not hit it (Unity's rule for primitive colliders).
        internal virtual bool Intersect(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (!RayBox(ray, WorldBounds(), out float tNear, out float tFar, out Vector3 normal)) return false;
            if (tNear < 0f || tNear > maxDistance) return false;
            hit = new RaycastHit { m_Collider = this, point = ray.GetPoint(tNear), normal = normal, distance = tNear };
            return true;
        }

        // ---- shared by the queries

        // Drops destroyed colliders and returns the rest.
        internal static List<Collider> Live()
        {
            int w = 0;
            for (int i = 0; i < all.Count; i++)
                if (!all[i].destroyed) all[w++] = all[i];
            all.RemoveRange(w, all.Count - w);
            return all;
        }

        // No collider is a trigger or on another layer here, so every mask and trigger setting takes it.
        internal bool Usable()
        {
            if (!isEnabled || ReferenceEquals(go, null)) return false;
            return go.activeInHierarchy && HasShape;
        }

        // World position of a local point, world rotation and lossy scale, in one walk up the
        // hierarchy (plain float arithmetic: queries run this for every collider).
        internal static void Pose(Transform t, Vector3 localPoint, out Vector3 point, out Quaternion rotation, out Vector3 scale)
        {
            float px = localPoint.x, py = localPoint.y, pz = localPoint.z;
            float rx = 0f, ry = 0f, rz = 0f, rw = 1f, sx = 1f, sy = 1f, sz = 1f;
            for (var x = t; !ReferenceEquals(x, null); x = x.parentTransform)
            {
                Vector3 ls = x.localScl, lp = x.localPos;
                Quaternion q = x.localRot;
                // p = localPos + localRot * (localScale * p)
                float vx = px * ls.x, vy = py * ls.y, vz = pz * ls.z;
                float tx = 2f * (q.y * vz - q.z * vy), ty = 2f * (q.z * vx - q.x * vz), tz = 2f * (q.x * vy - q.y * vx);
                px = lp.x + vx + q.w * tx + (q.y * tz - q.z * ty);
                py = lp.y + vy + q.w * ty + (q.z * tx - q.x * tz);
                pz = lp.z + vz + q.w * tz + (q.x * ty - q.y * tx);
                // r = localRot * r
                float nx = q.w * rx + q.x * rw + q.y * rz - q.z * ry;
                float ny = q.w * ry - q.x * rz + q.y * rw + q.z * rx;
                float nz = q.w * rz + q.x * ry - q.y * rx + q.z * rw;
                float nw = q.w * rw - q.x * rx - q.y * ry - q.z * rz;
                rx = nx; ry = ny; rz = nz; rw = nw;
                sx *= ls.x; sy *= ls.y; sz *= ls.z;
            }
            point = new Vector3(px, py, pz);
            rotation = new Quaternion(rx, ry, rz, rw);
            scale = new Vector3(sx, sy, sz);
        }

        // The world box round a local box (centre, extents) turned, scaled and moved by the transform.
        internal static Bounds ToWorld(Transform t, Vector3 center, Vector3 extents)
        {
            Pose(t, center, out var c, out var r, out var s);
            var e = new Vector3(Math.Abs(extents.x * s.x), Math.Abs(extents.y * s.y), Math.Abs(extents.z * s.z));
            return new Bounds(c, Turned(r, e) * 2f);
        }

        // Extents of the box round a box of extents e turned by q.
        internal static Vector3 Turned(Quaternion q, Vector3 e)
        {
            float xx = q.x * q.x, yy = q.y * q.y, zz = q.z * q.z;
            if (xx + yy + zz < 1e-12f) return e;
            float xy = q.x * q.y, xz = q.x * q.z, yz = q.y * q.z;
            float wx = q.w * q.x, wy = q.w * q.y, wz = q.w * q.z;
            float m00 = 1f - 2f * (yy + zz), m01 = 2f * (xy - wz), m02 = 2f * (xz + wy);
            float m10 = 2f * (xy + wz), m11 = 1f - 2f * (xx + zz), m12 = 2f * (yz - wx);
            float m20 = 2f * (xz - wy), m21 = 2f * (yz + wx), m22 = 1f - 2f * (xx + yy);
            return new Vector3(
                Math.Abs(m00) * e.x + Math.Abs(m01) * e.y + Math.Abs(m02) * e.z,
                Math.Abs(m10) * e.x + Math.Abs(m11) * e.y + Math.Abs(m12) * e.z,
                Math.Abs(m20) * e.x + Math.Abs(m21) * e.y + Math.Abs(m22) * e.z);
        }

        // Slab test: where the ray enters (tNear, negative when it starts inside) and leaves the
        // box, and the normal of the face it enters by.
        internal static bool RayBox(Ray ray, Bounds b, out float tNear, out float tFar, out Vector3 normal)
        {
            Vector3 o = ray.origin, d = ray.direction, c = b.center, e = b.extents;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1;
            normal = default;
            tNear = tFar = 0f;
            if (!Slab(o.x, d.x, c.x - e.x, c.x + e.x, 0, ref near, ref far, ref axis)
                || !Slab(o.y, d.y, c.y - e.y, c.y + e.y, 1, ref near, ref far, ref axis)
                || !Slab(o.z, d.z, c.z - e.z, c.z + e.z, 2, ref near, ref far, ref axis)
                || far < 0f)
                return false;
            if (axis == 0) normal = new Vector3(d.x > 0f ? -1f : 1f, 0f, 0f);
            else if (axis == 1) normal = new Vector3(0f, d.y > 0f ? -1f : 1f, 0f);
            else if (axis == 2) normal = new Vector3(0f, 0f, d.z > 0f ? -1f : 1f);
            tNear = near;
            tFar = far;
            return true;
        }

        private static bool Slab(float o, float d, float lo, float hi, int i, ref float near, ref float far, ref int axis)
        {
            if (d > -1e-9f && d < 1e-9f) return o >= lo && o <= hi;
            float t1 = (lo - o) / d, t2 = (hi - o) / d;
            if (t1 > t2) { float swap = t1; t1 = t2; t2 = swap; }
            if (t1 > near) { near = t1; axis = i; }
            if (t2 < far) far = t2;
            return far >= near;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds WorldBounds() => ToWorld(transform, center, size * 0.5f);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override Bounds WorldBounds()
        {
            Pose(transform, center, out var c, out _, out var s);
            float r = Math.Abs(radius) * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            return new Bounds(c, new Vector3(2f * r, 2f * r, 2f * r));
        }
    }

    // Upright (along the local Y axis).
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        internal override Bounds WorldBounds()
        {
            Pose(transform, center, out var c, out var rot, out var s);
            float r = Math.Abs(radius) * Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            float half = Math.Max(Math.Abs(height * s.y) * 0.5f, r);
            return new Bounds(c, Turned(rot, new Vector3(r, half, r)) * 2f);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        // Added to an object with a mesh, it takes that mesh.
        internal override void OnAdded()
        {
            if (sharedMesh == null) sharedMesh = go.GetComponent<MeshFilter>()?.sharedMesh;
        }

        internal override bool HasShape => sharedMesh != null;

        internal override Bounds WorldBounds()
        {
            if (sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
            var local = sharedMesh.bounds;
            return ToWorld(transform, local.center, local.extents);
        }

        // Front faces only (Unity's default); a mesh without triangles is tested by its bounds.
        internal override bool Intersect(Ray ray, float maxDistance, out RaycastHit hit)
        {
            var mesh = sharedMesh;
            var tris = mesh.TriangleData;
            var verts = mesh.VertexData;
            if (tris.Length < 3 || verts.Length == 0) return base.Intersect(ray, maxDistance, out hit);
            hit = default;
            if (!RayBox(ray, WorldBounds(), out float tNear, out _, out _) || tNear > maxDistance) return false;

            // The ray in the mesh's own space, with the same parameter t as in the world.
            var t = transform;
            var o = t.InverseTransformPoint(ray.origin);
            var d = t.InverseTransformPoint(ray.origin + ray.direction) - o;
            float best = maxDistance;
            int bestTri = -1;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = verts[tris[i]], b = verts[tris[i + 1]], c = verts[tris[i + 2]];
                Vector3 e1 = b - a, e2 = c - a;
                var p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                // Unity's front face winds clockwise seen from the front, so its normal is
                // Cross(e1, e2); det = -Dot(d, normal), positive for a ray meeting the front.
                if (det <= 1e-12f) continue;
                float inv = 1f / det;
                var q = o - a;
                float u = Vector3.Dot(q, p) * inv;
                if (u < 0f || u > 1f) continue;
                var qe = Vector3.Cross(q, e1);
                float v = Vector3.Dot(d, qe) * inv;
                if (v < 0f || u + v > 1f) continue;
                float dist = Vector3.Dot(e2, qe) * inv;
                if (dist < 0f || dist > best) continue;
                best = dist;
                bestTri = i;
            }
            if (bestTri < 0) return false;
            Vector3 wa = t.TransformPoint(verts[tris[bestTri]]), wb = t.TransformPoint(verts[tris[bestTri + 1]]),
                    wc = t.TransformPoint(verts[tris[bestTri + 2]]);
            var n = Vector3.Cross(wb - wa, wc - wa).normalized;
            if (Vector3.Dot(n, ray.direction) > 0f) n = -n;
            hit = new RaycastHit { m_Collider = this, point = ray.GetPoint(best), normal = n, distance = best };
            return true;
        }

        // Whether a world-space sphere touches one of the triangles (a mesh without any: its bounds did).
        internal bool TouchesSphere(Vector3 center, float radius)
        {
            var tris = sharedMesh.TriangleData;
            var verts = sharedMesh.VertexData;
            if (tris.Length < 3 || verts.Length == 0) return true;
            var t = transform;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                var p = ClosestOnTriangle(center, t.TransformPoint(verts[tris[i]]), t.TransformPoint(verts[tris[i + 1]]), t.TransformPoint(verts[tris[i + 2]]));
                if ((p - center).sqrMagnitude <= radius * radius) return true;
            }
            return false;
        }

        // The triangle's point nearest to p (Ericson, Real-Time Collision Detection, 5.1.5).
        private static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a, bp = p - b, cp = p - c;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            bool found = false;
            var all = Collider.Live();
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                if (!c.Usable()) continue;
                if (!c.Intersect(ray, maxDistance, out var hit)) continue;
                if (!found || hit.distance < hitInfo.distance) hitInfo = hit;
                found = true;
            }
            return found;
        }

        // Nearest first.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            var all = Collider.Live();
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                if (c.Usable() && c.Intersect(ray, maxDistance, out var hit)) hits.Add(hit);
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        // Colliders whose world bounds reach into the sphere (a MeshCollider's triangles, as in Unity).
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            var found = new List<Collider>();
            float r2 = radius * radius;
            var all = Collider.Live();
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                if (!c.Usable()) continue;
                var b = c.WorldBounds();
                Vector3 lo = b.min, hi = b.max;
                float dx = Math.Max(Math.Max(lo.x - position.x, 0f), position.x - hi.x);
                float dy = Math.Max(Math.Max(lo.y - position.y, 0f), position.y - hi.y);
                float dz = Math.Max(Math.Max(lo.z - position.z, 0f), position.z - hi.z);
                if (dx * dx + dy * dy + dz * dz <= r2 && (!(c is MeshCollider mesh) || mesh.TouchesSphere(position, radius))) found.Add(c);
            }
            return found.ToArray();
        }
    }
}
