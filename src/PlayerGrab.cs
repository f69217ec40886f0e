/*
 * Drives the game's own grab sequence on a chosen item, reaching its private fields and methods
 * through Harmony's AccessTools. TryGrab first checks that both the item and the player can take
 * part. It then fills the same fields the game's BeginGrabObject would, tells the server through
 * GrabObjectServerRpc, and restarts the GrabObject coroutine that finishes the pickup. The field
 * and method handles are looked up once, when the class is first used.
 */
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalBikesAndCarts
{
    // Starts the game's own grab on a given item, the way grabbing an item normally goes.
    internal static class PlayerGrab
    {
        /// <summary>
        /// FieldRef delegates return the private field by reference, so they can be assigned to, as
        /// in CurrentlyGrabbing(player) = item.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerControllerB, GrabbableObject> CurrentlyGrabbing =
            AccessTools.FieldRefAccess<PlayerControllerB, GrabbableObject>("currentlyGrabbingObject");
        private static readonly AccessTools.FieldRef<PlayerControllerB, bool> GrabInvalidated =
            AccessTools.FieldRefAccess<PlayerControllerB, bool>("grabInvalidated");
        private static readonly AccessTools.FieldRef<PlayerControllerB, Coroutine> GrabCoroutine =
            AccessTools.FieldRefAccess<PlayerControllerB, Coroutine>("grabObjectCoroutine");

        private static readonly MethodInfo FirstEmptyItemSlot = AccessTools.Method(typeof(PlayerControllerB), "FirstEmptyItemSlot");
        private static readonly MethodInfo SetSpecialGrabAnimationBool = AccessTools.Method(typeof(PlayerControllerB), "SetSpecialGrabAnimationBool");
        private static readonly MethodInfo GrabObjectServerRpc = AccessTools.Method(typeof(PlayerControllerB), "GrabObjectServerRpc");
        private static readonly MethodInfo GrabObject = AccessTools.Method(typeof(PlayerControllerB), "GrabObject");

        internal static bool TryGrab(PlayerControllerB player, GrabbableObject item)
        {
            // Any failed check returns false with nothing changed. A true result means the grab
            // has been started, not finished: the coroutine completes it over the following
            // frames.
            if (item == null || !item.IsSpawned || item.isHeld || item.isHeldByEnemy) return false;
            if (player.isPlayerDead || !player.isPlayerControlled) return false;                    // can't grab while dead
            if (player.twoHanded) return false;                                                     // already holding a two-handed item
            if (player.inSpecialInteractAnimation || player.isGrabbingObjectAnimation || player.inTerminalMenu
                || player.isClimbingLadder || player.sinkingValue > 0.73f) return false;
            // FirstEmptyItemSlot returns -1 when no slot is free; the cast unboxes its int result
            // from Invoke.
            if ((int)FirstEmptyItemSlot.Invoke(player, new object[] { item }) == -1) return false;   // inventory is full

            // Same preparation as PlayerControllerB.BeginGrabObject.
            item.grabbable = true;
            CurrentlyGrabbing(player) = item;
            GrabInvalidated(player) = false;

            item.InteractItem();

            Animator animator = player.playerBodyAnimator;
            animator.SetBool("GrabInvalidated", false);
            animator.SetBool("GrabValidated", false);
            animator.SetBool("cancelHolding", false);
            animator.ResetTrigger("Throw");
            SetSpecialGrabAnimationBool.Invoke(player, new object[] { true, null });
            player.isGrabbingObjectAnimation = true;
            player.cursorIcon.enabled = false;
            player.twoHanded = item.itemProperties.twoHanded;
            // Weight is counted above a base of 1, so an item of weight 1.2 adds 0.2. The total is
            // kept in 1..10, so 9.9 plus 0.2 becomes 10.
            player.carryWeight = Mathf.Clamp(player.carryWeight + (item.itemProperties.weight - 1f), 1f, 10f);
            StartOfRound.Instance.SendChangedWeightEvent();
            player.grabObjectAnimationTime = item.itemProperties.grabAnimationTime > 0f ? item.itemProperties.grabAnimationTime : 0.4f;

            GrabObjectServerRpc.Invoke(player, new object[] { new NetworkObjectReference(item.NetworkObject) });

            // A coroutine left over from an earlier grab is stopped first, so two GrabObject runs
            // never race on one player. The new coroutine is stored in the same field the game
            // reads.
            Coroutine stale = GrabCoroutine(player);
            if (stale != null) player.StopCoroutine(stale);
            GrabCoroutine(player) = player.StartCoroutine((System.Collections.IEnumerator)GrabObject.Invoke(player, null));
            return true;
        }
    }
}
