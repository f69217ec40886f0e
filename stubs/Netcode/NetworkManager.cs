// Stands in for Unity Netcode's NetworkManager: one process that is the host (server + local client 0),
// with the table of spawned objects by id.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        private static NetworkManager singleton;
        public static NetworkManager Singleton => singleton;

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        // Stand-in for starting a host: creates the singleton (or reuses a live one).
        public static NetworkManager StartStandIn()
        {
            if (singleton == null) singleton = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            singleton.SetStandInServer(true);
            return singleton;
        }

        // Switches this process between host (server + client 0) and a remote client (client 1),
        // keeping what is spawned.
        public void SetStandInServer(bool isServer)
        {
            IsListening = true;
            IsServer = isServer;
            LocalClientId = isServer ? ServerClientId : 1UL;
        }

        private void OnDestroy()
        {
            IsListening = false;
            if (singleton == this) singleton = null;
        }
    }

    // The spawned objects by NetworkObjectId, as NetworkManager.SpawnManager keeps them.
    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        private ulong nextId = 1; // 0 stays free: a default NetworkObjectReference points at nothing

        internal ulong Add(NetworkObject networkObject)
        {
            ulong id = nextId++;
            SpawnedObjects[id] = networkObject;
            return id;
        }

        internal void Remove(ulong id) => SpawnedObjects.Remove(id);
    }
}
