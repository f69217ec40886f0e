// Stands in for UnityEngine.Rigidbody: mass, velocities, forces and torques integrated by Physics each fixed step,
// with the centre of mass and a box inertia taken from its colliders.
using System;

namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
        [SerializeField] private float m_Mass = 1f;
        [SerializeField] private float m_AngularDrag = 0.05f;
        [SerializeField] private bool m_IsKinematic;

        private Vector3 linear, angular;             // velocity of the centre of mass, angular velocity (rad/s)
        private Vector3 force, accel, deltaV;   // pending linear pushes, by ForceMode
        private Vector3 torque, angAccel, deltaW;
        private float maxSpin = 7f;
        private bool customCenter;
        private Vector3 center;
        private bool movePending, turnPending;
        private Vector3 moveTarget;
        private Quaternion turnTarget;
        internal Vector3 kinematicVelocity;           // how fast MovePosition carried a kinematic body last step

        public float mass { get => m_Mass; set => m_Mass = Math.Max(1e-7f, value); }
        public bool isKinematic
        {
            get => m_IsKinematic;
            set
            {
                if (value && !m_IsKinematic) { linear = angular = Vector3.zero; ClearPending(); }
                m_IsKinematic = value;
            }
        }
        public Vector3 velocity { get => linear; set => linear = value; }
        public Vector3 angularVelocity { get => angular; set => angular = ClampSpin(value); }
        public float maxAngularVelocity { get => maxSpin; set => maxSpin = Math.Max(0f, value); }

        // Local to the body (rotation, no scale). Taken from the colliders' box until set.
        public Vector3 centerOfMass
        {
            get => customCenter ? center : Shape(out _);
            set { center = value; customCenter = true; }
        }
        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        // Applied at the next physics step: kinematic bodies are carried there, others teleport.
        public void MovePosition(Vector3 position) { moveTarget = position; movePending = true; }
        public void MoveRotation(Quaternion rotation) { turnTarget = rotation; turnPending = true; }

        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            if (m_IsKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: force += f; break;
                case ForceMode.Acceleration: accel += f; break;
                default: deltaV += f; break;
            }
        }

        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force)
        {
            if (m_IsKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: torque += t; break;
                case ForceMode.Acceleration: angAccel += t; break;
                default: deltaW += t; break;
            }
        }

        // A push off the centre of mass also turns the body.
        public void AddForceAtPosition(Vector3 f, Vector3 at, ForceMode mode = ForceMode.Force)
        {
            AddForce(f, mode);
            AddTorque(Vector3.Cross(at - worldCenterOfMass, f), mode);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => linear + Vector3.Cross(angular, worldPoint - worldCenterOfMass);

        private void ClearPending()
        {
            force = accel = deltaV = Vector3.zero;
            torque = angAccel = deltaW = Vector3.zero;
        }

        private Vector3 ClampSpin(Vector3 w)
        {
            float m = w.magnitude;
            return m > maxSpin && m > 0f ? w * (maxSpin / m) : w;
        }

        // The box around this body's own solid colliders, in body space: its centre, and size.
        private Vector3 Shape(out Vector3 size)
        {
            Transform t = transform;
            Quaternion toLocal = Quaternion.Inverse(t.rotation);
            Vector3 origin = t.position;
            Vector3 min = Vector3.one * float.PositiveInfinity, max = Vector3.one * float.NegativeInfinity;
            bool any = false;
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger || !c.enabled || c.attachedRigidbody != this || !c.GetBox(out OBox box)) continue;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = toLocal * (box.Corner(i) - origin);
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                    any = true;
                }
            }
            if (!any) { size = Vector3.one; return Vector3.zero; }
            size = max - min;
            return (min + max) * 0.5f;
        }

        // Inverse inertia in world space applied to a vector: solid box of the shape's size and this mass.
        private Vector3 inverseInertia = Vector3.one;
        private Quaternion inertiaFrame = Quaternion.identity;
        internal Vector3 InvInertia(Vector3 v)
        {
            Vector3 l = Quaternion.Inverse(inertiaFrame) * v;
            return inertiaFrame * Vector3.Scale(l, inverseInertia);
        }

        private void UpdateInertia()
        {
            Shape(out Vector3 s);
            float k = m_Mass / 12f;
            Vector3 diag = new Vector3(k * (s.y * s.y + s.z * s.z), k * (s.x * s.x + s.z * s.z), k * (s.x * s.x + s.y * s.y));
            inverseInertia = new Vector3(1f / Math.Max(diag.x, 1e-6f), 1f / Math.Max(diag.y, 1e-6f), 1f / Math.Max(diag.z, 1e-6f));
            inertiaFrame = transform.rotation;
        }

        // One fixed step of motion. Called by Physics before contacts are resolved.
        internal void Step(float dt, Vector3 gravity)
        {
            Transform t = transform;
            if (m_IsKinematic)
            {
                Vector3 before = t.position;
                if (movePending) t.position = moveTarget;
                if (turnPending) t.rotation = turnTarget;
                kinematicVelocity = (t.position - before) / dt;
                movePending = turnPending = false;
                ClearPending();
                return;
            }
            kinematicVelocity = Vector3.zero;
            if (movePending) t.position = moveTarget;
            if (turnPending) t.rotation = turnTarget;
            movePending = turnPending = false;

            UpdateInertia();
            linear += (gravity + force / m_Mass + accel) * dt + deltaV;
            angular += (InvInertia(torque) + angAccel) * dt + deltaW;
            ClearPending();
            if (m_AngularDrag > 0f) angular *= 1f / (1f + m_AngularDrag * dt);
            angular = ClampSpin(angular);

            // Move the centre of mass and turn about it.
            Quaternion rot = t.rotation;
            Vector3 com = centerOfMass;
            Vector3 worldCom = t.position + rot * com + linear * dt;
            float spin = angular.magnitude;
            if (spin > 1e-7f) rot = (Quaternion.AngleAxis(spin * dt * Mathf.Rad2Deg, angular / spin) * rot).normalized;
            t.SetPositionAndRotation(worldCom - rot * com, rot);
        }

        // A contact's impulse at a point; linearOnly leaves the spin alone (a whole face resting on something).
        internal void ApplyImpulse(Vector3 j, Vector3 at, bool linearOnly)
        {
            linear += j / m_Mass;
            if (!linearOnly) angular = ClampSpin(angular + InvInertia(Vector3.Cross(at - worldCenterOfMass, j)));
        }

        // A face lying on something can't tip into it, and friction over the face slows its spin about the normal.
        internal void RestFace(Vector3 n, float torsionImpulse)
        {
            float about = Vector3.Dot(angular, n);
            float slowed = Vector3.Dot(InvInertia(n * torsionImpulse), n);
            about = about > 0f ? Math.Max(0f, about - slowed) : Math.Min(0f, about + slowed);
            angular = n * about;
        }

        // How hard the body is to push at a point along a direction (inverse effective mass).
        internal float Compliance(Vector3 at, Vector3 n, bool linearOnly)
        {
            if (m_IsKinematic) return 0f;
            float k = 1f / m_Mass;
            if (linearOnly) return k;
            Vector3 r = at - worldCenterOfMass;
            return k + Vector3.Dot(n, Vector3.Cross(InvInertia(Vector3.Cross(r, n)), r));
        }

        internal Vector3 ContactVelocity(Vector3 at, bool linearOnly) =>
            m_IsKinematic ? kinematicVelocity : linearOnly ? linear : GetPointVelocity(at);
    }
}
