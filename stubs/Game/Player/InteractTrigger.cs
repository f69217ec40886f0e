// Stands in for the game's InteractTrigger and its events: a thing a player uses with [E]. A plain
// trigger calls onInteract; a special-animation trigger (a seat) holds the player at its node until cancelled.
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Events;

[System.Serializable]
public partial class InteractEvent : UnityEvent<PlayerControllerB> { }

[System.Serializable]
public partial class InteractEventFloat : UnityEvent<float> { }

public partial class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
    public string hoverTip = "Use : [E]";
    public string disabledHoverTip = "";
    public Sprite hoverIcon;
    public Sprite disabledHoverIcon;
    public bool twoHandedItemAllowed;

    // Special animation: the player is put in inSpecialInteractAnimation (and inVehicleAnimation when
    // setVehicleAnimation) at playerPositionNode, and kept there until the animation is cancelled.
    public bool specialCharacterAnimation;
    public bool setVehicleAnimation;
    public bool isPlayingSpecialAnimation;
    public string animationString = "";
    public string stopAnimationString = "";
    public float animationWaitTime = 2f;
    public Transform playerPositionNode;
    public bool clampLooking;
    public float minVerticalClamp;
    public float maxVerticalClamp;
    public float horizontalClamp;

    public InteractEvent onInteract = new InteractEvent();
    public InteractEvent onInteractEarly = new InteractEvent();
    public InteractEvent onInteractEarlyOtherClients = new InteractEvent();
    public InteractEvent onStopInteract = new InteractEvent();
    public InteractEvent onCancelAnimation = new InteractEvent();
    public InteractEventFloat holdingInteractEvent = new InteractEventFloat();

    public void Interact(Transform playerTransform)
    {
        if (!interactable || playerTransform == null) return;
        PlayerControllerB player = playerTransform.GetComponent<PlayerControllerB>();
        if (player == null) return;

        if (!specialCharacterAnimation)
        {
            onInteract?.Invoke(player);
            return;
        }
        if (isPlayingSpecialAnimation || player.inSpecialInteractAnimation) return;

        // The player is in the animation before onInteractEarly, so a seat refused at once
        // (RPCs run immediately here) can cancel it from inside the call.
        isPlayingSpecialAnimation = true;
        player.inSpecialInteractAnimation = true;
        player.inVehicleAnimation = setVehicleAnimation;
        player.currentTriggerInAnimationWith = this;
        if (player.playerBodyAnimator != null && !string.IsNullOrEmpty(animationString))
            player.playerBodyAnimator.SetTrigger(animationString);

        // The player's own client runs onInteractEarly and onInteract; other clients only see
        // onInteractEarlyOtherClients.
        bool local = GameNetworkManager.Instance != null ? player.IsLocalPlayer : player.IsOwner;
        if (local) onInteractEarly?.Invoke(player);
        else onInteractEarlyOtherClients?.Invoke(player);
        if (player.currentTriggerInAnimationWith != this) return;   // cancelled meanwhile

        player.MoveToTriggerNode(this);
        if (local) onInteract?.Invoke(player);
    }

    // Ends the special animation of the player in it (PlayerControllerB.CancelSpecialTriggerAnimations).
    internal void EndSpecialAnimation(PlayerControllerB player)
    {
        isPlayingSpecialAnimation = false;
        if (player.playerBodyAnimator != null && !string.IsNullOrEmpty(stopAnimationString))
            player.playerBodyAnimator.SetTrigger(stopAnimationString);
        onCancelAnimation?.Invoke(player);
    }
}
