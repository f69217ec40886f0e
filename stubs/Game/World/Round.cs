// Stand-in for the game's round state: StartOfRound, RoundManager, GameNetworkManager,
// the item list (AllItemsList) and the player physics regions that StartOfRound keeps.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public bool inShipPhase;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    // Layers 0 (Default), 8 (Room), 11 (Colliders); the second adds layer 3 (Players).
    public int collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8) | (1 << 11);
    public int collidersRoomMaskDefaultAndPlayers = (1 << 0) | (1 << 3) | (1 << 8) | (1 << 11);
    public Transform playersContainer;
    public AllItemsList allItemsList;
    public TMPro.TextMeshProUGUI profitQuotaMonitorText;
    public TMPro.TextMeshProUGUI deadlineMonitorText;
    public List<PlayerPhysicsRegion> CurrentPlayerPhysicsRegions = new List<PlayerPhysicsRegion>();

    private void Awake() => Instance = this;

    // The game's start; src adds a Harmony postfix. The stand-in round has set up all it needs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    public void SendChangedWeightEvent() { }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;

    // Where every noise was made this round, oldest first.
    public readonly List<Vector3> Noises = new List<Vector3>();

    private void Awake() => Instance = this;

    // End of the day (src patches it with a prefix): on the server, items lying outside the
    // ship are despawned; held items stay unless despawnAllItems.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        if (!IsServer) return;
        foreach (GrabbableObject item in FindObjectsOfType<GrabbableObject>())
        {
            if (!despawnAllItems && item.isHeld) continue;
            if (item.isHeld && item.playerHeldBy != null) item.playerHeldBy.DropAllHeldItems();
            NetworkObject net = item.GetComponent<NetworkObject>();
            if (net != null && net.IsSpawned) net.Despawn();
            else Destroy(item.gameObject);
        }
    }

    // Enemies would hear this; here the noise is kept in Noises.
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        Noises.Add(noisePosition);
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

// A region that carries players with it (the game's moving floors).
public class PlayerPhysicsRegion : MonoBehaviour
{
    public bool disablePhysicsRegion;
}
