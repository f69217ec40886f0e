// Damage (crashes, landings, fire, the explosion; players and enemies in the way).
using System.Linq;
using GameNetcodeStuff;
using LethalBikesAndCarts;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// All six tests start a fresh game with Game.Start and end by asserting Frames.Errors is empty, so
/// anything logged as an error during the simulated frames fails the test.
/// </summary>
public class DamageTests
{
    // Summons the vehicle from its keys, thrown at open ground ahead.
    static (RideVehicle, VehicleKeysItem) Summon(PlayerControllerB player, string keys = "Motorbike keys")
    {
        // The same keys item is returned so a test can click it later, to put the vehicle away or
        // to read what wrecked keys say.
        VehicleKeysItem item = Game.Hold<VehicleKeysItem>(player, keys);
        return (Game.Summon(item), item);
    }

    // Lifts the vehicle just off the ground, upright, and sends it along at this speed.
    static void Launch(RideVehicle vehicle, float speed)
    {
        // The identity rotation makes transform.forward world +Z, which the later checks of
        // body.velocity.z against the launch speed rely on.
        vehicle.transform.SetPositionAndRotation(vehicle.transform.position + Vector3.up * 0.6f, Quaternion.identity);
        // Spin left over from an earlier crash or landing in the same test would otherwise carry
        // into this run.
        vehicle.body.angularVelocity = Vector3.zero;
        vehicle.body.velocity = vehicle.transform.forward * speed;
    }

    // Runs it into a wall 3 m ahead at this speed; the health left.
    static int Crash(RideVehicle vehicle, float speed)
    {
        // The wall is 2 m deep and centred 4 m ahead, so its near face is 3 m ahead. Its rotation
        // is copied so the vehicle meets it square on.
        var wall = new GameObject("Wall") { layer = 8 }.AddComponent<BoxCollider>();
        wall.size = new Vector3(20f, 6f, 2f);
        wall.transform.position = vehicle.transform.position + vehicle.transform.forward * 4f;
        wall.transform.rotation = vehicle.transform.rotation;
        Launch(vehicle, speed);
        // The wall is destroyed after each run, so each Crash call in a test builds its own and
        // none is left in the way.
        Frames.RunSeconds(1f);
        Object.Destroy(wall.gameObject);
        return vehicle.Health;
    }

    /// <summary>
    /// Any playing particle system under the vehicle counts as fire.
    /// </summary>
    static bool Burning(RideVehicle vehicle) => vehicle.GetComponentsInChildren<ParticleSystem>().Any(fire => fire.isPlaying);

    [Fact]
    public void CrashWrecksTheVehicleAndItsKeys()
    {
        PlayerControllerB player = Game.Start();
        var (bike, keys) = Summon(player);
        bike.driverTrigger.Interact(player.thisPlayerBody);
        Frames.Run(2);
        Assert.True(bike.HasDriver);
        // At 35 m/s all health is lost, and the same hit wrecks the vehicle and throws the driver
        // off.
        Assert.Equal(0, Crash(bike, 35f));
        Assert.True(bike.IsBroken);
        Assert.False(bike.HasDriver);
        Assert.False(player.inVehicleAnimation);
        Assert.Contains(HUDManager.Instance.Tips, tip => tip.Body == "It's on fire and about to blow up!" && tip.IsWarning);
        Assert.True(Burning(bike));
        Assert.Contains("ENGINE FAILURE", bike.GetComponentInChildren<TextMeshProUGUI>(true).text);
        // No blast happens at the moment of the crash. 2.5 s later exactly one has gone off,
        // within 3 m of the wreck.
        Assert.Empty(Landmine.Explosions);
        Frames.RunSeconds(2.5f);
        Assert.True(Vector3.Distance(bike.transform.position, Landmine.Explosions.Single().Position) < 3f);
        Assert.All(bike.bodyRenderer.sharedMaterials, slot => Assert.Same(Paints.Burnt(), slot));
        // The keys stay in hand after the wreck, and clicking them only gives the blew-up message.
        keys.ItemActivate(true, true);
        Assert.Equal("Your motorbike blew up. These keys don't start anything any more.", Game.LastTip);
        Frames.RunSeconds(3f);
        // Three seconds on, the wreck is still the only vehicle and is not put away.
        Assert.Single(RideVehicle.All);
        Assert.Same(keys, player.currentlyHeldObjectServer);
        Assert.Empty(Frames.Errors);
    }

    [Fact]
    public void WallHitsTakeHealthBySpeedAndAQuarterLeftBurnsEvenAfterPuttingAway()
    {
        PlayerControllerB player = Game.Start();
        var (bike, keys) = Summon(player);
        // The bike starts at 12, so 6 m/s costs nothing, each 20 m/s hit costs 4 (12 to 8 to 4),
        // and 10 m/s costs 1 (4 to 3).
        Assert.Equal(12, Crash(bike, 6f));
        Assert.Equal(8, Crash(bike, 20f));
        Assert.False(Burning(bike));
        Assert.Equal(4, Crash(bike, 20f));
        Assert.False(Burning(bike));
        Assert.Equal(3, Crash(bike, 10f));
        // Fire starts at 3 of 12, a quarter, but not at 4, and a burning vehicle is still not
        // broken.
        Assert.True(Burning(bike));
        Assert.False(bike.IsBroken);

        // Put away and summoned again, it comes back as it was.
        player.TeleportPlayer(bike.transform.position - Vector3.forward * 3f);
        // The first click puts the bike away, leaving RideVehicle.All empty. The second throws it
        // out again with its health and its fire kept.
        keys.ItemActivate(true, true);
        Frames.RunSeconds(2f);
        Assert.Empty(RideVehicle.All);
        keys.ItemActivate(true, true);
        Frames.RunSeconds(3f);
        bike = RideVehicle.All.Single();
        Assert.Equal(3, bike.Health);
        Assert.True(Burning(bike));
        Assert.Empty(Frames.Errors);
    }

    [Fact]
    public void LandingsTakeDamageByDownwardSpeedBeyondEight()
    {
        PlayerControllerB player = Game.Start();
        var (bike, _) = Summon(player);
        // Health carries over between drops: 10 m costs nothing, 30 m costs 2 and 50 m costs 4.
        foreach (var (height, health) in new[] { (10f, 12), (30f, 10), (50f, 6) })
        {
            bike.transform.SetPositionAndRotation(new Vector3(0f, height, 8f), Quaternion.identity);
            bike.body.velocity = bike.body.angularVelocity = Vector3.zero;
            // sqrt(height / 4.9) is the fall time under 9.8 m/s² of gravity (about 1.4 s from 10 m
            // and 3.2 s from 50 m), plus a second to land and settle.
            Frames.RunSeconds(Mathf.Sqrt(height / 4.9f) + 1f);
            Assert.Equal(health, bike.Health);
        }
        Assert.Empty(Frames.Errors);
    }

    [Fact]
    public void RunningIntoAPlayerHurtsBySpeedAndKnocksThemAside()
    {
        PlayerControllerB player = Game.Start();
        var (bike, _) = Summon(player);
        // (speed, where the player stands from the vehicle, health left)
        foreach (var (speed, x, z, health) in new[] { (4f, 0.1f, 2f, 100), (12f, 0.88f, 0f, 100), (8f, 0.1f, 2.5f, 60), (20f, 0f, 3f, 0) })
        {
            // The knock-back is cleared so the checks below see only this hit.
            player.externalForceAutoFade = Vector3.zero;
            player.TeleportPlayer(bike.transform.position + new Vector3(x, 0f, z));
            Launch(bike, speed);
            Frames.Run(3);
            Assert.Equal(health, player.health);
            // The fatal case skips the knock checks; after the loop, death by crushing is checked
            // instead.
            if (health == 0) break;
            // Every surviving case is pushed along +X, even a player straight ahead.
            Assert.True(player.externalForceAutoFade.x > 3f);
            // Ahead it is thrown up and slows the vehicle; beside the path only shoved.
            Assert.Equal(z > 0f, player.externalForceAutoFade.y > 3f);
            Assert.Equal(z > 0f, bike.body.velocity.z < speed * 0.9f);
            Frames.RunSeconds(1f);
        }
        Assert.True(player.isPlayerDead);
        Assert.Equal(CauseOfDeath.Crushing, player.causeOfDeath);
        Assert.Empty(Frames.Errors);
    }

    [Fact]
    public void EnemiesAheadTakeTheHitBySizeAndTheGhostGirlNever()
    {
        PlayerControllerB player = Game.Start();
        var (bike, _) = Summon(player);
        // (size, ghost girl, speed, hit forces taken, vehicle goes on, its health after)
        foreach (var (size, girl, speed, hits, goesOn, health) in new[] { (EnemySize.Tiny, false, 10f, "3", true, 12),
            (EnemySize.Medium, false, 10f, "1", false, 10), (EnemySize.Giant, false, 6f, "1", false, 10), (EnemySize.Medium, true, 10f, "", true, 10) })
        {
            Vector3 at = bike.transform.position + bike.transform.forward * 2.5f;
            EnemyAI enemy = girl ? StandInGame.SpawnEnemy<DressGirlAI>(size, at) : StandInGame.SpawnEnemy<EnemyAI>(size, at);
            Launch(bike, speed);
            Frames.Run(4);
            // Forces are joined with commas, so an empty string means the ghost girl took no hit
            // at all.
            Assert.Equal(hits, string.Join(",", enemy.Hits.Select(hit => hit.Force)));
            // Going on means still above 85% of the launch speed along +Z.
            Assert.Equal(goesOn, bike.body.velocity.z > speed * 0.85f);
            Assert.Equal(health, bike.Health);
            Object.Destroy(enemy.gameObject);
            Frames.RunSeconds(1f);
        }
        Assert.Empty(Frames.Errors);
    }

    [Fact]
    public void DrivenIntoAnEmptyCartTheBikeTakesTheHeavierShare()
    {
        PlayerControllerB player = Game.Start();
        // The cart comes out first, and the player moves 8 m along X so that the bike is thrown
        // out away from it.
        var (cart, _) = Summon(player, "Golf cart keys");
        player.TeleportPlayer(new Vector3(8f, 0f, 0f));
        var (bike, _) = Summon(player);
        bike.driverTrigger.Interact(player.thisPlayerBody);
        Frames.Run(2);
        // Placed 4 m behind the cart along -Z, the bike is then sent along +Z at 20 m/s.
        bike.transform.position = cart.transform.position - Vector3.forward * 4f;
        Launch(bike, 20f);
        Frames.Run(10);
        // 20 m/s: the bike takes DamageFor(20 * 1.5 * 300/450) = 4, the cart DamageFor(10) = 1 and a push.
        Assert.Equal(8, bike.Health);
        Assert.Equal(15, cart.Health);
        // The cart, empty, is pushed forward faster than 5 m/s.
        Assert.True(cart.body.velocity.z > 5f);
        Assert.Empty(Frames.Errors);
    }
}
