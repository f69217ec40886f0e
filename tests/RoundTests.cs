// End of the day, and the looks borrowed from the game.
using System.Linq;
using GameNetcodeStuff;
using LethalBikesAndCarts;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>
/// Checks what happens to a ride when the day ends, and what the plugin takes from the game at
/// start: the Cruiser's seat animation and icons, the vanilla key's sounds and the spray-paint
/// sound. Borrowed keeps what it found in static fields, so each test clears them first by
/// reflection and the search runs again. Game parts that are not found are logged and replaced by
/// fallbacks, and a bike still drives without a Cruiser.
/// </summary>
public class RoundTests
{
    // Borrowed keeps what it found across rounds, as in one game session; a new session forgets it.
    static void ForgetBorrowed()
    {
        foreach (string name in new[] { "itemsDone", "cruiser", "anyHoverIcon", "<SpraySound>k__BackingField", "<ShakeSounds>k__BackingField" })
        {
            var field = typeof(Borrowed).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            // Value-type fields go back to their default, such as false; reference fields go to
            // null.
            field.SetValue(null, field.FieldType.IsValueType ? System.Activator.CreateInstance(field.FieldType) : null);
        }
    }

    static System.Collections.Generic.IEnumerable<Item> Ours => LethalLib.Modules.Items.ShopItems.Select(shop => shop.item);

    [Fact]
    public void DayEndPutsTheRideAwayOnTheServerAndTheKeysComeBackRepaired()
    {
        ForgetBorrowed();
        PlayerControllerB player = Game.Start();
        var keys = Game.Hold<VehicleKeysItem>(player, "Motorbike keys");
        RideVehicle bike = Game.Summon(keys);
        Assert.Equal("SA_CarDriver", bike.driverTrigger.animationString);
        Assert.Equal(80f, bike.driverTrigger.horizontalClamp);
        Assert.Equal("HandIcon", bike.driverTrigger.hoverIcon.name);
        // No "not found" line was logged, so each borrowed piece was found.
        Assert.False(Game.Logged("not found"));
        // Put away hurt, a day ending on a machine that isn't the server repairs nothing.
        bike.SetHealthOnServer(5);
        keys.ItemActivate(true, true);
        Frames.RunSeconds(1.5f);
        Assert.Empty(RideVehicle.All);
        // On a machine that is not the server, ending the day leaves the stored health alone, so 5
        // comes back with the next summon.
        NetworkManager.Singleton.SetStandInServer(false);
        RoundManager.Instance.DespawnPropsAtEndOfRound();
        NetworkManager.Singleton.SetStandInServer(true);
        bike = Game.Summon(keys);
        Assert.Equal(5, bike.Health);

        // Out and ridden when the day ends on the server: the rider is put off, it goes, the keys are repaired.
        bike.driverTrigger.Interact(player.thisPlayerBody);
        Frames.Run(2);
        Assert.True(player.inVehicleAnimation);
        // The bike is out with a rider; within two frames the day end puts the rider off and
        // despawns it, and the keys stay in hand.
        RoundManager.Instance.DespawnPropsAtEndOfRound();
        Frames.Run(2);
        Assert.True(bike == null);
        Assert.Empty(RideVehicle.All);
        Assert.False(player.inVehicleAnimation);
        Assert.Same(keys, player.currentlyHeldObjectServer);

        RideVehicle again = Game.Summon(keys);
        // The day end restored full health to the keys' saved state.
        Assert.Equal(again.MaxHealth, again.Health);
        Assert.Empty(Frames.Errors);
    }

    [Fact]
    public void GameStartGivesOurItemsTheKeysSoundsAndKeepsTheirDrawnIcons()
    {
        ForgetBorrowed();
        Game.Start();
        Item key = StartOfRound.Instance.allItemsList.itemsList.Single(item => item.itemName == "Key");
        foreach (Item mine in Ours)
        {
            Assert.Same(key.grabSFX, mine.grabSFX);
            Assert.Same(key.dropSFX, mine.dropSFX);
            Assert.Same(key.pocketSFX, mine.pocketSFX);
            // Borrowing sounds leaves the 256-pixel icons drawn at start in place.
            Assert.Equal(256, mine.itemIcon.texture.width);
        }
        Assert.Equal("SprayPaint", Borrowed.SpraySound.name);
        Assert.False(Game.Logged("Vanilla key item not found"));
    }

    [Fact]
    public void WithoutAKeyItWarnsAndTheNextStartTriesAgain()
    {
        ForgetBorrowed();
        Game.Start(withKey: false);
        Assert.True(Game.Logged("Vanilla key item not found"));
        Assert.All(Ours, mine => Assert.Null(mine.grabSFX));
        // The spray sound is found even when the key is not, so each borrowed piece is looked up
        // on its own.
        Assert.NotNull(Borrowed.SpraySound);

        Game.Start();
        // The first start left grabSFX null; this one finds the key and fills it in.
        Assert.All(Ours, mine => Assert.Equal("KeyGrab", mine.grabSFX.name));
    }

    [Fact]
    public void WithoutACruiserTheSeatsGetAnIconOnlyAndTheBikeStillDrives()
    {
        ForgetBorrowed();
        PlayerControllerB player = Game.Start(withCruiser: false);
        RideVehicle bike = Game.Summon(Game.Hold<VehicleKeysItem>(player, "Motorbike keys"));
        Assert.True(Game.Logged("Cruiser seat not found"));
        Assert.True(Game.Logged("The Cruiser's horn was not found"));
        Assert.NotEqual("SA_CarDriver", bike.driverTrigger.animationString);
        // Without a Cruiser the seat gets a different animation and the terminal hand icon.
        Assert.Equal("TerminalHandIcon", bike.driverTrigger.hoverIcon.name);

        bike.driverTrigger.Interact(player.thisPlayerBody);
        Frames.Run(2);
        Vector3 start = bike.transform.position;
        InputAction move = Game.Action("Move");
        // Moving forward for two seconds must carry the bike more than 5 m; the arrow and H
        // presses run the controls that look for the Cruiser's parts, and the headlights warning
        // is checked afterwards.
        move.Hold(new Vector2(0f, 1f));
        Keyboard.current.Press(Key.LeftArrow);
        Keyboard.current.Press(Key.H);
        Keyboard.current.Press(Key.UpArrow);
        Frames.RunSeconds(2f);
        move.Release();
        Keyboard.current.ReleaseAll();
        Assert.True(Vector3.Distance(start, bike.transform.position) > 5f);
        Assert.True(Game.Logged("The Cruiser's headlights were not found"));
        // Breaking still completes without the Cruiser's parts: after four seconds IsBroken holds
        // and no errors were raised.
        bike.BreakOnServer(true);
        Frames.RunSeconds(4f);
        Assert.True(bike.IsBroken);
        Assert.Empty(Frames.Errors);
    }
}
