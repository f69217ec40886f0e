/*
 * Lets the holder fit tow chains to the closest unbroken tow-capable vehicle, using the item up on
 * success and showing a tip either way.
 */
using UnityEngine;

namespace LethalBikesAndCarts;

public class TowChainsItem : GrabbableObject
{
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        // Only the owning client acts, once per press, and only while the item is held.
        if (!buttonDown || !IsOwner || playerHeldBy == null) return;

        RideVehicle best = null;
        // Also the range limit: only vehicles strictly under 5 units away qualify, and on a tie
        // the first one found wins.
        float bestDist = 5f;
        foreach (RideVehicle v in RideVehicle.All)
        {
            if (!v.CanTow || v.IsBroken) continue;
            float d = Vector3.Distance(v.transform.position, playerHeldBy.transform.position);
            if (d < bestDist) { bestDist = d; best = v; }
        }
        if (best == null)
        {
            HUDManager.Instance.DisplayTip("Tow chains", "Get close to a golf cart to attach them.", false, false, "LC_Tip1");
            return;
        }
        if (best.HasChains)
        {
            HUDManager.Instance.DisplayTip("Tow chains", "That cart already has chains.", false, false, "LC_Tip1");
            return;
        }
        best.InstallChainsServerRpc();
        // The item is used up only after the install request, so a failed search keeps it in hand.
        playerHeldBy.DespawnHeldObject();
        HUDManager.Instance.DisplayTip("Tow chains", "Chains attached. Hook items at the back of the cart with [E].", false, false, "LC_Tip1");
    }
}
