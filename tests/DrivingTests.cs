// Issue 5: driving.
using System.Linq;
using GameNetcodeStuff;
using LethalBikesAndCarts;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Xunit.Abstractions;

public class DrivingTests
{
    private readonly ITestOutputHelper output;
    public DrivingTests(ITestOutputHelper output) { this.output = output; }

    [Fact]
    public void Probe()
    {
        PlayerControllerB player = Game.Start();
        var keys = Game.Hold<VehicleKeysItem>(player, "Motorbike keys");
        player.gameplayCamera.transform.localRotation = Quaternion.Euler(20f, 0f, 0f);
        keys.ItemActivate(true, true);
        Frames.RunSeconds(3f);
        output.WriteLine("errors " + string.Join(";", Frames.Errors));
        RideVehicle v = RideVehicle.All.FirstOrDefault();
        output.WriteLine("vehicle " + (v == null ? "none" : v.transform.position.ToString()));
        if (v == null) return;
        v.driverTrigger.Interact(player.transform);
        Frames.Run(2);
        var move = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Move");
        move.Hold(new Vector2(0, 1));
        for (int i = 0; i < 6; i++)
        {
            Frames.Run(1);
            var hull = v.GetComponent<BoxCollider>();
            foreach (var c in Physics.OverlapBox(hull.bounds.center, hull.bounds.extents + Vector3.one * 0.05f, v.transform.rotation, -1, QueryTriggerInteraction.Ignore))
                output.WriteLine("  overlaps " + c.name + " layer " + c.gameObject.layer + " " + c.GetType().Name + " at " + c.transform.position);
            output.WriteLine($"{Time.time:F2} pos {v.transform.position} v {v.body.velocity} rot {v.transform.eulerAngles} w {v.body.angularVelocity}");
        }
        output.WriteLine("errors " + string.Join(";", Frames.Errors));
    }
}
