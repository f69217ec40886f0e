// The remote detonator: link, arm, stop, explode; its refusals and save data.
using System.Linq;
using GameNetcodeStuff;
using LethalBikesAndCarts;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test ends by asserting that Frames.Errors is empty.
/// </summary>
public class DetonatorTests
{
    // The motorbike summoned from its keys (thrown a little down at open ground), then the detonator in hand.
    static (PlayerControllerB, VehicleKeysItem, RideVehicle, DetonatorItem) Setup()
    {
        PlayerControllerB player = Game.Start();
        var keys = Game.Hold<VehicleKeysItem>(player, "Motorbike keys");
        RideVehicle bike = Game.Summon(keys);
        Assert.NotNull(bike);
        Assert.Same(keys, player.currentlyHeldObjectServer);
        var remote = Game.Hold<DetonatorItem>(player, "Remote detonator");
        // Taking the detonator puts the keys in a pocket.
        Assert.True(keys.isPocketed);
        // Standing 1.5 m behind the bike puts the player next to it, which linking requires.
        player.transform.position = bike.transform.position - bike.transform.forward * 1.5f;
        return (player, keys, bike, remote);
    }

    /// <summary>
    /// Inactive text is searched too. The match is by the text's own name or its parent's, and the
    /// result is null when nothing matches.
    /// </summary>
    static string Shown(Component under, string name) => under.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(t => t.transform.parent.name == name || t.name == name)?.text;

    [Fact]
    public void LinkArmAndExplode()
    {
        var (player, keys, bike, remote) = Setup();
        // A right click links the detonator to the vehicle the player stands next to.
        remote.ItemInteractLeftRight(false);
        Assert.Equal("Linked to this motorbike. Left click, from anywhere, to blow it up.", Game.LastTip);
        Assert.Contains("Linked to: Motorbike", Game.ControlTips);
        // The code fits 16 bits, which leaves the bits above it free for the vehicle kind in the
        // save data.
        Assert.InRange(remote.linkCode, 1, 65535);
        Assert.Equal(keys.linkCode, remote.linkCode);

        // The rider is warned; the screen and the dashboard count down with a beep each second.
        bike.driverTrigger.Interact(player.thisPlayerBody);
        Frames.Run(2);
        AudioSource sound = bike.audioSource;
        // Beeps already played are counted first, so only those after arming are checked.
        int beeps = sound.OneShots.Count;
        remote.ItemActivate(true, true);
        Assert.Contains(HUDManager.Instance.Tips, t => t.Body == "Self-destruct in 5 seconds! Click again to stop it." && t.IsWarning);
        Assert.Contains(HUDManager.Instance.Tips, t => t.Body.StartsWith("Someone set off the self-destruct: 5 seconds."));
        Frames.RunSeconds(1.1f);
        Assert.Contains("SELF-DESTRUCT IN 4", Shown(HUDManager.Instance.controlTipLines[0].transform.parent, "LethalBikesAndCartsDashboard"));
        Assert.Matches("SELF-DESTRUCT\\n.*4<", Shown(bike, "LethalBikesAndCartsScreen"));
        // After 4.9 s in all there is still no wreck, with five warning beeps heard. At 5.1 s
        // exactly one explosion has happened and the keys are marked wrecked.
        Frames.RunSeconds(3.8f);
        Assert.False(bike.IsBroken);
        Assert.Equal(5, sound.OneShots.Skip(beeps).Count(c => c == HUDManager.Instance.warningSFX[0]));
        int blasts = Landmine.Explosions.Count;
        Frames.RunSeconds(0.2f);
        Assert.True(bike.IsBroken);
        Assert.Equal(blasts + 1, Landmine.Explosions.Count);
        Assert.True(keys.wrecked);
        Assert.Empty(Frames.Errors);
    }

    [Fact]
    public void ClicksStopRearmAndAWreckRefuses()
    {
        var (player, keys, bike, remote) = Setup();
        remote.ItemInteractLeftRight(false);
        remote.ItemActivate(true, true);
        Frames.RunSeconds(0.2f);
        // The countdown is not restarted by this click.
        remote.ItemActivate(true, true);   // within half a second: counts once
        Assert.Equal("Self-destruct in 5 seconds! Click again to stop it.", Game.LastTip);
        Frames.RunSeconds(0.8f);
        // One second after arming, this click stops it, and six quiet seconds confirm that nothing
        // goes off.
        remote.ItemActivate(true, true);
        Assert.Equal("Self-destruct stopped.", Game.LastTip);
        Frames.RunSeconds(6f);
        Assert.False(bike.IsBroken);

        remote.ItemActivate(true, true);
        player.transform.position += Vector3.back * 12f;   // out of the blast
        // Eight seconds covers the five-second countdown.
        Frames.RunSeconds(8f);
        Assert.True(bike.IsBroken && keys.wrecked);
        Assert.False(player.isPlayerDead);
        player.transform.position = bike.transform.position - bike.transform.forward * 1.5f;
        // Linking refuses a wreck, and clicking a detonator linked to one says nothing is left.
        remote.ItemInteractLeftRight(false);
        Assert.Equal("That one is already a wreck.", Game.LastTip);
        remote.ItemActivate(true, true);
        Assert.Equal("Nothing left to blow up.", Game.LastTip);

        keys.NetworkObject.Despawn();
        // The keys are despawned, and after 0.6 s the detonator reports no signal.
        Frames.RunSeconds(0.6f);
        remote.ItemActivate(true, true);
        Assert.Equal("No signal. That vehicle's keys are gone.", Game.LastTip);
        Assert.Empty(Frames.Errors);
    }

    [Fact]
    public void UnlinkedAndNotOutRefuseAndTheLinkIsSaved()
    {
        PlayerControllerB player = Game.Start();
        var keys = Game.Hold<VehicleKeysItem>(player, "Golf cart keys");
        var remote = Game.Hold<DetonatorItem>(player, "Remote detonator");
        remote.ItemInteractLeftRight(false);
        Assert.Equal("Stand next to a motorbike or golf cart to link the detonator to it.", Game.LastTip);
        remote.ItemActivate(true, true);
        Assert.StartsWith("Not linked to anything.", Game.LastTip);

        // A detonator saved when linked to these keys' golf cart, loaded with the cart put away.
        int saved = keys.EnsureLinkCode() | (2 << 16);
        remote.LoadItemSaveData(saved);
        // The loaded value is saved back unchanged.
        Assert.Equal(saved, remote.GetItemDataToSave());
        Frames.RunSeconds(0.6f);
        remote.ItemActivate(true, true);
        // The link survives the load, but the cart is not out, so the click refuses.
        Assert.Equal("Your golf cart is not out. Throw its keys first.", Game.LastTip);
        remote.SetControlTipsForItem();
        Assert.Contains("Linked to: Golf cart", Game.ControlTips);

        remote.LoadItemSaveData(2 << 16);   // no code: not linked, whatever the kind bits say
        Assert.Equal(0, remote.GetItemDataToSave());
        Assert.Empty(Frames.Errors);
    }
}
