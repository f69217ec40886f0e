/*
 * Runs a ridable two-seat vehicle over Unity Netcode, with one component per vehicle holding its
 * seats, physics, damage, horn, lights, dashboard screen and towing. Seat claims go to the server,
 * which fills the occupants array, gives ownership of the object to the driver's client and
 * mirrors the seats to every client. Only the owner simulates the Rigidbody; it sends snapshots
 * that the other clients follow kinematically. Health, breaking, explosion, self-destruct, paint,
 * lights and tow slots are decided in ServerRpcs and replayed everywhere through ClientRpcs, while
 * each client checks run-overs against its own player. Update handles triggers, input, seat
 * cleanup and sending state, FixedUpdate handles physics and dragged bodies, and LateUpdate draws
 * chains after the vehicle has moved.
 */
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalBikesAndCarts
{
    // Shared code for the motorbike and the golf cart. The player who
    // drives it owns it and runs the physics, and syncs position, rotation
    // and velocity so everyone else can see it. Seats are granted by the
    // host, so two players can never take the same seat.
    public class RideVehicle : NetworkBehaviour
    {
        /// <summary>
        /// Seat indices into occupants. The code relies on them being 0 and 1: "1 - seat" gives the
        /// other seat, and the server's cleanup loop runs from 0 up to PassengerSeat.
        /// </summary>
        public const int DriverSeat = 0;
        public const int PassengerSeat = 1;
        /// <summary>
        /// Left out of groundMask so the wheel, exit and hitch raycasts never hit the vehicle's own
        /// colliders. FindNear raycasts against it, and a seated rider's controller excludes it
        /// together with BumperLayer.
        /// </summary>
        public const int VehicleLayer = 30;
        public const int BumperLayer = 16;

        // Parts and per-vehicle tweaks.
        public RideKind kind;
        /// <summary>
        /// Non-kinematic only on the owner, and there only while not parked or busy. Every other
        /// client moves it kinematically in FollowState.
        /// </summary>
        public Rigidbody body;
        /// <summary>
        /// The visual child that the summon, store and paint-pulse animations scale and turn, and
        /// that leans in corners. SetModelPose overwrites its scale, rotation and position, so
        /// leaning is skipped while IsBusy.
        /// </summary>
        public Transform model;
        /// <summary>
        /// One suspension raycast per entry. The spring force is split evenly by wheels.Length, and
        /// the ratio of grounded wheels to this count scales the drive, grip and steering.
        /// </summary>
        public Transform[] wheels = new Transform[0];
        /// <summary>
        /// Added to the ray length, so a wheel counts as grounded until the ground is more than its
        /// radius below the wheel's position plus the spring sag.
        /// </summary>
        public float wheelRadius = 0.25f;
        /// <summary>
        /// Always hooked and used in Update. The passenger trigger may be null for a one-seat
        /// vehicle, and the code checks for that throughout.
        /// </summary>
        public InteractTrigger driverTrigger;
        public InteractTrigger passengerTrigger;
        /// <summary>
        /// Raised once in Awake by the configured seat height. DrivenBy also measures the driver's
        /// distance from this point.
        /// </summary>
        public Transform driverSeat;
        public Transform passengerSeat;
        // Where players may step off, tried in order.
        public Transform[] exitPoints = new Transform[0];
        // Half sizes of the vehicle, used for collisions and exiting.
        public Vector3 footprint = new Vector3(1.0f, 1.0f, 1.5f);
        /// <summary>
        /// Receives the paint in paintSlot and is scorched when the vehicle explodes.
        /// </summary>
        public MeshRenderer bodyRenderer;
        // The material slot that takes the paint. -1 means the vehicle is not paintable.
        public int paintSlot = -1;
        /// <summary>
        /// Plays the one-shot effects: gear shifts, collisions, beeps, light switches and spray
        /// paint. The horn uses its own looping source.
        /// </summary>
        public AudioSource audioSource;
        /// <summary>
        /// Disabled and removed from the round's region list on despawn, so riders no longer move
        /// with the vehicle.
        /// </summary>
        public PlayerPhysicsRegion playerRegion;

        // Handle positions on the model, for the drivers' arms.
        public Transform leftGrip;
        public Transform rightGrip;
        public Transform leftFoot;
        public Transform rightFoot;

        // Physics tweaks.
        public Vector3 centerOfMass = new Vector3(0, 0.35f, 0);
        /// <summary>
        /// How far above each wheel the suspension ray starts. It is also added to the ray length,
        /// so the spring can extend that far.
        /// </summary>
        public float suspensionTravel = 0.2f;
        /// <summary>
        /// Spring force per metre of compression, per unit of mass, because Simulate multiplies by
        /// body.mass. The ratio of gravity to this value is the sag at rest.
        /// </summary>
        public float springStrength = 55f;
        public float springDamping = 9f;
        /// <summary>
        /// Rate in 1/s at which sideways slip is cancelled. While sliding it drops towards 5% of
        /// this value.
        /// </summary>
        public float grip = 9f;
        /// <summary>
        /// Yaw rate in degrees per second at full steer, before the speed factor.
        /// </summary>
        public float turnRate = 95f;
        /// <summary>
        /// The roll, pitch and damping gains feed the torque at the end of Simulate, which turns
        /// the vehicle upright.
        /// </summary>
        public float rollStability = 12f;
        public float pitchStability = 4f;
        public float stabilityDamping = 3f;
        /// <summary>
        /// The top reverse speed in m/s. Reverse always uses the first gear's acceleration and
        /// climb.
        /// </summary>
        public float reverseSpeed = 4f;
        /// <summary>
        /// Deceleration in m/s² for braking and for throttle against the direction of travel. 60%
        /// of it is used when coasting below AutoBrakeSpeed.
        /// </summary>
        public float brakeDeceleration = 14f;

        /// <summary>
        /// The playerClientId in each seat, or -1 if empty. The server writes it first and
        /// SeatChangedClientRpc copies it to every client, so checks such as HasDriver agree across
        /// clients.
        /// </summary>
        private readonly int[] occupants = new int[] { -1, -1 };
        /// <summary>
        /// The seat the local player is sitting in on this client, or -1. It is set before the
        /// server confirms, and RejectSeatClientRpc undoes it if the claim fails.
        /// </summary>
        private int localSeat = -1;
        /// <summary>
        /// Placeholders that Awake replaces from config. Speeds are stored in m/s and slopes as the
        /// sines of their angles.
        /// </summary>
        private float[] gearSpeeds = new float[] { 10f };
        private float[] gearAccelerations = new float[] { 6f };
        private float[] gearSlopeSines = new float[] { 0.5f };
        /// <summary>
        /// Written only on the driver's client by ReadSeatInput. It is cleared on entering, leaving
        /// or opening a menu, so a stale input cannot keep pushing the vehicle.
        /// </summary>
        private Vector2 moveInput;
        private bool brakeInput;
        private float steer;       // The steering being held, -1 to 1.
        /// <summary>
        /// The index into the gear arrays. Each array has its own length, so every read clamps the
        /// index separately.
        /// </summary>
        private int gear;
        /// <summary>
        /// Reused every 0.1 s for the HUD text, so no new builder is allocated each refresh.
        /// </summary>
        private readonly StringBuilder dashboardText = new StringBuilder();
        /// <summary>
        /// Built in OnNetworkSpawn from the round's collider and room mask minus VehicleLayer.
        /// </summary>
        private int groundMask;
        private bool groundedLastStep;

        public float riderLean;
        /** How far the model leans into corners. */
        public float leanAngle;

        /// <summary>
        /// Colliders of every interact trigger, collected in Awake. They are switched off as one
        /// group while the local player is riding.
        /// </summary>
        private Collider[] triggerColliders = new Collider[0];

        // Every spawned vehicle on this client.
        public static readonly List<RideVehicle> All = new List<RideVehicle>();

        /// <summary>
        /// Shared by all vehicles, since the overlap check runs in one FixedUpdate at a time. At
        /// most 24 overlaps are seen per check.
        /// </summary>
        private static readonly Collider[] overlapBuffer = new Collider[24];

        // Below this speed with no throttle, the vehicle holds still.
        private const float HoldSpeed = 0.8f;

        /// <summary>
        /// Below this roll speed with no throttle, coasting brakes firmly (60% of
        /// brakeDeceleration) so the vehicle comes to a stop.
        /// </summary>
        private const float AutoBrakeSpeed = 2f;

        // Normal rolling drag while someone is driving.
        private const float CoastDeceleration = 2.5f;

        // Rolling drag with nobody driving.
        private const float RiderlessDeceleration = 3.5f;

        // Parking: stop sinking through the floor and resting against walls.
        private bool parked;
        /// <summary>
        /// Seconds the vehicle has stayed settled without a break. It is reset whenever it moves or
        /// throttle is applied.
        /// </summary>
        private float stillTime;

        // Networking.
        private bool hasState;
        /// <summary>
        /// The latest owner snapshot, used on non-owners. OnLostOwnership also fills it with the
        /// local pose, so the vehicle holds still until the new owner sends.
        /// </summary>
        private Vector3 statePosition;
        private Quaternion stateRotation;
        private Vector3 stateVelocity;
        /// <summary>
        /// Time.time when the snapshot arrived. FollowState extrapolates from it.
        /// </summary>
        private float stateTime;
        /// <summary>
        /// Given only to non-owners, for the corner lean and the gear shown on the screen.
        /// </summary>
        private float remoteSteer;
        private int remoteGear;
        /// <summary>
        /// Time since the last send. It keeps growing while nothing changes, so the next change
        /// goes out at once.
        /// </summary>
        private float syncTimer;
        /// <summary>
        /// What was last sent. SendStateIfNeeded compares against it and skips sends that would
        /// repeat it.
        /// </summary>
        private Vector3 lastSentPosition;
        private Quaternion lastSentRotation;
        private int lastSentGear;
        /// <summary>
        /// Spin tuning: yaw rate in degrees per second, target spin speed in m/s, spin push in m/s²
        /// (which also sets how fast yaw follows), scrub in m/s², and the grip multiplier while
        /// sliding.
        /// </summary>
        private const float SpinTurnRate = 230f;
        private const float SpinSpeed = 7f;
        private const float SpinPush = 10f;
        private const float SpinFriction = 2.5f;
        private const float SpinGrip = 0.05f;
        /// <summary>
        /// 0 for full grip, 1 for a full rear slide. It ramps up while spinning and back down
        /// afterwards.
        /// </summary>
        private float slide;
        /// <summary>
        /// Set when the seat was left other than on purpose. Update then steps the player to an
        /// exit point one frame later.
        /// </summary>
        private bool ejectNextFrame;
        /// <summary>
        /// Set just before a deliberate exit or despawn, so OnLocalSeatLeft does not also queue an
        /// eject.
        /// </summary>
        private bool leavingOnPurpose;
        private float dashboardTimer;
        /// <summary>
        /// Remembers the last collider state, so triggerColliders are only switched when riding
        /// starts or stops.
        /// </summary>
        private bool triggersHiddenForRider;

        // Present on the server only: links the vehicle back to its keys item.
        internal VehicleKeysItem keys;

        /// <summary>
        /// Seconds of the summon animation played on spawn.
        /// </summary>
        public const float SummonDuration = 1.4f;
        /// <summary>
        /// Seconds of the store animation. DespawnAfter waits 0.1 s longer, so the model has shrunk
        /// before the object goes.
        /// </summary>
        private const float StoreDuration = 0.6f;
        // Local only: we are playing out the summon or store animation.
        private bool summoning;
        private bool storing;
        /// <summary>
        /// The renderer's material in paintSlot at Awake, handed to Paints.Apply with each paint
        /// index. It stays null if the slot is out of range.
        /// </summary>
        private Material factoryPaint;
        private int paint;
        /// <summary>
        /// Non-null while a paint pulse is running, so a quick second repaint does not start
        /// another one on top.
        /// </summary>
        private Coroutine pulse;
        /// <summary>
        /// Kept so StoreAnimationClientRpc can stop a summon still in progress.
        /// </summary>
        private Coroutine summonRoutine;

        /// <summary>
        /// Read from the mirrored occupants, so every client gives the same answer once the seat
        /// broadcast has arrived.
        /// </summary>
        public bool HasDriver => occupants[DriverSeat] >= 0;
        public bool HasAnyOccupant => occupants[DriverSeat] >= 0 || occupants[PassengerSeat] >= 0;
        public int LocalSeat => localSeat;

        /// <summary>
        /// True during the summon or store animation. FixedUpdate keeps the body kinematic then,
        /// triggers are disabled, and DrivenBy ignores the vehicle.
        /// </summary>
        public bool IsBusy => summoning || storing;
        public int Paint => paint;

        /// <summary>
        /// Null before the network manager exists, so callers check it.
        /// </summary>
        private static PlayerControllerB LocalPlayer => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        /// <summary>
        /// The gear is clamped to this array's own length. With three speeds and two accelerations,
        /// gear 2 uses speed 2 but acceleration 1.
        /// </summary>
        private float CurrentMaxSpeed => gearSpeeds[Mathf.Clamp(gear, 0, gearSpeeds.Length - 1)];
        private float CurrentAcceleration => gearAccelerations[Mathf.Clamp(gear, 0, gearAccelerations.Length - 1)];
        private float CurrentClimb => GearClimb(gear);
        private string DisplayName => kind == RideKind.Motorbike ? "Motorbike" : "Golf cart";

        /// <summary>
        /// Runs before OnNetworkSpawn. It sets the Rigidbody, reads per-kind gear tables from
        /// config, raises the seats and records the factory paint, then hooks the seat and hitch
        /// triggers. It also sets health and the headlight glass before the colliders are gathered.
        /// </summary>
        private void Awake()
        {
            body.centerOfMass = centerOfMass;
            // Caps spin at 8 rad/s, so hard hits cannot make the body whirl.
            body.maxAngularVelocity = 8f;
            PluginConfig config = Plugin.BoundConfig;
            bool isBike = kind == RideKind.Motorbike;
            // The config lists are in km/h. "40,80,120" becomes 11.1, 22.2 and 33.3 m/s after
            // dividing by 3.6 below.
            float[] speeds = PluginConfig.ParseFloats(isBike ? config.MotorbikeGearSpeeds.Value : config.GolfCartGearSpeeds.Value, new float[] { 40f, 80f, 120f });
            gearSpeeds = new float[speeds.Length];
            for (int i = 0; i < speeds.Length; i++) gearSpeeds[i] = speeds[i] / 3.6f;
            // Accelerations are used as read, in m/s², with per-kind default tables passed to the
            // parser.
            gearAccelerations = PluginConfig.ParseFloats(isBike ? config.MotorbikeGearAccelerations.Value : config.GolfCartGearAccelerations.Value,
                isBike ? PluginConfig.MotorbikeAccelerationDefaults : PluginConfig.GolfCartAccelerationDefaults);
            // Slopes are in degrees. Each is clamped to 0–75 and stored as a sine, so 30° becomes
            // 0.5, which is the share of gravity along that slope.
            float[] slopes = PluginConfig.ParseFloats(isBike ? config.MotorbikeGearSlopes.Value : config.GolfCartGearSlopes.Value,
                isBike ? PluginConfig.MotorbikeSlopeDefaults : PluginConfig.GolfCartSlopeDefaults);
            gearSlopeSines = new float[slopes.Length];
            for (int i = 0; i < slopes.Length; i++) gearSlopeSines[i] = Mathf.Sin(Mathf.Clamp(slopes[i], 0f, 75f) * Mathf.Deg2Rad);

            float seatOffset = config.SeatHeightOffset.Value;
            // Moves the seat transforms themselves, so the offset is applied once per vehicle
            // instance.
            driverSeat.localPosition += Vector3.up * seatOffset;
            if (passengerSeat != null) passengerSeat.localPosition += Vector3.up * seatOffset;
            // Only a valid slot is recorded. Otherwise factoryPaint stays null and the vehicle is
            // treated as not paintable.
            if (bodyRenderer != null && paintSlot >= 0 && paintSlot < bodyRenderer.sharedMaterials.Length) factoryPaint = bodyRenderer.sharedMaterials[paintSlot];

            // The driver trigger must exist, while the passenger trigger is optional.
            HookSeat(driverTrigger, DriverSeat);
            if (passengerTrigger != null) HookSeat(passengerTrigger, PassengerSeat);
            AwakeTowing();
            AwakeDamage();
            AwakeLights();

            // Everything that makes a vehicle interactable.
            List<Collider> triggers = new List<Collider>();
            // hitchTrigger is a serialized field, so it is already set here, even though it is
            // declared in the towing section. Null triggers are skipped.
            foreach (InteractTrigger trigger in new InteractTrigger[] { driverTrigger, passengerTrigger, hitchTrigger })
            {
                if (trigger != null) triggers.AddRange(trigger.GetComponents<Collider>());
            }
            triggerColliders = triggers.ToArray();
        }

        /// <summary>
        /// Creates any missing event objects first, so AddListener cannot hit a null event. It then
        /// maps the trigger's early interact to entering and its cancel animation to leaving. The
        /// enter listener ignores its argument, because OnLocalSeatEntered reads LocalPlayer
        /// itself.
        /// </summary>
        private void HookSeat(InteractTrigger trigger, int seat)
        {
            if (trigger.onInteractEarly == null) trigger.onInteractEarly = new InteractEvent();
            if (trigger.onCancelAnimation == null) trigger.onCancelAnimation = new InteractEvent();
            if (trigger.onInteract == null) trigger.onInteract = new InteractEvent();
            if (trigger.onInteractEarlyOtherClients == null) trigger.onInteractEarlyOtherClients = new InteractEvent();
            if (trigger.onStopInteract == null) trigger.onStopInteract = new InteractEvent();
            if (trigger.holdingInteractEvent == null) trigger.holdingInteractEvent = new InteractEventFloat();

            trigger.onInteractEarly.AddListener(_ => OnLocalSeatEntered(seat));
            trigger.onCancelAnimation.AddListener(player =>
            {
                // Cancel may be raised for other players too; only the local player's leaves this
                // seat.
                if (player != null && player == LocalPlayer) OnLocalSeatLeft(seat);
            });
        }

        /// <summary>
        /// Registers the vehicle in All and builds groundMask, which must exist before any physics
        /// or exit query runs. It then sets up the borrowed seats, hitch, audio group, screen and
        /// horn. The body is made kinematic everywhere but on the owner, and the summon animation
        /// starts.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            All.Add(this);

            // Removing VehicleLayer means the suspension rays of a vehicle pass through its own
            // colliders. They also pass through every other vehicle's colliders on that layer.
            groundMask = StartOfRound.Instance.collidersAndRoomMaskAndDefault & ~(1 << VehicleLayer);
            // The second argument separates the driver seat (true) from the passenger seat
            // (false).
            Borrowed.ApplyToSeat(driverTrigger, true);
            if (passengerTrigger != null) Borrowed.ApplyToSeat(passengerTrigger, false);

            SpawnTowing();
            // The effects mixer is assigned only when the prefab left the group empty.
            if (audioSource != null && audioSource.outputAudioMixerGroup == null) audioSource.outputAudioMixerGroup = Borrowed.EffectsMixer;

            SetupScreen();
            SetupHorn();

            // Owner for driving, kinematic for everyone else. The server owns it while the seat is empty.
            body.isKinematic = !IsOwner;
            // Seeds the snapshot with the spawn pose. hasState stays false, so FollowState does
            // nothing on non-owners until a real snapshot or an ownership loss.
            statePosition = body.position;
            stateRotation = body.rotation;

            // Summoning is set inside the coroutine before its first yield, so IsBusy is already
            // true when this call returns.
            summonRoutine = StartCoroutine(SummonAnimation());

            Plugin.Log($"{DisplayName} spawned at {transform.position} (owner {OwnerClientId})");
        }

        /// <summary>
        /// Unregisters from All and gets a seated local player out. Setting leavingOnPurpose before
        /// cancelling the animation stops OnLocalSeatLeft from queueing an eject to an exit point
        /// that is about to vanish. Riders parented to the vehicle keep their world pose, go back
        /// to the players container and get vehicle collisions back. The server tells the keys item
        /// last.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            All.Remove(this);
            PlayerControllerB local = LocalPlayer;
            if (local != null && localSeat >= 0)
            {
                leavingOnPurpose = true;
                local.CancelSpecialTriggerAnimations();
            }
            if (localSeat >= 0) Dashboard.Hide();

            // Put the rider back in the world: no physics region, no leftover parent.
            StartOfRound round = StartOfRound.Instance;
            if (playerRegion != null)
            {
                playerRegion.disablePhysicsRegion = true;
                if (round != null && round.CurrentPlayerPhysicsRegions != null) round.CurrentPlayerPhysicsRegions.Remove(playerRegion);
            }
            // The true argument includes inactive children, so a rider whose object is disabled is
            // unparented as well.
            foreach (PlayerControllerB rider in GetComponentsInChildren<PlayerControllerB>(true))
            {
                rider.transform.SetParent(round != null ? round.playersContainer : null, true);
                SetPlayerVehicleCollision(rider, true);
            }
            DespawnTowing();
            // keys is set only on the server, so clients skip this.
            if (IsServer && keys != null) keys.OnVehicleGone(this);
            base.OnNetworkDespawn();
        }

        // Ownership is handed over by the server when the driving player changes.
        public override void OnGainedOwnership()
        {
            // The server calls this when the driver seat is claimed or freed.
            base.OnGainedOwnership();
            parked = false;
            stillTime = 0f;
            // Physics resumes from the last received velocity rather than from rest, so a moving
            // vehicle does not stop dead when the driver changes.
            body.isKinematic = false;
            if (hasState) body.velocity = stateVelocity;
        }

        /// <summary>
        /// Freezes the body where it is and uses that pose as the snapshot, with zero velocity. The
        /// vehicle then holds still instead of drifting until the new owner's first snapshot
        /// arrives.
        /// </summary>
        public override void OnLostOwnership()
        {
            base.OnLostOwnership();
            parked = false;
            body.isKinematic = true;
            statePosition = body.position;
            stateRotation = body.rotation;
            stateVelocity = Vector3.zero;
            stateTime = Time.time;
            hasState = true;
        }

        /// <summary>
        /// Runs on the entering player's client before the server decides. It sets localSeat, turns
        /// off collisions between the local player and the vehicle, and starts the seat animation.
        /// The driver's gear goes back to first and its inputs are cleared before the claim is
        /// sent. If the seat is taken, RejectSeatClientRpc reverses all of this.
        /// </summary>
        private void OnLocalSeatEntered(int seat)
        {
            PlayerControllerB local = LocalPlayer;
            if (local == null) return;

            localSeat = seat;
            leavingOnPurpose = false;
            ejectNextFrame = false;
            // Without this the rider's CharacterController would push against the vehicle layers
            // it is sitting inside.
            SetPlayerVehicleCollision(local, false);
            // The seated animation, with the same values vanilla uses.
            local.playerBodyAnimator.SetInteger("SA_CarAnim", seat == DriverSeat ? 1 : 0);
            if (seat == DriverSeat)
            {
                gear = 0;
                moveInput = Vector2.zero;
                brakeInput = false;
            }

            // The claim carries playerClientId. The server uses it as an index into
            // allPlayerScripts and range-checks it there.
            ClaimSeatServerRpc(seat, (int)local.playerClientId);
            ShowSeatTips();
            // Zero makes the next ReadSeatInput redraw the dashboard at once.
            dashboardTimer = 0f;

            Plugin.Log($"Local player sat in {DisplayName} seat {seat}");
        }

        /// <summary>
        /// Undoes OnLocalSeatEntered locally and tells the server. Input and horn are cleared, and
        /// the dashboard hidden, even if the local player is already gone. Collision and animation
        /// are restored only when the player exists.
        /// </summary>
        private void OnLocalSeatLeft(int seat)
        {
            // The cancel event of the other seat's trigger may fire for a seat the local player
            // does not hold; that is ignored.
            if (localSeat != seat) return;
            PlayerControllerB local = LocalPlayer;
            localSeat = -1;
            moveInput = Vector2.zero;
            brakeInput = false;
            // Also tells everyone else the horn stopped, through HonkServerRpc.
            SetLocalHorn(false);
            Dashboard.Hide();
            if (local == null) return;

            SetPlayerVehicleCollision(local, true);
            local.playerBodyAnimator.SetInteger("SA_CarAnim", 0);
            LeaveSeatServerRpc(seat, (int)local.playerClientId);

            // Restore whatever tips the rider was using before.
            if (local.currentlyHeldObjectServer != null) local.currentlyHeldObjectServer.SetControlTipsForItem();
            else HUDManager.Instance.ClearControlTips();

            // Left some other way than on purpose: step out beside the vehicle next frame.
            if (!leavingOnPurpose && !local.isPlayerDead) ejectNextFrame = true;
            // Cleared here so the next seat starts fresh. LocalExit and despawn set it again just
            // before cancelling.
            leavingOnPurpose = false;

            Plugin.Log($"Local player left {DisplayName} seat {seat}");
        }

        /// <summary>
        /// A deliberate exit: the player is teleported to an exit point first, then the seat
        /// animation is cancelled. The flag is set before both, so when the cancel reaches
        /// OnLocalSeatLeft, it does not queue a second teleport.
        /// </summary>
        private void LocalExit()
        {
            PlayerControllerB local = LocalPlayer;
            if (local == null) return;
            leavingOnPurpose = true;
            local.TeleportPlayer(FindExitPoint(local));
            if (localSeat >= 0) local.CancelSpecialTriggerAnimations();
        }

        /// <summary>
        /// Tries exitPoints in order and returns the first usable spot. Each point is dropped onto
        /// ground found up to 2.5 m below it and lifted 5 cm. It is rejected if a line from the
        /// player's camera to 0.8 m above it hits the ground mask, or if a 0.35 m capsule from 0.5
        /// to 1.7 m above it overlaps something.
        /// </summary>
        private Vector3 FindExitPoint(PlayerControllerB player)
        {
            int clearance = StartOfRound.Instance.collidersRoomMaskDefaultAndPlayers;
            Vector3 eye = player.gameplayCamera.transform.position;
            foreach (Transform point in exitPoints)
            {
                Vector3 p = point.position;
                if (Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 4f, groundMask, QueryTriggerInteraction.Ignore))
                {
                    p = hit.point + Vector3.up * 0.05f;
                }
                // Never step somewhere the camera can't see.
                if (Physics.Linecast(eye, p + Vector3.up * 0.8f, groundMask, QueryTriggerInteraction.Ignore)) continue;
                // The player layer is removed from the clearance mask, so players standing at an
                // exit point do not block it.
                if (Physics.CheckCapsule(p + Vector3.up * 0.5f, p + Vector3.up * 1.7f, 0.35f, clearance & ~(1 << PlayerLayer), QueryTriggerInteraction.Ignore)) continue;
                return p;
            }
            // With no usable point, the rider is placed 2.4 m above the vehicle's origin.
            return transform.position + Vector3.up * 2.4f;
        }

        // Stop a rider's own controller colliding with the vehicle while seated.
        internal static void SetPlayerVehicleCollision(PlayerControllerB player, bool enabled)
        {
            // Uses the player's own controller reference, falling back to GetComponent when it is
            // not set.
            CharacterController controller = player.thisController != null ? player.thisController : player.GetComponent<CharacterController>();
            // Enabling writes 0, which clears every excluded layer of the controller, not only the
            // two vehicle layers. Disabling sets exactly VehicleLayer and BumperLayer.
            if (controller != null) controller.excludeLayers = enabled ? 0 : (1 << RideVehicle.VehicleLayer) | (1 << RideVehicle.BumperLayer);
        }

        /// <summary>
        /// Any client may call this. It checks the seat index, the player index, that the passenger
        /// seat exists, and that the player is alive and controlled. A seat held by someone else is
        /// rejected. A player switching seats gets the other seat freed first, and a driver claim
        /// moves ownership to that player's client.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ClaimSeatServerRpc(int seat, int playerId)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;

            if (seat < 0 || seat > PassengerSeat || playerId < 0 || playerId >= StartOfRound.Instance.allPlayerScripts.Length) return;
            if (seat == PassengerSeat && passengerTrigger == null) return;
            PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerId];
            if (player == null || player.isPlayerDead || !player.isPlayerControlled) return;

            int current = occupants[seat];
            // A repeat claim by the same player passes through and just rebroadcasts the seat.
            if (current >= 0 && current != playerId) { RejectSeatClientRpc(seat, playerId); return; }
            // Example: player 2 in the passenger seat claims the driver seat; other is 1,
            // occupants[1] is 2, so the passenger seat is freed before occupants[0] becomes 2.
            int other = 1 - seat;
            if (occupants[other] == playerId) FreeSeatOnServer(other);

            occupants[seat] = playerId;
            // The seat list stores playerClientId, but ownership needs the network client id, so
            // actualClientId is used here.
            if (seat == DriverSeat && OwnerClientId != player.actualClientId) NetworkObject.ChangeOwnership(player.actualClientId);
            SeatChangedClientRpc(seat, playerId);
        }

        /// <summary>
        /// Ignored unless this player still holds the seat, so a late leave cannot free a seat
        /// someone else has since taken.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void LeaveSeatServerRpc(int seat, int playerId)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            if (seat < 0 || seat > PassengerSeat || occupants[seat] != playerId) return;
            FreeSeatOnServer(seat);
        }

        /// <summary>
        /// Server side. Clears the seat and broadcasts -1. When the driver seat empties, ownership
        /// goes back to the server, so the host simulates the empty vehicle's drag and parking.
        /// </summary>
        private void FreeSeatOnServer(int seat)
        {
            occupants[seat] = -1;
            if (seat == DriverSeat && OwnerClientId != NetworkManager.ServerClientId) NetworkObject.ChangeOwnership(NetworkManager.ServerClientId);
            SeatChangedClientRpc(seat, -1);
        }

        /// <summary>
        /// Runs on every client, the host included, and copies the server's seat value. The
        /// previous occupant gets vehicle collisions back, unless it is the local player, whom
        /// OnLocalSeatLeft already handles. The new occupant's collisions are turned off.
        /// </summary>
        [ClientRpc]
        private void SeatChangedClientRpc(int seat, int playerId)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;

            // On the host the server has already written the new value, so previous equals
            // playerId there, and nobody's collisions are re-enabled in this call.
            int previous = occupants[seat];
            occupants[seat] = playerId;
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            PlayerControllerB local = LocalPlayer;
            if (previous >= 0 && previous != playerId && previous < players.Length && players[previous] != local) SetPlayerVehicleCollision(players[previous], true);
            if (playerId >= 0 && playerId < players.Length) SetPlayerVehicleCollision(players[playerId], false);
        }

        /// <summary>
        /// Broadcast to all, but only the client whose player made the failed claim, and who still
        /// believes it is in that seat, acts on it.
        /// </summary>
        [ClientRpc]
        private void RejectSeatClientRpc(int seat, int playerId)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;

            PlayerControllerB local = LocalPlayer;
            if (local == null || (int)local.playerClientId != playerId || localSeat != seat) return;
            HUDManager.Instance.DisplayTip(DisplayName, "That seat is taken.");
            // LocalExit teleports the player out and cancels the seat animation, which reaches
            // OnLocalSeatLeft with leavingOnPurpose set.
            LocalExit();
        }

        /** Kick everyone out. If thrown is set, they are sent flying away. */
        internal void KickEveryoneOnServer(bool thrown = false)
        {
            // Clients are told first, while the seats still show who is aboard, and the seats are
            // then freed, which hands ownership back to the server.
            KickEveryoneClientRpc(thrown);
            FreeSeatOnServer(DriverSeat);
            FreeSeatOnServer(PassengerSeat);
        }

        [ClientRpc]
        private void KickEveryoneClientRpc(bool thrown)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            // Only a client whose local player is seated reacts.
            if (localSeat < 0) return;

            LocalExit();
            PlayerControllerB local = LocalPlayer;
            if (thrown && local != null && !local.isPlayerDead)
            {
                // LocalExit has already teleported the player, so the push points from the
                // vehicle's centre towards the exit point, flattened onto the ground.
                Vector3 away = Vector3.ProjectOnPlane(local.transform.position - transform.position, Vector3.up).normalized;
                // Adds 12 m/s away and 7 m/s up to the player's fading external force. If the
                // player stands exactly above the centre, the flat direction is zero and only the
                // upward part remains.
                local.externalForceAutoFade += away * 12f + Vector3.up * 7f;
            }
        }

        // Triggers come and go with who is in the vehicle.
        private void UpdateTriggers()
        {
            // Runs every frame on every client. The seats are closed while busy, while broken, and
            // while occupied; the driver seat is also closed while the local player carries a
            // two-handed item. The passenger seat stays open in that case. The hover tip names the
            // first reason in that order, with an empty tip while busy.
            PlayerControllerB local = LocalPlayer;
            bool carrying = local != null && local.twoHanded;
            bool busy = IsBusy;
            bool broken = IsBroken;

            driverTrigger.interactable = !busy && !broken && occupants[DriverSeat] < 0 && !carrying;
            driverTrigger.disabledHoverTip = busy ? "" : broken ? "Wrecked" : occupants[DriverSeat] >= 0 ? "(Taken)" : "Can't drive while carrying a two-handed item";

            if (passengerTrigger != null)
            {
                passengerTrigger.interactable = !busy && !broken && occupants[PassengerSeat] < 0;
                passengerTrigger.disabledHoverTip = busy ? "" : broken ? "Wrecked" : "(Taken)";
            }

            // Nothing to grab once you are riding it.
            bool riding = localSeat >= 0;
            // Colliders are switched only when riding starts or stops, so other code may change
            // them in between.
            if (riding != triggersHiddenForRider)
            {
                triggersHiddenForRider = riding;
                foreach (Collider trigger in triggerColliders)
                {
                    if (trigger != null) trigger.enabled = !riding;
                }
            }
        }

        /** The vehicle the player is looking at, or standing next to. */
        internal static RideVehicle FindNear(PlayerControllerB player, float reach = 2.5f)
        {
            // First tries a camera ray up to reach + 2.5 m (5 m by default) against VehicleLayer.
            // Failing that, it returns the nearest spawned vehicle whose centre distance minus its
            // half length is below reach. Example: a vehicle 3.5 m away with footprint.z 1.5 gives
            // 2.0, which counts. It returns null when neither finds one.
            Transform cam = player.gameplayCamera.transform;
            if (Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, reach + 2.5f, 1 << VehicleLayer, QueryTriggerInteraction.Ignore))
            {
                RideVehicle owner = hit.collider.GetComponentInParent<RideVehicle>();
                if (owner != null && owner.IsSpawned) return owner;
            }
            RideVehicle result = null;
            float closest = float.MaxValue;
            foreach (RideVehicle vehicle in All)
            {
                float d = Vector3.Distance(vehicle.transform.position, player.transform.position) - vehicle.footprint.z;
                if (d < reach && d < closest) { closest = d; result = vehicle; }
            }
            return result;
        }

        /** The vehicle a player is seated in, if any. */
        internal static RideVehicle DrivenBy(PlayerControllerB player)
        {
            // Counts a player as driving only while in a vehicle animation, alive, recorded in a
            // driver seat, with the vehicle not busy, and within 2.5 m (6.25 squared) of that
            // seat.
            if (!player.inVehicleAnimation || player.isPlayerDead) return null;
            int id = (int)player.playerClientId;
            foreach (RideVehicle vehicle in All)
            {
                if (vehicle != null && vehicle.occupants[DriverSeat] == id && !vehicle.IsBusy && (vehicle.driverSeat.position - player.transform.position).sqrMagnitude <= 6.25f) return vehicle;
            }
            return null;
        }

        // True for the passenger seat of any vehicle.
        internal static bool IsTwoHandedSeat(InteractTrigger trigger)
        {
            // Compares by reference against the passenger trigger of each registered vehicle, so
            // driver triggers and unknown triggers give false.
            foreach (RideVehicle vehicle in All)
            {
                if (vehicle.passengerTrigger == trigger) return true;
            }
            return false;
        }

        /// <summary>
        /// Per frame: triggers; a delayed eject; seat input for a seated local player, or the
        /// run-over check otherwise; fire and beeps; the server's seat cleanup; sending state if
        /// owner; corner lean; then towing, screen and horn.
        /// </summary>
        private void Update()
        {
            if (!IsSpawned) return;

            UpdateTriggers();

            PlayerControllerB local = LocalPlayer;

            // Step out to a clear spot once the seat has been left.
            if (ejectNextFrame && local != null)
            {
                // Cleared first, so the teleport is tried once only.
                ejectNextFrame = false;
                // If the player has already moved more than 3 m from the vehicle, they are left
                // where they are.
                if (Vector3.Distance(local.transform.position, transform.position) < 3f) local.TeleportPlayer(FindExitPoint(local));
            }

            // A seated player reads input; everyone else is checked against being run over on
            // their own client.
            if (localSeat >= 0 && local != null)
            {
                ReadSeatInput(local);
            }
            else if (local != null)
            {
                CheckRunOver(local);
            }

            UpdateDamageEffects();

            if (IsServer)
            {
                // A driver who dies or disconnects must not keep the seat, or it would be unusable forever.
                for (int seat = 0; seat <= PassengerSeat; seat++)
                {
                    // Each seat id is used as an index into allPlayerScripts.
                    int id = occupants[seat];
                    if (id >= 0)
                    {
                        PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[id];
                        if (player == null || player.isPlayerDead || !player.isPlayerControlled) FreeSeatOnServer(seat);
                    }
                }
            }

            // The owner, whether driver client or host, is the only one that sends state.
            if (IsOwner) SendStateIfNeeded();

            // Lean into corners when ridden.
            if (leanAngle > 0f && model != null && !IsBusy)
            {
                // The owner leans from its own steering and speed, the others from the last
                // snapshot.
                float steerNow = IsOwner ? steer : remoteSteer;
                float speedNow = IsOwner ? body.velocity.magnitude : stateVelocity.magnitude;
                // Full lean is reached at 8 m/s. Example: leanAngle 20, full right steer at 4 m/s
                // gives a -10° roll.
                float tilt = -steerNow * leanAngle * Mathf.Clamp01(speedNow / 8f);
                // Eases towards the target at about 6 per second, so the lean follows steering
                // smoothly.
                model.localRotation = Quaternion.Slerp(model.localRotation, Quaternion.Euler(0f, 0f, tilt), Time.deltaTime * 6f);
            }
            // The towing, screen and horn updates run on every client, ridden or not.
            UpdateTowing();
            UpdateScreen();
            UpdateHorn();
        }

        /// <summary>
        /// Runs each frame for the seated local player. The driver's horn, throttle, brake, gears
        /// and lights are read only when no menu, chat or terminal is open and the vehicle is not
        /// broken; otherwise inputs are zeroed. Jump leaves either seat outside a menu, even when
        /// broken. The dashboard redraws every 0.1 s.
        /// </summary>
        private void ReadSeatInput(PlayerControllerB local)
        {
            // A dead rider only has the dashboard hidden; seat cleanup is left to the server's
            // check in Update.
            if (local.isPlayerDead)
            {
                Dashboard.Hide();
                return;
            }
            bool menuOpen = local.quickMenuManager.isMenuOpen || local.isTypingChat || local.inTerminalMenu;
            InputActionAsset actions = IngamePlayerSettings.Instance.playerInput.actions;
            PluginConfig config = Plugin.BoundConfig;
            bool canControl = !menuOpen && !IsBroken;

            if (localSeat == DriverSeat)
            {
                // Sends a horn change only when the held state flips, through SetLocalHorn.
                SetLocalHorn(canControl && config.Horn.IsHeld);
                if (!canControl)
                {
                    moveInput = Vector2.zero;
                    brakeInput = false;
                }
                else
                {
                    moveInput = actions.FindAction("Move").ReadValue<Vector2>();
                    // The game's Sprint action doubles as the brake, and with throttle and steer
                    // it becomes a spin.
                    brakeInput = actions.FindAction("Sprint").IsPressed();
                    // With a single gear, the shift keys do nothing and the dashboard does not
                    // list them.
                    if (gearSpeeds.Length > 1)
                    {
                        if (config.ShiftUp.WasPressed) ShiftGear(1);
                        if (config.ShiftDown.WasPressed) ShiftGear(-1);
                    }
                    // Low toggles between off and low. High toggles between high and low, so from
                    // high the low key goes to low, and pressing high again also goes to low.
                    if (config.LowBeams.WasPressed) RequestLights(lightMode == LightsLow ? LightsOff : LightsLow);
                    if (config.HighBeams.WasPressed) RequestLights(lightMode == LightsHigh ? LightsLow : LightsHigh);
                }
            }

            // Jump gets out, outside a menu only.
            if (!menuOpen && actions.FindAction("Jump").WasPressedThisFrame())
            {
                // LocalExit's cancel reaches OnLocalSeatLeft, which clears localSeat, so the
                // dashboard step below must not run this frame.
                LocalExit();
                return;
            }

            dashboardTimer -= Time.deltaTime;
            if (dashboardTimer <= 0f)
            {
                dashboardTimer = 0.1f;
                UpdateDashboard();
            }
        }

        /// <summary>
        /// Clamps to the gear range, so pressing at either end does nothing and plays no sound. A
        /// real shift plays a random borrowed gear sound and refreshes the dashboard.
        /// </summary>
        private void ShiftGear(int direction)
        {
            int next = Mathf.Clamp(gear + direction, 0, gearSpeeds.Length - 1);
            if (next == gear) return;
            gear = next;
            AudioClip[] shifts = Borrowed.GearSounds;
            if (shifts != null && shifts.Length > 0) PlayEffect(shifts[Random.Range(0, shifts.Length)], 0.7f);
            dashboardTimer = 0f;
        }

        /// <summary>
        /// The HUD takes four tip lines. The passenger gets the exit line followed by three empty
        /// strings.
        /// </summary>
        private void ShowSeatTips()
        {
            if (localSeat == DriverSeat)
            {
                HUDManager.Instance.ChangeControlTipMultiple(new string[] { "Throttle / reverse : [W] / [S]", "Steer : [A] / [D]", "Brake : [Shift]", "Get off : [Space]" });
            }
            else
            {
                HUDManager.Instance.ChangeControlTipMultiple(new string[] { "Get off : [Space]", "", "", "" });
            }
        }

        /// <summary>
        /// Builds the HUD text: a red banner for a running self-destruct, with remaining seconds
        /// rounded up (3.2 s shows 4), or for a broken vehicle, followed by the driver's key
        /// labels. A passenger with no banner gets an empty string, and the dashboard is hidden.
        /// </summary>
        private void UpdateDashboard()
        {
            PluginConfig config = Plugin.BoundConfig;
            StringBuilder text = dashboardText;
            text.Clear();
            if (selfDestructArmed)
            {
                text.Append("<color=#ff3b30><size=130%>SELF-DESTRUCT IN ").Append(Mathf.Max(0, Mathf.CeilToInt(selfDestructEndsAt - Time.time))).Append("</size></color>\n");
            }
            else if (IsBroken)
            {
                text.Append("<color=#ff3b30><size=130%>ON FIRE! GET OFF!</size></color>\n");
            }
            if (localSeat == DriverSeat)
            {
                if (gearSpeeds.Length > 1) text.Append("Gear up / down : ").Append(config.ShiftUp.Label).Append(" / ").Append(config.ShiftDown.Label).Append('\n');
                text.Append("Low / high beams : ").Append(config.LowBeams.Label).Append(" / ").Append(config.HighBeams.Label).Append('\n');
                text.Append("Horn : ").Append(config.Horn.Label).Append('\n');
                text.Append("Spin : [Shift] + [W] + [A] / [D]\n");
            }
            if (text.Length == 0) { Dashboard.Hide(); return; }
            Dashboard.Show(text.ToString());
        }

        /// <summary>
        /// While busy, the body is forced kinematic and nothing else runs, including towing drag.
        /// The owner simulates and checks enemy hits and player bumps, other clients follow the
        /// snapshot, and every client drags its towed bodies.
        /// </summary>
        private void FixedUpdate()
        {
            if (!IsSpawned) return;

            if (IsBusy)
            {
                if (!body.isKinematic) body.isKinematic = true;
                return;
            }

            if (IsOwner)
            {
                Simulate(Time.fixedDeltaTime);
                CheckEnemyHits();
                CheckPlayerBumps();
            }
            else
            {
                FollowState(Time.fixedDeltaTime);
            }
            DragBodies(Time.fixedDeltaTime);
        }

        /// <summary>
        /// Owner-only physics step. It casts wheel rays for suspension and counts grounded wheels,
        /// then picks hold, spin, brake, throttle, reverse or coast, applies drive and sideways
        /// grip along the ground, and sets the yaw rate. Last comes an upright torque. Parking can
        /// end the step early.
        /// </summary>
        private void Simulate(float dt)
        {
            Vector3 up = transform.up;
            // The extra gravity/springStrength is the rest sag. With defaults, 0.2 + 0.25 +
            // 9.81/55 ≈ 0.628 m. The spring balances gravity at 0.178 m compression, which is when
            // the ground is exactly wheelRadius below the wheel.
            float maxTravel = suspensionTravel + wheelRadius + (Physics.gravity.magnitude / springStrength);

            // Suspension at each wheel; the ground mask leaves out the vehicle's own layer.
            int grounded = 0;
            // The sum of ground normals under grounded wheels, later normalised to define the road
            // plane.
            Vector3 averageNormal = Vector3.zero;
            foreach (Transform wheel in wheels)
            {
                // Starting above the wheel lets the ray catch ground the wheel has already sunk
                // into.
                Vector3 start = wheel.position + up * suspensionTravel;
                if (Physics.Raycast(start, -up, out RaycastHit hit, maxTravel, groundMask, QueryTriggerInteraction.Ignore))
                {
                    grounded++;
                    averageNormal += hit.normal;
                    // A parked body is kinematic, so no spring force is added, but the rays still
                    // count grounded wheels for the unpark check.
                    if (!parked)
                    {
                        // Zero at the ray's full length and growing as the ground gets nearer.
                        float compression = maxTravel - hit.distance;
                        float pointSpeed = Vector3.Dot(body.GetPointVelocity(wheel.position), up);
                        // The spring pushes by compression and the damper subtracts the wheel
                        // point's speed along the vehicle's up axis, which stops bouncing.
                        float force = (compression * springStrength) - (pointSpeed * springDamping);
                        // Only pushes; a stretched spring never pulls the vehicle down.
                        // Multiplying by mass and dividing by the wheel count makes springStrength
                        // an acceleration for the whole body.
                        if (force > 0f) body.AddForceAtPosition(up * (force * body.mass / wheels.Length), wheel.position, ForceMode.Force);
                    }
                }
            }
            // Written here each step; the shown code never reads it.
            groundedLastStep = grounded > 0;
            // Wrecks stop tracking falls, so a falling hulk takes no landing damage.
            if (!wrecked) TrackFall(grounded, dt);

            // With no driver, or a broken vehicle, throttle and steer are zero, so only holding,
            // coasting and the upright torque act.
            bool drivenNow = HasDriver && IsOwner && !IsBroken;
            float accel = drivenNow ? moveInput.y : 0f;
            float turn = drivenNow ? moveInput.x : 0f;
            // A spin needs the brake held with more than 0.1 throttle, more than 0.3 steer, and at
            // least one wheel down.
            bool spinning = drivenNow && brakeInput && Mathf.Abs(accel) > 0.1f && Mathf.Abs(turn) > 0.3f && grounded > 0;
            bool braking = drivenNow && brakeInput && !spinning;
            // True whenever throttle is within ±0.1, including when nobody drives.
            bool rolling = Mathf.Abs(accel) < 0.1f;

            // Steering follows the input with a slight lag.
            steer = Mathf.MoveTowards(steer, turn, dt * 4f);
            // The slide rises to 1 over a third of a second while spinning and falls back over two
            // thirds of a second.
            slide = Mathf.MoveTowards(slide, spinning ? 1f : 0f, dt * (spinning ? 3f : 1.5f));

            if (parked)
            {
                // Stays parked while there is no throttle and at least two wheels touch; otherwise
                // it wakes and drives on this same step.
                if (rolling && grounded >= 2) return;
                Unpark();
            }
            // Recovers from any earlier kinematic switch, such as an ownership change or the end
            // of an animation.
            if (body.isKinematic) body.isKinematic = false;

            // Driving and steering forces, acting along the ground.
            if (grounded > 0)
            {
                // Forces are scaled by the share of grounded wheels: with two of four down, drive
                // and grip act at half strength.
                float scale = (float)grounded / wheels.Length;
                averageNormal.Normalize();
                // Forward is projected onto the road, so drive follows a slope instead of pushing
                // into it.
                Vector3 forward = Vector3.ProjectOnPlane(transform.forward, averageNormal).normalized;
                // Cross of the normal with forward gives the vehicle's right across the road.
                Vector3 side = Vector3.Cross(averageNormal, forward);

                Vector3 velocity = body.velocity;
                Vector3 planar = Vector3.ProjectOnPlane(velocity, averageNormal);
                // Signed speed along the road: positive forwards, negative in reverse.
                float rollSpeed = Vector3.Dot(velocity, forward);

                // Low speed with no throttle: hold still instead of sliding back forth.
                if (rolling && planar.magnitude < HoldSpeed)
                {
                    // One acceleration cancels the downhill pull and removes the remaining planar
                    // velocity in a single step. At 0.5 m/s and dt 0.02 that is 25 m/s², under the
                    // 40 m/s² cap.
                    Vector3 gravityAlong = Vector3.ProjectOnPlane(Physics.gravity, averageNormal);
                    body.AddForce(Vector3.ClampMagnitude(-gravityAlong - (planar / dt), 40f) * scale, ForceMode.Acceleration);
                    // Only this no-throttle, low-speed branch can lead to parking.
                    UpdateParking(dt, grounded, planar.magnitude);
                }
                else
                {
                    // Any real motion or throttle restarts the parking countdown.
                    stillTime = 0f;

                    // Going uphill costs pull and going downhill helps, by the
                    // component of gravity along the ground.
                    float roadSlope = -Vector3.Dot(Physics.gravity, forward);
                    // roadSlope is g·sin(slope), positive with the nose uphill. This is gravity's
                    // pull in the direction the vehicle is rolling: forwards down a 10° hill gives
                    // 1.70 m/s², forwards uphill gives 0. Braking and coasting add it so they
                    // still stop on a hill. Mathf.Sign(0) is 1, so a standing vehicle counts as
                    // rolling forwards.
                    float adverseSlope = Mathf.Max(0f, -roadSlope * Mathf.Sign(rollSpeed));

                    float drive;
                    if (spinning)
                    {
                        // Spin off the rear wheels: kick the back around while
                        // the nose stays where it was.
                        float spinDir = Mathf.Sign(accel);
                        // Speed in the direction of the spin throttle; negative when rolling the
                        // other way.
                        float along = rollSpeed * spinDir;
                        // Pushes up to SpinSpeed and no further. At 3 m/s, (7 − 3)/dt is far above
                        // 10, so the push is capped at 10 m/s².
                        drive = along < SpinSpeed ? spinDir * Mathf.Min(SpinPush, (SpinSpeed - along) / dt) : 0f;
                        if (planar.sqrMagnitude > 0.01f)
                        {
                            // Scrub is capped at what would stop the planar motion in one step, so
                            // it never reverses the vehicle.
                            float scrub = Mathf.Min(SpinFriction, planar.magnitude / dt);
                            body.AddForce(-planar.normalized * (scrub * scale), ForceMode.Acceleration);
                        }
                    }
                    else if (braking)
                    {
                        // Opposes the roll with brake plus hill pull, capped to stop exactly
                        // within this step rather than push backwards.
                        drive = -Mathf.Sign(rollSpeed) * Mathf.Min(brakeDeceleration + adverseSlope, Mathf.Abs(rollSpeed) / dt);
                    }
                    else if (accel > 0.1f)
                    {
                        // Rolling back faster than 0.3 m/s, forward throttle brakes first. Within
                        // the gear's top speed it accelerates without overshooting. Above it, for
                        // example after a downshift, it sheds up to 3 m/s² per second.
                        if (rollSpeed < -0.3f) drive = Mathf.Min(brakeDeceleration, -rollSpeed / dt);
                        else if (rollSpeed <= CurrentMaxSpeed) drive = Mathf.Min(CurrentAcceleration * accel, (CurrentMaxSpeed - rollSpeed) / dt);
                        else drive = -Mathf.Min(3f, (rollSpeed - CurrentMaxSpeed) / dt);
                        // Each gear can hold a slope up to its configured angle.
                        drive += Mathf.Clamp(roadSlope, 0f, CurrentClimb) * accel;
                    }
                    else if (accel < -0.1f)
                    {
                        // Mirrors the forward case for reverse, with reverseSpeed as the limit and
                        // the first gear's acceleration.
                        if (rollSpeed > 0.3f) drive = -Mathf.Min(brakeDeceleration, rollSpeed / dt);
                        else if (rollSpeed >= -reverseSpeed) drive = -Mathf.Min(gearAccelerations[0] * -accel, (reverseSpeed + rollSpeed) / dt);
                        else drive = Mathf.Min(3f, (-reverseSpeed - rollSpeed) / dt);
                        // Reverse up a hill (nose pointing downhill) gets the first gear's climb
                        // aid in the reverse direction, scaled by how far back the stick is held.
                        drive -= Mathf.Clamp(-roadSlope, 0f, GearClimb(0)) * -accel;
                    }
                    else
                    {
                        // Plain rolling drag, firmer near a stop.
                        float coast = Mathf.Abs(rollSpeed) < AutoBrakeSpeed ? brakeDeceleration * 0.6f + adverseSlope : (drivenNow ? CoastDeceleration : RiderlessDeceleration + adverseSlope);
                        // Coasting: below 2 m/s it is 8.4 m/s² plus hill pull with default brakes.
                        // Above that it is 2.5 m/s² with a driver, or 3.5 plus hill pull without
                        // one. It is capped so the vehicle stops rather than reverses.
                        drive = -Mathf.Sign(rollSpeed) * Mathf.Min(coast, Mathf.Abs(rollSpeed) / dt);
                    }
                    body.AddForce(forward * (drive * scale), ForceMode.Acceleration);

                    // Sideways grip: cancel slipping across the wheels' axle.
                    float lateral = Vector3.Dot(velocity, side);
                    // Sliding lowers grip towards 5%: with grip 9, full slide leaves 0.45 per
                    // second.
                    float useGrip = Mathf.Lerp(grip, grip * SpinGrip, slide);
                    // Capped at what would cancel the slip in one step. Example: 2 m/s of slip
                    // with grip 9 asks for 18 m/s².
                    float lateralForce = Mathf.Clamp(-lateral * useGrip, -Mathf.Abs(lateral) / dt, Mathf.Abs(lateral) / dt);
                    // A second cap of 35 m/s² keeps a sudden slide from snapping the vehicle
                    // sideways.
                    body.AddForce(side * (Mathf.Clamp(lateralForce, -35f, 35f) * scale), ForceMode.Acceleration);
                }

                // Steering fades in with speed and eases off at high speed, so
                // fast driving stays stable.
                float speedInfluence = Mathf.Clamp01(Mathf.Abs(rollSpeed) / 2.5f) * Mathf.Lerp(1f, 0.55f, Mathf.Clamp01(Mathf.Abs(rollSpeed) / 20f));
                // Yaw in rad/s. Example: at 10 m/s the factor is 1 × lerp(1, 0.55, 0.5) = 0.775,
                // so full steer with turnRate 95 gives about 73.6°/s. The speed sign flips
                // steering in reverse, as in a car.
                float yaw = (steer * turnRate * Mathf.Deg2Rad * speedInfluence) * Mathf.Sign(rollSpeed);
                // While the rear slides, the yaw blends towards a faster, throttle-directed spin.
                // In reverse throttle the spin turns the other way.
                if (slide > 0f)
                {
                    // Rear letting go: the back swings out the way it is steered.
                    float spinDir = accel < 0f ? -1f : 1f;
                    float spinYaw = steer * SpinTurnRate * Mathf.Deg2Rad * spinDir;
                    yaw = Mathf.Lerp(yaw, spinYaw, slide);
                }
                // Only the yaw part of the spin, in local space, is steered; roll and pitch are
                // left to the upright torque.
                Vector3 local = transform.InverseTransformDirection(body.angularVelocity);
                // Moves yaw towards the target by dt × SpinPush × scale each step: 0.2 at dt 0.02
                // with all wheels down.
                local.y = Mathf.Lerp(local.y, yaw, Mathf.Clamp01(dt * SpinPush * scale));
                body.angularVelocity = transform.TransformDirection(local);
            }

            // Keeps the frame level, mostly front to back so it doesn't dive under braking or tip into corners.
            Vector3 level = Vector3.Cross(up, Vector3.up);
            // Cross of the vehicle's up with world up is the axis that rights it, with a length
            // equal to the sine of the tilt.
            Vector3 fwd = transform.forward;
            Vector3 rightAxis = transform.right;
            Vector3 spin = body.angularVelocity;
            // Roll and pitch are corrected separately. Pitch gets three times the gain in the air,
            // so the vehicle lands level. Roll rate and pitch rate are damped, pitch half as much.
            Vector3 correction = (Vector3.Project(level, fwd) * rollStability)
                               + (Vector3.Project(level, rightAxis) * (grounded > 0 ? pitchStability : pitchStability * 3f))
                               - (Vector3.Project(spin, fwd) * stabilityDamping)
                               - (Vector3.Project(spin, rightAxis) * (stabilityDamping * 0.5f));
            // Applied as an acceleration, so the gains do not depend on the body's mass or
            // inertia.
            body.AddTorque(correction, ForceMode.Acceleration);
        }

        /// <summary>
        /// The extra pull a gear adds uphill: g·sin(max slope) minus the gear's acceleration, and
        /// never below 0. Example: 40° with acceleration 6 gives 6.31 − 6 = 0.31 m/s²; 30° gives
        /// nothing because 6 already exceeds 4.9.
        /// </summary>
        private float GearClimb(int index)
        {
            float slope = gearSlopeSines[Mathf.Clamp(index, 0, gearSlopeSines.Length - 1)];
            float acceleration = gearAccelerations[Mathf.Clamp(index, 0, gearAccelerations.Length - 1)];
            return Mathf.Max(0f, Physics.gravity.magnitude * slope - acceleration);
        }

        /// <summary>
        /// Counts fixed-step time while settled: at least two wheels down and at most one off,
        /// planar speed under 0.15 m/s, spin under 0.3 rad/s, and tilt under about 45°. After 0.5 s
        /// the motion is zeroed and the body goes kinematic, so it no longer sinks or creeps. Any
        /// unsettled step resets the count.
        /// </summary>
        private void UpdateParking(float dt, int grounded, float planarSpeed)
        {
            bool settled = grounded >= 2 && grounded >= wheels.Length - 1
                        && planarSpeed < 0.15f
                        && body.angularVelocity.magnitude < 0.3f
                        && Vector3.Dot(transform.up, Vector3.up) > 0.7f;
            stillTime = settled ? stillTime + dt : 0f;
            if (stillTime < 0.5f) return;
            parked = true;
            stillTime = 0f;
            body.velocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.isKinematic = true;
        }

        /// <summary>
        /// Puts the body back under physics; Simulate calls it as soon as throttle is applied or
        /// fewer than two wheels touch.
        /// </summary>
        private void Unpark()
        {
            parked = false;
            stillTime = 0f;
            body.isKinematic = false;
        }

        /// <summary>
        /// Non-owner step. The target is the snapshot moved ahead by its velocity for its age, up
        /// to 0.25 s, so 0.1 s at 10 m/s leads by 1 m. More than 8 m off (64 squared) it snaps;
        /// otherwise it eases at 12 per second. Nothing happens before the first snapshot.
        /// </summary>
        private void FollowState(float dt)
        {
            if (!body.isKinematic) body.isKinematic = true;
            if (!hasState) return;

            // Slightly ahead of the last snapshot, to hide network latency.
            float age = Mathf.Min(Time.time - stateTime, 0.25f);
            Vector3 target = statePosition + (stateVelocity * age);
            if ((body.position - target).sqrMagnitude > 64f)
            {
                body.position = target;
                body.rotation = stateRotation;
                return;
            }
            body.MovePosition(Vector3.Lerp(body.position, target, Mathf.Clamp01(dt * 12f)));
            body.MoveRotation(Quaternion.Slerp(body.rotation, stateRotation, Mathf.Clamp01(dt * 12f)));
        }

        /// <summary>
        /// Owner only. It sends every 0.05 s with a driver or 0.25 s without, and only when the
        /// body moved over 2 cm, turned over 0.5°, or the gear changed; a quiet vehicle still sends
        /// every 2 s. Gear is sent as 0 when nobody drives.
        /// </summary>
        private void SendStateIfNeeded()
        {
            syncTimer += Time.deltaTime;
            float interval = HasDriver ? 0.05f : 0.25f;
            if (syncTimer < interval) return;

            int gearNow = HasDriver ? gear : 0;
            bool changed = (body.position - lastSentPosition).sqrMagnitude > 0.0004f
                            || Quaternion.Angle(body.rotation, lastSentRotation) > 0.5f
                            || gearNow != lastSentGear;
            if (!changed && syncTimer < 2.0f) return;

            syncTimer = 0f;
            lastSentPosition = body.position;
            lastSentRotation = body.rotation;
            lastSentGear = gearNow;
            // The host calls the ClientRpc directly; a driving client goes through the server,
            // which relays.
            if (IsServer)
            {
                // The host sends straight to the clients.
                SyncStateClientRpc(body.position, body.rotation, body.velocity, steer, gearNow);
            }
            else
            {
                SyncStateServerRpc(body.position, body.rotation, body.velocity, steer, gearNow);
            }
        }

        /// <summary>
        /// Unreliable: a lost snapshot is simply replaced by the next one. Netcode's default
        /// ownership check applies, so only the owner's calls are accepted.
        /// </summary>
        [ServerRpc(Delivery = RpcDelivery.Unreliable)]
        private void SyncStateServerRpc(Vector3 position, Quaternion rotation, Vector3 velocity, float steerValue, int gearValue)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            // Relay the owner's state to everyone.
            SyncStateClientRpc(position, rotation, velocity, steerValue, gearValue);
        }

        /// <summary>
        /// Also runs on the host. The owner returns at once, so its own echoed state never
        /// overwrites its physics.
        /// </summary>
        [ClientRpc(Delivery = RpcDelivery.Unreliable)]
        private void SyncStateClientRpc(Vector3 position, Quaternion rotation, Vector3 velocity, float steerValue, int gearValue)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            if (IsOwner) return;
            statePosition = position;
            stateRotation = rotation;
            stateVelocity = velocity;
            stateTime = Time.time;
            remoteSteer = steerValue;
            remoteGear = gearValue;
            hasState = true;
        }

        /** Server only: make the vehicle disappear for everyone. */
        internal void DespawnOnServer()
        {
            // Server only, and only while spawned. Seats and tows are cleared before the object is
            // despawned and destroyed.
            if (!IsServer || !IsSpawned) return;
            KickEveryoneOnServer();
            ReleaseAllTowedOnServer();
            NetworkObject.Despawn(true);
        }

        /** Server only: play the store animation on everyone, then despawn. */
        internal void StoreOnServer()
        {
            // Refused while already storing or broken. A running self-destruct is cancelled on all
            // clients first, so it cannot explode during the store animation.
            if (!IsServer || !IsSpawned || storing || IsBroken) return;
            if (selfDestructRoutine != null)
            {
                StopCoroutine(selfDestructRoutine);
                selfDestructRoutine = null;
                SelfDestructClientRpc(false);
            }
            storing = true;
            KickEveryoneOnServer();
            ReleaseAllTowedOnServer();
            StoreAnimationClientRpc();
            StartCoroutine(DespawnAfter(StoreDuration + 0.1f));
        }

        /// <summary>
        /// Checks IsSpawned again, because something else may have despawned the object during the
        /// wait.
        /// </summary>
        private System.Collections.IEnumerator DespawnAfter(float seconds)
        {
            yield return new WaitForSeconds(seconds);
            if (IsSpawned) NetworkObject.Despawn(true);
        }

        /// <summary>
        /// Stops a summon or paint pulse still running, so only the store animation drives the
        /// model. summoning is cleared, and IsBusy now comes from storing alone.
        /// </summary>
        [ClientRpc]
        private void StoreAnimationClientRpc()
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            storing = true;
            if (summonRoutine != null) StopCoroutine(summonRoutine);
            if (pulse != null) StopCoroutine(pulse);
            summonRoutine = null;
            pulse = null;
            summoning = false;
            StartCoroutine(StoreAnimation());
        }

        /// <summary>
        /// Over SummonDuration: scale follows an overshooting ease, peaking near 1.1, and never
        /// drops below 0.02. Yaw unwinds from -900° to 0 and the model rises up to 0.4 m at the
        /// midpoint and back. The final pose is written exactly before summoning clears.
        /// </summary>
        private System.Collections.IEnumerator SummonAnimation()
        {
            summoning = true;
            float t = 0f;
            while (t < 1f)
            {
                t = Mathf.Min(1f, t + (Time.deltaTime / SummonDuration));
                float eased = EaseOutCubic(t);
                // Two and a half turns that wind down to the starting heading.
                float spin = (1f - eased) * 360f * -2.5f;
                SetModelPose(Mathf.Max(0.02f, EaseOutBack(t)), spin, Mathf.Sin(t * Mathf.PI) * 0.4f);
                yield return null;
            }
            SetModelPose(1f, 0f, 0f);
            summoning = false;
        }

        /// <summary>
        /// Over StoreDuration: scale falls quadratically to 0.02 while the model turns 540° and
        /// bobs up to 0.3 m. The model is deactivated at the end, shortly before the server
        /// despawns the object.
        /// </summary>
        private System.Collections.IEnumerator StoreAnimation()
        {
            float t = 0f;
            while (t < 1f)
            {
                t = Mathf.Min(1f, t + (Time.deltaTime / StoreDuration));
                float eased = t * t;
                SetModelPose(Mathf.Max(0.02f, 1f - eased), eased * 360f * 1.5f, Mathf.Sin(t * Mathf.PI) * 0.3f);
                yield return null;
            }
            if (model != null) model.gameObject.SetActive(false);
        }

        /// <summary>
        /// Swells the model to 1.08 at the midpoint of 0.35 s and back to 1. Frames where IsBusy is
        /// true are skipped, because the summon and store animations own the scale then.
        /// </summary>
        private System.Collections.IEnumerator PaintPulse()
        {
            float t = 0f;
            while (t < 1f)
            {
                t = Mathf.Min(1f, t + (Time.deltaTime / 0.35f));
                if (!IsBusy) model.localScale = Vector3.one * (1f + (0.08f * Mathf.Sin(t * Mathf.PI)));
                yield return null;
            }
            if (!IsBusy) model.localScale = Vector3.one;
            pulse = null;
        }

        /// <summary>
        /// Overwrites the model's scale, yaw and height outright, which also replaces any corner
        /// lean.
        /// </summary>
        private void SetModelPose(float scale, float yaw, float lift)
        {
            if (model == null) return;
            model.localScale = Vector3.one * scale;
            model.localRotation = Quaternion.Euler(0f, yaw, 0f);
            model.localPosition = Vector3.up * lift;
        }

        /// <summary>
        /// Fast start, slow finish: t = 0.5 gives 0.875.
        /// </summary>
        private static float EaseOutCubic(float t)
        {
            float inverse = 1f - t;
            return 1f - (inverse * inverse * inverse);
        }

        /// <summary>
        /// Returns 0 at t = 0 and 1 at t = 1. With this overshoot constant it rises to about 1.10
        /// near t = 0.58, which gives the summon its bounce.
        /// </summary>
        private static float EaseOutBack(float t)
        {
            const float overshoot = 1.70158f;
            float inverse = t - 1f;
            return 1f + ((overshoot + 1f) * inverse * inverse * inverse) + (overshoot * inverse * inverse);
        }

        /// <summary>
        /// Any client may request paint. The index is clamped before use, requests are refused
        /// while storing or broken, and the keys item records the paint before everyone applies it
        /// with effects.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        internal void PaintServerRpc(int index)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            index = Paints.Clamp(index);
            if (!IsSpawned || storing || IsBroken) return;
            if (keys != null) keys.SetPaintOnServer(index);
            SetPaintClientRpc(index, true);
        }

        /// <summary>
        /// Also callable with effects false to apply a paint silently, without spray sound or
        /// pulse. Each client clamps the index again before applying.
        /// </summary>
        [ClientRpc]
        internal void SetPaintClientRpc(int index, bool effects)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            paint = Paints.Clamp(index);
            Paints.Apply(bodyRenderer, paintSlot, factoryPaint, paint);
            if (!effects) return;
            if (audioSource != null && Borrowed.SpraySound != null)
            {
                audioSource.PlayOneShot(Borrowed.SpraySound);
                // Also sends the spray sound over walkie-talkies in range.
                WalkieTalkie.TransmitOneShotAudio(audioSource, Borrowed.SpraySound, 0.6f);
            }
            // Skipped while a pulse is running, while busy, or without a model.
            if (pulse == null && !IsBusy && model != null) pulse = StartCoroutine(PaintPulse());
        }

        // ----------------------------------------------------------------- damage
        // Health is kept by the server and synced to every client.

        public bool IsBroken => breaking || wrecked;
        /// <summary>
        /// Server-authoritative health, copied to clients by ImpactClientRpc.
        /// </summary>
        internal int Health => health;
        internal int MaxHealth => maxHealth;
        internal bool SelfDestructRunning => selfDestructRoutine != null;

        /// <summary>
        /// Where the fire effect is attached; the vehicle root is used when empty.
        /// </summary>
        public Transform firePoint;

        /// <summary>
        /// Both are replaced in AwakeDamage by the per-kind config value, at least 1.
        /// </summary>
        private int maxHealth = 12;
        private int health = 12;
        /// <summary>
        /// Start time and largest damage of the current hit burst, used by OnImpact to merge
        /// contacts.
        /// </summary>
        private float lastImpactTime = -10f;
        private int lastImpactDamage;

        /// <summary>
        /// Seconds between catching fire from damage and exploding.
        /// </summary>
        private const float BreakDelay = 3f;
        /// <summary>
        /// Downward speed in m/s that the suspension absorbs on a landing.
        /// </summary>
        private const float LandingCushion = 8f;
        /// <summary>
        /// Collisions on these layers are ignored in OnCollisionEnter; players, enemies, ragdolls
        /// and props are handled by their own checks.
        /// </summary>
        private const int PlayerLayer = 3;
        private const int PropsLayer = 6;
        private const int EnemiesLayer = 19;
        private const int RagdollLayer = 20;

        /// <summary>
        /// breaking means on fire and counting down, wrecked means exploded. IsBroken covers both.
        /// </summary>
        private bool breaking;
        private bool wrecked;
        private float airTime;
        /// <summary>
        /// Peak downward speed during the current airborne time.
        /// </summary>
        private float airDownSpeed;

        // Things hit most recently, so one pass through a target does not
        // register as several hits.
        private readonly Dictionary<EnemyAI, float> enemyHits = new Dictionary<EnemyAI, float>();
        /// <summary>
        /// Time of the last bump for each player. It is consulted only within the 0.5 s window.
        /// </summary>
        private readonly Dictionary<PlayerControllerB, float> playerBumps = new Dictionary<PlayerControllerB, float>();
        /// <summary>
        /// Per client, because each client checks only its own player.
        /// </summary>
        private float lastRunOverTime = -10f;
        private float lastShoveTime = -10f;

        // Self-destruct.
        public const float SelfDestructDelay = 5f;
        /// <summary>
        /// The last countdown second that beeped, so each whole second beeps once.
        /// </summary>
        private int lastBeepSecond = -1;
        private bool selfDestructArmed;
        /// <summary>
        /// Each client computes this from its own clock when the arm message arrives, so countdowns
        /// may differ slightly between clients.
        /// </summary>
        private float selfDestructEndsAt;
        /// <summary>
        /// Server only. Non-null while the countdown runs.
        /// </summary>
        private Coroutine selfDestructRoutine;

        // Fire.
        private GameObject fire;
        /// <summary>
        /// Whether the fire effect is meant to be on, so UpdateFire acts only on a change.
        /// </summary>
        private bool fireOn;
        /// <summary>
        /// A wrecked hulk keeps burning until this time, 25 s after the explosion.
        /// </summary>
        private float fireUntil;
        /// <summary>
        /// UpdateFire is also re-run on this 0.5 s timer, so the hulk's fire goes out without a
        /// network message.
        /// </summary>
        private float fireCheckTimer;

        /// <summary>
        /// A config value below 1 is raised to 1, so a vehicle always starts with some health.
        /// </summary>
        private void AwakeDamage()
        {
            PluginConfig config = Plugin.BoundConfig;
            maxHealth = Mathf.Max(1, kind == RideKind.Motorbike ? config.MotorbikeHealth.Value : config.GolfCartHealth.Value);
            health = maxHealth;
        }

        /** Damage for a collision at this speed, in m/s. 0 means nothing happens. */
        private static int DamageFor(float speed)
        {
            // Maps impact speed in m/s to damage in steps. Example: 15 m/s gives 2. From 34 m/s it
            // returns 1000, more than any health set below that.
            if (speed < 9f) return 0;   // ~32 km/h
            if (speed < 13f) return 1;  // ~47
            if (speed < 18f) return 2;  // ~65
            if (speed < 24f) return 4;  // ~86
            if (speed < 29f) return 6;  // ~104
            if (speed < 34f) return 9;  // ~122
            return 1000;                // beyond that, it is a wreck
        }

        // ------------------------------------------------------------ impacts

        // Remembers how steeply we came down, so landing after a fall counts.
        private void TrackFall(int grounded, float dt)
        {
            // Only airborne spells longer than 0.25 s count on landing, and the peak downward
            // speed minus 8 is reported. Example: landing at 20 m/s reports 12, which is 1 damage
            // with a medium sound; landing at 11 reports 3, which OnImpact ignores.
            if (grounded == 0)
            {
                airTime += dt;
                airDownSpeed = Mathf.Max(airDownSpeed, -body.velocity.y);
            }
            else
            {
                // The first 8 m/s of a landing is the suspension doing its job.
                if (airTime > 0.25f) OnImpact(airDownSpeed - LandingCushion, transform.position);
                airTime = 0f;
                airDownSpeed = 0f;
            }
        }

        /// <summary>
        /// Owner only, and only while the body is simulated. The contacts are averaged to one
        /// normal and one point. A vehicle hit goes to HitVehicle; everything else turns the
        /// impulse into a speed change and reports it.
        /// </summary>
        private void OnCollisionEnter(Collision collision)
        {
            if (!IsSpawned || !IsOwner || IsBusy || wrecked || body.isKinematic) return;
            Collider other = collision.collider;
            int layer = other.gameObject.layer;
            // These contacts are handled by CheckEnemyHits, CheckPlayerBumps and CheckRunOver
            // instead.
            if (layer == PlayerLayer || layer == EnemiesLayer || layer == RagdollLayer || layer == PropsLayer) return;
            RideVehicle otherVehicle = other.GetComponentInParent<RideVehicle>();
            if (otherVehicle == this) return;

            // Where along the vehicle.
            int count = collision.contactCount;
            // Summed, then normalised, so many contacts along one face give one impact direction.
            Vector3 normal = Vector3.zero;
            Vector3 impact = Vector3.zero;
            for (int i = 0; i < count; i++)
            {
                ContactPoint contact = collision.GetContact(i);
                normal += contact.normal;
                impact += contact.point;
            }
            // With no contacts reported, the impact is placed at the vehicle's centre and the
            // normal stays zero, so it counts as a wall hit.
            if (count > 0)
            {
                normal.Normalize();
                impact /= count;
            }
            else
            {
                impact = transform.position;
            }

            // Vehicle-on-vehicle hits skip the impulse path and use the closing speed and mass
            // split instead.
            if (otherVehicle != null)
            {
                HitVehicle(otherVehicle, collision, normal, impact);
                return;
            }

            // A wall, a ramp, props or terrain. Against the ground the first
            // part of the hit is taken up by the suspension.
            float speed = collision.impulse.magnitude / body.mass;
            // Impulse over mass is the speed change. 1500 N·s on 150 kg is 10 m/s, so 1 damage
            // against a wall. Against ground (normal over 0.7 up) it becomes 2 m/s, which is
            // ignored.
            OnImpact(normal.y > 0.7f ? speed - LandingCushion : speed, impact);
        }

        /// <summary>
        /// Takes the closing speed along the contact normal × 1.5 and splits it by mass. Each side
        /// is hurt in proportion to the other's mass. Example: 150 kg hitting 300 kg at 10 m/s
        /// gives this side 10 (1 damage) and the other 5 (none), with a push of 3.33 m/s. The other
        /// side is pushed and damaged only if it is empty and intact.
        /// </summary>
        private void HitVehicle(RideVehicle other, Collision collision, Vector3 normal, Vector3 point)
        {
            // Only a driven vehicle handles a vehicle-on-vehicle collision.
            if (!HasDriver) return;

            // The closing speed along the contact normal.
            float speed = Mathf.Abs(Vector3.Dot(collision.relativeVelocity, normal));

            // Each side's share of the damage is in proportion to the other's mass.
            float myMass = body.mass;
            // A heavier other vehicle means a bigger share of the damage here.
            float otherMass = other.body.mass;
            float total = myMass + otherMass;

            // The 1.5 factor makes the mass-weighted closing speed comparable to the wall speeds
            // DamageFor expects.
            float theirShare = speed * 1.5f * otherMass / total;
            OnImpact(theirShare, point);

            // An empty vehicle that was hit is pushed and damaged through the server.
            if (!other.HasDriver && !other.IsBroken)
            {
                // The other vehicle is pushed away from the contact by this side's mass-weighted
                // share of the closing speed.
                Vector3 push = -normal * (speed * myMass / total);
                other.HitByVehicleServerRpc(push, DamageFor(speed * 1.5f * myMass / total));
            }
        }

        /** Shared impact handling, for vehicles, walls, enemies and people. */
        private void OnImpact(float speed, Vector3 point)
        {
            // Under 4 m/s nothing is sent; from there, under 8 plays a light sound, under 14 a
            // medium one, and otherwise a heavy one. Within 0.5 s of a burst's first hit, only
            // damage above the burst's highest so far is sent. Example: 2 then 4 sends 2 and 2,
            // while 4 then 2 sends 4 and nothing. The window is not extended by later hits.
            if (speed < 4f) return;
            int damage = DamageFor(speed);
            int sound = speed < 8f ? 0 : speed < 14f ? 1 : 2;

            // Several contacts within one hit of each other count once.
            if (Time.time - lastImpactTime < 0.5f)
            {
                // A weaker follow-up inside the window is dropped entirely, sound included.
                if (damage <= lastImpactDamage) return;
                int extra = damage - lastImpactDamage;
                lastImpactDamage = damage;
                damage = extra;
            }
            else
            {
                lastImpactTime = Time.time;
                lastImpactDamage = damage;
            }

            // Zero damage is still sent, so the collision sound plays for light knocks.
            ImpactServerRpc(damage, sound);
        }

        /**
         * The box covering the vehicle in its own space, stretched in the
         * direction of travel so something about to be hit still counts.
         */
        private (float halfWidth, float back, float front) SweptBox(Vector3 velocity, float margin)
        {
            // The lead is 12% of forward speed, clamped to 0.1–1.8 m and added only on the side of
            // travel. Example: footprint.z 1.5, margin 0.25, 10 m/s forwards gives front 2.95,
            // back -1.75 and half width footprint.x + 0.25.
            float forwardSpeed = Vector3.Dot(velocity, transform.forward);
            float lead = Mathf.Clamp(Mathf.Abs(forwardSpeed) * 0.12f, 0.1f, 1.8f);
            float halfWidth = footprint.x + margin;
            float front = footprint.z + margin + (forwardSpeed > 0 ? lead : 0f);
            float back = -(footprint.z + margin + (forwardSpeed < 0 ? lead : 0f));
            return (halfWidth, back, front);
        }

        /// <summary>
        /// Owner only, from 2 m/s. The swept box is centred at footprint.y and reaches 0.2 m past
        /// it up and down. Trigger colliders are included, since enemy hitboxes are triggers. It
        /// hits the first living enemy that is ahead within 80° and not hit in the last 0.8 s.
        /// </summary>
        private void CheckEnemyHits()
        {
            if (IsBroken) return;
            Vector3 velocity = body.velocity;
            Vector3 heading = Vector3.ProjectOnPlane(velocity, Vector3.up);
            float speed = heading.magnitude;
            if (speed < 2f) return;

            // A 0.25 m margin around the body, plus the lead in the direction of travel.
            var box = SweptBox(velocity, 0.25f);
            Vector3 center = transform.TransformPoint(new Vector3(0f, footprint.y, (box.front + box.back) * 0.5f));
            Vector3 halfExtents = new Vector3(box.halfWidth, footprint.y + 0.2f, (box.front - box.back) * 0.5f);

            // Holds at most 24 colliders; further overlaps in the same step are not seen.
            int hits = Physics.OverlapBoxNonAlloc(center, halfExtents, overlapBuffer, transform.rotation, 1 << EnemiesLayer, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hits; i++)
            {
                EnemyAICollisionDetect detect = overlapBuffer[i].GetComponent<EnemyAICollisionDetect>();
                EnemyAI enemy = detect != null ? detect.mainScript : null;
                if (enemy == null || enemy.isEnemyDead) continue;
                // The ghost girl cannot be hit.
                if (enemy is DressGirlAI) continue;
                // One hit per pass, not one per physics tick.
                if (enemyHits.TryGetValue(enemy, out float last) && Time.time - last < 0.8f) continue;
                // It has to be ahead of where we are heading, not beside us or behind.
                Vector3 to = Vector3.ProjectOnPlane(enemy.transform.position - transform.position, Vector3.up);
                // Anything more than 80° off the heading is beside or behind and is skipped.
                if (Vector3.Angle(heading, to) > 80f) continue;

                enemyHits[enemy] = Time.time;
                HitEnemy(enemy, velocity, heading, speed);
                // At most one enemy per physics step, since each hit rewrites the vehicle's
                // velocity.
                break;
            }
            // The table is emptied once it passes 32 entries, so it cannot grow without bound; the
            // cooldowns go with it.
            if (enemyHits.Count > 32) enemyHits.Clear();
        }

        /// <summary>
        /// Calls the enemy's local hit with the driver as attacker and rewrites the vehicle's
        /// velocity by enemy size. These calls go straight to ImpactServerRpc, so OnImpact's burst
        /// merging does not apply.
        /// </summary>
        private void HitEnemy(EnemyAI enemy, Vector3 velocity, Vector3 heading, float speed)
        {
            // Harm scales with speed; a slow brush does barely anything.
            int hitForce = speed >= 15f ? 5 : speed >= 10f ? 3 : speed >= 6f ? 2 : 1;
            // Points back against the vehicle's flat heading and is used for bounces.
            Vector3 knockback = -heading.normalized;
            // An enemy with no type data is treated as giant.
            switch (enemy.enemyType != null ? enemy.enemyType.EnemySize : EnemySize.Giant)
            {
                case EnemySize.Medium:
                    // The vehicle bounces back off it and takes some damage.
                    enemy.HitEnemyOnLocalClient(speed >= 15f ? 3 : 1, heading.normalized, DriverPlayer, true);
                    // Bounces back at half speed, clamped to 5–10 m/s, with a 2.5 m/s hop; 12 m/s
                    // gives 6 m/s back.
                    body.velocity = (knockback * Mathf.Clamp(speed * 0.5f, 5f, 10f)) + (Vector3.up * 2.5f);
                    ImpactServerRpc(speed >= 15f ? 3 : 2, 2);
                    break;
                // Giants need 9 m/s to take more than one point of damage.
                case EnemySize.Giant:
                    // Slowly, it only gets a single hit and pushes the vehicle back.
                    if (speed < 9f)
                    {
                        // A slow bump: the giant takes 1, the vehicle is pushed back at least 4
                        // m/s, and no damage is reported, only a medium sound.
                        enemy.HitEnemyOnLocalClient(1, heading.normalized, DriverPlayer, true);
                        body.velocity = (knockback * Mathf.Max(4f, speed * 0.6f)) + (Vector3.up * 1.5f);
                        ImpactServerRpc(0, 1);
                        break;
                    }
                    // Above 9 m/s the giant takes the speed-banded hit and the vehicle keeps 45%
                    // of its velocity.
                    enemy.HitEnemyOnLocalClient(hitForce, heading.normalized, DriverPlayer, true);
                    body.velocity = (velocity * 0.45f) + (Vector3.up * 1.5f);
                    ImpactServerRpc(speed >= 15f ? 2 : 1, 2);
                    break;
                // Small and any other sizes: the vehicle keeps 90% of its speed and takes no
                // damage, with only a light sound.
                default:
                    // Small enemies barely slow the vehicle and do it no harm.
                    enemy.HitEnemyOnLocalClient(hitForce, heading.normalized, DriverPlayer, true);
                    body.velocity = velocity * 0.9f;
                    ImpactServerRpc(0, 0);
                    break;
            }
        }

        /** Players in the path slow the vehicle: it bounces back at low speed and loses some speed above it. */
        private void CheckPlayerBumps()
        {
            // Owner only, from 1.5 m/s. It checks every living, controlled player not riding this
            // vehicle against the swept box with a 0.4 m margin, ahead within 75°. The first match
            // changes the vehicle's speed: under 4 m/s it bounces back at 1.5 m/s, above that it
            // keeps 85%. The bumped player's own damage is worked out on their client in
            // CheckRunOver.
            if (IsBroken) return;
            Vector3 velocity = body.velocity;
            Vector3 heading = Vector3.ProjectOnPlane(velocity, Vector3.up);
            float speed = heading.magnitude;
            if (speed < 1.5f) return;

            // The player's position is tested in the vehicle's local space, against the box's
            // width, length and a height band.
            var box = SweptBox(velocity, 0.4f);
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
                if (IsRiding(player)) continue;
                Vector3 local = transform.InverseTransformPoint(player.transform.position);
                if (Mathf.Abs(local.x) > box.halfWidth) continue;
                if (local.z > box.front || local.z < box.back) continue;
                // Height band from 0.8 m below the origin up to 0.4 m short of the vehicle's full
                // height.
                if (local.y < -0.8f || local.y > footprint.y * 2f - 0.4f) continue;
                Vector3 to = Vector3.ProjectOnPlane(player.transform.position - transform.position, Vector3.up);
                if (Vector3.Angle(heading, to) > 75f) continue;
                // Once per player every half second.
                if (playerBumps.TryGetValue(player, out float last) && Time.time - last < 0.5f) continue;

                playerBumps[player] = Time.time;
                // At most one player changes the speed per step, since the method returns here.
                body.velocity = speed < 4f ? -heading.normalized * 1.5f : velocity * 0.85f;
                return;
            }
        }

        /// <summary>
        /// A player counts as riding if they are in either seat, or parented directly under the
        /// vehicle root.
        /// </summary>
        private bool IsRiding(PlayerControllerB player)
        {
            int id = (int)player.playerClientId;
            return occupants[DriverSeat] == id || occupants[PassengerSeat] == id || player.transform.parent == transform;
        }

        /** Someone standing in the path of a moving vehicle. */
        private void CheckRunOver(PlayerControllerB local)
        {
            // Each client checks only its own player against each vehicle. Non-owners use the
            // snapshot velocity and shift the player back by 0.1 s of travel, to allow for the
            // vehicle being shown a little behind. Beside the vehicle the player gets a sideways
            // shove every 0.25 s. Ahead within 75°, a hit lands at most every 0.5 s, with
            // speed-banded damage and a launch.
            if (localSeat >= 0 || IsBusy || wrecked) return;
            if (local.isPlayerDead || !local.isPlayerControlled || local.inSpecialInteractAnimation) return;
            if (IsRiding(local)) return;

            // On non-owners the body's velocity is zero because it is kinematic, so the snapshot
            // velocity is used.
            Vector3 velocity = IsOwner ? body.velocity : stateVelocity;
            Vector3 heading = Vector3.ProjectOnPlane(velocity, Vector3.up);
            float speed = heading.magnitude;
            if (speed < 1f) return;

            // Allow for the vehicle being shown a little behind where it is.
            Vector3 extra = IsOwner ? Vector3.zero : velocity * 0.1f;
            Vector3 relative = transform.InverseTransformPoint(local.transform.position - extra);
            var box = SweptBox(velocity, 0.45f);
            if (Mathf.Abs(relative.x) > box.halfWidth) return;
            if (relative.z > box.front || relative.z < box.back) return;
            if (relative.y < -0.8f || relative.y > footprint.y * 2f - 0.4f) return;

            // Push sideways around the vehicle when they are beside it rather than ahead.
            Vector3 to = Vector3.ProjectOnPlane(local.transform.position - (transform.position + extra), Vector3.up);
            Vector3 lat = Vector3.Project(to, transform.right);
            // If the player is within 5 cm of the centre line (0.0025 squared), the push defaults
            // to the vehicle's right.
            Vector3 away = lat.sqrMagnitude > 0.0025f ? lat.normalized : transform.right;
            // More than 75° off the heading means beside the vehicle: a gentle 4 m/s shove and no
            // damage.
            if (Vector3.Angle(heading, to) > 75f)
            {
                if (Time.time - lastShoveTime < 0.25f) return;
                lastShoveTime = Time.time;
                local.externalForceAutoFade += away * 4f;
                return;
            }
            // A separate half-second cooldown from the shove's, so grazing shoves do not delay a
            // real hit.
            if (Time.time - lastRunOverTime < 0.5f) return;
            lastRunOverTime = Time.time;

            // Damage by speed: nothing at walking pace, more the faster it
            // goes, and death from 20 m/s (~72 km/h) up.
            int damage = speed >= 20f ? 100 : speed >= 15f ? 80 : speed >= 12f ? 60 : speed >= 8f ? 40 : speed >= 5f ? 10 : 0;

            // Example at 10 m/s: 40 damage, and a blow of 1.1 along the heading, 5 sideways and 6
            // up. Lerp clamps, so the upward part stays at 9 above 20 m/s.
            Vector3 blow = (heading.normalized * 1.1f) + (away * Mathf.Max(4f, speed * 0.5f)) + (Vector3.up * Mathf.Lerp(3f, 9f, speed / 20f));
            // Capped at 40 m/s, whatever the parts add to.
            blow = Vector3.ClampMagnitude(blow, 40f);
            if (damage >= 100)
            {
                local.KillPlayer(blow, true, CauseOfDeath.Crushing);
            }
            else
            {
                if (damage > 0) local.DamagePlayer(damage, true, true, CauseOfDeath.Crushing, 0, false, blow);
                // Enough sideways push to roll them off the bonnet either way.
                if (!local.isPlayerDead && local.externalForceAutoFade.sqrMagnitude < blow.sqrMagnitude) local.externalForceAutoFade = blow;
            }
            // The vehicle reports the hit from 5 m/s: no damage and a medium sound below 9, 1
            // damage and a heavy sound from 9.
            if (speed >= 5f) ImpactServerRpc(speed >= 9f ? 1 : 0, speed >= 9f ? 2 : 1);
        }

        /// <summary>
        /// Any client may report damage; the NetworkManager check guards against calls during
        /// shutdown.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ImpactServerRpc(int damage, int sound)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            DamageOnServer(damage, sound);
        }

        /** A vehicle hits this one: absorb its push and whatever damage it earns. */
        [ServerRpc(RequireOwnership = false)]
        private void HitByVehicleServerRpc(Vector3 push, int damage)
        {
            // Runs on the server for a vehicle that another client hit.
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            // Refused while broken or busy, so a wreck or an animating vehicle takes no shove.
            if (!IsSpawned || IsBroken || IsBusy) return;
            // The push is applied only when the server owns the vehicle, which is the case while
            // nobody drives it. It is capped at 15 m/s and unparks it first.
            if (IsOwner)
            {
                if (parked) Unpark();
                body.isKinematic = false;
                body.AddForce(Vector3.ClampMagnitude(push, 15f), ForceMode.VelocityChange);
            }
            // Damage of 2 or more plays the heavy sound, anything less the medium one.
            DamageOnServer(damage, damage >= 2 ? 2 : 1);
        }

        /** Server: apply damage and tell everyone how things stand. */
        private void DamageOnServer(int damage, int sound)
        {
            // While breaking, health stays at 0 but the sound still plays. Reaching 0 starts
            // BreakOnServer once, because breaking is then set.
            if (!IsSpawned || wrecked) return;
            if (!breaking && damage > 0) health = Mathf.Max(0, health - damage);
            ImpactClientRpc(health, sound);
            if (!breaking && health <= 0) BreakOnServer(false);
        }

        /** Server: set the health; a negative value restores it to full. */
        internal void SetHealthOnServer(int value)
        {
            // A negative value restores full health; any other is clamped to 1..max, so this never
            // breaks the vehicle. Example: 0 becomes 1. Sound -1 makes the update silent.
            if (!IsSpawned || IsBroken) return;
            health = value < 0 ? maxHealth : Mathf.Clamp(value, 1, maxHealth);
            ImpactClientRpc(health, -1);
        }

        /// <summary>
        /// Copies health and plays the matching sound on every client. Medium and heavy also make
        /// an audible noise of radius 14 or 22 for the round manager. Fire is updated in every
        /// case, since low health lights it.
        /// </summary>
        [ClientRpc]
        private void ImpactClientRpc(int newHealth, int sound)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            health = newHealth;

            // sound: -1 none, 0 light, 1 medium, 2 heavy.
            if (sound < 0) { UpdateFire(); return; }
            // Sound 0 plays at 0.6 volume, medium and heavy at full volume.
            AudioClip[] clips = sound == 0 ? Borrowed.LightCollisions : sound == 1 ? Borrowed.MediumCollisions : Borrowed.HeavyCollisions;
            if (clips != null && clips.Length > 0) PlayEffect(clips[Random.Range(0, clips.Length)], sound == 0 ? 0.6f : 1f);
            if (sound >= 1 && RoundManager.Instance != null) RoundManager.Instance.PlayAudibleNoise(transform.position, sound == 1 ? 14f : 22f, 0.6f, 0, false, 0);
            UpdateFire();
        }

        // ------------------------------------------------------------ breaking

        /** Server: catch fire, counting down to the explosion. */
        internal void BreakOnServer(bool selfDestruct)
        {
            // Sets health to 0 and breaking, stops any countdown still running, releases tows and
            // tells clients. A damage break throws riders off; a self-destruct leaves them to be
            // ejected at the explosion. The explosion follows after BreakDelay, or at once for
            // self-destruct.
            if (!IsSpawned || IsBroken) return;
            breaking = true;
            health = 0;
            if (selfDestructRoutine != null)
            {
                StopCoroutine(selfDestructRoutine);
                selfDestructRoutine = null;
            }
            ReleaseAllTowedOnServer();
            BreakClientRpc(selfDestruct);
            if (!selfDestruct) KickEveryoneOnServer(true);
            // With 0 s, ExplodeAfter skips its wait, so the coroutine runs up to ExplodeClientRpc
            // inside this call.
            StartCoroutine(ExplodeAfter(selfDestruct ? 0f : BreakDelay));
        }

        // Explodes after the delay, unless it already has.
        private System.Collections.IEnumerator ExplodeAfter(float seconds)
        {
            // Does nothing if the vehicle was despawned or already exploded in the meantime.
            // Otherwise the keys item is marked wrecked before clients are told.
            if (seconds > 0f) yield return new WaitForSeconds(seconds);
            if (!IsSpawned || wrecked) yield break;
            if (keys != null) keys.SetWreckedOnServer();
            ExplodeClientRpc();
        }

        /// <summary>
        /// Every client marks the vehicle as breaking, turns the lights off without a click and
        /// starts the fire. A rider gets a warning tip, unless this is a self-destruct, whose
        /// countdown already warned them.
        /// </summary>
        [ClientRpc]
        private void BreakClientRpc(bool selfDestruct)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            breaking = true;
            health = 0;
            selfDestructArmed = false;
            SetLightsLocal(LightsOff, false);
            UpdateFire();

            if (localSeat >= 0 && !selfDestruct) HUDManager.Instance.DisplayTip(DisplayName, "It's on fire and about to blow up!", true);
        }

        /// <summary>
        /// Every client switches from breaking to wrecked and spawns the explosion just above the
        /// vehicle. The cart passes larger values and a borrowed explosion sound; the bike passes
        /// null. Seated riders are ejected, the body and lamps are scorched, and the fire keeps
        /// burning 25 s. The owner throws the hulk up at 9 m/s with a random spin.
        /// </summary>
        [ClientRpc]
        private void ExplodeClientRpc()
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            breaking = false;
            wrecked = true;
            selfDestructArmed = false;

            Vector3 blast = transform.position + (transform.up * (footprint.y + 0.2f));
            bool isCart = kind == RideKind.GolfCart;
            Landmine.SpawnExplosion(blast, true, isCart ? 3.5f : 3f, isCart ? 8f : 7f, 40, 120f, isCart ? Borrowed.CruiserExplosion : null, true);

            PlayerControllerB local = LocalPlayer;
            if (localSeat >= 0 && local != null && !local.isPlayerDead) LocalExit();

            // Scorch rather than shatter: the hulks are left behind.
            Paints.Scorch(bodyRenderer);
            foreach (MeshRenderer lamp in headlightLamps) Paints.Scorch(lamp);
            if (chainsVisual != null) Paints.Scorch(chainsVisual.GetComponent<Renderer>());
            SetLightsLocal(LightsOff, false);
            fireUntil = Time.time + 25f;
            UpdateFire();

            if (IsOwner)
            {
                if (parked) Unpark();
                body.isKinematic = false;
                body.AddForce(Vector3.up * 9f, ForceMode.VelocityChange);
                body.AddTorque(Random.insideUnitSphere * 4f, ForceMode.VelocityChange);
            }
        }

        /// <summary>
        /// The fire is wanted while breaking, for 25 s after wrecking, or while intact with health
        /// at or below a quarter of max (at least 2). Example: max 12 burns at 3 or less; max 6
        /// burns at 2 or less. The effect object is created once on first need and reused.
        /// </summary>
        private void UpdateFire()
        {
            bool wanted = breaking || (wrecked && Time.time < fireUntil)
                       || (!wrecked && health > 0 && health <= Mathf.Max(2, maxHealth / 4));
            if (wanted == fireOn) return;
            fireOn = wanted;

            if (wanted && fire == null) fire = Borrowed.MakeFire(firePoint != null ? firePoint : transform);
            if (fire == null) return;
            foreach (ParticleSystem particles in fire.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (wanted) particles.Play(true);
                else particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            AudioSource burning = fire.GetComponentInChildren<AudioSource>(true);
            if (burning != null)
            {
                if (wanted) burning.Play();
                else burning.Stop();
            }
        }

        /// <summary>
        /// Set in SetupHorn to 1.3 for the motorbike, 1 otherwise.
        /// </summary>
        private float hornPitch = 1f;

        /// <summary>
        /// Every client re-checks the fire every 0.5 s. While armed, it beeps once as each whole
        /// second from 5 down to 0 is reached, using the rounded-up remaining time.
        /// </summary>
        private void UpdateDamageEffects()
        {
            fireCheckTimer -= Time.deltaTime;
            if (fireCheckTimer <= 0f) { fireCheckTimer = 0.5f; UpdateFire(); }

            if (!selfDestructArmed) return;
            int second = Mathf.CeilToInt(selfDestructEndsAt - Time.time);
            if (second != lastBeepSecond && second >= 0)
            {
                lastBeepSecond = second;
                PlayEffect(Borrowed.Beep, 1f);
            }
        }

        // ----------------------------------------------------- self-destruct

        // Server decides; everyone is told.

        internal bool SetSelfDestructOnServer(bool arm)
        {
            // Returns false when it cannot act, and true when the countdown already matches the
            // request, without sending anything. A change starts or stops the coroutine and tells
            // every client.
            if (!IsSpawned || IsBroken || IsBusy) return false;
            bool running = selfDestructRoutine != null;
            if (arm == running) return true;
            if (arm)
            {
                selfDestructRoutine = StartCoroutine(SelfDestructCountdown());
            }
            else
            {
                StopCoroutine(selfDestructRoutine);
                selfDestructRoutine = null;
            }
            SelfDestructClientRpc(arm);
            return true;
        }

        /// <summary>
        /// The handle is cleared before BreakOnServer, so BreakOnServer does not stop this
        /// coroutine while it is still running.
        /// </summary>
        private System.Collections.IEnumerator SelfDestructCountdown()
        {
            yield return new WaitForSeconds(SelfDestructDelay);
            selfDestructRoutine = null;
            if (IsSpawned && !IsBroken) BreakOnServer(true);
        }

        /// <summary>
        /// Every client sets its own end time from its clock, even on disarm, where it is unused.
        /// screenTimer 0 makes the screen redraw next frame. Only a player aboard gets the tip.
        /// </summary>
        [ClientRpc]
        private void SelfDestructClientRpc(bool arm)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            selfDestructArmed = arm;
            selfDestructEndsAt = Time.time + SelfDestructDelay;
            lastBeepSecond = -1;
            screenTimer = 0f;

            // Warn whoever is aboard, who is the only one who needs it.
            PlayerControllerB local = LocalPlayer;
            bool aboard = local != null && (localSeat >= 0 || IsRiding(local));
            if (!aboard) return;
            if (arm) HUDManager.Instance.DisplayTip(DisplayName, $"Someone set off the self-destruct: {SelfDestructDelay:0} seconds. Get off and run!", true);
            else HUDManager.Instance.DisplayTip(DisplayName, "Self-destruct stopped.", false);
        }

        /// <summary>
        /// Null when the driver seat is empty; it is passed to enemies as the attacker.
        /// </summary>
        private PlayerControllerB DriverPlayer
        {
            get
            {
                int id = occupants[DriverSeat];
                PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
                return id >= 0 && id < players.Length ? players[id] : null;
            }
        }

        /// <summary>
        /// Silently skips a missing clip or source, so borrowed sounds that were not found just
        /// play nothing.
        /// </summary>
        private void PlayEffect(AudioClip clip, float volume)
        {
            if (clip == null || audioSource == null) return;
            audioSource.PlayOneShot(clip, volume);
        }

        // -------------------------------------------------------------- horn

        private void SetupHorn()
        {
            // The same Cruiser horn the game already ships with, set up in
            // code on a child object of its own.
            AudioSource cruiserHorn = Borrowed.Horn;
            // The source is built in code from the borrowed horn: same clip, mixer, rolloff,
            // distances, doppler, spread and priority, at least 0.9 volume, and looping so it
            // sounds while held. Without the borrowed horn the vehicle has none, and the horn
            // methods return early on the null source.
            if (cruiserHorn == null || cruiserHorn.clip == null)
            {
                Plugin.Logger.LogWarning("The Cruiser's horn was not found; the vehicles have no horn.");
                return;
            }

            // A separate child at the front top of the vehicle, so the horn sounds from there and
            // plays apart from the one-shot source.
            GameObject holder = new GameObject("Horn");
            holder.transform.SetParent(transform, false);
            holder.transform.localPosition = new Vector3(0f, footprint.y, footprint.z * 0.8f);

            AudioSource source = holder.AddComponent<AudioSource>();
            source.clip = cruiserHorn.clip;
            source.outputAudioMixerGroup = cruiserHorn.outputAudioMixerGroup != null ? cruiserHorn.outputAudioMixerGroup : Borrowed.EffectsMixer;
            source.volume = Mathf.Max(cruiserHorn.volume, 0.9f);
            source.spatialBlend = cruiserHorn.spatialBlend;
            source.rolloffMode = cruiserHorn.rolloffMode;
            if (cruiserHorn.rolloffMode == AudioRolloffMode.Custom) source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, cruiserHorn.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            source.minDistance = cruiserHorn.minDistance;
            source.maxDistance = cruiserHorn.maxDistance;
            source.dopplerLevel = cruiserHorn.dopplerLevel;
            source.spread = cruiserHorn.spread;
            source.priority = cruiserHorn.priority;
            source.loop = true;
            source.playOnAwake = false;
            hornAudio = source;
            // The motorbike gets a higher-pitched horn.
            hornPitch = kind == RideKind.Motorbike ? 1.3f : 1f;
        }

        /// <summary>
        /// The driver's client sets its own state at once and sends only when the held state
        /// changes, not every frame.
        /// </summary>
        private void SetLocalHorn(bool honk)
        {
            if (honk == localHonk) return;
            localHonk = honk;
            honking = honk;
            HonkServerRpc(honk);
        }

        /// <summary>
        /// Any client may send this; the server rebroadcasts to all.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void HonkServerRpc(bool honk)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            if (!IsSpawned) return;
            HonkClientRpc(honk);
        }

        /// <summary>
        /// The driver's client skips the echo, because it set its state before sending.
        /// </summary>
        [ClientRpc]
        private void HonkClientRpc(bool honk)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            // The driver already knows their own state.
            if (localSeat == DriverSeat) return;
            honking = honk;
        }

        /// <summary>
        /// Each client plays or fades the horn from its own honking flag. The horn also stops if
        /// the driver has gone, the vehicle is busy, or wrecked. While sounding, it alerts the
        /// round manager at most every 2 s of real time. On release the pitch falls 6 per second
        /// until the clip stops: from 1.3 that takes about 0.21 s.
        /// </summary>
        private void UpdateHorn()
        {
            if (hornAudio == null) return;

            // Stop promptly if the driver leaves mid-honk.
            if (honking && (!HasDriver || IsBusy || wrecked)) honking = false;

            // Pitch is set every frame, which also resets a fade left over from an earlier
            // release.
            if (honking)
            {
                if (!hornAudio.isPlaying) hornAudio.Play();
                hornAudio.pitch = hornPitch;
                // The horn draws attention, but at most one noise every two
                // seconds, so holding it down does not spam alerts.
                if (Time.realtimeSinceStartup - lastHornNoise > 2f && RoundManager.Instance != null)
                {
                    lastHornNoise = Time.realtimeSinceStartup;
                    RoundManager.Instance.PlayAudibleNoise(hornAudio.transform.position, 28f, 0.85f, 0, false, HornNoiseId);
                }
            }
            else if (hornAudio.isPlaying)
            {
                hornAudio.pitch = Mathf.Max(hornAudio.pitch - Time.deltaTime * 6f, 0.01f);
                if (hornAudio.pitch < 0.02f) hornAudio.Stop();
            }
        }

        // Fixed noise id for the horn.
        private const int HornNoiseId = 106217;
        /// <summary>
        /// Null when the borrowed horn was missing, which disables every horn update.
        /// </summary>
        private AudioSource hornAudio;
        private bool honking;
        private bool localHonk;
        private float lastHornNoise;

        // ------------------------------------------------------------- lights
        // Three steps: off, low beam and high beam.

        public const int LightsOff = 0;
        /// <summary>
        /// lightMode mirrors the server's choice on each client; it starts off.
        /// </summary>
        public const int LightsLow = 1;
        public const int LightsHigh = 2;
        private int lightMode;

        /// <summary>
        /// Each anchor gets its own low and high beam groups the first time the lights come on.
        /// </summary>
        public Transform[] headlights = new Transform[0];
        public MeshRenderer[] headlightLamps = new MeshRenderer[0];
        /// <summary>
        /// The material slot on each lamp renderer that swaps between lit and unlit glass.
        /// </summary>
        public int headlightGlassSlot = 1;
        /// <summary>
        /// Filled by BuildLights and toggled as whole sets by SetLightsLocal.
        /// </summary>
        private readonly List<Light> lowBeams = new List<Light>();
        private readonly List<Light> highBeams = new List<Light>();

        /// <summary>
        /// Set before building, so a build that finds no templates is not tried again.
        /// </summary>
        private bool lightsBuilt;
        /// <summary>
        /// The first lamp's original glass material, used as the unlit look.
        /// </summary>
        private Material glassOff;

        private string LightName => lightMode == LightsLow ? "Low" : lightMode == LightsHigh ? "High" : "Off";

        /// <summary>
        /// Records the unlit glass from the first lamp only; the others are assumed to match.
        /// </summary>
        private void AwakeLights()
        {
            if (headlightLamps.Length > 0 && headlightLamps[0] != null)
            {
                Material[] slots = headlightLamps[0].sharedMaterials;
                if (headlightGlassSlot >= 0 && headlightGlassSlot < slots.Length) glassOff = slots[headlightGlassSlot];
            }
        }

        /// <summary>
        /// Drivers may ask for a new mode; nothing is sent for the current mode or a broken
        /// vehicle.
        /// </summary>
        private void RequestLights(int mode)
        {
            if (mode == lightMode || IsBroken) return;
            LightsServerRpc(mode);
        }

        [ServerRpc(RequireOwnership = false)]
        private void LightsServerRpc(int mode)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            if (!IsSpawned || IsBroken) return;
            // The mode is clamped to the three defined values before everyone applies it.
            LightsClientRpc(Mathf.Clamp(mode, LightsOff, LightsHigh));
        }

        [ClientRpc]
        private void LightsClientRpc(int mode)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            SetLightsLocal(mode, true);
        }

        /// <summary>
        /// A repeated mode does nothing. The lights are built on first use, exactly one beam set is
        /// switched on, and the lamp glass is swapped. A click plays only for mode changes sent by
        /// the server, not for lights that break or wreck turns off.
        /// </summary>
        private void SetLightsLocal(int mode, bool sound)
        {
            if (mode == lightMode) return;
            lightMode = mode;
            if (mode != LightsOff) BuildLights();

            foreach (Light light in lowBeams) if (light != null) light.enabled = (mode == LightsLow);
            foreach (Light light in highBeams) if (light != null) light.enabled = (mode == LightsHigh);

            // If the borrowed lit material is missing, the glass stays unlit even with the beams
            // on.
            Material lit = mode != LightsOff && Borrowed.HeadlightOn != null ? Borrowed.HeadlightOn : glassOff;
            foreach (MeshRenderer lamp in headlightLamps) SetGlass(lamp, lit);

            if (sound) PlayEffect(Borrowed.HeadlightSwitch, 0.8f);
        }

        /// <summary>
        /// A wrecked lamp keeps its scorched material. The materials array is a copy, so it is
        /// edited and assigned back; an equal slot skips the write.
        /// </summary>
        private void SetGlass(MeshRenderer lamp, Material material)
        {
            if (lamp == null || material == null || wrecked) return;
            Material[] slots = lamp.sharedMaterials;
            if (headlightGlassSlot < 0 || headlightGlassSlot >= slots.Length || slots[headlightGlassSlot] == material) return;
            slots[headlightGlassSlot] = material;
            lamp.sharedMaterials = slots;
        }

        /// <summary>
        /// Clones the borrowed bright and dim lights under each anchor. Low beams are tilted 5°
        /// down and high beams 0.5°. The bright clone has no shadows and the dim clone has them;
        /// the high dim clone gets 3× range and 2.5× brightness. All clones start switched off.
        /// </summary>
        private void BuildLights()
        {
            if (lightsBuilt) return;
            lightsBuilt = true;
            (Light bright, Light dim) = Borrowed.HeadlightTemplates();
            // With neither template found, nothing is built, and the flag stops any retry.
            if (bright == null && dim == null)
            {
                Plugin.Logger.LogWarning("The Cruiser's headlights were not found; vehicles have no lights.");
                return;
            }
            foreach (Transform anchor in headlights)
            {
                if (anchor == null) continue;

                // Low beams dip further down than high beams.
                Transform lowParent = BeamRoot(anchor, "LowBeams", 5f);
                if (bright != null) lowBeams.Add(CloneLight(bright, lowParent, 1f, 1f, false));
                if (dim != null) lowBeams.Add(CloneLight(dim, lowParent, 1f, 1f, true));

                Transform highParent = BeamRoot(anchor, "HighBeams", 0.5f);
                if (bright != null) highBeams.Add(CloneLight(bright, highParent, 1f, 1f, false));
                if (dim != null) highBeams.Add(CloneLight(dim, highParent, 3f, 2.5f, true));
            }
        }

        /// <summary>
        /// Creates an empty child under the anchor, pitched down by dip degrees, to hold one beam
        /// set.
        /// </summary>
        private static Transform BeamRoot(Transform anchor, string name, float dip)
        {
            GameObject root = new GameObject(name);
            root.transform.SetParent(anchor, false);
            root.transform.localRotation = Quaternion.Euler(dip, 0f, 0f);
            return root.transform;
        }

        private static Light CloneLight(Light template, Transform parent, float reach, float brightness, bool shadows)
        {
            // A copy of the template light, scaled in range and brightness,
            // and off until switched on.
            GameObject copy = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            // Keeps the template's name and zeroes the local pose, so the beam points exactly
            // along its root.
            copy.name = template.name;
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one;

            Light light = copy.GetComponent<Light>();
            // HDRP stores range and intensity in its additional data, so those are scaled there
            // when present; otherwise the plain Light values are scaled.
            UnityEngine.Rendering.HighDefinition.HDAdditionalLightData hd = copy.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
            if (hd != null)
            {
                if (reach != 1f) hd.range *= reach;
                if (brightness != 1f) hd.intensity *= brightness;
                hd.EnableShadows(shadows);
            }
            else
            {
                light.range *= reach;
                light.intensity *= brightness;
                light.shadows = shadows ? LightShadows.Hard : LightShadows.None;
            }
            // Disabled here, so no beam shows until SetLightsLocal picks a mode.
            light.enabled = false;
            return light;
        }

        // ------------------------------------------------------------ dashboard

        // A small lit readout on the fascia: speed, gear, health and lights to
        // anyone close enough to see it.

        public Transform screenAnchor;
        /// <summary>
        /// The physical screen size in metres: width and height on the anchor.
        /// </summary>
        public Vector2 screenSize = new Vector2(0.26f, 0.18f);
        private Canvas screenCanvas;
        private TextMeshProUGUI screenText;
        /// <summary>
        /// Counts down to the next 10 Hz redraw; zero forces one.
        /// </summary>
        private float screenTimer;
        private readonly StringBuilder screenBuilder = new StringBuilder();
        /// <summary>
        /// The last text assigned, so unchanged text is not reassigned to the text component.
        /// </summary>
        private string screenShown = "";
        /// <summary>
        /// Players farther than this from the screen, and not seated, do not see it.
        /// </summary>
        private const float ScreenViewDistance = 20f;
        /// <summary>
        /// Canvas width in UI units. The screen's world size is kept by scaling the canvas.
        /// </summary>
        private const float ScreenPixels = 300f;

        /// <summary>
        /// Builds a world-space canvas with a single text child. It needs an anchor and a font, and
        /// does nothing if it already exists. The canvas starts hidden, and UpdateScreen shows it.
        /// </summary>
        private void SetupScreen()
        {
            if (screenAnchor == null || screenCanvas != null) return;
            (TMP_FontAsset font, Material material) = Borrowed.ScreenFont();
            if (font == null) { Plugin.Logger.LogWarning("No screen font found; the vehicle screens stay blank."); return; }

            GameObject root = new GameObject("LethalBikesAndCartsScreen", typeof(RectTransform));
            root.layer = screenAnchor.gameObject.layer;
            RectTransform rect = (RectTransform)root.transform;
            rect.SetParent(screenAnchor, false);
            // 4 mm in front of the anchor along its -z, so the text sits just off the fascia.
            rect.localPosition = new Vector3(0f, 0f, -0.004f);
            rect.localRotation = Quaternion.identity;
            // Default numbers: 0.26 / 300 gives about 0.00087 m per unit, and the height becomes
            // 0.18 / that, about 208 units.
            float pixelSize = screenSize.x / ScreenPixels;
            rect.sizeDelta = new Vector2(ScreenPixels, screenSize.y / pixelSize);
            rect.localScale = Vector3.one * pixelSize;

            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;

            GameObject textObject = new GameObject("Text", typeof(RectTransform));
            textObject.layer = root.layer;
            RectTransform textRect = (RectTransform)textObject.transform;
            textRect.SetParent(rect, false);
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(10f, 6f);
            textRect.offsetMax = new Vector2(-10f, -6f);

            TextMeshProUGUI text = textObject.AddComponent<TextMeshProUGUI>();
            text.font = font;
            if (material != null) text.fontSharedMaterial = material;
            text.fontSize = 34f;
            text.color = new Color(0.55f, 1f, 0.7f);
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Overflow;
            text.richText = true;
            text.raycastTarget = false;
            text.text = "";

            screenCanvas = canvas;
            screenText = text;
            root.SetActive(false);
        }

        /// <summary>
        /// Every 0.1 s, on every client. It is shown to seated or nearby players when the vehicle
        /// is not busy and is driven, counting down, breaking or burning after wrecking. A
        /// countdown or fire warning flashes; otherwise it shows speed, gear, a health bar and
        /// lights. The text is reassigned only when it changed.
        /// </summary>
        private void UpdateScreen()
        {
            if (screenText == null || screenCanvas == null) return;
            screenTimer -= Time.deltaTime;
            if (screenTimer > 0f) return;
            screenTimer = 0.1f;

            PlayerControllerB local = LocalPlayer;
            bool near = local != null && (localSeat >= 0 || Vector3.Distance(local.gameplayCamera.transform.position, screenText.transform.position) < ScreenViewDistance);
            bool show = near && !IsBusy && (HasDriver || selfDestructArmed || breaking || (wrecked && fireOn));
            if (screenCanvas.gameObject.activeSelf != show) screenCanvas.gameObject.SetActive(show);
            if (!show) return;

            StringBuilder text = screenBuilder;
            text.Clear();
            if (selfDestructArmed)
            {
                // The countdown digits dim for 0.2 of every 0.5 s.
                bool flash = Mathf.Repeat(Time.time, 0.5f) < 0.3f;
                text.Append("<color=#ff3b30>SELF-DESTRUCT\n<size=90>").Append(flash ? "" : "<alpha=#50>")
                    .Append(Mathf.Max(0, Mathf.CeilToInt(selfDestructEndsAt - Time.time))).Append("</size></color>");
            }
            else if (IsBroken)
            {
                bool flash = Mathf.Repeat(Time.time, 0.6f) < 0.35f;
                text.Append(flash ? "<color=#ff3b30>" : "<color=#7a1c16>").Append("<size=56>FIRE!</size>\nENGINE FAILURE</color>");
            }
            else
            {
                Vector3 velocity = IsOwner ? body.velocity : stateVelocity;
                // Absolute forward speed in km/h: 10 m/s shows 36.
                int speed = Mathf.RoundToInt(Mathf.Abs(Vector3.Dot(velocity, transform.forward)) * 3.6f);
                int gearNow = IsOwner ? gear : remoteGear;
                text.Append("<size=64>").Append(speed).Append("</size><size=26> km/h</size>\n");
                // Gears are shown counting from 1, and only when there is more than one.
                if (gearSpeeds.Length > 1) text.Append("GEAR ").Append(gearNow + 1).Append('/').Append(gearSpeeds.Length).Append('\n');
                AppendHealthBar(text);
                text.Append("LIGHTS ").Append(lightMode == LightsOff ? "<color=#4d7a5c>OFF</color>" : lightMode == LightsLow ? "LOW" : "<color=#9fd8ff>HIGH</color>");
            }

            string shown = text.ToString();
            // Skips the assignment, since setting text on a TextMeshPro component makes it lay the
            // text out again.
            if (shown == screenShown) return;
            screenShown = shown;
            screenText.text = shown;
        }

        /// <summary>
        /// Ten bars, rounded up so any health above 0 shows at least one. Example: 5 of 12 is 4.17,
        /// so 5 bars in yellow. More than 6 is green, more than 3 yellow, otherwise red, with the
        /// empty part in dark green.
        /// </summary>
        private void AppendHealthBar(StringBuilder text)
        {
            const int width = 10;
            int filled = health <= 0 ? 0 : Mathf.Clamp(Mathf.CeilToInt(health / (float)maxHealth * width), 1, width);
            string colour = filled > 6 ? "#4cd964" : filled > 3 ? "#ffcc00" : "#ff3b30";
            text.Append("HP <color=").Append(colour).Append('>').Append('|', filled).Append("</color>")
                .Append("<color=#2a3a30>").Append('|', width - filled).Append("</color>\n");
        }

        // ------------------------------------------------------------- towing

        // Behind the vehicle: hold an item or a body, use the hitch, and it is
        // dragged along on a chain.

        public const int MaxTowed = 4;
        /// <summary>
        /// Needs more than 5 parts in the ragdoll's body part array, which TowedBody checks.
        /// </summary>
        private const int TowedBodyPart = 5; // The ragdoll part the chain is hooked to.
        /// <summary>
        /// The most links one chain draws; longer spans get stretched links.
        /// </summary>
        private const int MaxLinksPerChain = 64;

        /// <summary>
        /// Both it and hitchTrigger must be set for towing; CanTow checks this.
        /// </summary>
        public Transform hitchPoint;
        public InteractTrigger hitchTrigger;
        public Mesh chainLinkMesh;
        public Material chainMaterial;
        /// <summary>
        /// Lateral gap between the four tow slots, in metres.
        /// </summary>
        public float hitchSpacing = 0.45f;
        /// <summary>
        /// Length of one link along the chain; DrawChain uses at least 0.02.
        /// </summary>
        public float chainLinkPitch = 0.08f;
        public GameObject chainsVisual;

        /// <summary>
        /// The item in each slot, mirrored through RPCs. Each client also clears slots on its own
        /// when an item stops being towable.
        /// </summary>
        private readonly GrabbableObject[] towed = new GrabbableObject[MaxTowed];
        /// <summary>
        /// Link objects kept per slot and grown as needed. Unused links are hidden rather than
        /// destroyed.
        /// </summary>
        private readonly List<Transform>[] chainLinks = new List<Transform>[MaxTowed];
        /// <summary>
        /// From config, at least 0.5 m. Beyond it, items are held at the chain's end and bodies are
        /// pulled.
        /// </summary>
        private float chainLength = 2.2f;
        /// <summary>
        /// Whether tow chains are installed, set through SetChainsClientRpc.
        /// </summary>
        private bool hasChains;

        /// <summary>
        /// A vehicle without a hitch point or trigger skips every towing update.
        /// </summary>
        public bool CanTow => hitchPoint != null && hitchTrigger != null;
        public bool HasChains => hasChains;

        /// <summary>
        /// The link lists are created before the CanTow check, so HideChain can safely walk them on
        /// any vehicle. The hitch listener is hooked only when towing is possible.
        /// </summary>
        private void AwakeTowing()
        {
            chainLength = Mathf.Max(0.5f, Plugin.BoundConfig.ChainLength.Value);
            for (int i = 0; i < chainLinks.Length; i++) chainLinks[i] = new List<Transform>();
            if (!CanTow) return;

            if (hitchTrigger.onInteract == null) hitchTrigger.onInteract = new InteractEvent();
            if (hitchTrigger.onInteractEarly == null) hitchTrigger.onInteractEarly = new InteractEvent();
            if (hitchTrigger.onCancelAnimation == null) hitchTrigger.onCancelAnimation = new InteractEvent();
            if (hitchTrigger.onInteractEarlyOtherClients == null) hitchTrigger.onInteractEarlyOtherClients = new InteractEvent();
            if (hitchTrigger.onStopInteract == null) hitchTrigger.onStopInteract = new InteractEvent();
            if (hitchTrigger.holdingInteractEvent == null) hitchTrigger.holdingInteractEvent = new InteractEventFloat();
            // Fires for whoever interacts; OnLocalHitchInteract keeps only the local player's
            // interactions.
            hitchTrigger.onInteract.AddListener(OnLocalHitchInteract);
            if (chainsVisual != null) chainsVisual.SetActive(false);
        }

        private void SpawnTowing()
        {
            if (hitchTrigger != null) Borrowed.ApplyToPlainTrigger(hitchTrigger);
        }

        /// <summary>
        /// Clears slots locally only; the links stay as children and go with the object.
        /// </summary>
        private void DespawnTowing()
        {
            for (int i = 0; i < towed.Length; i++) towed[i] = null;
        }

        /// <summary>
        /// Slots spread evenly around the hitch point: with spacing 0.45, slots 0 to 3 sit at
        /// -0.675, -0.225, 0.225 and 0.675 m to the right.
        /// </summary>
        private Vector3 HitchAnchor(int slot)
        {
            return hitchPoint.position + (transform.right * ((slot - 1.5f) * hitchSpacing));
        }

        // ------------------------------------------------------------ chains

        [ServerRpc(RequireOwnership = false)]
        internal void InstallChainsServerRpc()
        {
            // Any client may request chains. The request is refused without a hitch, with chains
            // already on, or when broken; otherwise the keys item records it and all clients show
            // them.
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            if (!CanTow || hasChains || IsBroken) return;
            if (keys != null) keys.hasChains = true;
            SetChainsClientRpc(true);
        }

        /// <summary>
        /// Also callable with false, which hides the chains.
        /// </summary>
        [ClientRpc]
        internal void SetChainsClientRpc(bool installed)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            hasChains = installed;
            if (chainsVisual != null) chainsVisual.SetActive(installed);
            Plugin.Log($"{DisplayName}: chains {(installed ? "installed" : "removed")}");
        }

        /// <summary>
        /// Drops the local player's held item 1.2 m behind the first free slot's anchor, on the
        /// ground if one is found within reach, then asks the server to hook it. The server picks
        /// its own free slot, which may differ from the one used here for placing.
        /// </summary>
        private void OnLocalHitchInteract(PlayerControllerB player)
        {
            PlayerControllerB local = LocalPlayer;
            if (player == null || player != local) return;
            if (!hasChains || hitchPoint == null || IsBroken) return;
            GrabbableObject held = player.currentlyHeldObjectServer;
            int slot = FreeTowSlot();
            if (held == null || slot < 0) return;

            // Drop it at the slot's own spot behind the vehicle rather than
            // wherever the player is standing.
            Vector3 at = HitchAnchor(slot) - (transform.forward * 1.2f);
            // Casts down from 1.5 m above to find the ground, and places the item at its own
            // vertical offset.
            if (Physics.Raycast(at + (Vector3.up * 1.5f), Vector3.down, out RaycastHit hit, 5f, groundMask, QueryTriggerInteraction.Ignore))
            {
                at = hit.point + (Vector3.up * held.itemProperties.verticalOffset);
            }

            // The reference is taken before discarding, while the item is still the held object.
            NetworkObjectReference reference = new NetworkObjectReference(held.NetworkObject);
            player.DiscardHeldObject(true, null, at, false);
            AttachTowServerRpc(reference);
        }

        /// <summary>
        /// Returns the lowest empty slot, or -1 when all four are full.
        /// </summary>
        private int FreeTowSlot()
        {
            for (int i = 0; i < towed.Length; i++)
            {
                if (towed[i] == null) return i;
            }
            return -1;
        }

        [ServerRpc(RequireOwnership = false)]
        private void AttachTowServerRpc(NetworkObjectReference itemReference)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            if (!hasChains || IsBroken) return;
            if (!itemReference.TryGet(out NetworkObject networkObject)) return;
            GrabbableObject item = networkObject.GetComponent<GrabbableObject>();
            if (item == null) return;
            // An item already hooked in any slot is not hooked twice.
            for (int i = 0; i < towed.Length; i++)
            {
                if (towed[i] == item) return;
            }
            int slot = FreeTowSlot();
            if (slot < 0) return;
            AttachTowClientRpc(slot, itemReference);
        }

        /// <summary>
        /// Each client bounds-checks the slot and resolves the reference itself; an unresolved item
        /// leaves the slot as it was.
        /// </summary>
        [ClientRpc]
        private void AttachTowClientRpc(int slot, NetworkObjectReference itemReference)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            if (slot < 0 || slot >= towed.Length) return;
            if (!itemReference.TryGet(out NetworkObject networkObject)) return;
            towed[slot] = networkObject.GetComponent<GrabbableObject>();
            Plugin.Log($"{DisplayName}: towing {networkObject.name} in slot {slot}");
        }

        /// <summary>
        /// Clears every slot and hides every chain on all clients. It is used before storing,
        /// despawning and breaking.
        /// </summary>
        internal void ReleaseAllTowedOnServer()
        {
            ReleaseAllTowedClientRpc();
        }

        [ClientRpc]
        private void ReleaseAllTowedClientRpc()
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            for (int i = 0; i < towed.Length; i++)
            {
                towed[i] = null;
                HideChain(i);
            }
        }

        /// <summary>
        /// Each client opens the hitch only for a local player on foot, holding an item, with
        /// chains installed, a free slot, and the vehicle not busy or broken. The tip names the
        /// first failing reason.
        /// </summary>
        private void UpdateTowing()
        {
            if (!CanTow) return;
            PlayerControllerB local = LocalPlayer;
            bool holding = local != null && local.currentlyHeldObjectServer != null;
            int free = FreeTowSlot();
            hitchTrigger.interactable = hasChains && holding && free >= 0 && localSeat < 0 && !IsBusy && !IsBroken;
            hitchTrigger.disabledHoverTip = IsBusy ? "" : IsBroken ? "Wrecked" : !hasChains ? "Needs tow chains (store)" : free < 0 ? $"Chains full ({MaxTowed} items)" : "Hold an item or a body to hook it";
        }

        // --------------------------------------------------------- drag/ kinematics

        /** The ragdoll body behind an item, if it is one and still usable. */
        private static DeadBodyInfo TowedBody(GrabbableObject item)
        {
            // A ragdoll item qualifies only if its body exists, is not deactivated and has the tow
            // part.
            if (!(item is RagdollGrabbableObject ragdoll) || ragdoll.ragdoll == null) return null;
            DeadBodyInfo info = ragdoll.ragdoll;
            return !info.deactivated && info.bodyParts != null && info.bodyParts.Length > TowedBodyPart ? info : null;
        }

        private bool StillTowing(GrabbableObject item)
        {
            // An item stops being towed when it is gone, inactive, picked up, held by an enemy, or
            // pocketed. A body also stops when its ragdoll is gone, deactivated or held by an
            // enemy.
            if (item == null || !item.gameObject.activeInHierarchy || item.isHeld || item.isHeldByEnemy || item.isPocketed) return false;
            return !(item is RagdollGrabbableObject ragdoll) || (ragdoll.ragdoll != null && !ragdoll.ragdoll.deactivated && !ragdoll.heldByEnemy);
        }

        // Runs after the vehicle has moved this frame.
        private void LateUpdate()
        {
            // Runs after the vehicle has moved. Slots whose item stopped being towable are freed
            // locally and their chain hidden. A body's chain ends at its tow part. Plain items are
            // pulled to the chain's end once they have landed, and the chain is drawn to just
            // above them.
            if (!IsSpawned || !CanTow) return;
            for (int slot = 0; slot < towed.Length; slot++)
            {
                GrabbableObject item = towed[slot];
                if (!StillTowing(item))
                {
                    towed[slot] = null;
                    HideChain(slot);
                    continue;
                }

                Vector3 anchor = HitchAnchor(slot);
                Vector3 end;
                DeadBodyInfo info = TowedBody(item);
                if (info != null)
                {
                    end = info.bodyParts[TowedBodyPart].position;
                }
                else
                {
                    // fallTime below 1 means the item is still dropping, so it is left to fall
                    // first.
                    if (item.fallTime >= 1f) DragItem(item, anchor);
                    end = item.transform.position + (Vector3.up * 0.05f);
                }

                DrawChain(slot, anchor, end);
            }
        }

        /** Sits the item at the end of the chain, still on the ground. */
        private void DragItem(GrabbableObject item, Vector3 anchor)
        {
            // Pulls the item in to at most chainLength from the anchor, then sets its height to
            // the ground below plus its vertical offset. Moves under 1 mm are skipped. The floor
            // target and landed flags are set, so the item's own falling logic leaves it where it
            // is.
            Vector3 target = item.transform.position;
            Vector3 offset = target - anchor;
            if (offset.magnitude > chainLength) target = anchor + (offset.normalized * chainLength);
            if (Physics.Raycast(target + (Vector3.up * 1.5f), Vector3.down, out RaycastHit hit, 4f, groundMask, QueryTriggerInteraction.Ignore))
            {
                target.y = hit.point.y + item.itemProperties.verticalOffset;
            }
            if ((target - item.transform.position).sqrMagnitude < 0.000001f) return;

            Transform parent = item.transform.parent;
            // The item keeps its floor target in its parent's space, so the target is converted
            // before writing.
            item.targetFloorPosition = parent != null ? parent.InverseTransformPoint(target) : target;
            item.transform.position = target;
            item.reachedFloorTarget = true;
            item.hasHitGround = true;
        }

        /**
         * Pulls towed bodies along by their ragdoll part once the chain is
         * taut, and puts them back behind the vehicle if left far behind.
         */
        private void DragBodies(float dt)
        {
            // Every client runs this in the fixed step; only non-kinematic tow parts are pulled.
            // Within chainLength nothing happens. More than 6 m past it, the body is reset behind
            // the vehicle. Otherwise the part gets a velocity change back toward the hitch.
            if (!CanTow) return;
            // Non-owners use the snapshot velocity, because their own body is kinematic.
            Vector3 velocity = IsOwner ? body.velocity : stateVelocity;
            for (int slot = 0; slot < towed.Length; slot++)
            {
                GrabbableObject item = towed[slot];
                if (item == null || !StillTowing(item)) continue;
                DeadBodyInfo info = TowedBody(item);
                if (info == null) continue;

                Rigidbody part = info.bodyParts[TowedBodyPart];
                if (part == null || part.isKinematic) continue;
                Vector3 anchor = HitchAnchor(slot);
                Vector3 offset = part.position - anchor;
                float distance = offset.magnitude;
                if (distance <= chainLength) continue;

                // Catch up if left behind; only pull while the chain is taut.
                if (distance > chainLength + 6f)
                {
                    info.SetRagdollPositionSafely(anchor - (transform.forward * chainLength), false);
                    continue;
                }
                // The unit direction from the hitch to the part.
                Vector3 outward = offset / distance;
                float away = Vector3.Dot(part.velocity - velocity, outward);
                // 30% of the stretch per step, capped at 20 m/s: 0.1 m past at dt 0.02 gives 1.5
                // m/s.
                Vector3 force = -outward * Mathf.Min((distance - chainLength) / dt * 0.3f, 20f);
                // Any speed the part has away from the vehicle is cancelled as well, so the chain
                // does not keep stretching.
                if (away > 0f) force -= outward * away;
                part.AddForce(force, ForceMode.VelocityChange);
            }
        }

        /// <summary>
        /// Lays links along a sagging curve from hitch to end. Example: 2 m apart on a 2.2 m chain
        /// at pitch 0.08 gives 0.2 slack, a 0.1 m droop and ceil(2.1 / 0.08) = 27 links. Links
        /// never dip below a straight line from the ground under the hitch to the chain's end.
        /// Extra links are hidden.
        /// </summary>
        private void DrawChain(int slot, Vector3 from, Vector3 to)
        {
            if (chainLinkMesh == null || chainMaterial == null) return;
            List<Transform> links = chainLinks[slot];
            Vector3 span = to - from;
            float distance = span.magnitude;
            // Slack is zero once the chain is taut, which leaves a straight line.
            float sag = Mathf.Max(0f, chainLength - distance);
            // Half the slack, capped at 1.5 m, is the depth at the middle of the curve.
            float droop = Mathf.Min(sag * 0.5f, 1.5f);

            // Enough links to cover the span plus part of the slack.
            float pitch = Mathf.Max(0.02f, chainLinkPitch);
            // At least 2 links and at most MaxLinksPerChain.
            int segments = Mathf.Clamp(Mathf.CeilToInt((distance + (sag * 0.5f)) / pitch), 2, MaxLinksPerChain);

            // Links never go below the line from the ground under the hitch
            // to the end of the chain.
            float startY = from.y - 3f;
            // Without ground within 3 m, the floor line starts 3 m below the hitch.
            if (Physics.Raycast(from, Vector3.down, out RaycastHit startHit, 3f, groundMask, QueryTriggerInteraction.Ignore)) startY = startHit.point.y;
            float endY = to.y - 0.05f;

            while (links.Count < segments) links.Add(NewLink(slot, links.Count));
            // Walks every existing link, so links past the current count can be hidden.
            for (int i = 0; i < links.Count; i++)
            {
                Transform node = links[i];
                if (i >= segments) { if (node.gameObject.activeSelf) node.gameObject.SetActive(false); continue; }
                // Links sit at the centres of equal segments, never exactly on either end.
                float t = (i + 0.5f) / segments;
                // A parabola 4·droop·t·(1−t), which is deepest, at droop, in the middle.
                Vector3 position = Vector3.Lerp(from, to, t) + (Vector3.down * (4f * droop * t * (1f - t)));
                float floorY = Mathf.Lerp(startY, endY, t);
                // Keeps each link 2.5 cm above the floor line.
                if (position.y < floorY + 0.025f) position.y = floorY + 0.025f;
                // The curve's slope at t, so each link points along the chain.
                Vector3 tangent = span + (Vector3.down * (4f * droop * (1f - (2f * t))));
                if (tangent.sqrMagnitude < 0.000001f) tangent = -transform.forward;
                // Every second link is turned 90° about the chain, so neighbouring links look
                // interlocked.
                node.SetPositionAndRotation(position, Quaternion.LookRotation(tangent, Vector3.up) * Quaternion.Euler(0f, 0f, (i % 2 == 0) ? 0f : 90f));
                if (!node.gameObject.activeSelf) node.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Each link is a child of the vehicle root, so it is destroyed with the vehicle. It shares
        /// one mesh and material and casts no shadow.
        /// </summary>
        private Transform NewLink(int slot, int index)
        {
            GameObject link = new GameObject($"ChainLink{slot}_{index}");
            link.transform.SetParent(transform, false);
            link.AddComponent<MeshFilter>().sharedMesh = chainLinkMesh;
            MeshRenderer renderer = link.AddComponent<MeshRenderer>();

            // Shared by every link of every chain: one mesh, one material,
            // however many chains are hooked up.
            renderer.sharedMaterial = chainMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return link.transform;
        }

        /// <summary>
        /// Hides the slot's links but keeps them for reuse.
        /// </summary>
        private void HideChain(int slot)
        {
            foreach (Transform link in chainLinks[slot])
            {
                if (link != null && link.gameObject.activeSelf) link.gameObject.SetActive(false);
            }
        }
    }
}
