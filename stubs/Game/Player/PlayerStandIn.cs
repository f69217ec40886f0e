// Stand-in only: builds a whole player object as the game's player prefab has it (body bones under an
// Animator, first-person arms, camera, item holders, slots), and puts the bones back each frame.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace GameNetcodeStuff
{
    public partial class PlayerControllerB
    {
        public const float EyeHeight = 1.6f;

        // Rest pose of the bones and the camera container, as the animation would put them back each frame.
        private readonly List<(Transform Bone, Vector3 Position, Quaternion Rotation)> restPose = new List<(Transform, Vector3, Quaternion)>();

        // A standing player at the origin, facing +z, on the players layer, spawned (and owned by clientId) when the host runs.
        public static PlayerControllerB CreateStandIn(int clientId, string username)
        {
            var go = new GameObject(username) { layer = StandInGame.PlayersLayer };
            Transform root = go.transform;
            go.AddComponent<NetworkObject>();
            var controller = go.AddComponent<CharacterController>();
            controller.center = new Vector3(0f, 1f, 0f);
            controller.radius = 0.4f;
            controller.height = 2f;

            // Third-person body: bones of plain lengths, standing (arms hanging, legs straight).
            Transform model = Child(root, "ScavengerModel", Vector3.zero);
            Transform metarig = Child(model, "metarig", Vector3.zero);
            Animator animator = metarig.gameObject.AddComponent<Animator>();
            Transform spine = Child(metarig, "spine", new Vector3(0f, 0.95f, 0f));
            Transform chest = Child(Child(Child(spine, "spine.001", new Vector3(0f, 0.15f, 0f)), "spine.002", new Vector3(0f, 0.15f, 0f)),
                "spine.003", new Vector3(0f, 0.15f, 0f));
            Child(chest, "spine.004", new Vector3(0f, 0.2f, 0f));
            Transform bodyLeftHand = Arm(chest, "L", -1f);
            Transform bodyRightHand = Arm(chest, "R", 1f);
            Leg(spine, "L", -1f);
            Leg(spine, "R", 1f);

            // First-person arms: the same chest and arms, a little forward.
            Transform armsModel = Child(root, "ScavengerModelArmsOnly", Vector3.zero);
            Transform armsRig = Child(armsModel, "metarig", Vector3.zero);
            Transform armsChest = Child(armsRig, "spine.003", new Vector3(0f, 1.4f, 0.1f));
            Arm(armsChest, "L", -1f);
            Transform armsRightHand = Arm(armsChest, "R", 1f);

            Transform cameraContainer = Child(root, "CameraContainer", new Vector3(0f, EyeHeight, 0f));
            Transform cameraObject = Child(cameraContainer, "MainCamera", Vector3.zero);
            Camera camera = cameraObject.gameObject.AddComponent<Camera>();

            var cursor = new GameObject("CursorIcon", typeof(RectTransform));
            cursor.transform.SetParent(root, false);

            PlayerControllerB player = go.AddComponent<PlayerControllerB>();
            player.playerClientId = (ulong)clientId;
            player.actualClientId = (ulong)clientId;
            player.playerUsername = username;
            player.thisPlayerBody = root;
            player.thisController = controller;
            player.playerBodyAnimator = animator;
            player.playerModelArmsMetarig = armsRig;
            player.gameplayCamera = camera;
            player.cameraContainerTransform = cameraContainer;
            player.localItemHolder = Child(armsRightHand, "LocalItemHolder", Vector3.zero);
            player.serverItemHolder = Child(bodyRightHand, "ServerItemHolder", Vector3.zero);
            player.cursorIcon = cursor.AddComponent<Image>();
            player.quickMenuManager = FindObjectOfType<QuickMenuManager>();
            player.TakeRestPose();

            if (player.IsServer)
            {
                player.NetworkObject.Spawn();
                player.NetworkObject.ChangeOwnership((ulong)clientId);
            }
            return player;
        }

        private static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name) { layer = StandInGame.PlayersLayer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go.transform;
        }

        // shoulder -> upper arm (0.3) -> lower arm (0.25) -> hand, on side -1 (left) or +1 (right).
        private static Transform Arm(Transform chest, string side, float x)
        {
            Transform shoulder = Child(chest, $"shoulder.{side}", new Vector3(0.08f * x, 0.05f, 0f));
            Transform upper = Child(shoulder, $"arm.{side}_upper", new Vector3(0.12f * x, 0f, 0f));
            Transform lower = Child(upper, $"arm.{side}_lower", new Vector3(0f, -0.3f, 0f));
            return Child(lower, $"hand.{side}", new Vector3(0f, -0.25f, 0f));
        }

        // thigh (0.45) -> shin (0.45) -> foot.
        private static void Leg(Transform hips, string side, float x)
        {
            Transform thigh = Child(hips, $"thigh.{side}", new Vector3(0.1f * x, 0f, 0f));
            Transform shin = Child(thigh, $"shin.{side}", new Vector3(0f, -0.45f, 0f));
            Child(shin, $"foot.{side}", new Vector3(0f, -0.45f, 0f));
        }

        // Records the pose the bones and the camera container go back to every frame.
        private void TakeRestPose()
        {
            restPose.Clear();
            if (cameraContainerTransform != null)
                restPose.Add((cameraContainerTransform, cameraContainerTransform.localPosition, cameraContainerTransform.localRotation));
            foreach (Transform rig in new[] { playerBodyAnimator != null ? playerBodyAnimator.transform : null, playerModelArmsMetarig })
            {
                if (rig == null) continue;
                foreach (Transform bone in rig.GetComponentsInChildren<Transform>(true))
                    if (bone != rig) restPose.Add((bone, bone.localPosition, bone.localRotation));
            }
        }

        // What the animator does in the game before LateUpdate: the bones back in their pose. The
        // camera container keeps any rotation set on it (the look), only its place is put back.
        private void RestorePose()
        {
            foreach (var (bone, position, rotation) in restPose)
            {
                if (bone == null) continue;
                bone.localPosition = position;
                if (bone != cameraContainerTransform) bone.localRotation = rotation;
            }
        }
    }
}
