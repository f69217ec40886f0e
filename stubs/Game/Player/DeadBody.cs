// Stands in for the game's DeadBodyInfo (a player's ragdoll: its body parts are rigid bodies) and
// RagdollGrabbableObject (the item by which a body is carried; the ragdoll follows it while held).
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public partial class DeadBodyInfo : MonoBehaviour
{
    public Rigidbody[] bodyParts = new Rigidbody[0];
    public bool deactivated;
    public GrabbableObject grabBodyObject;

    // Moves the whole body so its first part (the hips) is at newPosition, at rest.
    public void SetRagdollPositionSafely(Vector3 newPosition, bool disableSpecialEffects = false)
    {
        if (bodyParts.Length == 0 || bodyParts[0] == null) return;
        Vector3 shift = newPosition - bodyParts[0].position;
        foreach (Rigidbody part in bodyParts)
        {
            if (part == null) continue;
            part.position += shift;
            if (!part.isKinematic)
            {
                part.velocity = Vector3.zero;
                part.angularVelocity = Vector3.zero;
            }
        }
    }

    // Stand-in only: a body lying at position (hips, chest, head, arms, legs: 11 parts on the
    // ragdoll layer) with its grabbable item spawned beside it when the host runs.
    public static DeadBodyInfo CreateStandIn(PlayerControllerB player, Vector3 position, Vector3 velocity)
    {
        string owner = player.playerUsername;
        var go = new GameObject($"{owner} body") { layer = StandInGame.RagdollLayer };
        go.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f));
        DeadBodyInfo body = go.AddComponent<DeadBodyInfo>();

        (string Name, Vector3 At)[] parts =
        {
            ("spine", new Vector3(0f, 0.15f, 0f)), ("chest", new Vector3(0f, 0.15f, 0.3f)), ("head", new Vector3(0f, 0.15f, 0.6f)),
            ("arm.L_upper", new Vector3(-0.3f, 0.15f, 0.3f)), ("arm.R_upper", new Vector3(0.3f, 0.15f, 0.3f)),
            ("arm.L_lower", new Vector3(-0.3f, 0.15f, 0f)), ("arm.R_lower", new Vector3(0.3f, 0.15f, 0f)),
            ("thigh.L", new Vector3(-0.15f, 0.15f, -0.3f)), ("thigh.R", new Vector3(0.15f, 0.15f, -0.3f)),
            ("shin.L", new Vector3(-0.15f, 0.15f, -0.6f)), ("shin.R", new Vector3(0.15f, 0.15f, -0.6f)),
        };
        body.bodyParts = new Rigidbody[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            var part = new GameObject(parts[i].Name) { layer = StandInGame.RagdollLayer };
            part.transform.SetParent(go.transform, false);
            part.transform.localPosition = parts[i].At;
            part.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
            Rigidbody rigidbody = part.AddComponent<Rigidbody>();
            rigidbody.mass = 6f;
            rigidbody.velocity = velocity;
            body.bodyParts[i] = rigidbody;
        }

        var itemObject = new GameObject($"{owner} body (item)") { layer = StandInGame.PropsLayer };
        itemObject.transform.position = position + Vector3.up * 0.3f;
        itemObject.AddComponent<NetworkObject>();
        RagdollGrabbableObject grabbable = itemObject.AddComponent<RagdollGrabbableObject>();
        Item properties = ScriptableObject.CreateInstance<Item>();
        properties.name = properties.itemName = "Body";
        properties.twoHanded = true;
        properties.weight = 1.1f;
        properties.verticalOffset = 0.2f;
        grabbable.itemProperties = properties;
        grabbable.ragdoll = body;
        body.grabBodyObject = grabbable;
        if (grabbable.IsServer) grabbable.NetworkObject.Spawn();
        return body;
    }
}

public partial class RagdollGrabbableObject : GrabbableObject
{
    public DeadBodyInfo ragdoll;
    public bool heldByEnemy;
    private bool wasCarried;

    // Carried, the body hangs still at the item; let go, it falls from there.
    public override void LateUpdate()
    {
        base.LateUpdate();
        if (ragdoll == null || ragdoll.deactivated) return;
        bool carried = isHeld || isHeldByEnemy || heldByEnemy;
        if (carried || wasCarried)
        {
            foreach (Rigidbody part in ragdoll.bodyParts)
                if (part != null) part.isKinematic = carried;
            if (carried) ragdoll.SetRagdollPositionSafely(transform.position);
        }
        wasCarried = carried;
    }
}
