/*
 * Harmony hooks into the game's player, round and start-of-game code that feed the rest of the
 * mod. A prefix on Interact lets a player holding a two-handed item take a seat that RideVehicle
 * marks for that. A prefix on the end-of-round despawn puts every ride away and repairs every set
 * of keys, on the server only. A postfix on the player's LateUpdate hands each player to RiderPose
 * after the game's own animation has run. A postfix on StartOfRound.Start applies borrowed looks
 * and clears the rigs RiderPose has cached. Plugin applies all of these with PatchAll on this
 * type.
 */
using GameNetcodeStuff;
using HarmonyLib;

namespace LethalBikesAndCarts
{
    // Small game hooks.
    [HarmonyPatch]
    internal static class Patches
    {
        // Two-handed rules.
        // - A passenger can sit down holding a two-handed item: the game normally stops you interacting
        //   while you hold one. When you point at such a seat we sit you down; the item stays in your hands.
        // - Anything else is a normal Interact.
        [HarmonyPatch(typeof(PlayerControllerB), "Interact_performed")]
        [HarmonyPrefix]
        private static bool LetTwoHandedPassengerSit(PlayerControllerB __instance, ref UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            // Returning true lets the game's own Interact_performed run. Only the performed phase,
            // on the owning, living, controlled player, is handled here, so other phases and
            // remote copies of the player fall through untouched.
            if (!context.performed || !__instance.IsOwner || !__instance.isPlayerControlled || __instance.isPlayerDead)
                return true;                                                           // not ours / dead

            if (!__instance.twoHanded)
                return true;                                                           // nothing two-handed in hand: normal interact

            var trigger = __instance.hoveringOverTrigger;
            if (trigger == null || !trigger.interactable || !RideVehicle.IsTwoHandedSeat(trigger))
                return true;                                                           // not pointing at a two-handed seat

            if (__instance.inSpecialInteractAnimation || __instance.inSpecialMenu || __instance.isTypingChat
                || __instance.inTerminalMenu || __instance.isGrabbingObjectAnimation
                || __instance.quickMenuManager.isMenuOpen)
                return true;                                                           // the normal interact can't run, so neither does this

            trigger.Interact(__instance.thisPlayerBody);                                 // sit down
            return false;                                                               // done: and don't drop what we're holding
        }

        // Day over: put every ride away, and repair every set of keys.
        [HarmonyPatch(typeof(RoundManager), "DespawnPropsAtEndOfRound")]
        [HarmonyPrefix]
        private static void DespawnVehicles(RoundManager __instance)
        {
            if (!__instance.IsServer) return;

            // The list is copied first, so DespawnOnServer may change RideVehicle.All while the
            // loop runs. A vehicle that throws is logged and the loop goes on to the rest.
            foreach (var vehicle in new System.Collections.Generic.List<RideVehicle>(RideVehicle.All))
            {
                try { vehicle.DespawnOnServer(); }
                catch (System.Exception e)
                {
                    Plugin.Logger.LogError($"Could not put a vehicle away at the end of the round: {e}");
                }
            }
            // Keys are repaired only after every vehicle has been put away; null entries are
            // skipped.
            foreach (var keys in VehicleKeysItem.All)
                if (keys != null) keys.RepairOnServer();
        }
        // Put the rider's hands and feet on the ride (see RiderPose).
        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
        [HarmonyPostfix]
        private static void PoseRider(PlayerControllerB __instance) => RiderPose.Apply(__instance);

        // Once the game has started, give our items their borrowed looks.
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        private static void BorrowItemLooks(StartOfRound __instance)
        {
            Borrowed.ApplyToItems(__instance);
            RiderPose.Forget();      // any rigs left from the last game
        }
    }
}
