// Stands in for the game's GameNetcodeStuff.PlayerControllerB: a player's state, item slots and the
// grab / drop / despawn of held items, trigger animations (seats), damage and death.
using System.Collections;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace GameNetcodeStuff
{
    public partial class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public string playerUsername = "Player";

        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public int health = 100;
        public CauseOfDeath causeOfDeath;
        public DeadBodyInfo deadBody;

        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;

        public bool inSpecialInteractAnimation;
        public bool inVehicleAnimation;
        public InteractTrigger currentTriggerInAnimationWith;
        public InteractTrigger hoveringOverTrigger;
        public bool inSpecialMenu;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public bool isClimbingLadder;
        public float sinkingValue;
        public QuickMenuManager quickMenuManager;

        public Transform thisPlayerBody;
        public CharacterController thisController;
        public Animator playerBodyAnimator;
        public Transform playerModelArmsMetarig;
        public Camera gameplayCamera;
        public Transform cameraContainerTransform;
        public Transform localItemHolder;
        public Transform serverItemHolder;
        public Image cursorIcon;

        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public bool twoHanded;
        public bool equippedUsableItemQE;
        public float carryWeight = 1f;
        public bool isGrabbingObjectAnimation;
        public float grabObjectAnimationTime = 0.4f;

        // A push that fades out (being knocked aside); moves the player along the ground.
        public Vector3 externalForceAutoFade;

        private GrabbableObject currentlyGrabbingObject;
        private bool grabInvalidated;
        private Coroutine grabObjectCoroutine;
        private InputAction interactAction;

        internal bool IsLocalPlayer => GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this;

        // The local player's [E] is the settings' "Interact" action, when it has one.
        private void Start()
        {
            InputActionAsset actions = IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.playerInput != null
                ? IngamePlayerSettings.Instance.playerInput.actions : null;
            interactAction = IsOwner && actions != null ? actions.FindAction("Interact") : null;
            if (interactAction != null) interactAction.performed += Interact_performed;
        }

        private void OnDestroy()
        {
            if (interactAction != null) interactAction.performed -= Interact_performed;
        }

        private void Update()
        {
            if (externalForceAutoFade.sqrMagnitude < 1e-6f) { externalForceAutoFade = Vector3.zero; return; }
            if (isPlayerControlled && !isPlayerDead && !inSpecialInteractAnimation)
                transform.position += Vector3.ProjectOnPlane(externalForceAutoFade, Vector3.up) * Time.deltaTime;
            externalForceAutoFade = Vector3.Lerp(externalForceAutoFade, Vector3.zero, 2f * Time.deltaTime);
        }

        // The game's animation pass: a seated player stays at the seat, the bones take their pose.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            if (inSpecialInteractAnimation && currentTriggerInAnimationWith != null)
                MoveToTriggerNode(currentTriggerInAnimationWith);
            RestorePose();
        }

        // ------------------------------------------------------------ interacting

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Interact_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || !IsOwner || !isPlayerControlled || isPlayerDead) return;
            if (inSpecialInteractAnimation || inSpecialMenu || isTypingChat || inTerminalMenu || isGrabbingObjectAnimation
                || (quickMenuManager != null && quickMenuManager.isMenuOpen)) return;
            InteractTrigger trigger = hoveringOverTrigger;
            if (trigger == null || !trigger.interactable) return;
            if (twoHanded && !trigger.twoHandedItemAllowed) return;   // hands full
            trigger.Interact(thisPlayerBody);
        }

        internal void MoveToTriggerNode(InteractTrigger trigger)
        {
            Transform node = trigger.playerPositionNode;
            if (node != null) transform.SetPositionAndRotation(node.position, node.rotation);
        }

        // Leaves the special animation of a trigger (a seat): its onCancelAnimation is told.
        public void CancelSpecialTriggerAnimations()
        {
            InteractTrigger trigger = currentTriggerInAnimationWith;
            if (!inSpecialInteractAnimation && trigger == null) return;
            inSpecialInteractAnimation = false;
            inVehicleAnimation = false;
            currentTriggerInAnimationWith = null;
            transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);   // upright again
            if (trigger != null) trigger.EndSpecialAnimation(this);
        }

        public void TeleportPlayer(Vector3 pos)
        {
            transform.position = pos;
        }

        // ------------------------------------------------------------ damage

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            // hasDamageSFX, callRPC, deathAnimation and fallDamage go unused in this stub, so no
            // hurt sound, effect or network message follows the damage. In the game they pick the
            // damage sound, decide whether other clients are told and choose the body's death
            // animation.
            if (isPlayerDead || !isPlayerControlled) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (health <= 0) KillPlayer(force, true, causeOfDeath);
        }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            externalForceAutoFade = Vector3.zero;
            CancelSpecialTriggerAnimations();
            DropAllHeldItems();
            if (thisController != null) thisController.enabled = false;
            if (spawnBody) deadBody = DeadBodyInfo.CreateStandIn(this, transform.position, bodyVelocity);
        }

        // ------------------------------------------------------------ grabbing (PlayerGrab drives these)

        // The slot a new item goes in: the current one if free, else the first free; -1 when full.
        private int FirstEmptyItemSlot(GrabbableObject item)
        {
            if (currentItemSlot >= 0 && currentItemSlot < ItemSlots.Length && ItemSlots[currentItemSlot] == null) return currentItemSlot;
            for (int i = 0; i < ItemSlots.Length; i++)
                if (ItemSlots[i] == null) return i;
            return -1;
        }

        /// <summary>
        /// currentItem is ignored here, and only the plain "Grab" bool is set. The game also sets
        /// the item's own grab animation bool when its properties name one.
        /// </summary>
        private void SetSpecialGrabAnimationBool(bool setTrue, GrabbableObject currentItem = null)
        {
            if (playerBodyAnimator != null) playerBodyAnimator.SetBool("Grab", setTrue);
        }

        // The server checks the item can still be taken and makes this player its owner.
        [ServerRpc]
        private void GrabObjectServerRpc(NetworkObjectReference grabbedObject)
        {
            if (grabbedObject.TryGet(out NetworkObject networkObject) && networkObject != null
                && networkObject.GetComponent<GrabbableObject>() is GrabbableObject item && item != null
                && item.grabbable && !item.isHeld && !item.isHeldByEnemy)
            {
                if (networkObject.IsSpawned) networkObject.ChangeOwnership(actualClientId);
                return;
            }
            grabInvalidated = true;
        }

        // Finishes the grab once the animation time is over: the item goes into its slot and the hand.
        private IEnumerator GrabObject()
        {
            yield return new WaitForSeconds(grabObjectAnimationTime);
            GrabbableObject item = currentlyGrabbingObject;
            int slot = item != null ? FirstEmptyItemSlot(item) : -1;
            if (grabInvalidated || item == null || item.isHeld || item.isHeldByEnemy || slot < 0 || isPlayerDead)
            {
                if (item != null && item.itemProperties != null)
                    carryWeight = Mathf.Clamp(carryWeight - (item.itemProperties.weight - 1f), 1f, 10f);
                twoHanded = currentlyHeldObjectServer != null && currentlyHeldObjectServer.itemProperties != null
                            && currentlyHeldObjectServer.itemProperties.twoHanded;
            }
            else
            {
                TakeIntoHand(item, slot);
            }
            isGrabbingObjectAnimation = false;
            SetSpecialGrabAnimationBool(false, item);
            if (cursorIcon != null) cursorIcon.enabled = true;
            currentlyGrabbingObject = null;
            grabObjectCoroutine = null;
        }

        private void TakeIntoHand(GrabbableObject item, int slot)
        {
            // Whatever was in hand goes into its pocket.
            if (currentlyHeldObjectServer != null && currentlyHeldObjectServer != item) currentlyHeldObjectServer.PocketItem();
            ItemSlots[slot] = item;
            currentItemSlot = slot;
            SetSlotIcon(slot, item.itemProperties != null ? item.itemProperties.itemIcon : null);

            item.parentObject = IsLocalPlayer && localItemHolder != null ? localItemHolder : serverItemHolder != null ? serverItemHolder : transform;
            item.isHeld = true;
            item.isPocketed = false;
            item.playerHeldBy = this;
            item.hasHitGround = false;
            item.reachedFloorTarget = false;
            currentlyHeldObjectServer = item;
            twoHanded = item.itemProperties != null && item.itemProperties.twoHanded;
            item.EnablePhysics(false);
            item.LateUpdate();   // in the hand at once
            item.GrabItem();
            item.EquipItem();
        }

        private void SetSlotIcon(int slot, Sprite icon)
        {
            if (!IsLocalPlayer || HUDManager.Instance == null || HUDManager.Instance.itemSlotIcons == null) return;
            Image[] icons = HUDManager.Instance.itemSlotIcons;
            if (slot < 0 || slot >= icons.Length || icons[slot] == null) return;
            icons[slot].sprite = icon;
            icons[slot].enabled = icon != null;
        }

        // ------------------------------------------------------------ dropping

        // Drops the item in hand: it falls to placePosition, or to the floor under it. src passes no
        // parent object, so parentObjectTo and matchRotationOfParent go unused here.
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item != null) Drop(item, placeObject ? placePosition : FloorBelow(item));
        }

        public void DropAllHeldItems()
        {
            foreach (GrabbableObject item in ItemSlots)
                if (item != null) Drop(item, FloorBelow(item));
            if (ItemOnlySlot != null) Drop(ItemOnlySlot, FloorBelow(ItemOnlySlot));
        }

        // Uses up the item in hand: out of the slot and despawned.
        public void DespawnHeldObject()
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null) return;
            RemoveFromSlots(item);
            equippedUsableItemQE = false;
            LetGo(item);
            NetworkObject networkObject = item.NetworkObject;
            if (networkObject != null && networkObject.IsSpawned && IsServer) networkObject.Despawn();
            else Destroy(item.gameObject);
        }

        private void Drop(GrabbableObject item, Vector3 target)
        {
            RemoveFromSlots(item);
            item.DiscardItem();
            item.EnablePhysics(true);
            LetGo(item);
            item.transform.SetParent(null, true);
            item.floorYRot = -1;
            item.FallTo(target);
        }

        private static void LetGo(GrabbableObject item)
        {
            item.parentObject = null;
            item.isHeld = false;
            item.isPocketed = false;
            item.playerHeldBy = null;
        }

        // Takes the item out of its slot; if it was in hand, the hand is empty and its weight and tips go.
        private void RemoveFromSlots(GrabbableObject item)
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] != item) continue;
                ItemSlots[i] = null;
                SetSlotIcon(i, null);
            }
            if (ItemOnlySlot == item) ItemOnlySlot = null;
            if (item.itemProperties != null) carryWeight = Mathf.Clamp(carryWeight - (item.itemProperties.weight - 1f), 1f, 10f);
            if (currentlyHeldObjectServer == item)
            {
                currentlyHeldObjectServer = null;
                twoHanded = false;
                if (IsLocalPlayer && HUDManager.Instance != null) HUDManager.Instance.ClearControlTips();
            }
            if (StartOfRound.Instance != null) StartOfRound.Instance.SendChangedWeightEvent();
        }

        // The floor under an item in hand (raised by its verticalOffset), else under the player.
        private Vector3 FloorBelow(GrabbableObject item)
        {
            float offset = item.itemProperties != null ? item.itemProperties.verticalOffset : 0f;
            Vector3 from = item.transform.position;
            if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, 80f, GrabbableObject.FloorMask, QueryTriggerInteraction.Ignore))
                return hit.point + Vector3.up * offset;
            return transform.position + Vector3.up * offset;
        }
    }
}
