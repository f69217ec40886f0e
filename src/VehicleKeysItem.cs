/*
 * Lets a player throw keys to summon a motorbike or golf cart where they land, fly the keys back,
 * and put the vehicle away later. On the owner's button press, ItemActivate either asks the server
 * to store the deployed vehicle or finds a landing spot, arms a throw flight and discards the keys
 * toward it. FallWithCurve flies the keys along a custom arc. On the server, OnHitGround spawns
 * the vehicle through SummonOnServer if the keys landed near the aimed spot. ComeBack then flies
 * the keys back to the thrower or hops them behind the vehicle. Paint, chains, wreck state and
 * link code share one save integer, and the static All list backs link-code lookup.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalBikesAndCarts
{
    /// <summary>
    /// The keys to a motorbike or golf cart. Using them throws them to summon the vehicle where they land, or puts
    /// away the vehicle that is already out.
    /// </summary>
    public class VehicleKeysItem : GrabbableObject
    {
        /// <summary>Which vehicle these keys start.</summary>
        public RideKind vehicleKind;

        /// <summary>Whether the vehicle has tow chains; remembered while it is put away.</summary>
        internal bool hasChains;

        /// <summary>Paint index, saved with the keys and handed to the vehicle when it is summoned.</summary>
        internal int paint;

        /// <summary>The vehicle blew up, so these keys start nothing any more.</summary>
        internal bool wrecked;

        /// <summary>
        /// A number that identifies these keys: stored with the save, and never shared by two live sets of keys.
        /// Found with <see cref="FindByLinkCode"/>.
        /// </summary>
        internal int linkCode;

        /// <summary>Save bit for the wrecked flag.</summary>
        private const int WreckedBit = 1 << 12;

        /// <summary>The link code sits above the wreck bit in the save value.</summary>
        private const int LinkCodeShift = 13;

        /// <summary>Which trick the keys' next landing runs.</summary>
        private enum Flight { None, Throw, Hop }

        /// <summary>The vehicle deployed from these keys; empty while it is put away.</summary>
        private NetworkObjectReference deployedVehicle;

        /// <summary>Slot on the prefab's mesh renderer that gets the paint; -1 when the prefab isn't set up.</summary>
        public int paintSlot = -1;

        /// <summary>Health to give the vehicle when it comes back out (<c>-1</c> = undamaged).</summary>
        private int storedHealth = -1;

        /// <summary>Paint the prefab shipped with, so the Original swatch really is the factory colour.</summary>
        private UnityEngine.Material factoryPaint;

        /// <summary>Which trick the next landing of these keys runs, and when it was asked for.</summary>
        private Flight armedFlight;
        /// <summary>
        /// Time.time when the flight was armed; FallWithCurve ignores an armed flight that is 2
        /// seconds old or more.
        /// </summary>
        private float armedAt;

        /// <summary>The trick this landing is running.</summary>
        private Flight currentFlight;

        /// <summary>The arc of the trick on the way, set when its flight starts: longer and higher for the throw.</summary>
        private float flightDuration = 0.6f;
        /// <summary>
        /// Peak height of the arc above the straight line from start to target, in metres.
        /// </summary>
        private float flightHeight = 1f;
        /// <summary>
        /// Degrees of X-axis spin that unwind to zero over the flight.
        /// </summary>
        private float flightSpin = 720f;

        /// <summary>The throw in flight: where the vehicle is to appear, when it was asked for and who threw.</summary>
        private bool summonPending;
        /// <summary>
        /// Server-only summon request, kept until the next landing: the aimed ground point and the
        /// vehicle heading.
        /// </summary>
        private Vector3 summonPosition;
        private float summonYaw;
        /// <summary>
        /// Request time on realtimeSinceStartup; OnHitGround drops the request after 6 seconds.
        /// </summary>
        private float summonSince;
        /// <summary>
        /// Index into StartOfRound.allPlayerScripts, or -1 when there is no thrower.
        /// </summary>
        private int throwerId = -1;

        /// <summary>The return animation: which player the keys fly back to and from where.</summary>
        private float returnTime = -1f;
        /// <summary>
        /// Together with returnTime, where -1 means no return is running and 0 to 1 is its
        /// progress.
        /// </summary>
        private PlayerControllerB returnTo;
        private Vector3 returnFrom;
        private float returnYaw;
        /// <summary>
        /// Seconds the return takes; returnTime grows by deltaTime / 0.55 each frame, so it reaches
        /// 1 after 0.55 s.
        /// </summary>
        private const float ReturnDuration = 0.55f;
        /// <summary>
        /// Peak lift mid-return: 4 × 1.2 × 0.5 × 0.5 = 1.2 m at t = 0.5.
        /// </summary>
        private const float ReturnHeight = 1.2f;
        /// <summary>
        /// Farthest horizontal distance from the player at which the landing search starts.
        /// </summary>
        private const float MaxThrowDistance = 9f;

        /// <summary>
        /// Any kind other than Motorbike is treated as a golf cart in text.
        /// </summary>
        private string VehicleName => vehicleKind != RideKind.Motorbike ? "Golf cart" : "Motorbike";
        private string VehicleNoun => vehicleKind != RideKind.Motorbike ? "golf cart" : "motorbike";

        // -- Every live set of keys, so link codes can be looked up. --
        internal static readonly List<VehicleKeysItem> All = new List<VehicleKeysItem>();

        /// <summary>
        /// Captures the prefab material in the paint slot before any paint is applied, so
        /// ApplyPaint has a factory fallback; with no renderer or an out-of-range slot,
        /// factoryPaint stays null.
        /// </summary>
        private void Awake()
        {
            if (mainObjectRenderer != null && paintSlot >= 0 && paintSlot < mainObjectRenderer.sharedMaterials.Length)
            {
                factoryPaint = mainObjectRenderer.sharedMaterials[paintSlot];
            }
        }

        /// <summary>
        /// Runs on the server and every client, so each machine keeps its own All list and repaints
        /// with whatever paint the keys already hold.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            All.Add(this);
            ApplyPaint();
        }

        /// <summary>
        /// Removes the keys from All before base despawn, so FindByLinkCode and EnsureLinkCode stop
        /// seeing them.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            All.Remove(this);
            base.OnNetworkDespawn();
        }

        public override int GetItemDataToSave()
        {
            // Bit 0 holds chains, bits 1 to 11 hold paint, bit 12 holds wrecked, and bits 13 to 28
            // hold the 16-bit link code. Example: chains, paint 3 and link 5 give 1 | 6 | 40960 =
            // 40967.
            return (hasChains ? 1 : 0) | (paint << 1) | (wrecked ? WreckedBit : 0) | ((linkCode & 0xFFFF) << LinkCodeShift);
        }

        public override void LoadItemSaveData(int saveData)
        {
            // Reverses the packing. For 40967: bit 0 gives chains, (40967 & 0xFFF) >> 1 = 3 gives
            // paint, bit 4096 is clear so not wrecked, and 40967 >> 13 = 5 gives the link.
            hasChains = (saveData & 1) != 0;
            paint = Paints.Clamp((saveData & 0xFFF) >> 1);
            wrecked = (saveData & WreckedBit) != 0;
            linkCode = (saveData >> LinkCodeShift) & 0xFFFF;
            // Repaints so a loaded paint or wreck shows at once.
            ApplyPaint();
        }

        /// <summary>Sets the keys' paint on every client.</summary>
        internal void SetPaintOnServer(int index)
        {
            // Clamps on the server and broadcasts, so every machine, host included, stores and
            // shows the same index.
            SetPaintClientRpc(Paints.Clamp(index));
        }

        /// <summary>Gives these keys a random link code that no other live keys use, if they have none yet.</summary>
        internal int EnsureLinkCode()
        {
            // Zero means no code yet, and a code once set is kept.
            if (linkCode != 0)
            {
                return linkCode;
            }

            int code;
            do
            {
                // Random.Range on ints excludes its maximum, so codes run from 1 to 65535 and fit
                // the 16 bits saved. The loop retries while another live key in All holds the
                // code.
                code = UnityEngine.Random.Range(1, 0x10000);
            } while (All.Exists(k => k != this && k.linkCode == code));

            linkCode = code;
            return code;
        }

        /// <summary>The live set of keys with this code, or null.</summary>
        internal static VehicleKeysItem FindByLinkCode(int code)
        {
            // Zero is the "no code" value and never matches.
            if (code == 0)
            {
                return null;
            }

            foreach (var key in All)
            {
                // Skips destroyed or unspawned entries and returns the first spawned match.
                if (key != null && key.IsSpawned && key.linkCode == code)
                {
                    return key;
                }
            }
            return null;
        }

        /// <summary>Makes the vehicle come back out undamaged the next time it is summoned.</summary>
        internal void RepairOnServer()
        {
            // With -1 stored, SummonOnServer skips SetHealthOnServer and the vehicle keeps the
            // prefab's own health.
            storedHealth = -1;
        }

        public override void EquipItem()
        {
            base.EquipItem();
            // Refreshes the slot icon with the painted sprite on pickup.
            ItemIcons.ShowInLocalSlots(this, Icon());
        }

        public override void SetControlTipsForItem()
        {
            string action;
            // A wreck is checked first; otherwise the tip depends on whether a vehicle is out now.
            if (wrecked)
            {
                action = "The " + VehicleNoun + " was destroyed";
            }
            else
            {
                action = TryGetDeployed(out _)
                    ? "Put away " + VehicleNoun + " : [RMB]"
                    : "Throw to summon " + VehicleNoun + " : [RMB]";
            }

            // Replaces the item's control tips with this single line.
            HUDManager.Instance.ChangeControlTipMultiple(new[] { action }, true, itemProperties);
        }

        /// <summary>
        /// The sprite depends on prefab, paint slot and paint index, so it changes with
        /// SetPaintClientRpc.
        /// </summary>
        private Sprite Icon() => ItemIcons.Get(itemProperties.spawnPrefab, paintSlot, paint);
        /// <summary>
        /// True only on the machine whose local player holds these keys.
        /// </summary>
        private bool HeldByLocalPlayer => playerHeldBy != null && GameNetworkManager.Instance != null
                                          && playerHeldBy == GameNetworkManager.Instance.localPlayerController;

        /// <summary>
        /// Key-button press. The local tap requests the action; the server performs it, and everyone sees the result.
        /// </summary>
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            // Acts only on press, only on the owner, and only while held. Everyone else learns the
            // outcome through the RPCs that follow.
            if (!buttonDown || !IsOwner || playerHeldBy == null)
            {
                return;
            }

            // Wrecked keys neither summon nor store.
            if (wrecked)
            {
                Tip("Your " + VehicleNoun + " blew up. These keys don't start anything any more.");
                return;
            }

            if (TryGetDeployed(out var vehicle))
            {
                // Put-away checks run locally in this order: more than 10 m away, broken, then
                // occupied.
                float d = Vector3.Distance(playerHeldBy.transform.position, vehicle.transform.position);
                if (d > 10f)
                {
                    Tip($"Your {VehicleNoun} is {Mathf.RoundToInt(d)} m away. Get closer to put it away.");
                    return;
                }
                if (vehicle.IsBroken)
                {
                    Tip("It's on fire! Get away from it.");
                    return;
                }
                if (vehicle.HasAnyOccupant)
                {
                    Tip("Can't put it away while someone is riding it.");
                    return;
                }
                // A busy vehicle gets no tip and no request. StoreServerRpc repeats the occupant
                // and broken checks on the server.
                if (!vehicle.IsBusy)
                {
                    StoreServerRpc();
                }
                return;
            }

            // No vehicle is out, so the player is throwing to summon one.
            if (!TryFindThrowTarget(playerHeldBy, out var target, out float yaw, out string problem))
            {
                Tip(problem);
                return;
            }

            // Throw the keys to the landing spot; the server summons the vehicle there once they land.
            ArmFlight(Flight.Throw);
            // The owner arms its own flight just before this. The server records the request and
            // arms the flight on the other clients.
            SummonThrowServerRpc(target, yaw, (int)playerHeldBy.playerClientId);
            // Drops the keys toward the landing point, raised by the item's verticalOffset, which
            // starts the fall that FallWithCurve turns into the throw arc.
            playerHeldBy.DiscardHeldObject(true, null, target + Vector3.up * itemProperties.verticalOffset, true);
        }

        /// <summary>
        /// Looks along the holder's view for a spot on the ground with room for the vehicle, or says why there isn't one.
        /// </summary>
        private bool TryFindThrowTarget(PlayerControllerB player, out Vector3 landing, out float yaw, out string problem)
        {
            // Defaults returned on every failure path.
            landing = default;
            yaw = 0f;

            var round = StartOfRound.Instance;
            // Summoning needs a landed ship that is not leaving, with the player outside the
            // facility, ship room and elevator.
            if (round.inShipPhase || !round.shipHasLanded || round.shipIsLeaving)
            {
                problem = "The ship has to be landed.";
                return false;
            }
            if (player.isInsideFactory)
            {
                problem = "Can't summon it inside the facility.";
                return false;
            }
            if (player.isInHangarShipRoom || player.isInElevator)
            {
                problem = "Get out of the ship first.";
                return false;
            }

            // The prefab's RideVehicle supplies the footprint used below; without it, nothing can
            // be placed.
            var prefab = Plugin.GetVehiclePrefab(vehicleKind);
            var descriptor = prefab != null ? prefab.GetComponent<RideVehicle>() : null;
            if (descriptor == null)
            {
                problem = "This vehicle failed to load. Check the game log.";
                return false;
            }

            var cam = player.gameplayCamera.transform;
            // Flattens the view direction. When looking nearly straight up or down it is shorter
            // than 0.1, so the body's forward is used instead.
            var forward = Vector3.ProjectOnPlane(cam.forward, Vector3.up);
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = player.transform.forward;
            }
            forward.Normalize();
            // The vehicle's yaw matches the flattened aim, so it faces away from the thrower.
            yaw = Quaternion.LookRotation(forward).eulerAngles.y;
            var rotation = Quaternion.Euler(0f, yaw, 0f);
            // The round's collider mask without the vehicle layer, used for the ground and sight casts
            // here.
            int mask = round.collidersAndRoomMaskAndDefault & ~(1 << RideVehicle.VehicleLayer);

            // How far away the aim points, along the view, where the first thing blocks it.
            float aimed = 6f;
            // Aim distance is the horizontal distance from the player's feet to whatever the
            // camera ray hits within 15 m, or 6 m if nothing is hit.
            if (Physics.Raycast(cam.position, cam.forward, out var aimedHit, 15f, mask, QueryTriggerInteraction.Ignore))
            {
                aimed = Vector3.ProjectOnPlane(aimedHit.point - player.transform.position, Vector3.up).magnitude;
            }

            // Start where the aim points, within the throw range, and step back toward the player until there is room.
            var footprint = descriptor.footprint;
            // The footprint is the vehicle's half extents, so the nearest candidate is half its length plus
            // 1.8 m. Example: footprint.z 1.2 gives near 3.0, and an aim hit at 12 m clamps to 9, so
            // spots at 9, 8.5, ... 3.0 are tried, 13 in all.
            float near = footprint.z + 1.8f;
            float distance = Mathf.Clamp(aimed, near, MaxThrowDistance);

            // The message always reflects the last check that failed, which belongs to the spot
            // nearest the player.
            problem = "No room there. Find an open spot.";
            // The 0.01 slack absorbs float drift, so near itself is still tried.
            for (float m = distance; m >= near - 0.01f; m -= 0.5f)
            {
                var spot = player.transform.position + forward * m;
                // Looks for ground from 5 m above the spot down to 7 m below it.
                if (!Physics.Raycast(spot + Vector3.up * 5f, Vector3.down, out var ground, 12f, mask, QueryTriggerInteraction.Ignore))
                {
                    problem = "There is no ground there.";
                    continue;
                }
                // Ground tilted more than 35° from vertical-up is rejected.
                if (Vector3.Angle(ground.normal, Vector3.up) > 35f)
                {
                    problem = "Too steep there.";
                    continue;
                }
                // The throw needs a clear line from the camera to half a metre above the ground
                // point.
                if (Physics.Linecast(cam.position, ground.point + Vector3.up * 0.5f, mask, QueryTriggerInteraction.Ignore))
                {
                    problem = "Can't throw it there.";
                    continue;
                }

                // Puts the box's bottom 0.25 m above the ground so the ground itself doesn't
                // count, and checks players as well as scenery.
                var center = ground.point + Vector3.up * (footprint.y + 0.25f);
                if (Physics.CheckBox(center, footprint, rotation, round.collidersRoomMaskDefaultAndPlayers, QueryTriggerInteraction.Ignore))
                {
                    problem = "No room there. Find an open spot.";
                    continue;
                }

                // Success returns the ground point, with yaw already set.
                landing = ground.point;
                problem = "";
                return true;
            }

            return false;
        }

        [ServerRpc(RequireOwnership = false)]
        private void SummonThrowServerRpc(Vector3 landing, float yaw, int playerId)
        {
            // RPC bodies do nothing unless the network is running.
            var nm = NetworkManager;
            if (nm == null || !nm.IsListening)
            {
                return;
            }

            // The server rechecks wreck and deploy state rather than trusting the requester.
            if (wrecked || TryGetDeployed(out _))
            {
                return;
            }

            // The request waits here until the next OnHitGround on the server consumes it.
            summonPending = true;
            summonPosition = landing;
            summonYaw = yaw;
            summonSince = Time.realtimeSinceStartup;
            throwerId = playerId;
            // Other clients arm the throw arc so they animate the same flight.
            ArmFlightClientRpc((int)Flight.Throw);
        }

        [ClientRpc]
        private void ArmFlightClientRpc(int flight)
        {
            var nm = NetworkManager;
            if (nm == null || !nm.IsListening)
            {
                return;
            }

            // The thrower armed the flight already; everyone else learns it here.
            if (!IsOwner)
            {
                ArmFlight((Flight)flight);
            }
        }

        /// <summary>
        /// Only stamps the request; the next fall that starts with fallTime at or below zero
        /// consumes it.
        /// </summary>
        private void ArmFlight(Flight flight)
        {
            armedFlight = flight;
            armedAt = Time.time;
        }

        /// <summary>
        /// A summon throw or a hop runs its own arc with a spin; any other landing falls the usual way.
        /// </summary>
        public override void FallWithCurve()
        {
            if (fallTime <= 0f)
            {
                // A fall starting with an armed flight less than 2 s old runs that trick. The arm
                // is cleared either way, so it is used at most once.
                currentFlight = armedFlight != Flight.None && Time.time - armedAt < 2f
                    ? armedFlight : Flight.None;
                armedFlight = Flight.None;
                if (currentFlight != Flight.None)
                {
                    // Arc shape comes from horizontal run. A 6 m throw lasts 0.35 + 0.3 = 0.65 s
                    // and peaks at 1.8 m; a 10 m throw lasts 0.85 s and peaks at 2.6 m (capped
                    // from 3.0). A hop always lasts 0.6 s, rises 2 m and spins 360°.
                    var delta = targetFloorPosition - startFallingPosition;
                    float run = new Vector2(delta.x, delta.z).magnitude;
                    bool throws = currentFlight == Flight.Throw;
                    flightDuration = throws ? 0.35f + 0.05f * run : 0.6f;
                    flightHeight = throws ? Mathf.Clamp(run * 0.3f, 0.8f, 2.6f) : 2f;
                    flightSpin = throws ? 720f : 360f;
                }
            }

            // Without a trick, the base fall runs unchanged.
            if (currentFlight == Flight.None)
            {
                base.FallWithCurve();
                return;
            }

            // Fall progress, 0 at the start and 1 at landing.
            float a = Mathf.Clamp01(fallTime);
            var position = Vector3.Lerp(startFallingPosition, targetFloorPosition, a);
            // 4h·a·(1−a) is zero at both ends and h at a = 0.5. Positions are local, because start
            // and target are stored in the parent's space.
            position.y += 4f * flightHeight * a * (1f - a);
            transform.localPosition = position;

            // When floorYRot is -1 the current yaw is kept; otherwise floorYRot plus floorYOffset
            // plus 90°.
            float yRot = floorYRot == -1 ? transform.eulerAngles.y
                : floorYRot + itemProperties.floorYOffset + 90f;
            // The X spin shrinks from flightSpin to zero, leaving the resting rotation at landing.
            transform.rotation = Quaternion.Euler(itemProperties.restingRotation.x + (1f - a) * flightSpin, yRot,
                itemProperties.restingRotation.z);

            // Dividing by the duration turns frame time into progress, so a 0.65 s flight ends
            // after 0.65 s.
            fallTime += Time.deltaTime / flightDuration;
            if (fallTime >= 1f)
            {
                // The arc is done: let the base landing run from here.
                hasHitGround = false;
                currentFlight = Flight.None;
            }
            else
            {
                hasHitGround = true;
            }
        }

        /// <summary>On the server, summons the vehicle once thrown keys have landed where they were aimed.</summary>
        public override void OnHitGround()
        {
            // Base landing runs everywhere, but summoning happens only on the server with a
            // request pending. The flag is cleared before the checks, so one landing uses up one
            // request.
            base.OnHitGround();
            if (!IsServer || !summonPending)
            {
                return;
            }
            summonPending = false;

            var round = StartOfRound.Instance;
            // Gives up if the request is over 6 s old, the keys were caught, the ship is in space
            // or leaving, or a vehicle is already out.
            if (Time.realtimeSinceStartup - summonSince > 6f
                || isHeld || isHeldByEnemy || round.inShipPhase || round.shipIsLeaving
                || TryGetDeployed(out _))
            {
                return;
            }

            // Only if these keys came to rest where the thrower aimed.
            if (Vector3.Distance(transform.position, summonPosition) > 2f)
            {
                return;
            }

            // Spawns at the aimed point and yaw, not where the keys happen to lie.
            SummonOnServer(summonPosition, summonYaw);
        }

        private void SummonOnServer(Vector3 position, float yaw)
        {
            // With no prefab, nothing spawns and the keys stay where they fell.
            var prefab = Plugin.GetVehiclePrefab(vehicleKind);
            if (prefab == null)
            {
                return;
            }

            // Spawns 0.15 m above the ground point.
            var spot = position + Vector3.up * 0.15f;
            var go = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.Euler(0f, yaw, 0f));
            var networkObject = go.GetComponent<NetworkObject>();
            // Spawned before configuring, since the ClientRpc calls below need a spawned object.
            networkObject.Spawn(destroyWithScene: false);

            var vehicle = go.GetComponent<RideVehicle>();
            // Gives the vehicle its keys, which it uses for SetWreckedOnServer and OnVehicleGone.
            vehicle.keys = this;
            if (storedHealth >= 0)
            {
                vehicle.SetHealthOnServer(storedHealth);
            }
            // Paint 0 and missing chains keep the prefab's look. Chains are applied only if this
            // vehicle can tow, but hasChains is kept either way.
            if (paint != Paints.Factory)
            {
                vehicle.SetPaintClientRpc(paint, false);
            }
            if (hasChains && vehicle.CanTow)
            {
                vehicle.SetChainsClientRpc(true);
            }

            // Every client records the vehicle so TryGetDeployed and the control tips agree.
            SetDeployedClientRpc(networkObject);
            // Runs on the server only.
            StartCoroutine(ComeBack(vehicle));
        }

        private IEnumerator ComeBack(RideVehicle vehicle)
        {
            // Give the vehicle a moment to appear, then bring the keys back.
            yield return new WaitForSeconds(1.05f);

            // Stops if the keys despawned, were picked up or were parented during the 1.05 s wait.
            if (!IsSpawned || isHeld || isHeldByEnemy || parentObject != null)
            {
                yield break;
            }

            var all = StartOfRound.Instance.allPlayerScripts;
            // Out-of-range or -1 ids mean no thrower.
            var thrower = throwerId >= 0 && throwerId < all.Length ? all[throwerId] : null;
            // Keys fly back only to a controlled, living thrower who is outside and within 30 m.
            if (thrower != null && thrower.isPlayerControlled && !thrower.isPlayerDead && !thrower.isInsideFactory
                && Vector3.Distance(thrower.transform.position, transform.position) < 30f)
            {
                ReturnClientRpc(throwerId);
                yield break;
            }

            // The hop needs a living vehicle to place the keys behind.
            if (vehicle == null || !vehicle.IsSpawned)
            {
                yield break;
            }

            // The thrower is gone or far away: hop the keys onto the floor behind the vehicle instead.
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault & ~(1 << RideVehicle.VehicleLayer);
            // Aims half the vehicle's length plus 1.1 m behind its centre.
            var behind = vehicle.transform.position - vehicle.transform.forward * (vehicle.footprint.z + 1.1f);

            // Looks for floor from 3 m above that point to 5 m below it.
            if (!Physics.Raycast(behind + Vector3.up * 3f, Vector3.down, out var ground, 8f, mask, QueryTriggerInteraction.Ignore))
            {
                yield break; // no floor there: the keys stay where they are
            }

            // The target is raised by verticalOffset like any resting item.
            HopClientRpc(ground.point + Vector3.up * itemProperties.verticalOffset);
        }

        /// <summary>The keys hop onto the floor behind the vehicle.</summary>
        [ClientRpc]
        private void HopClientRpc(Vector3 target)
        {
            // Keys caught in the meantime don't hop.
            if (isHeld || isHeldByEnemy || parentObject != null)
            {
                return;
            }

            var parent = transform.parent;
            // Both ends go into the parent's local space, because FallWithCurve writes
            // localPosition.
            startFallingPosition = parent != null ? parent.InverseTransformPoint(transform.position) : transform.position;
            targetFloorPosition = parent != null ? parent.InverseTransformPoint(target) : target;
            // Arms Hop and restarts the fall at 0, so the next FallWithCurve picks the hop up
            // within the 2 s window.
            ArmFlight(Flight.Hop);
            fallTime = 0f;
            reachedFloorTarget = false;
        }

        /// <summary>Everyone animates the keys flying back into the thrower's hand, then the thrower takes them.</summary>
        [ClientRpc]
        private void ReturnClientRpc(int playerId)
        {
            var all = StartOfRound.Instance.allPlayerScripts;
            // Ignores ids outside the player list and keys that are already held.
            if (isHeld || isHeldByEnemy || parentObject != null || playerId < 0 || playerId >= all.Length)
            {
                return;
            }

            returnTo = all[playerId];
            returnFrom = transform.position;
            returnYaw = transform.eulerAngles.y;
            returnTime = 0f;
            // Nobody can grab the keys in flight; EndReturn turns grabbing back on.
            grabbable = false;

            // The keys' own falling is off for the duration.
            fallTime = 1f;
            hasHitGround = true;
            reachedFloorTarget = true;
            currentFlight = Flight.None;
            // Clears any armed or running trick, so a pending hop can't run after the return.
            armedFlight = Flight.None;
        }

        public override void Update()
        {
            base.Update();
            // returnTime of -1 means no return is running.
            if (returnTime >= 0f)
            {
                UpdateReturn();
            }
        }

        private void UpdateReturn()
        {
            var player = returnTo;
            // Aborts if the target player is gone or someone else took the keys.
            if (player == null || isHeld || isHeldByEnemy || parentObject != null)
            {
                EndReturn();
                return;
            }

            returnTime = Mathf.Min(1f, returnTime + Time.deltaTime / ReturnDuration);
            // e is smoothstep, 3t² − 2t³, easing the ground path while the height arc uses raw t.
            // At t = 0.25, e = 0.156 and the lift is 1.2 × 4 × 0.25 × 0.75 = 0.9 m.
            float t = returnTime, e = t * t * (3f - 2f * t);

            // Recomputed every frame so the keys follow a moving player.
            var target = HandPosition(player);
            var position = Vector3.Lerp(returnFrom, target, e);
            position.y += ReturnHeight * 4f * t * (1f - t); // a little arc over, so it doesn't skim the floor
            transform.position = position;
            // Two full X-axis turns unwind to zero, with yaw held at its value when the return
            // began.
            transform.rotation = Quaternion.Euler((1f - t) * 720f, returnYaw, 0f);

            // Keep the fall target on the arc too, so the keys don't snap back when the return ends.
            var parent = transform.parent;
            targetFloorPosition = parent != null ? parent.InverseTransformPoint(position) : position;

            if (t < 1f)
            {
                return;
            }

            // Ends the return before grabbing, so grabbable is true again.
            EndReturn();

            // The receiver takes the keys; if that fails, they drop at the player's feet.
            if (player == GameNetworkManager.Instance.localPlayerController && !PlayerGrab.TryGrab(player, this))
            {
                Vector3 droppedAt = player.transform.position;
                var round = StartOfRound.Instance;
                int mask = round.collidersAndRoomMaskAndDefault & ~(1 << RideVehicle.VehicleLayer);
                // Searches for floor from 1 m above the player's feet to 3 m below.
                if (Physics.Raycast(droppedAt + Vector3.up * 1f, Vector3.down, out var ground, 4f, mask, QueryTriggerInteraction.Ignore))
                {
                    droppedAt = ground.point;
                }
                // Goes through the server so every client starts the same drop.
                DropServerRpc(droppedAt + Vector3.up * itemProperties.verticalOffset);
            }
        }

        private void EndReturn()
        {
            // Marks the return idle and lets the keys be grabbed again.
            returnTime = -1f;
            returnTo = null;
            grabbable = true;
        }

        /// <summary>Where the player's item hand is: the local holder for the local player, the server holder for anyone else.</summary>
        private static Vector3 HandPosition(PlayerControllerB player)
        {
            // The local player's own item holder is used when present; otherwise the holder other
            // clients see.
            bool local = player == GameNetworkManager.Instance.localPlayerController;
            var hand = local && player.localItemHolder != null ? player.localItemHolder : player.serverItemHolder;
            if (hand == null)
            {
                // With no holder, aims 1.4 m above the player's feet.
                return player.transform.position + Vector3.up * 1.4f;
            }
            return hand.position;
        }

        [ServerRpc(RequireOwnership = false)]
        private void DropServerRpc(Vector3 target)
        {
            var nm = NetworkManager;
            if (nm == null || !nm.IsListening)
            {
                return;
            }
            // Relays to every client, including the one that asked.
            DropClientRpc(target);
        }

        [ClientRpc]
        private void DropClientRpc(Vector3 target)
        {
            // A drop is skipped if someone grabbed the keys in the meantime.
            if (isHeld || isHeldByEnemy || parentObject != null)
            {
                return;
            }

            // Restarts a plain fall from where the keys are. No trick is armed, so the base curve
            // carries them to the target.
            EndReturn();
            var parent = transform.parent;
            startFallingPosition = parent != null ? parent.InverseTransformPoint(transform.position) : transform.position;
            targetFloorPosition = parent != null ? parent.InverseTransformPoint(target) : target;
            fallTime = 0f;
            hasHitGround = false;
            reachedFloorTarget = false;
        }

        /// <summary>True while the keys have a vehicle out, and that vehicle with them.</summary>
        internal bool TryGetDeployed(out RideVehicle vehicle)
        {
            vehicle = null;
            // Fails for an empty reference or an object that can no longer be found.
            if (!deployedVehicle.TryGet(out var networkObject) || networkObject == null)
            {
                return false;
            }
            vehicle = networkObject.GetComponent<RideVehicle>();
            // A despawned vehicle counts as not deployed.
            return vehicle != null && vehicle.IsSpawned;
        }

        [ServerRpc(RequireOwnership = false)]
        private void StoreServerRpc()
        {
            var nm = NetworkManager;
            if (nm == null || !nm.IsListening)
            {
                return;
            }

            if (!TryGetDeployed(out var vehicle))
            {
                // Clears the reference on every client so the tips go back to "Throw to summon".
                SetDeployedClientRpc(default); // stale reference; clear it
                return;
            }
            // Server-side check, matching the owner's local checks.
            if (vehicle.HasAnyOccupant || vehicle.IsBroken)
            {
                return;
            }

            // Snapshots chains and health before storing, so the next summon restores them.
            hasChains = vehicle.HasChains;
            storedHealth = vehicle.Health;
            vehicle.StoreOnServer();
        }

        /// <summary>Called by the vehicle itself when it blows up.</summary>
        internal void SetWreckedOnServer()
        {
            // Does nothing once the keys have despawned.
            if (!IsSpawned)
            {
                return;
            }
            WreckedClientRpc();
        }

        [ClientRpc]
        private void WreckedClientRpc()
        {
            // Set on every client and the server, so the wreck bit lands in the save.
            wrecked = true;
            // Repaints with the burnt overlay and refreshes the holder's tips.
            ApplyPaint();
            if (HeldByLocalPlayer && !isPocketed)
            {
                SetControlTipsForItem();
            }
        }

        /// <summary>The vehicle is gone; record what the keys remember from it.</summary>
        internal void OnVehicleGone(RideVehicle vehicle)
        {
            if (!IsSpawned)
            {
                return;
            }

            // Chains, once gained, are never lost here.
            hasChains = hasChains || vehicle.HasChains;
            // A broken vehicle leaves storedHealth at its last saved value.
            if (!vehicle.IsBroken)
            {
                storedHealth = vehicle.Health;
            }
            // Clears the deployed reference on every client.
            SetDeployedClientRpc(default);
        }

        [ClientRpc]
        private void SetDeployedClientRpc(NetworkObjectReference vehicle)
        {
            deployedVehicle = vehicle;
            // Tips refresh only for an owner who holds the keys in hand.
            if (IsOwner && HeldByLocalPlayer && !isPocketed)
            {
                SetControlTipsForItem();
            }
        }

        [ClientRpc]
        private void SetPaintClientRpc(int index)
        {
            // Clamped again on receipt, so every machine holds a valid index.
            paint = Paints.Clamp(index);
            ApplyPaint();
            if (HeldByLocalPlayer)
            {
                ItemIcons.ShowInLocalSlots(this, Icon());
            }
        }

        private void ApplyPaint()
        {
            // Applies the swatch, falling back to the factory material captured in Awake.
            Paints.Apply(mainObjectRenderer, paintSlot, factoryPaint, paint);

            // A wreck shows the burnt material on top of whatever swatch it wore.
            if (wrecked && mainObjectRenderer != null && paintSlot >= 0)
            {
                var burnt = Paints.Burnt();
                // sharedMaterials hands back a copy of the array, so the edited array must be
                // assigned back for the change to show.
                var materials = mainObjectRenderer.sharedMaterials;
                if (burnt != null && paintSlot < materials.Length)
                {
                    materials[paintSlot] = burnt;
                    mainObjectRenderer.sharedMaterials = materials;
                }
            }
        }

        private void Tip(string text)
        {
            // The tip's title is the vehicle name, and the text is the message.
            HUDManager.Instance.DisplayTip(VehicleName, text);
        }
    }
}
