// Tow chains fitted to the golf cart, items hooked at the hitch and dragged along.
using System.Linq;
using GameNetcodeStuff;
using LethalBikesAndCarts;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class TowTests
{
    // The golf cart, summoned by throwing its keys a little down at open ground ahead.
    static RideVehicle Cart(PlayerControllerB player)
    {
        return Game.Summon(Game.Hold<VehicleKeysItem>(player, "Golf cart keys"));
    }

    /// <summary>
    /// Two and a half units straight back from the cart's origin, where the hitch trigger can be
    /// used and the player is clear of the seat.
    /// </summary>
    static void StandBehind(PlayerControllerB player, RideVehicle cart) =>
        player.transform.position = cart.transform.position - cart.transform.forward * 2.5f;

    static void Hook(PlayerControllerB player, RideVehicle cart)
    {
        // Half a second lets the hook settle before the tests read the item's position or the
        // chain links.
        cart.hitchTrigger.Interact(player.thisPlayerBody); Frames.RunSeconds(0.5f);
    }

    /// <summary>
    /// The four slots are centred on the hitch point across the cart's width. With a spacing of
    /// 0.4, slots 0 to 3 sit at -0.6, -0.2, 0.2 and 0.6 along the cart's right axis.
    /// </summary>
    static Vector3 Slot(RideVehicle cart, int slot) => cart.hitchPoint.position + cart.transform.right * ((slot - 1.5f) * cart.hitchSpacing);

    /// <summary>
    /// A slot counts as drawn while any child mesh renderer's name starts with ChainLink, the slot
    /// number and an underscore, so slot 1 does not also match slot 10.
    /// </summary>
    static bool ChainDrawn(RideVehicle cart, int slot) =>
        cart.GetComponentsInChildren<MeshRenderer>().Any(r => r.name.StartsWith($"ChainLink{slot}_"));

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
        // Unity's overloaded equality reads true once the object is destroyed, so fitting uses up
        // the chains item.
        Assert.True(chains == null);
        Assert.Equal("Chains attached. Hook items at the back of the cart with [E].", Game.LastTip);

        StandBehind(player, cart);
        PaintCanItem can = Game.Hold<PaintCanItem>(player, "Paint can");
        Hook(player, cart);
        Assert.Null(player.currentlyHeldObjectServer);
        // The hooked can rests about 1.2 units from slot 0, measured flat on the ground and
        // checked to one decimal place.
        Assert.Equal(1.2f, Vector3.ProjectOnPlane(Slot(cart, 0) - can.transform.position, Vector3.up).magnitude, 1);
        Assert.True(ChainDrawn(cart, 0));

        // Drive off: the can follows, never beyond the chain length.
        player.transform.position = cart.transform.position;
        cart.driverTrigger.Interact(player.thisPlayerBody);
        Frames.Run(2);
        Vector3 canStart = can.transform.position;
        Game.Action("Move").Hold(new Vector2(0f, 1f));
        for (int i = 0; i < 150; i++)
        {
            Frames.Run(1);
            // Checked on every frame of the drive, so the can must never get more than just over 3
            // units from its slot.
            Assert.True(Vector3.Distance(can.transform.position, Slot(cart, 0)) < 3.05f);
        }
        Game.Action("Move").Release();
        // Having moved more than 3 units from where it was hooked shows the can was dragged, not
        // left behind.
        Assert.True(Vector3.Distance(can.transform.position, canStart) > 3f);
        Assert.True(ChainDrawn(cart, 0));
        Assert.Empty(Frames.Errors);
    }

    [Fact]
    public void ChainsAndHitchRefuseWithTheirTips()
    {
        PlayerControllerB player = Game.Start();
        RideVehicle cart = Cart(player);
        player.DiscardHeldObject();
        // A motorbike spawned two units from the player checks that only a golf cart in range
        // accepts the chains.
        Object.Instantiate(Plugin.GetVehiclePrefab(RideKind.Motorbike), new Vector3(-12f, 0f, 0f), Quaternion.identity)
            .GetComponent<NetworkObject>().Spawn();
        player.transform.position = new Vector3(-10f, 0f, 0f);
        TowChainsItem chains = Game.Hold<TowChainsItem>(player, "Tow chains");
        chains.ItemActivate(true, true);
        Assert.Equal("Get close to a golf cart to attach them.", Game.LastTip);
        // A refused fit leaves the chains in the player's hand.
        Assert.Same(chains, player.currentlyHeldObjectServer);
        Assert.False(cart.hitchTrigger.interactable);
        Assert.Equal("Needs tow chains (store)", cart.hitchTrigger.disabledHoverTip);

        StandBehind(player, cart);
        chains.ItemActivate(true, true);
        Frames.Run(1);
        Assert.False(cart.hitchTrigger.interactable);
        // Once fitted, the chains are gone from the hand, so the hitch is still disabled, now for
        // lack of something to hook.
        Assert.Equal("Hold an item or a body to hook it", cart.hitchTrigger.disabledHoverTip);
        Game.Hold<TowChainsItem>(player, "Tow chains").ItemActivate(true, true);
        Assert.Equal("That cart already has chains.", Game.LastTip);
        // Holding the second, refused chains counts as holding an item, so the hitch becomes
        // usable.
        Assert.True(cart.hitchTrigger.interactable);

        // Not from the seat.
        cart.driverTrigger.Interact(player.thisPlayerBody);
        Frames.Run(1);
        // Sitting in the driver's seat disables the hitch even though an item is held.
        Assert.False(cart.hitchTrigger.interactable);
        Assert.Empty(Frames.Errors);
    }

    [Fact]
    public void FourSlotsPickingUpUnhooksAndPutAwayOrWreckReleasesAll()
    {
        PlayerControllerB player = Game.Start();
        RideVehicle cart = Cart(player);
        var keys = (VehicleKeysItem)player.currentlyHeldObjectServer;
        player.DiscardHeldObject();
        StandBehind(player, cart);
        Game.Hold<TowChainsItem>(player, "Tow chains").ItemActivate(true, true);
        var cans = new PaintCanItem[4];
        for (int i = 0; i < 4; i++)
        {
            cans[i] = Game.Hold<PaintCanItem>(player, "Paint can");
            Hook(player, cart);
            // The can hooked on the i-th pass lands in slot i. Its sideways offset in the cart's
            // local space is checked to one decimal place, for example -1.5 times the spacing for
            // the first can.
            Assert.Equal((i - 1.5f) * cart.hitchSpacing, cart.transform.InverseTransformPoint(cans[i].transform.position).x, 1);
        }
        // A fifth can is held only to show that four hooked items fill the chains.
        Game.Hold<PaintCanItem>(player, "Paint can");
        Assert.False(cart.hitchTrigger.interactable);
        Assert.Equal("Chains full (4 items)", cart.hitchTrigger.disabledHoverTip);

        // Picking up the second can frees slot 1, removes its links and makes the hitch usable
        // again.
        Assert.True(PlayerGrab.TryGrab(player, cans[1]));
        Frames.RunSeconds(0.5f);
        Assert.False(ChainDrawn(cart, 1));
        Assert.True(cart.hitchTrigger.interactable);

        // Put away: the cans stay behind; the keys bring the chains back with the next cart.
        Assert.True(PlayerGrab.TryGrab(player, keys));
        Frames.RunSeconds(0.5f);
        Vector3 lying = cans[0].transform.position;
        keys.ItemActivate(true, true);
        Frames.RunSeconds(2f);
        Assert.Empty(RideVehicle.All);
        // Putting the cart away does not move the cans hooked to it.
        Assert.Equal(lying, cans[0].transform.position);
        keys.ItemActivate(true, true);
        Frames.RunSeconds(3f);
        cart = RideVehicle.All.Single();
        // The chains come back with the newly summoned cart without being fitted again.
        Assert.True(cart.chainsVisual.activeSelf);

        // A wreck lets go of everything.
        StandBehind(player, cart);
        player.DiscardHeldObject();
        Game.Hold<PaintCanItem>(player, "Paint can");
        Hook(player, cart);
        Assert.True(ChainDrawn(cart, 0));
        // Wrecking the cart removes the links at once and leaves the hitch showing the wrecked
        // tip.
        cart.BreakOnServer(false);
        Frames.Run(2);
        Assert.False(ChainDrawn(cart, 0));
        Assert.Equal("Wrecked", cart.hitchTrigger.disabledHoverTip);
        Assert.Empty(Frames.Errors);
    }

    [Fact]
    public void TowedBodyIsPulledByItsPartAndPutBackWhenLeftFarBehind()
    {
        PlayerControllerB player = Game.Start();
        RideVehicle cart = Cart(player);
        player.DiscardHeldObject();
        StandBehind(player, cart);
        Game.Hold<TowChainsItem>(player, "Tow chains").ItemActivate(true, true);
        PlayerControllerB other = StartOfRound.Instance.allPlayerScripts[1];
        other.transform.position = player.transform.position + Vector3.left;
        other.KillPlayer(Vector3.zero);
        Assert.True(PlayerGrab.TryGrab(player, other.deadBody.grabBodyObject));
        Frames.RunSeconds(0.5f);

        // [E] at the hitch with the body in both hands.
        player.hoveringOverTrigger = cart.hitchTrigger;
        Game.Action("Interact").Hold();
        Game.Action("Interact").Release();
        Frames.RunSeconds(1f);

        Rigidbody part = other.deadBody.bodyParts[5], hips = other.deadBody.bodyParts[0];
        Rigidbody carBody = cart.GetComponent<Rigidbody>();
        Vector3 lying = part.position;
        // The rigidbody is moved directly, so the test checks that the tow follows the cart's
        // movement and not driver input.
        carBody.position += cart.transform.forward * 5f;   // as the owner's physics moves it
        Frames.RunSeconds(1f);
        Assert.True(Vector3.Distance(part.position, Slot(cart, 0)) < 3.3f);
        Assert.True(Vector3.Distance(part.position, lying) > 2f);

        // A 30-unit jump leaves the body far beyond chain length. Within two frames its hips must
        // be back near slot 0.
        carBody.position += cart.transform.forward * 30f;
        Frames.Run(2);
        Assert.True(Vector3.Distance(hips.position, Slot(cart, 0)) < 3.5f);
        Assert.True(ChainDrawn(cart, 0));
        Assert.Empty(Frames.Errors);
    }
}
