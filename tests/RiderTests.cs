// The golf cart's passenger seat with a two-handed item, and the rider's pose.
using GameNetcodeStuff;
using LethalBikesAndCarts;
using UnityEngine;
using Xunit;

/// <summary>
/// Rides the golf cart through its seat triggers by setting the hovered trigger and pressing
/// Interact for one frame, as player input would. One test checks that a two-handed item blocks the
/// driver seat but not the passenger seat. The other checks, over two rides, that the driver's
/// hands and feet go onto the grips and pegs once the blend-in ends and are let go on getting off.
/// </summary>
public class RiderTests
{
    // Points at the trigger and presses the interact key.
    static void Use(PlayerControllerB player, InteractTrigger trigger)
    {
        player.hoveringOverTrigger = trigger;
        Game.Action("Interact").Hold();
        Frames.Run(1);
        Game.Action("Interact").Release();
        // The release and one more frame let the press finish before the next Use or assertion.
        Frames.Run(1);
    }

    [Fact]
    public void TwoHandedItemSeatsAPassengerButNotADriver()
    {
        PlayerControllerB player = Game.Start();
        // Looking 20 degrees down gives the summon throw ground to land on.
        player.cameraContainerTransform.localRotation = Quaternion.Euler(20f, 0f, 0f);
        RideVehicle cart = Game.Summon(Game.Hold<VehicleKeysItem>(player, "Golf cart keys"));
        PlayerControllerB other = StartOfRound.Instance.allPlayerScripts[1];
        // A dead player's body serves as the two-handed item.
        other.KillPlayer(Vector3.zero, true);
        GrabbableObject body = other.deadBody.grabBodyObject;
        Assert.True(PlayerGrab.TryGrab(player, body));
        Frames.RunSeconds(0.5f);
        Assert.True(player.twoHanded);
        // Standing 1.5 m to the cart's right keeps both triggers in reach.
        player.TeleportPlayer(cart.transform.position + cart.transform.right * 1.5f);

        Use(player, cart.driverTrigger);
        Assert.False(player.inSpecialInteractAnimation);
        // The trigger is switched off, and its hover tip gives the reason.
        Assert.False(cart.driverTrigger.interactable);
        Assert.Equal("Can't drive while carrying a two-handed item", cart.driverTrigger.disabledHoverTip);

        Use(player, cart.passengerTrigger);
        Assert.True(player.inVehicleAnimation);
        Assert.Equal(RideVehicle.PassengerSeat, cart.LocalSeat);
        Assert.Same(body, player.currentlyHeldObjectServer);
        // The player is snapped onto the passenger seat, still carrying the body.
        Assert.True(Vector3.Distance(cart.passengerSeat.position, player.transform.position) < 0.01f);
        Assert.Equal("(Taken)", cart.passengerTrigger.disabledHoverTip);
        Assert.Empty(Frames.Errors);
    }

    [Fact]
    public void DriverHandsAndFeetGoOnGripsAndPegsAfterTheBlendIn()
    {
        PlayerControllerB player = Game.Start();
        player.cameraContainerTransform.localRotation = Quaternion.Euler(20f, 0f, 0f);
        RideVehicle cart = Game.Summon(Game.Hold<VehicleKeysItem>(player, "Golf cart keys"));
        Transform body = player.playerBodyAnimator.transform;
        Transform leftHand = body.Find("spine/spine.001/spine.002/spine.003/shoulder.L/arm.L_upper/arm.L_lower/hand.L");
        Transform rightHand = body.Find("spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R");
        Transform leftFoot = body.Find("spine/thigh.L/shin.L/foot.L");
        Transform rightFoot = body.Find("spine/thigh.R/shin.R/foot.R");
        Transform fpHand = player.playerModelArmsMetarig.Find("spine.003/shoulder.L/arm.L_upper/arm.L_lower/hand.L");
        // The hand's rest position in the player's own space, taken before any ride, for
        // comparison once the rider gets off.
        Vector3 restHand = player.transform.InverseTransformPoint(leftHand.position);
        float Off(Transform part, Transform target) => Vector3.Distance(part.position, target.position);

        // Riding twice checks that the pose is laid on again after it was removed.
        for (int ride = 0; ride < 2; ride++)
        {
            Use(player, cart.driverTrigger);
            Assert.Equal(RideVehicle.DriverSeat, cart.LocalSeat);
            Assert.True(Off(leftHand, cart.leftGrip) > 0.05f);            // still blending in
            // 0.4 s is enough for the blend-in to finish.
            Frames.RunSeconds(0.4f);
            Assert.True(Off(leftHand, cart.leftGrip) < 0.01f);
            Assert.True(Off(rightHand, cart.rightGrip) < 0.01f);
            Assert.True(Off(fpHand, cart.leftGrip) < 0.01f);
            Assert.True(Off(leftFoot, cart.leftFoot) < 0.01f);
            Assert.True(Off(rightFoot, cart.rightFoot) < 0.01f);

            // Holding Jump for two frames gets off; a LocalSeat of −1 means no seat.
            Game.Action("Jump").Hold();
            Frames.Run(2);
            Game.Action("Jump").Release();
            Frames.Run(1);
            Assert.Equal(-1, cart.LocalSeat);
            Assert.True(Vector3.Distance(restHand, player.transform.InverseTransformPoint(leftHand.position)) < 0.001f);
        }
        Assert.False(Game.Logged("Rider pose"));
        Assert.Empty(Frames.Errors);
    }
}
