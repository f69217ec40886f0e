/*
 * A grabbable remote detonator that stores a link code for a vehicle's keys and asks the server to
 * toggle that vehicle's self-destruct. On Q, the owning client finds a nearby RideVehicle and
 * sends it to LinkServerRpc. The server takes the code from the vehicle's keys and broadcasts it
 * with LinkedClientRpc, so every copy of the item stores the same link. On left click,
 * DetonateServerRpc resolves code to keys to deployed vehicle and reports the outcome through
 * ResultClientRpc, which only the owner shows as a tip.
 */
using Unity.Netcode;
using UnityEngine;

namespace LethalBikesAndCarts;

/// <summary>
/// The remote detonator. It is linked to a vehicle's keys; clicking it arms that vehicle's
/// self-destruct, and clicking again while it counts down stops it.
///
/// Stand next to a vehicle and press [Q] to link the detonator to it.
///
/// The link lives in the detonator and travels with it as item save data.
/// </summary>
public class DetonatorItem : GrabbableObject
{
    /// <summary>
    /// Zero means unlinked; only the low 16 bits survive a save.
    /// </summary>
    internal int linkCode;

    /// <summary>
    /// Owner-side cooldown for ItemActivate, in Time.time seconds.
    /// </summary>
    private float nextUseTime;

    /// <summary>
    /// Holds a RideKind value, or -1 when the kind is unknown.
    /// </summary>
    private int linkedKind = -1;

    public override int GetItemDataToSave()
    {
        // Packs the code into bits 0-15 and kind+1 above it, so -1 stores as 0; code 0x1234 with
        // kind 1 saves as 0x21234.
        return linkCode & 0xFFFF | ((linkedKind + 1) << 16);
    }

    public override void LoadItemSaveData(int saveData)
    {
        linkCode = saveData & 0xFFFF;
        // Reads the kind back from two bits, so only kinds -1 to 2 round-trip; 0x21234 gives code
        // 0x1234 and ((2 & 3) - 1) = 1. A zero code forces the kind to -1.
        linkedKind = linkCode == 0 ? -1 : ((saveData >> 16) & 3) - 1;
    }

    /// <summary>
    /// Any value other than the two named kinds, including -1, reads as "vehicle".
    /// </summary>
    private string LinkedNoun => (RideKind)linkedKind switch
    {
        RideKind.Motorbike => "motorbike",
        RideKind.GolfCart => "golf cart",
        _ => "vehicle"
    };

    public override void EquipItem()
    {
        base.EquipItem();
        if (playerHeldBy != null) playerHeldBy.equippedUsableItemQE = true;
    }

    public override void PocketItem()
    {
        // Only the owner clears the flag on pocketing, while discarding clears it for whoever
        // holds the item.
        if (IsOwner && playerHeldBy != null) playerHeldBy.equippedUsableItemQE = false;
        base.PocketItem();
    }

    public override void DiscardItem()
    {
        if (playerHeldBy != null) playerHeldBy.equippedUsableItemQE = false;
        base.DiscardItem();
    }

    public override void SetControlTipsForItem()
    {
        HUDManager.Instance.ChangeControlTipMultiple([
            linkCode != 0 ? "Blow up the " + LinkedNoun + " : [RMB]" : "Detonate : [RMB]",
            "Link to the vehicle next to you : [Q]",
            linkCode != 0 ? "Linked to: " + Capitalised(LinkedNoun) : "Not linked yet",
        ], true, itemProperties);
    }

    private static string Capitalised(string text)
    {
        // Returns empty text unchanged, since text[0] would throw on it.
        return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
    }

    public override void ItemInteractLeftRight(bool right)
    {
        base.ItemInteractLeftRight(right);
        // Only the owner's left press links; the right press only gets the base handling.
        if (!IsOwner || right || playerHeldBy == null) return;

        var near = RideVehicle.FindNear(playerHeldBy, 2.5f);
        if (near == null)
        {
            Tip("Stand next to a motorbike or golf cart to link the detonator to it.");
            return;
        }

        if (near.IsBroken)
        {
            Tip("That one is already a wreck.");
            return;
        }

        // The vehicle is passed as a network reference, and the server resolves it again.
        LinkServerRpc(near.NetworkObject);
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        // Acts on press only, and at most once per 0.5 s. The beep plays before the server has
        // answered.
        if (!buttonDown || !IsOwner || Time.time < nextUseTime) return;

        nextUseTime = Time.time + 0.5f;
        Click();
        DetonateServerRpc();
    }

    [ServerRpc(RequireOwnership = false)]
    private void LinkServerRpc(NetworkObjectReference vehicleReference)
    {
        var manager = NetworkManager;
        if (manager == null || !manager.IsListening) return;

        // An unresolvable reference gets no reply at all, unlike a vehicle without spawned keys.
        if (!vehicleReference.TryGet(out var vehicleObject) || vehicleObject == null) return;
        var vehicle = vehicleObject.GetComponent<RideVehicle>();
        if (vehicle == null || vehicle.keys == null || !vehicle.keys.IsSpawned)
        {
            ResultClientRpc((int)Result.CannotLink);
            return;
        }

        // The keys supply the code, and the kind is sent alongside so the HUD text can name the
        // vehicle.
        LinkedClientRpc(vehicle.keys.EnsureLinkCode(), (int)vehicle.kind);
    }

    [ServerRpc(RequireOwnership = false)]
    private void DetonateServerRpc()
    {
        var manager = NetworkManager;
        if (manager == null || !manager.IsListening) return;

        // Uses the server's own copy of linkCode, set by LinkedClientRpc or by loaded save data.
        if (linkCode == 0)
        {
            ResultClientRpc((int)Result.NotLinked);
            return;
        }

        var keys = VehicleKeysItem.FindByLinkCode(linkCode);
        if (keys == null)
        {
            ResultClientRpc((int)Result.NoSignal);
            return;
        }

        if (keys.wrecked)
        {
            ResultClientRpc((int)Result.Wrecked);
            return;
        }

        if (!keys.TryGetDeployed(out var vehicle))
        {
            ResultClientRpc((int)Result.NotOut);
            return;
        }

        if (vehicle.IsBroken)
        {
            ResultClientRpc((int)Result.Wrecked);
            return;
        }

        // Toggles the countdown: a running one is stopped, otherwise it is armed. A false return
        // from the vehicle is reported as Busy.
        var arming = !vehicle.SelfDestructRunning;
        if (!vehicle.SetSelfDestructOnServer(arming))
        {
            ResultClientRpc((int)Result.Busy);
            return;
        }

        ResultClientRpc((int)(arming ? Result.Armed : Result.Stopped));
    }

    [ClientRpc]
    private void LinkedClientRpc(int code, int kind)
    {
        var manager = NetworkManager;
        if (manager == null || !manager.IsListening) return;

        linkCode = code;
        linkedKind = kind;
        // Every client stores the link, but only the owner gets the beep, tips and HUD refresh.
        if (!IsOwner) return;

        Click();
        // Refreshes control tips only when this item is in the local player's hand and not
        // pocketed.
        if (isHeld && !isPocketed && playerHeldBy == GameNetworkManager.Instance.localPlayerController)
            SetControlTipsForItem();
        Tip("Linked to this " + LinkedNoun + ". Left click, from anywhere, to blow it up.");
    }

    [ClientRpc]
    private void ResultClientRpc(int result)
    {
        var manager = NetworkManager;
        if (manager == null || !manager.IsListening) return;
        if (!IsOwner) return;

        string message = (Result)result switch
        {
            Result.NotLinked => "Not linked to anything. Stand next to your motorbike or golf cart and press [Q].",
            Result.NoSignal => "No signal. That vehicle's keys are gone.",
            Result.Wrecked => "Nothing left to blow up.",
            Result.NotOut => "Your " + LinkedNoun + " is not out. Throw its keys first.",
            Result.Busy => "Not right now.",
            Result.Armed => $"Self-destruct in {RideVehicle.SelfDestructDelay:0} seconds! Click again to stop it.",
            Result.Stopped => "Self-destruct stopped.",
            Result.CannotLink => "That vehicle can't be linked.",
            _ => null,
        };

        // Only the Armed message is shown as a warning tip.
        if (message != null) Tip(message, result == (int)Result.Armed);
    }

    private void Click()
    {
        var source = GetComponent<AudioSource>();
        var clip = Borrowed.Beep;
        if (source && clip) source.PlayOneShot(clip, 0.5f);
    }

    private static void Tip(string text, bool warning = false)
    {
        HUDManager.Instance.DisplayTip("Remote detonator", text, warning, false, "LC_Tip1");
    }

    /// <summary>
    /// Values cross the network as ints, and an unknown value shows no tip.
    /// </summary>
    private enum Result
    {
        NotLinked,
        NoSignal,
        Wrecked,
        NotOut,
        Busy,
        Armed,
        Stopped,
        CannotLink,
    }
}
