/*
 * Lets the holder step through the finishes in Paints with Q and E, and paint a nearby ride with
 * the chosen one. The owner changes its own selection at once, then relays the index through a
 * server RPC so the other clients show the same label. The same index is what the save stores.
 * Painting only asks the vehicle's server RPC to take the index, after checks on distance, state
 * and duplicates, with a one-second cooldown between requests.
 */
using Unity.Netcode;
using UnityEngine;

namespace LethalBikesAndCarts;

public class PaintCanItem : GrabbableObject
{
    /// <summary>
    /// Body material slot on mainObjectRenderer that shows the paint label; a negative or
    /// out-of-range slot leaves the tin's look untouched.
    /// </summary>
    public int paintSlot = -1;
    /// <summary>
    /// Index into Paints.All; it starts at 1, the first finish after Factory.
    /// </summary>
    internal int selected = 1;
    /// <summary>
    /// Captured in Awake, before any paint is applied, so that selecting Factory can put the
    /// original material back.
    /// </summary>
    private Material factoryLabel;
    private float nextPaintTime;

    private void Awake()
    {
        if (mainObjectRenderer != null && paintSlot >= 0 && paintSlot < mainObjectRenderer.sharedMaterials.Length)
        {
            factoryLabel = mainObjectRenderer.sharedMaterials[paintSlot];
        }
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        ApplyLabel();
    }

    public override int GetItemDataToSave()
    {
        return selected;
    }

    public override void LoadItemSaveData(int saveData)
    {
        // An out-of-range save falls back to Factory, so 42 with 19 finishes loads as 0.
        selected = Paints.Clamp(saveData);
        ApplyLabel();
    }

    public override void EquipItem()
    {
        base.EquipItem();
        if (playerHeldBy != null)
        {
            playerHeldBy.equippedUsableItemQE = true;
        }
        ItemIcons.ShowInLocalSlots(this, Icon());
    }

    public override void PocketItem()
    {
        if (IsOwner && playerHeldBy != null)
        {
            playerHeldBy.equippedUsableItemQE = false;
        }
        base.PocketItem();
    }

    public override void DiscardItem()
    {
        if (playerHeldBy != null)
        {
            playerHeldBy.equippedUsableItemQE = false;
        }
        base.DiscardItem();
    }

    public override void SetControlTipsForItem()
    {
        HUDManager.Instance.ChangeControlTipMultiple(new string[]
        {
            "Paint vehicle : [RMB]",
            "Change paint : [Q] / [E]",
            "Paint: " + Paints.NameOf(selected)
        }, true, itemProperties);
    }

    private Sprite Icon() => ItemIcons.Get(itemProperties.spawnPrefab, paintSlot, selected);

    public override void ItemInteractLeftRight(bool right)
    {
        base.ItemInteractLeftRight(right);
        if (!IsOwner)
        {
            return;
        }

        // Browse locally so the next swing paints with the colour on the tin, then tell everyone else it moved on.
        int next = Paints.Next(selected, right ? 1 : -1);
        // Next wraps both ways: Q from Factory (0) lands on 18, the last finish, and E from 18
        // returns to 0.
        Select(next);
        SelectServerRpc(next);
    }

    /// <summary>
    /// Any client may call this, and it only passes the index on to every client.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void SelectServerRpc(int index)
    {
        SelectClientRpc(index);
    }

    [ClientRpc]
    private void SelectClientRpc(int index)
    {
        // The owner already ran Select locally, so it skips the echo rather than playing a second
        // shake and rewriting the label.
        if (!IsOwner)
        {
            Select(index);
        }
    }

    private void Select(int index)
    {
        selected = Paints.Clamp(index);
        ApplyLabel();

        AudioClip[] sounds = Borrowed.ShakeSounds;
        AudioSource source = GetComponent<AudioSource>();
        if (sounds != null && sounds.Length > 0 && source != null)
        {
            source.PlayOneShot(sounds[UnityEngine.Random.Range(0, sounds.Length)], 0.8f);
        }
        // Control tips are redrawn only for the owner while the tin is in hand.
        if (IsOwner && isHeld && !isPocketed)
        {
            SetControlTipsForItem();
        }
        ItemIcons.ShowInLocalSlots(this, Icon());
    }

    private void ApplyLabel() => Paints.Apply(mainObjectRenderer, paintSlot, factoryLabel, selected);

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        // Acts on the press and not the release, only on the owning client, and only once the
        // cooldown from the last request has run out.
        if (!buttonDown || !IsOwner || playerHeldBy == null || Time.time < nextPaintTime)
        {
            return;
        }

        RideVehicle ride = RideVehicle.FindNear(playerHeldBy, 2.5f);
        if (ride == null)
        {
            Tip("Get closer to a motorbike or golf cart to paint it.");
            return;
        }
        if (ride.IsBusy)
        {
            return;
        }
        if (ride.IsBroken)
        {
            Tip("No paint can save that wreck.");
            return;
        }
        if (ride.Paint == selected)
        {
            Tip(selected == Paints.Factory ? "It already has its factory paint." : "It is already " + Paints.NameOf(selected) + ".");
            return;
        }

        // The cooldown is set only when a request actually goes out, so a refused attempt can be
        // tried again at once.
        nextPaintTime = Time.time + 1f; // Breathing room between swings, and a guard against key bounce.
        ride.PaintServerRpc(selected);
    }

    private static void Tip(string text)
    {
        HUDManager.Instance.DisplayTip("Cart and bike paint", text, isWarning: false, useSave: false, prefsKey: "LC_Tip1");
    }
}
