// Stands in for the game's GrabbableObject: an item held in a player's hand (placed at its holder
// every LateUpdate), or lying in the world and falling to its floor target, landing once.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public partial class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public MeshRenderer mainObjectRenderer;
    public bool grabbable = true;

    public bool isHeld;
    public bool isPocketed;
    public bool isHeldByEnemy;
    public PlayerControllerB playerHeldBy;
    // The hand (item holder) a held item follows.
    public Transform parentObject;

    // The fall from startFallingPosition to targetFloorPosition, both in the parent's local space;
    // fallTime runs from 0 (start) to 1 (landed).
    public float fallTime;
    public bool hasHitGround;
    public bool reachedFloorTarget;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    // Yaw to land at (plus the item's floorYOffset and 90); -1 keeps the current yaw.
    public int floorYRot = -1;

    // Layers an item rests on: the round's floor mask without players, props and bodies.
    internal static int FloorMask
    {
        get
        {
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            return mask & ~((1 << StandInGame.PlayersLayer) | (1 << StandInGame.PropsLayer) | (1 << StandInGame.RagdollLayer));
        }
    }

    private bool IsHeldByLocalPlayer => playerHeldBy != null && playerHeldBy.IsLocalPlayer;

    // A new item that nothing has given a fall yet drops to the floor under it.
    public virtual void Start()
    {
        if (!isHeld && !isHeldByEnemy && parentObject == null && fallTime == 0f
            && startFallingPosition == Vector3.zero && targetFloorPosition == Vector3.zero)
            FallToGround();
    }

    // Not held: run the fall until fallTime reaches 1, then rest at the target and land once (OnHitGround).
    public virtual void Update()
    {
        if (isHeld || isHeldByEnemy || parentObject != null) return;
        if (fallTime < 1f)
        {
            reachedFloorTarget = false;
            FallWithCurve();
            if (fallTime < 1f) return;
        }
        reachedFloorTarget = true;
        transform.localPosition = targetFloorPosition;
        if (!hasHitGround)
        {
            hasHitGround = true;
            OnHitGround();
        }
    }

    // Held: sit in the hand with the item's offsets.
    public virtual void LateUpdate()
    {
        if (parentObject == null || !(isHeld || isHeldByEnemy)) return;
        transform.rotation = parentObject.rotation;
        if (itemProperties != null) transform.Rotate(itemProperties.rotationOffset);
        transform.position = parentObject.position
                             + parentObject.rotation * (itemProperties != null ? itemProperties.positionOffset : Vector3.zero);
    }

    // The plain fall: a straight line at about 12 m/s, turning to the resting pose.
    public virtual void FallWithCurve()
    {
        float distance = Mathf.Max((startFallingPosition - targetFloorPosition).magnitude, 0.01f);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, Mathf.Clamp01(fallTime));
        if (itemProperties != null)
        {
            float yaw = floorYRot == -1 ? transform.eulerAngles.y : floorYRot + itemProperties.floorYOffset + 90f;
            transform.rotation = Quaternion.Euler(itemProperties.restingRotation.x, yaw, itemProperties.restingRotation.z);
        }
        fallTime += Mathf.Abs(Time.deltaTime * 12f / distance);
    }

    // Starts a fall from here to the floor below (raised by verticalOffset); stays put over no floor.
    public void FallToGround()
    {
        Vector3 target = transform.position;
        if (Physics.Raycast(target + Vector3.up * 0.1f, Vector3.down, out RaycastHit hit, 80f, FloorMask, QueryTriggerInteraction.Ignore))
            target = hit.point + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f);
        FallTo(target);
    }

    // Starts a fall from here to the world point target.
    internal void FallTo(Vector3 target)
    {
        Transform parent = transform.parent;
        startFallingPosition = parent != null ? parent.InverseTransformPoint(transform.position) : transform.position;
        targetFloorPosition = parent != null ? parent.InverseTransformPoint(target) : target;
        fallTime = 0f;
        hasHitGround = false;
        reachedFloorTarget = false;
    }

    public virtual void OnHitGround() { }

    public virtual void InteractItem() { }

    public virtual void GrabItem() { }

    // The game's EnablePhysics: a held item's colliders are off, so it touches nothing.
    public void EnablePhysics(bool enable)
    {
        foreach (Collider c in GetComponentsInChildren<Collider>(true)) c.enabled = enable;
    }

    // Taken into the hand: the local holder sees its control tips.
    public virtual void EquipItem()
    {
        isPocketed = false;
        if (IsHeldByLocalPlayer) SetControlTipsForItem();
    }

    public virtual void PocketItem()
    {
        isPocketed = true;
    }

    public virtual void DiscardItem()
    {
        isPocketed = false;
    }

    public virtual void SetControlTipsForItem()
    {
        if (HUDManager.Instance != null && itemProperties != null)
            HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips, true, itemProperties);
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    public virtual void ItemInteractLeftRight(bool right) { }

    public virtual int GetItemDataToSave() => 0;

    public virtual void LoadItemSaveData(int saveData) { }
}
