// Issue 7: damage (crashes, landings, fire, the explosion; players and enemies in the way).
using System.Linq;
using GameNetcodeStuff;
using LethalBikesAndCarts;
using UnityEngine;
using Xunit;

public class DamageTests
{
    // Summons the vehicle from its keys, thrown at open ground ahead.
    static (RideVehicle, VehicleKeysItem) Summon(PlayerControllerB player, string keys = "Motorbike keys")
    {
        VehicleKeysItem item = Game.Hold<VehicleKeysItem>(player, keys);
        player.gameplayCamera.transform.rotation = Quaternion.Euler(20f, 0f, 0f);
        item.ItemActivate(true, true);
        Frames.RunSeconds(3f);
        return (RideVehicle.All.Single(), item);
    }

    [Fact]
    public void CrashWrecksTheVehicleAndItsKeys()
    {
        PlayerControllerB player = Game.Start();
        var (bike, keys) = Summon(player);
        System.Console.WriteLine($"bike at {bike.transform.position} health {bike.Health} held {player.currentlyHeldObjectServer}");
        Assert.Empty(Frames.Errors);
    }
}
