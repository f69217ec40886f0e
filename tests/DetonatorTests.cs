// Issue 8: the remote detonator: link, arm, stop, explode; its refusals and save data.
using System.Linq;
using GameNetcodeStuff;
using LethalBikesAndCarts;
using TMPro;
using UnityEngine;
using Xunit;

public class DetonatorTests
{
    // The motorbike summoned from its keys (thrown a little down at open ground), then the detonator in hand.
    static (PlayerControllerB, VehicleKeysItem, RideVehicle, DetonatorItem) Setup()
    {
        PlayerControllerB player = Game.Start();
        var keys = Game.Hold<VehicleKeysItem>(player, "Motorbike keys");
        player.gameplayCamera.transform.localRotation = Quaternion.Euler(25f, 0f, 0f);
        keys.ItemActivate(true, true);
        Frames.RunSeconds(3f);
        RideVehicle bike = Object.FindObjectOfType<RideVehicle>();
        Assert.NotNull(bike);
        Assert.Same(keys, player.currentlyHeldObjectServer);
        var remote = Game.Hold<DetonatorItem>(player, "Remote detonator");
        Assert.True(keys.isPocketed);
        player.transform.position = bike.transform.position - bike.transform.forward * 1.5f;
        return (player, keys, bike, remote);
    }

    static string Shown(Component under, string name) => under.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(t => t.transform.parent.name == name || t.name == name)?.text;

    [Fact]
    public void LinkArmAndExplode()
    {
        var (player, keys, bike, remote) = Setup();
        remote.ItemInteractLeftRight(false);
        Assert.Equal("Linked to this motorbike. Left click, from anywhere, to blow it up.", Game.LastTip);
        Assert.Contains("Linked to: Motorbike", Game.ControlTips);
        Assert.InRange(remote.linkCode, 1, 65535);
        Assert.Equal(keys.linkCode, remote.linkCode);

        // The rider is warned; the screen and the dashboard count down with a beep each second.
        bike.driverTrigger.Interact(player.thisPlayerBody);
        Frames.Run(2);
        AudioSource sound = bike.audioSource;
        int beeps = sound.OneShots.Count;
        remote.ItemActivate(true, true);
        Assert.Contains(HUDManager.Instance.Tips, t => t.Body == "Self-destruct in 5 seconds! Click again to stop it." && t.IsWarning);
        Assert.Contains(HUDManager.Instance.Tips, t => t.Body.StartsWith("Someone set off the self-destruct: 5 seconds."));
        Frames.RunSeconds(1.1f);
        Assert.Contains("SELF-DESTRUCT IN 4", Shown(HUDManager.Instance.controlTipLines[0].transform.parent, "LethalBikesAndCartsDashboard"));
        Assert.Matches("SELF-DESTRUCT\\n.*4<", Shown(bike, "LethalBikesAndCartsScreen"));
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
}
