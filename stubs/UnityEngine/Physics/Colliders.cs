// Stands in for UnityEngine's Collider, BoxCollider and CharacterController. Every collider is an
// oriented box in world space (transform position, rotation and scale); OBox does the box maths.
using System;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_IsTrigger;
        [SerializeField] private LayerMask m_ExcludeLayers;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        // Layers this collider never makes contact with (queries still see it).
        public LayerMask excludeLayers { get => m_ExcludeLayers; set => m_ExcludeLayers = value; }

        // The nearest Rigidbody on this object or above it.
        public virtual Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>(true);

        // The box in local space of the transform; false if this collider has no shape.
        internal virtual bool LocalBox(out Vector3 center, out Vector3 size) { center = size = Vector3.zero; return false; }

        internal bool GetBox(out OBox box)
        {
            box = default;
            if (!LocalBox(out Vector3 center, out Vector3 size)) return false;
            box = OBox.Make(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale) * 0.5f, transform.rotation);
            return true;
        }
    }

    public partial class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Center = Vector3.zero;
        [SerializeField] private Vector3 m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }

        internal override bool LocalBox(out Vector3 c, out Vector3 s) { c = m_Center; s = m_Size; return true; }
    }

    // A player's capsule, taken as the box around it. It never belongs to a Rigidbody.
    public partial class CharacterController : Collider
    {
        [SerializeField] private Vector3 m_Center = Vector3.zero;
        [SerializeField] private float m_Radius = 0.5f;
        [SerializeField] private float m_Height = 2f;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public override Rigidbody attachedRigidbody => null;

        internal override bool LocalBox(out Vector3 c, out Vector3 s)
        {
            c = m_Center;
            s = new Vector3(2f * m_Radius, Math.Max(m_Height, 2f * m_Radius), 2f * m_Radius);
            return true;
        }
    }

    // An oriented box: centre, unit axes X/Y/Z and half extents along them.
    internal struct OBox
    {
        public Vector3 Center, X, Y, Z, Half;

        public static OBox Make(Vector3 center, Vector3 halfExtents, Quaternion rotation)
        {
            if (rotation.x == 0f && rotation.y == 0f && rotation.z == 0f && rotation.w == 0f) rotation = Quaternion.identity;
            return new OBox
            {
                Center = center, X = rotation * Vector3.right, Y = rotation * Vector3.up, Z = rotation * Vector3.forward,
                Half = new Vector3(Math.Abs(halfExtents.x), Math.Abs(halfExtents.y), Math.Abs(halfExtents.z)),
            };
        }

        public Vector3 Axis(int i) => i == 0 ? X : i == 1 ? Y : Z;
        public static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        public Vector3 ToLocal(Vector3 p)
        {
            Vector3 d = p - Center;
            return new Vector3(Vector3.Dot(d, X), Vector3.Dot(d, Y), Vector3.Dot(d, Z));
        }

        public Vector3 ToWorld(Vector3 l) => Center + X * l.x + Y * l.y + Z * l.z;

        // Half the box's width along an axis.
        public float Radius(Vector3 axis) =>
            Math.Abs(Vector3.Dot(X, axis)) * Half.x + Math.Abs(Vector3.Dot(Y, axis)) * Half.y + Math.Abs(Vector3.Dot(Z, axis)) * Half.z;

        public Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 l = ToLocal(p);
            return ToWorld(new Vector3(Clamp(l.x, Half.x), Clamp(l.y, Half.y), Clamp(l.z, Half.z)));
        }

        public bool Contains(Vector3 p, float tolerance)
        {
            Vector3 l = ToLocal(p);
            return Math.Abs(l.x) <= Half.x + tolerance && Math.Abs(l.y) <= Half.y + tolerance && Math.Abs(l.z) <= Half.z + tolerance;
        }

        public Vector3 Corner(int i) => ToWorld(new Vector3((i & 1) != 0 ? Half.x : -Half.x, (i & 2) != 0 ? Half.y : -Half.y, (i & 4) != 0 ? Half.z : -Half.z));

        public bool AabbNear(OBox o, float margin) =>
            Math.Abs(Center.x - o.Center.x) <= Radius(Vector3.right) + o.Radius(Vector3.right) + margin
            && Math.Abs(Center.y - o.Center.y) <= Radius(Vector3.up) + o.Radius(Vector3.up) + margin
            && Math.Abs(Center.z - o.Center.z) <= Radius(Vector3.forward) + o.Radius(Vector3.forward) + margin;

        private static float Clamp(float v, float h) => v < -h ? -h : v > h ? h : v;

        public float DistanceTo(Vector3 p) => (ClosestPoint(p) - p).magnitude;

        // Ray entry distance; false if missed, beyond maxDistance, or the origin is inside (as Unity).
        public bool Ray(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            Vector3 o = ToLocal(origin);
            Vector3 d = new Vector3(Vector3.Dot(dir, X), Vector3.Dot(dir, Y), Vector3.Dot(dir, Z));
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int enterAxis = -1; float enterSign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = Get(o, i), di = Get(d, i), h = Get(Half, i);
                if (Math.Abs(di) < 1e-9f)
                {
                    if (Math.Abs(oi) > h) return false;
                    continue;
                }
                float t1 = (-h - oi) / di, t2 = (h - oi) / di;
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > enter) { enter = near; enterAxis = i; enterSign = di > 0f ? -1f : 1f; }
                if (far < exit) exit = far;
                if (enter > exit) return false;
            }
            if (enterAxis < 0 || enter < 0f || enter > maxDistance) return false;
            distance = enter;
            normal = Axis(enterAxis) * enterSign;
            return true;
        }

        // Separating-axis test. depth is the smallest overlap (negative: the gap, when within margin),
        // normal the axis to push this box out of the other along (pointing from other to this).
        public bool Overlap(OBox o, float margin, out float depth, out Vector3 normal)
        {
            depth = float.PositiveInfinity; normal = Vector3.up;
            Vector3 between = Center - o.Center;
            for (int k = 0; k < 15; k++)
            {
                Vector3 axis;
                if (k < 3) axis = Axis(k);
                else if (k < 6) axis = o.Axis(k - 3);
                else
                {
                    axis = Vector3.Cross(Axis((k - 6) / 3), o.Axis((k - 6) % 3));
                    float len = axis.magnitude;
                    if (len < 1e-4f) continue;
                    axis /= len;
                }
                float dist = Vector3.Dot(between, axis);
                float overlap = Radius(axis) + o.Radius(axis) - Math.Abs(dist);
                if (overlap < -margin) return false;
                // Face axes are preferred; an edge axis wins only if clearly shallower.
                float rank = k < 6 ? overlap : overlap + 0.01f;
                if (rank < depth)
                {
                    depth = overlap;
                    normal = dist >= 0f ? axis : -axis;
                }
            }
            return true;
        }

        // Where two touching boxes meet: the mean of the corners of each inside the other,
        // with how far those corners spread around it.
        public Vector3 ContactWith(OBox o, out int corners, out float spread)
        {
            Vector3[] found = new Vector3[16];
            Vector3 sum = Vector3.zero;
            corners = 0;
            spread = 0f;
            for (int i = 0; i < 8; i++)
            {
                Vector3 c = Corner(i);
                if (o.Contains(c, 1e-3f)) { sum += c; found[corners++] = c; }
                c = o.Corner(i);
                if (Contains(c, 1e-3f)) { sum += c; found[corners++] = c; }
            }
            if (corners == 0)
            {
                Vector3 a = o.ClosestPoint(Center);
                return (a + ClosestPoint(a)) * 0.5f;
            }
            Vector3 mean = sum / corners;
            for (int i = 0; i < corners; i++) spread += (found[i] - mean).magnitude / corners;
            return mean;
        }

        // Shortest distance from the segment a-b to the box (distance to a box is convex along a line).
        public float SegmentDistance(Vector3 a, Vector3 b)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (DistanceTo(a + (b - a) * m1) <= DistanceTo(a + (b - a) * m2)) hi = m2; else lo = m1;
            }
            return DistanceTo(a + (b - a) * ((lo + hi) * 0.5f));
        }
    }
}
