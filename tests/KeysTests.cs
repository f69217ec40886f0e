// Motorbike and golf cart keys: throw to summon, keys fly back, put away.
using GameNetcodeStuff;
using LethalBikesAndCarts;
using UnityEngine;
using Xunit;

/// <summary>
/// Drives the vehicle keys through whole throws on a started round. Each test holds keys spawned
/// from their prefab, sets the look pitch on the camera container, clicks, then runs frames so the
/// arc, the landing, the summon or store animation and the keys' return all play out. Vehicles are
/// found in the scene afterwards, so a throw that spawns nothing reads as null. Each refusal case
/// starts a fresh round and reads the last HUD tip, and each test checks that no frame raised an
/// error.
/// </summary>
public class KeysTests
{
    // The keys in hand, looking `pitch` degrees down (12.9 aims at the ground 7 m ahead).
    static VehicleKeysItem Keys(PlayerControllerB player, string name = "Motorbike keys", float pitch = 12.9f)
    {
        // Hold runs frames until the keys are in hand, so the pitch is set afterwards and affects
        // only the coming throw.
        var keys = Game.Hold<VehicleKeysItem>(player, name);
        player.cameraContainerTransform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
        return keys;
    }

    /// <summary>
    /// Finds any vehicle left in the scene: null once a store finishes, or when a throw was
    /// refused.
    /// </summary>
    static RideVehicle Out => Object.FindObjectOfType<RideVehicle>();

    static void Near(Vector3 expected, Vector3 actual, float within = 0.2f) =>
        Assert.True(Vector3.Distance(expected, actual) < within, $"{actual} not near {expected}");

    /// <summary>
    /// Drops the height so spots compare on the ground plane whatever the vehicle's pivot height.
    /// </summary>
    static Vector3 Flat(Transform t) => new Vector3(t.position.x, 0f, t.position.z);

    // A scenery box on the default layer.
    static void Box(Vector3 center, Vector3 size, float tilt = 0f)
    {
        var go = new GameObject("Obstacle");
        go.transform.SetPositionAndRotation(center, Quaternion.Euler(tilt, 0f, 0f));
        go.AddComponent<BoxCollider>().size = size;
    }

    // Click, let the keys land and (if summoned) the vehicle appear and the keys come back.
    static RideVehicle Throw(VehicleKeysItem keys)
    {
        keys.ItemActivate(true, true);
        // Three seconds covers the flight, the summon animation and the keys' return, which the
        // first test times at about 0.8 s plus a further 1.8 s.
        Frames.RunSeconds(3f);
        return Out;
    }

    [Fact]
    public void ClickThrowsKeysSummonsMotorbikeAtAimAndKeysFlyBack()
    {
        var player = Game.Start();
        // Turning the player 90 degrees makes forward +x, so the 7 m aim spot becomes (7, 0, 0)
        // and the bike should face Vector3.right.
        player.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        var keys = Keys(player);
        Assert.Contains("Throw to summon motorbike : [RMB]", Game.ControlTips);

        keys.ItemActivate(true, true);
        // Activating lets go of the keys at once, so they are airborne before any vehicle exists.
        Assert.Null(player.currentlyHeldObjectServer);
        Frames.RunSeconds(0.3f);
        Assert.True(keys.transform.position.y > 1f, "the keys fly on an arc");
        Assert.Null(Out);
        Frames.RunSeconds(0.5f);

        var bike = Out;
        Assert.Equal(RideKind.Motorbike, bike.kind);
        Near(new Vector3(7f, 0f, 0f), Flat(bike.transform));
        Near(Vector3.right, bike.transform.forward, 0.05f);
        Assert.True(bike.IsBusy, "summon animation plays");
        Assert.False(keys.isHeld);

        Frames.RunSeconds(1.8f);
        Assert.Same(keys, player.currentlyHeldObjectServer);
        Assert.Contains("Put away motorbike : [RMB]", Game.ControlTips);
        Assert.False(bike.IsBusy);
        Assert.Empty(Frames.Errors);
    }

    [Fact]
    public void SecondClickPutsGolfCartAwayKeepingHealthAndChains()
    {
        var player = Game.Start();
        var keys = Keys(player, "Golf cart keys");
        var cart = Throw(keys);
        Assert.Equal(RideKind.GolfCart, cart.kind);
        // Health 7 and chains are set here so the next summon can show they survived being put
        // away.
        cart.SetHealthOnServer(7);
        cart.SetChainsClientRpc(true);

        keys.ItemActivate(true, true);
        Frames.Run(1);
        Assert.True(cart.IsBusy, "store animation plays");
        Frames.RunSeconds(1f);
        Assert.Null(Out);
        // Unity's == reports a destroyed object as null even though this reference is kept.
        Assert.True(cart == null, "despawned");
        Assert.Contains("Throw to summon golf cart : [RMB]", Game.ControlTips);

        cart = Throw(keys);
        Assert.Equal(7, cart.Health);
        Assert.True(cart.HasChains);
        Assert.Empty(Frames.Errors);
    }

    [Fact]
    public void AimedSpotAndReturnRules()
    {
        // Level look, nothing within 15 m: 6 m ahead.
        var player = Game.Start();
        // With a pitch of 0 the look ray never meets the ground, so the spot falls back to 6 m
        // straight ahead.
        Near(new Vector3(0f, 0f, 6f), Flat(Throw(Keys(player, pitch: 0f)).transform));

        // Aimed at 7 m with a wall at 7.5 m: stepped back until the bike fits (its half length is 1.1 m).
        player = Game.Start();
        // The box spans z 7.5 to 8.5, so the aimed 7 m leaves 0.5 m before its face, less than the
        // bike's half length; the expected 6 m leaves 1.5 m.
        Box(new Vector3(0f, 2f, 8f), new Vector3(10f, 4f, 1f));
        Near(new Vector3(0f, 0f, 6f), Flat(Throw(Keys(player)).transform));

        // The thrower dies before the bike appears: the keys hop onto the floor behind it.
        player = Game.Start();
        var keys = Keys(player);
        keys.ItemActivate(true, true);
        player.KillPlayer(Vector3.zero);
        Frames.RunSeconds(2.5f);
        Assert.False(keys.isHeld);
        // 7 − 2.2 = 4.8 m, a full bike length (twice the 1.1 m half length) short of the aimed 7
        // m, within 0.3 m.
        Near(new Vector3(0f, 0f, 7f - 2.2f), Flat(keys.transform), 0.3f);
        Assert.True(keys.grabbable);
        Assert.Empty(Frames.Errors);
    }

    [Fact]
    public void RefusalsShowTheirTipAndSpawnNothing()
    {
        void Refused(string tip, System.Action<PlayerControllerB> setUp, float pitch = 12.9f)
        {
            var player = Game.Start();
            var keys = Keys(player, pitch: pitch);
            setUp(player);
            // No vehicle appears, so Throw returns null and the keys stay in the player's hand.
            Assert.Null(Throw(keys));
            Assert.Equal(tip, Game.LastTip);
            Assert.Same(keys, player.currentlyHeldObjectServer);
            Assert.Empty(Frames.Errors);
        }
        Refused("The ship has to be landed.", _ => StartOfRound.Instance.shipHasLanded = false);
        Refused("The ship has to be landed.", _ => StartOfRound.Instance.shipIsLeaving = true);
        Refused("Can't summon it inside the facility.", p => p.isInsideFactory = true);
        Refused("Get out of the ship first.", p => p.isInElevator = true);
        // Puts the aimed spot 7 m beyond z 199, where the tip says there is no ground.
        Refused("There is no ground there.", p => p.transform.position = new Vector3(0f, 0f, 199f));
        // A slab tilted 40 degrees lies across the level look ray about 6 m out, so the surface it
        // hits is too steep.
        Refused("Too steep there.", _ => Box(new Vector3(0f, 2.83f, 6.15f), new Vector3(10f, 1f, 10f), -40f), 0f);
        // A 3 m tall wall 2 m ahead stops the level throw before it reaches any ground.
        Refused("Can't throw it there.", _ => Box(new Vector3(0f, 1.5f, 2f), new Vector3(4f, 3f, 0.2f)), 0f);
        // A thin upright board 0.4 m to the side runs from z 2 to z 10, past the aimed 7 m spot,
        // so the bike's footprint does not fit there.
        Refused("No room there. Find an open spot.", _ => Box(new Vector3(0.4f, 1f, 6f), new Vector3(0.2f, 2f, 8f)));

        // Putting away: too far, or ridden.
        var player = Game.Start();
        var keys = Keys(player);
        var bike = Throw(keys);
        // The bike stands at z 7, so standing at z −8 puts it 15 m away, the figure the tip
        // reports.
        player.transform.position = new Vector3(0f, 0f, -8f);
        keys.ItemActivate(true, true);
        Assert.Equal("Your motorbike is 15 m away. Get closer to put it away.", Game.LastTip);
        player.transform.position = Vector3.zero;
        // Seats the player directly as driver; putting away must then refuse and leave the same
        // bike in the scene.
        bike.driverTrigger.Interact(player.thisPlayerBody);
        Frames.Run(2);
        keys.ItemActivate(true, true);
        Frames.RunSeconds(1f);
        Assert.Equal("Can't put it away while someone is riding it.", Game.LastTip);
        Assert.Same(bike, Out);
        Assert.Empty(Frames.Errors);
    }

    [Fact]
    public void SaveDataPacksChainsPaintWreckAndUniqueLinkCode()
    {
        var player = Game.Start();
        var keys = Keys(player);
        keys.hasChains = true;
        keys.paint = 3;
        keys.linkCode = 5;
        // The packed value for chains, paint 3 and link code 5; the loads below unpack it.
        Assert.Equal(40967, keys.GetItemDataToSave());
        var other = Keys(player);
        // OR-ing in 4096 adds the wrecked flag beside the other fields; reloading 40967 alone
        // clears wrecked again.
        other.LoadItemSaveData(40967 | 4096);
        Assert.True(other.hasChains && other.wrecked);
        Assert.Equal((3, 5), (other.paint, other.linkCode));
        other.LoadItemSaveData(40967);
        Assert.False(other.wrecked);

        // A fresh set never takes a code that live keys hold, even when the dice say so.
        Random.InitState(1);
        int drawn = Random.Range(1, 0x10000);
        // Reseeding replays the same sequence, so a draw made the same way would give `drawn`
        // again, the code the first keys now hold.
        Random.InitState(1);
        keys.linkCode = drawn;
        // With its code zeroed, EnsureLinkCode must return a new one that differs from `drawn` and
        // lies within 1 to 0xFFFF.
        other.linkCode = 0;
        Assert.NotEqual(drawn, other.EnsureLinkCode());
        Assert.InRange(other.linkCode, 1, 0xFFFF);
    }
}
