/*
 * Poses a driver's limbs onto the ride every frame with a two-bone solve. Apply runs from each
 * player's LateUpdate and looks up the vehicle that player drives. GetRig finds and caches that
 * player's bones in a dictionary shared by all players. Pose blends the result in over
 * BlendInTime: it first puts back any stretched limb roots, then leans the lower back, then solves
 * arms and legs, and last re-seats the held item on the moved hand. When the player stops driving,
 * Release zeroes the blend so the next ride blends in again. Any exception turns the pose off from
 * then on.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalBikesAndCarts
{
    // Puts the driver's hands on the grips and their feet on the pegs, on top of the game's own
    // animation, after the player's LateUpdate. The third-person body is posed for everyone; the
    // first-person arms only for the local player. The rider can also lean forward about the lower back.
    internal static class RiderPose
    {
        // Which way the elbows bend: back, down and out.
        private static readonly Vector3 ElbowPole = new Vector3(-0.5f, -0.6f, -0.5f);
        // And the knees: forward and up.
        private static readonly Vector3 KneePole = new Vector3(-0.25f, 0.2f, 1f);

        // How long a rider takes to settle into the pose.
        private const float BlendInTime = 0.4f;

        // A limb as its three transforms, with the two joints between: shoulder/thigh, elbow/knee, wrist/ankle.
        private sealed class Limb
        {
            public readonly Transform Upper;
            public readonly Transform Lower;
            public readonly Transform End;
            // Where the upper bone started, so a stretched limb can be put back.
            private readonly Vector3 upperLocalPosition;

            public Limb(Transform upper, Transform lower, Transform end)
            {
                this.Upper = upper;
                this.Lower = lower;
                this.End = end;

                // Captured when the rig is built. Solve moves Upper's position when it stretches a
                // limb, and ResetRoot restores this value.
                this.upperLocalPosition = upper.localPosition;
            }

            public void ResetRoot()
            {
                this.Upper.localPosition = this.upperLocalPosition;
            }
        }

        // The bones of one player's body that the pose moves.
        private sealed class Rig
        {
            public Transform Body;
            public Transform LowerBack;            // spine.001: leaning rotates about it
            public Limb LeftArm, RightArm;          // upper arm -> lower arm -> hand
            public Limb LeftLeg, RightLeg;          // thigh -> shin -> foot
            public Transform FirstPersonArms;       // spine.003 of the first-person arms
            public Limb LeftArmFirstPerson, RightArmFirstPerson;
            public float Blend;                     // 0..1, see BlendInTime
        }

        /// <summary>
        /// Keyed by player and kept across rides, so a rider's bones are found only once. GetRig
        /// rebuilds a rig whose Body has been destroyed, and Forget empties the whole cache.
        /// </summary>
        private static readonly Dictionary<PlayerControllerB, Rig> rigs = new Dictionary<PlayerControllerB, Rig>();

        /// <summary>
        /// Set on the first exception in Apply and never cleared here; from then on Apply does
        /// nothing for any player.
        /// </summary>
        private static bool failed;

        // Drops every rig, e.g. when a new game starts.
        internal static void Forget()
        {
            rigs.Clear();
        }

        internal static void Apply(PlayerControllerB player)
        {
            if (failed || player == null) return;
            try
            {
                // Leaving is found by polling. A player with no vehicle, or whose vehicle lacks a
                // grip, gets Release on their cached rig. Release acts only once, because it
                // returns when Blend is already 0.
                var vehicle = RideVehicle.DrivenBy(player);
                if (vehicle == null || vehicle.leftGrip == null || vehicle.rightGrip == null)
                {
                    if (rigs.TryGetValue(player, out var departing))                                // not driving (any more)
                        if (departing.Body != null) Release(departing);
                    return;
                }

                var rig = GetRig(player);
                if (rig == null) return;
                Pose(player, vehicle, rig);
            }
            catch (System.Exception e)
            {
                failed = true; // don't spam: the riders just keep the seat animation
                Plugin.Logger.LogError($"Rider pose turned off after an error: {e}");
            }
        }

        // The player's bones, found by path under the body's animator and the first-person arms.
        private static Rig GetRig(PlayerControllerB player)
        {
            // The cached rig is reused unless its Body is gone, which Unity's == reports as null
            // once the transform is destroyed; then every bone is looked up again.
            if (rigs.TryGetValue(player, out var rig) && rig.Body != null) return rig;

            var animator = player.playerBodyAnimator;
            var body = animator != null ? animator.transform : null;
            if (body == null) return null;
            rig = new Rig()
            {
                Body = body,
                LowerBack = body.Find("spine/spine.001"),
                LeftArm = FindLimb(body, "spine/spine.001/spine.002/spine.003/shoulder.L/arm.L_upper", "arm.L_lower", "hand.L"),
                RightArm = FindLimb(body, "spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper", "arm.R_lower", "hand.R"),
                LeftLeg = FindLimb(body, "spine/thigh.L", "shin.L", "foot.L"),
                RightLeg = FindLimb(body, "spine/thigh.R", "shin.R", "foot.R")
            };

            // The first-person arms.
            var armsRig = player.playerModelArmsMetarig;
            if (armsRig != null)
            {
                rig.FirstPersonArms = armsRig.Find("spine.003");
                rig.LeftArmFirstPerson = FindLimb(armsRig, "spine.003/shoulder.L/arm.L_upper", "arm.L_lower", "hand.L");
                rig.RightArmFirstPerson = FindLimb(armsRig, "spine.003/shoulder.R/arm.R_upper", "arm.R_lower", "hand.R");
            }
            // A missing limb stays null and Solve skips it. The warning also fires when there is
            // no first-person arms rig, and it is logged each time a rig is built, not each frame.
            if (rig.LeftArm == null || rig.RightArm == null || rig.LeftArmFirstPerson == null || rig.RightArmFirstPerson == null)
                Plugin.Logger.LogWarning($"Rider pose: some of {player.playerUsername}'s arm bones were not found; those keep the seat animation.");

            rigs[player] = rig;
            return rig;
        }

        // The three bones of a limb, each found under the last: `upperPath` under `root`, then
        // `lowerName` and `endName`.
        private static Limb FindLimb(Transform root, string upperPath, string lowerName, string endName)
        {
            var upper = root.Find(upperPath);
            var lower = upper != null ? upper.Find(lowerName) : null;
            var end = lower != null ? lower.Find(endName) : null;
            return upper != null && lower != null && end != null ? new Limb(upper, lower, end) : null;
        }

        // Blends in, leans, then puts the hands on the grips and the feet on the pegs.
        private static void Pose(PlayerControllerB player, RideVehicle vehicle, Rig rig)
        {
            // Blend rises at 1/BlendInTime per second, so it reaches 1 after 0.4 s of driving.
            // SmoothStep then eases it: Blend 0.25 gives a weight of about 0.156, and Blend 0.5
            // gives 0.5.
            rig.Blend = Mathf.MoveTowards(rig.Blend, 1f, Time.deltaTime / BlendInTime);
            float weight = Mathf.SmoothStep(0f, 1f, rig.Blend);
            var me = player.transform;
            var localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            var isLocalPlayer = player == localPlayer;

            // Putting last frame's stretch back first keeps each limb root from creeping further
            // every frame.
            ResetRoots(rig);
            if (vehicle.riderLean > 0f && rig.LowerBack != null)
            {
                // A rotation about the lower back, about the rider's right.
                var lean = Quaternion.AngleAxis(vehicle.riderLean * weight, me.right);

                // The local player's camera and first-person arms swing along with the body.
                var pivot = rig.LowerBack.position;
                // The arms sit under spine.001 in the paths GetRig uses, so they lean with it; the
                // legs hang off spine and stay put.
                rig.LowerBack.rotation = lean * rig.LowerBack.rotation;

                if (isLocalPlayer && player.cameraContainerTransform != null)
                {
                    var camera = player.cameraContainerTransform;
                    // shift is how far the camera moves when it is turned about the lower back by
                    // the same lean. For example, a camera 0.6 straight above the pivot, leaned 30
                    // degrees, moves about 0.30 forward and 0.08 down. The first-person arms get
                    // the same offset but no rotation.
                    var shift = pivot + lean * (camera.position - pivot) - camera.position;
                    camera.position += shift;
                    if (rig.FirstPersonArms != null) rig.FirstPersonArms.position += shift;
                }
            }

            // The poles are in the player's local space and bend the left limbs; Mirror flips x
            // for the right ones.
            var armsPole = me.TransformDirection(ElbowPole);
            var mirroredArmsPole = me.TransformDirection(Mirror(ElbowPole));

            // The first-person arms may stretch further than the body's, 0.3 against 0.08.
            Solve(rig.LeftArm, vehicle.leftGrip, armsPole, maxStretch: 0.08f, weight, useTargetRotation: true);
            Solve(rig.RightArm, vehicle.rightGrip, mirroredArmsPole, maxStretch: 0.08f, weight, useTargetRotation: true);
            if (isLocalPlayer)
            {
                Solve(rig.LeftArmFirstPerson, vehicle.leftGrip, armsPole, maxStretch: 0.3f, weight, useTargetRotation: true);
                Solve(rig.RightArmFirstPerson, vehicle.rightGrip, mirroredArmsPole, maxStretch: 0.3f, weight, useTargetRotation: true);
            }

            // A vehicle need not have pegs; without one, that leg keeps its animation.
            if (vehicle.leftFoot != null)
                Solve(rig.LeftLeg, vehicle.leftFoot, me.TransformDirection(KneePole), maxStretch: 0.05f, weight, useTargetRotation: false);
            if (vehicle.rightFoot != null)
                Solve(rig.RightLeg, vehicle.rightFoot, me.TransformDirection(Mirror(KneePole)), maxStretch: 0.05f, weight, useTargetRotation: false);

            // Keep a held item in the hand it's parented to, now the hand has moved.
            var held = player.currentlyHeldObjectServer;
            // The item is placed again with the game's own offsets: first the parent's rotation,
            // then rotationOffset as Euler angles, then positionOffset turned by the parent's
            // rotation.
            if (held != null && held.parentObject != null && held.itemProperties != null)
            {
                var parent = held.parentObject;
                held.transform.rotation = parent.rotation;
                held.transform.Rotate(held.itemProperties.rotationOffset);
                held.transform.position = parent.position + parent.rotation * held.itemProperties.positionOffset;
            }
        }

        // Leaving the seat: the blend starts over and the stretched limbs are put back.
        private static void Release(Rig rig)
        {
            // Only the first call after a ride does anything, since Apply calls this every frame
            // the player isn't driving.
            if (rig.Blend <= 0f) return;
            rig.Blend = 0f;
            ResetRoots(rig);
        }

        private static void ResetRoots(Rig rig)
        {
            rig.LeftArm?.ResetRoot();
            rig.RightArm?.ResetRoot();
            rig.LeftLeg?.ResetRoot();
            rig.RightLeg?.ResetRoot();
            rig.LeftArmFirstPerson?.ResetRoot();
            rig.RightArmFirstPerson?.ResetRoot();
        }

        // Left to right: flips x.
        private static Vector3 Mirror(Vector3 v)
        {
            return new Vector3(-v.x, v.y, v.z);
        }

        // A two-bone solve of one limb onto `target`, bent toward `pole`, blended by `weight`. A target
        // out of reach pulls the upper bone toward it by at most `maxStretch`.
        private static void Solve(Limb limb, Transform target, Vector3 pole, float maxStretch, float weight, bool useTargetRotation)
        {
            if (limb == null || weight <= 0f) return;

            var upper = limb.Upper;
            var lower = limb.Lower;
            var end = limb.End;

            // The animated rotations are saved so the result can be slerped from them when the
            // weight is below 1.
            var upperRotation = upper.rotation;
            var lowerRotation = lower.rotation;
            var endRotation = end.rotation;

            var start = upper.position;
            float upperLength = Vector3.Distance(start, lower.position);
            float lowerLength = Vector3.Distance(lower.position, end.position);

            var toTarget = target.position - start;
            float distance = toTarget.magnitude;
            if (upperLength < 1e-4f || lowerLength < 1e-4f || distance < 1e-4f) return;

            var direction = toTarget / distance;

            // Reach is kept just under full length, so the limb never quite straightens. For
            // example, bones of 0.3 and 0.25 reach 0.54945. A target 0.6 away, with maxStretch
            // 0.08 and weight 1, moves the root about 0.0506 toward it and leaves distance exactly
            // at reach.
            float reach = (upperLength + lowerLength) * 0.999f;
            if (distance > reach)
            {
                // Out of reach: move the limb's root toward the target, a little.
                float extension = Mathf.Min(distance - reach, maxStretch) * weight;
                start += direction * extension;
                upper.position = start;
                distance = Mathf.Min(distance - extension, reach);
            }

            // The distance is also kept above the difference of the bone lengths, so a triangle of
            // upper, lower and distance always exists and the cosine below stays in range.
            distance = Mathf.Max(distance, Mathf.Abs(upperLength - lowerLength) + 0.001f);

            // The bend, in the plane the pole leaves off the direction to the target.
            var poleOffAxis = Vector3.ProjectOnPlane(pole, direction);
            // A pole lying along the target direction has no off-axis part, so down is used
            // instead, then forward.
            if (poleOffAxis.sqrMagnitude < 1e-6f) poleOffAxis = Vector3.ProjectOnPlane(Vector3.down, direction);
            if (poleOffAxis.sqrMagnitude < 1e-6f) poleOffAxis = Vector3.ProjectOnPlane(Vector3.forward, direction);
            poleOffAxis.Normalize();

            // Law of cosines for the angle at the root. With bones of 0.3 and 0.25 and a distance
            // of 0.4, cos = (0.09 + 0.16 - 0.0625) / 0.24 ≈ 0.781. The elbow then sits about 0.234
            // along the direction and 0.187 toward the pole.
            float upperCos = Mathf.Clamp((upperLength * upperLength + distance * distance - lowerLength * lowerLength) / (2f * upperLength * distance), -1f, 1f);
            var elbow = start + (direction * (upperLength * upperCos)) + (poleOffAxis * (upperLength * Mathf.Sqrt(1f - upperCos * upperCos)));
            // The point the wrist or ankle aims for: the target itself, or a point short of it on
            // the same line when the distance was clamped.
            var newTarget = start + (direction * distance);

            // Point the upper bone at the elbow.
            upper.rotation = Quaternion.FromToRotation(lower.position - start, elbow - start) * upper.rotation;

            // And then the upper bone is twisted about its own axis so the lower bone swings toward the target.
            var axis = (elbow - start).normalized;
            var elbowToWrist = Vector3.ProjectOnPlane(end.position - lower.position, axis);
            var elbowToTarget = Vector3.ProjectOnPlane(newTarget - elbow, axis);
            // Skipped when either vector lies along the bone, where the twist angle has no
            // meaning.
            if (elbowToWrist.sqrMagnitude > 1e-8f && elbowToTarget.sqrMagnitude > 1e-8f)
                upper.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(elbowToWrist, elbowToTarget, axis), axis) * upper.rotation;

            // This runs after the upper bone is set, because turning the upper bone carried the
            // lower bone and the end with it.
            lower.rotation = Quaternion.FromToRotation(end.position - lower.position, newTarget - lower.position) * lower.rotation;

            // Hands take the grip's rotation; feet keep their own.
            end.rotation = useTargetRotation ? target.rotation : endRotation;

            // At full weight the solved rotations stand as they are. Below it, each is slerped
            // from the saved animated rotation. The root's position is not blended here, because
            // the stretch was already scaled by weight.
            if (weight < 1f)
            {
                var solved = (Upper: upper.rotation, Lower: lower.rotation, End: end.rotation);
                upper.rotation = Quaternion.Slerp(upperRotation, solved.Upper, weight);
                lower.rotation = Quaternion.Slerp(lowerRotation, solved.Lower, weight);
                end.rotation = Quaternion.Slerp(endRotation, solved.End, weight);
            }
        }
    }
}
