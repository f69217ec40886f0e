// Paint can: choose a finish, paint a vehicle, its keys follow.
using GameNetcodeStuff;
using LethalBikesAndCarts;
using UnityEngine;
using Xunit;

/// <summary>
/// Checks the paint can against a summoned vehicle. Finishes are stepped with left/right interact
/// and shown in the control tips, on the can's paint slot and in its HUD icon; a click then puts
/// the finish on the vehicle's body slot and on its keys. The finish travels with the keys when the
/// vehicle is put away and summoned back. Refusals give a tip, a click within a second of the last
/// sends nothing, and the save data is the finish index.
/// </summary>
public class PaintCanTests
{
    /// <summary>
    /// Reads the shared material in the slot that painting replaces, so it can be compared by
    /// reference with Paints.GetMaterial.
    /// </summary>
    private static Material BodySlot(RideVehicle ride) => ride.bodyRenderer.sharedMaterials[ride.paintSlot];

    private static Material Slot(GrabbableObject item, int slot) => item.mainObjectRenderer.sharedMaterials[slot];

    [Fact]
    public void PaintingAVehicleColoursItAndItsKeysAndStaysWithTheKeys()
    {
        PlayerControllerB player = Game.Start();
        var keys = Game.Hold<VehicleKeysItem>(player, "Motorbike keys");
        RideVehicle ride = Game.Summon(keys);
        Material factory = BodySlot(ride), keysFactory = Slot(keys, keys.paintSlot);
        var can = Game.Hold<PaintCanItem>(player, "Paint can");
        var icons = HUDManager.Instance.itemSlotIcons;
        // Icons are per hotbar slot: the keys were taken first into slot 0, the can second into
        // slot 1.
        Sprite canIcon = icons[1].sprite, keysIcon = icons[0].sprite;

        // Q twice from Cherry Red wraps past Factory to the last finish, a pattern.
        can.ItemInteractLeftRight(false);
        // A new can starts on Cherry Red, index 1; stepping back gives 0 (Factory), then wraps to
        // 18, the last of 19.
        can.ItemInteractLeftRight(false);
        Assert.Contains("Paint: Love Hearts", Game.ControlTips);
        Assert.Same(Paints.GetMaterial(18), Slot(can, can.paintSlot));
        Assert.NotSame(canIcon, icons[1].sprite);
        Assert.NotNull(icons[1].sprite);

        can.ItemActivate(true, true);
        Frames.RunSeconds(0.1f);
        // The body model swells briefly after a spray and is back to unit scale half a second
        // later.
        Assert.True(ride.model.localScale.x > 1.01f);   // the pulse
        Frames.RunSeconds(0.4f);
        Assert.Equal(Vector3.one, ride.model.localScale);
        Assert.Same(Paints.GetMaterial(18), BodySlot(ride));
        Assert.NotNull(BodySlot(ride).GetTexture("_BaseColorMap"));
        Assert.Contains(Borrowed.SpraySound, ride.audioSource.OneShots);
        Assert.NotNull(Borrowed.SpraySound);
        Assert.Same(Paints.GetMaterial(18), Slot(keys, keys.paintSlot));
        Assert.NotSame(keysIcon, icons[0].sprite);
        Frames.RunSeconds(0.5f);

        // E twice wraps forward to Cherry Red, a solid tint.
        can.ItemInteractLeftRight(true);
        // From 18, stepping forward wraps to 0, then reaches 1.
        can.ItemInteractLeftRight(true);
        Assert.Contains("Paint: Cherry Red", Game.ControlTips);
        can.ItemActivate(true, true);
        Assert.Equal(Paints.All[1].Color, BodySlot(ride).GetColor("_BaseColor"));
        Assert.Null(BodySlot(ride).GetTexture("_BaseColorMap"));

        // Factory puts the original materials back on the vehicle and the keys.
        Frames.RunSeconds(1f);
        // One step back from Cherry Red reaches Factory, which restores the materials captured
        // before any paint.
        can.ItemInteractLeftRight(false);
        can.ItemActivate(true, true);
        Assert.Same(factory, BodySlot(ride));
        Assert.Same(keysFactory, Slot(keys, keys.paintSlot));

        // Paint it red again, then put it away with the keys and summon it back.
        Frames.RunSeconds(1f);
        can.ItemInteractLeftRight(true);
        can.ItemActivate(true, true);
        // Drops the can first, then everything else, so the keys lie on the ground and can be
        // picked up alone.
        player.DiscardHeldObject();
        player.DropAllHeldItems();
        Frames.RunSeconds(1f);
        Assert.True(PlayerGrab.TryGrab(player, keys));
        Frames.RunSeconds(0.5f);
        keys.ItemActivate(true, true);
        Frames.RunSeconds(1.5f);
        Assert.Null(Object.FindObjectOfType<RideVehicle>());
        ride = Game.Summon(keys);
        // Index 1 was kept with the keys and laid on the newly summoned vehicle.
        Assert.Equal(1, ride.Paint);
        Assert.Same(Paints.GetMaterial(1), BodySlot(ride));
        Assert.Empty(Frames.Errors);
    }

    [Fact]
    public void RefusalsTellWhyAndAClickWithinASecondSendsNothing()
    {
        PlayerControllerB player = Game.Start();
        var can = Game.Hold<PaintCanItem>(player, "Paint can");
        can.ItemActivate(true, true);
        Assert.Equal("Get closer to a motorbike or golf cart to paint it.", Game.LastTip);

        player.DiscardHeldObject();
        var keys = Game.Hold<VehicleKeysItem>(player, "Motorbike keys");
        RideVehicle ride = Game.Summon(keys);
        player.DiscardHeldObject();
        Assert.True(PlayerGrab.TryGrab(player, can));
        Frames.RunSeconds(0.5f);

        can.ItemInteractLeftRight(false);
        can.ItemActivate(true, true);
        // Factory is already the vehicle's finish, so nothing is sent.
        Assert.Equal("It already has its factory paint.", Game.LastTip);
        can.ItemInteractLeftRight(true);
        can.ItemActivate(true, true);
        Assert.Equal(1, ride.Paint);
        int sprays = ride.audioSource.OneShots.Count;

        // Another finish at once is not sent; a second later it is.
        can.ItemInteractLeftRight(true);
        can.ItemActivate(true, true);
        Assert.Equal(1, ride.Paint);
        Assert.Equal(sprays, ride.audioSource.OneShots.Count);
        Frames.RunSeconds(1f);
        can.ItemActivate(true, true);
        Assert.Equal(2, ride.Paint);
        Frames.RunSeconds(1f);
        can.ItemActivate(true, true);
        Assert.Equal("It is already Ocean Blue.", Game.LastTip);

        ride.BreakOnServer(false);
        can.ItemInteractLeftRight(true);
        can.ItemActivate(true, true);
        // A broken vehicle refuses paint and keeps index 2, even though the can now holds index 3.
        Assert.Equal("No paint can save that wreck.", Game.LastTip);
        Assert.Equal(2, ride.Paint);
        Assert.Empty(Frames.Errors);
    }

    [Fact]
    public void SaveRoundTripsAndAStrayIndexLoadsAsFactory()
    {
        PlayerControllerB player = Game.Start();
        var can = Game.Hold<PaintCanItem>(player, "Paint can");
        Material label = Game.Item("Paint can").spawnPrefab.GetComponent<PaintCanItem>().mainObjectRenderer.sharedMaterials[can.paintSlot];
        can.ItemInteractLeftRight(true);
        int saved = can.GetItemDataToSave();
        // From the starting index 1, one step forward saves 2.
        Assert.Equal(2, saved);

        var other = Game.Hold<PaintCanItem>(player, "Paint can");
        other.LoadItemSaveData(saved);
        Assert.Equal("Ocean Blue", Paints.NameOf(other.GetItemDataToSave()));
        Assert.Same(Paints.GetMaterial(2), Slot(other, other.paintSlot));
        // 42 lies outside the 19 finishes, so it clamps to Factory and the can shows its prefab's
        // label material again.
        other.LoadItemSaveData(42);
        Assert.Equal(Paints.Factory, other.GetItemDataToSave());
        Assert.Same(label, Slot(other, other.paintSlot));
    }
}
