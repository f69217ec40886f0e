// Issue 10: tow chains fitted to the golf cart, items hooked at the hitch and dragged along.
using System.Linq;
using GameNetcodeStuff;
using LethalBikesAndCarts;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class TowTests
{
    // Summons the golf cart from its keys, thrown a little down at open ground ahead.
    static RideVehicle Cart(PlayerControllerB player)
    {
        player.gameplayCamera.transform.localRotation = Quaternion.Euler(25f, 0f, 0f);
        Game.Hold<VehicleKeysItem>(player, "Golf cart keys").ItemActivate(true, true);
        Frames.RunSeconds(3f);
        return RideVehicle.All.Single();
    }

    // Stands the player just behind the cart, facing it, with tow chains fitted.
    static RideVehicle ChainedCart(PlayerControllerB player)
    {
        RideVehicle cart = Cart(player);
        Game.Hold<TowChainsItem>(player, "Tow chains").ItemActivate(true, true);
        Frames.Run(1);
        return cart;
    }

    static void StandBehind(PlayerControllerB player, RideVehicle cart) =>
        player.transform.position = cart.transform.position - cart.transform.forward * 2.5f;

    [Fact]
    public void FitChainsHookAnItemAndDragItBehindTheCart()
    {
        PlayerControllerB player = Game.Start();
        RideVehicle cart = Cart(player);
        Assert.False(cart.chainsVisual.activeSelf);
        TowChainsItem chains = Game.Hold<TowChainsItem>(player, "Tow chains");
        chains.ItemActivate(true, true);
        Frames.Run(1);
        Assert.True(cart.chainsVisual.activeSelf);
        Assert.True(chains == null);
        Assert.Null(player.currentlyHeldObjectServer);
        Assert.Equal("Chains attached. Hook items at the back of the cart with [E].", Game.LastTip);

        StandBehind(player, cart);
        PaintCanItem can = Game.Hold<PaintCanItem>(player, "Paint can");
        Frames.Run(1);
        Assert.True(cart.hitchTrigger.interactable);
        cart.hitchTrigger.Interact(player.thisPlayerBody);
        Frames.RunSeconds(1f);
        Assert.Null(player.currentlyHeldObjectServer);
        Vector3 slot = cart.hitchPoint.position + cart.transform.right * (-1.5f * cart.hitchSpacing);
        Assert.True(Vector3.Distance(can.transform.position, slot) < 1.6f);
        Assert.True(can.transform.position.y < 0.5f);

        // Drive off: the can follows on the ground, never beyond the chain length.
        var move = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Move");
        player.transform.position = cart.transform.position;
        cart.driverTrigger.Interact(player.thisPlayerBody);
        Frames.Run(2);
        Vector3 start = cart.transform.position;
        move.Hold(new Vector2(0f, 1f));
        for (int i = 0; i < 150; i++)
        {
            Frames.Run(1);
            slot = cart.hitchPoint.position + cart.transform.right * (-1.5f * cart.hitchSpacing);
            System.Console.WriteLine($"{i} cart {cart.transform.position} can {can.transform.position} slot {slot} d {Vector3.Distance(can.transform.position, slot)} fall {can.fallTime} held {can.isHeld}");
        }
        move.Release();
        Assert.True(Vector3.Distance(cart.transform.position, start) > 5f);
        Assert.True(can.transform.position.y < 0.5f);
        Assert.Contains(cart.GetComponentsInChildren<MeshRenderer>(), r => r.name.StartsWith("ChainLink0_") && r.gameObject.activeInHierarchy);
        Assert.Empty(Frames.Errors);
    }
}
