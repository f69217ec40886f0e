// Stands in for UnityEngine's physics value types: ForceMode, QueryTriggerInteraction, LayerMask,
// RaycastHit, and ContactPoint / Collision (what an OnCollisionEnter message carries).
namespace UnityEngine
{
    public enum ForceMode { Force = 0, VelocityChange = 2, Acceleration = 5 }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public partial struct LayerMask
    {
        private int mask;
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int m) => new LayerMask { mask = m };
    }

    public partial struct RaycastHit
    {
        internal Collider hitCollider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => hitCollider;
    }

    public partial struct ContactPoint
    {
        internal Vector3 contactPoint, contactNormal;
        public Vector3 point => contactPoint;
        // Points away from the other collider, towards the one receiving the message.
        public Vector3 normal => contactNormal;
    }

    // Seen from one side of a contact: every member describes the OTHER collider.
    public partial class Collision
    {
        internal Collider otherCollider;
        internal Vector3 relVelocity, totalImpulse;
        internal ContactPoint[] contactPoints = new ContactPoint[0];

        public Collider collider => otherCollider;
        public Vector3 relativeVelocity => relVelocity;
        public Vector3 impulse => totalImpulse;
        public int contactCount => contactPoints.Length;
        public ContactPoint GetContact(int index) => contactPoints[index];
    }
}
