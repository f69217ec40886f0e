// Driving: take a seat, throttle, brake, steer, gears, lights, horn, dashboard and screen, get off.
using System.Reflection;
using GameNetcodeStuff;
using LethalBikesAndCarts;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class DrivingTests
{
    /// <summary>
    /// The key is held for exactly one frame. The release takes effect on the next frame the caller
    /// runs.
    /// </summary>
    private static void Tap(Key key) { Keyboard.current.Press(key); Frames.Run(1); Keyboard.current.Release(key); }

    /// <summary>
    /// Speed along the vehicle's heading, converted from m/s to km/h by 3.6. It is negative when
    /// reversing.
    /// </summary>
    private static float Kmh(RideVehicle v) => Vector3.Dot(v.body.velocity, v.transform.forward) * 3.6f;

    private static string Screen(RideVehicle v) => v.screenAnchor.Find("LethalBikesAndCartsScreen/Text").GetComponent<TextMeshProUGUI>().text;

    /// <summary>
    /// The dashboard hangs under the parent of the last control tip line.
    /// </summary>
    private static TextMeshProUGUI DashboardLine() =>
        HUDManager.Instance.controlTipLines[^1].transform.parent.Find("LethalBikesAndCartsDashboard").GetComponent<TextMeshProUGUI>();

    // A server RPC as another player's client sends it.
    private static void ServerRpc(RideVehicle v, string name, params object[] args) =>
        typeof(RideVehicle).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(v, args);

    [Fact]
    public void DriveTheMotorbikeFromSittingDownToGettingOff()
    {
        PlayerControllerB player = Game.Start();
        RideVehicle bike = Game.Summon(Game.Hold<VehicleKeysItem>(player, "Motorbike keys"));
        Assert.InRange(bike.transform.position.y, -0.05f, 0.05f);
        // A parked vehicle rests on the ground and its body stays kinematic until someone drives
        // it.
        Assert.True(bike.body.isKinematic);   // parked
        bike.driverTrigger.Interact(player.thisPlayerBody);
        Frames.Run(2);
        Assert.True(player.inVehicleAnimation);
        Assert.Equal(1, player.playerBodyAnimator.GetInteger("SA_CarAnim"));
        Assert.Contains("Throttle / reverse : [W] / [S]", Game.ControlTips);
        string dash = DashboardLine().text;
        Assert.Contains("Gear up / down : [Up] / [Down]", dash);
        Assert.Contains("Low / high beams : [Left] / [Right]", dash);
        Assert.Contains("Horn : [H]", dash);

        Game.Action("Move").Hold(new Vector2(0f, 1f));
        Frames.RunSeconds(2f);
        // Two seconds of full throttle reach the first gear's top speed of about 40 km/h.
        Assert.InRange(Kmh(bike), 38f, 40.5f);
        Assert.Contains("40</size>", Screen(bike));
        Assert.Contains("GEAR 1/3", Screen(bike));
        Assert.Contains("LIGHTS <color=#4d7a5c>OFF", Screen(bike));
        // One tap shifts up a gear, and two more seconds reach about 80 km/h while the bike stays
        // on the ground.
        Tap(Key.UpArrow);
        Frames.RunSeconds(2f);
        Assert.InRange(Kmh(bike), 78f, 80.5f);
        Assert.Contains("GEAR 2/3", Screen(bike));
        Assert.InRange(bike.transform.position.y, -0.05f, 0.05f);

        Game.Action("Move").Hold(new Vector2(1f, 1f));
        Frames.RunSeconds(1f);
        // One second of throttle and right steering turns the heading 30 to 120 degrees.
        Assert.InRange(bike.transform.eulerAngles.y, 30f, 120f);
        Assert.InRange(bike.model.localEulerAngles.z, 335f, 345f);   // leans 20 degrees into the right turn

        Game.Action("Move").Release();
        // Sprint is the brake and stops the bike within half a km/h.
        Game.Action("Sprint").Hold();
        Frames.RunSeconds(2f);
        Assert.InRange(Kmh(bike), -0.5f, 0.5f);
        Game.Action("Sprint").Release();

        Tap(Key.LeftArrow);
        Frames.RunSeconds(0.2f);
        Light[] beams = bike.GetComponentsInChildren<Light>(true);
        Assert.Contains(beams, l => l.enabled && l.transform.parent.name == "LowBeams");
        // The lamp's second material slot switches to the lit material.
        Assert.Equal("HeadlightsOn", bike.headlightLamps[0].sharedMaterials[1].name);
        Assert.EndsWith("LIGHTS LOW", Screen(bike));
        Tap(Key.RightArrow);
        Frames.RunSeconds(0.2f);
        // High beams turn the low beams off: only the lights under HighBeams stay on.
        Assert.All(beams, l => Assert.Equal(l.transform.parent.name == "HighBeams", l.enabled));
        Assert.Contains("HIGH", Screen(bike));

        int noises = RoundManager.Instance.Noises.Count;
        // Held for three seconds, the horn plays at pitch 1.3 and makes two noises.
        Keyboard.current.Press(Key.H);
        Frames.RunSeconds(3f);
        AudioSource horn = bike.transform.Find("Horn").GetComponent<AudioSource>();
        Assert.True(horn.isPlaying);
        Assert.Equal(1.3f, horn.pitch);
        Assert.Equal(2, RoundManager.Instance.Noises.Count - noises);
        Keyboard.current.Release(Key.H);
        Frames.RunSeconds(0.5f);
        Assert.False(horn.isPlaying);

        Game.Action("Jump").Hold();
        Frames.Run(2);
        Assert.False(player.inVehicleAnimation);
        // Getting off sets the player on the first exit point, 5 cm up.
        Assert.True(Vector3.Distance(bike.exitPoints[0].position + Vector3.up * 0.05f, player.transform.position) < 0.03f);
        Assert.False(bike.HasDriver);
        // The dashboard line is hidden again, and the seat trigger can be used again.
        Assert.False(DashboardLine().gameObject.activeSelf);
        Assert.Contains(Game.ControlTips, t => t.Contains("Put away motorbike"));
        Assert.True(bike.driverTrigger.interactable);
        Assert.Empty(Frames.Errors);
    }

    [Fact]
    public void GearsFollowTheConfigAndSBrakesThenReverses()
    {
        // The config sets the top speeds of the three gears to 20, 30 and 40 km/h.
        PlayerControllerB player = Game.Start("[Motorbike]\nTop speed per gear in kmh = 20,30,40\n");
        RideVehicle bike = Game.Summon(Game.Hold<VehicleKeysItem>(player, "Motorbike keys"));
        bike.driverTrigger.Interact(player.thisPlayerBody);
        Game.Action("Move").Hold(new Vector2(0f, 1f));
        Frames.RunSeconds(1.5f);
        Assert.InRange(Kmh(bike), 19f, 20.5f);
        Tap(Key.UpArrow);
        Frames.RunSeconds(1.5f);
        Assert.InRange(Kmh(bike), 29f, 30.5f);
        Tap(Key.DownArrow);
        Frames.RunSeconds(1.5f);
        // Shifting down brings it back to about 20 km/h.
        Assert.InRange(Kmh(bike), 19f, 21f);
        Assert.Contains("GEAR 1/3", Screen(bike));

        Game.Action("Move").Hold(new Vector2(0f, -1f));
        Frames.RunSeconds(0.3f);
        // Holding S first brakes to under 12 km/h within 0.3 s, and after 1.5 s more it reverses
        // at about 14 km/h.
        Assert.InRange(Kmh(bike), 0f, 12f);   // braking first
        Frames.RunSeconds(1.5f);
        Assert.InRange(Kmh(bike), -15f, -13f);   // then slowly backwards

        // Shift + W + A spins it round on the spot.
        float heading = bike.transform.eulerAngles.y;
        Vector3 spot = bike.transform.position;
        Game.Action("Sprint").Hold();
        Game.Action("Move").Hold(new Vector2(-1f, 1f));
        Frames.RunSeconds(1f);
        // The spin turns it more than 90 degrees in one second while it moves less than 2 m.
        Assert.True(Mathf.Abs(Mathf.DeltaAngle(heading, bike.transform.eulerAngles.y)) > 90f);
        Assert.True(Vector3.Distance(spot, bike.transform.position) < 2f);
        Assert.Empty(Frames.Errors);
    }

    [Fact]
    public void ASeatGoesToOneRiderAndADeadRiderFreesIt()
    {
        PlayerControllerB player = Game.Start();
        RideVehicle cart = Game.Summon(Game.Hold<VehicleKeysItem>(player, "Golf cart keys"));
        Assert.InRange(cart.transform.position.y, -0.05f, 0.05f);
        // A second player is made controlled so that their claim counts as a live rider.
        PlayerControllerB other = StartOfRound.Instance.allPlayerScripts[1];
        other.isPlayerControlled = true;
        // A wall over the first exit point: the refused rider steps off at the next one.
        var wall = new GameObject("Wall") { layer = 8 }.AddComponent<BoxCollider>();
        wall.transform.position = cart.exitPoints[0].position + Vector3.up;
        wall.size = new Vector3(0.6f, 4f, 0.6f);

        // The other player's claim reaches the server just before ours crosses it.
        ServerRpc(cart, "ClaimSeatServerRpc", 0, 1);
        cart.driverTrigger.Interact(player.thisPlayerBody);
        // The refusal comes at once, before any frame runs, and the player is set on the second
        // exit point because the wall blocks the first.
        Assert.Equal("That seat is taken.", Game.LastTip);
        Assert.False(player.inVehicleAnimation);
        Assert.True(Vector3.Distance(cart.exitPoints[1].position + Vector3.up * 0.05f, player.transform.position) < 0.03f);
        Frames.Run(1);
        // One frame later the driver's trigger is off and shows "(Taken)", and interacting again
        // does not seat the player.
        Assert.False(cart.driverTrigger.interactable);
        Assert.Equal("(Taken)", cart.driverTrigger.disabledHoverTip);
        cart.driverTrigger.Interact(player.thisPlayerBody);
        Assert.False(player.inVehicleAnimation);

        // The passenger seat is still free; the dead driver's seat frees up.
        cart.passengerTrigger.Interact(player.thisPlayerBody);
        Frames.Run(1);
        Assert.True(player.inVehicleAnimation);
        Assert.Equal("Get off : [Space]", Game.ControlTips[0]);
        Assert.False(cart.passengerTrigger.interactable);
        // Two frames after the driver dies, the driver's seat is free.
        other.KillPlayer(Vector3.zero);
        Frames.Run(2);
        Assert.False(cart.HasDriver);
        Assert.True(cart.driverTrigger.interactable);

        // Wrecked under another driver, the cart goes back to the server with everyone thrown off.
        PlayerControllerB third = StartOfRound.Instance.allPlayerScripts[2];
        third.isPlayerControlled = true;
        ServerRpc(cart, "ClaimSeatServerRpc", 0, 2);
        // The seat held by another player keeps the cart kinematic here.
        Assert.True(cart.body.isKinematic);
        ServerRpc(cart, "ImpactServerRpc", 99, 2);
        Assert.True(cart.IsBroken);
        Assert.False(player.inVehicleAnimation);
        Assert.False(cart.body.isKinematic);
        Assert.Empty(Frames.Errors);
    }
}
