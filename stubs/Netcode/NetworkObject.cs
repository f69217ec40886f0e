// Stands in for Unity Netcode's NetworkObject: Spawn/Despawn against the host's spawn table, ownership
// changes with their callbacks, and the prefab hash (GlobalObjectIdHash) that Plugin writes by reflection.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Spawn, Despawn and ChangeOwnership work only while a listening server runs, and each call
    /// lists anew, through Behaviours, the NetworkBehaviours that belong to this object before
    /// calling their callbacks.
    /// </summary>
    public class NetworkObject : MonoBehaviour
    {
        [SerializeField] private uint GlobalObjectIdHash;

        public uint PrefabIdHash => GlobalObjectIdHash;
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        /// <summary>
        /// destroyWithScene is ignored in this stub, while in Netcode it decides whether unloading
        /// the scene destroys the spawned object.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            var manager = RequireServer("spawn");
            if (IsSpawned) throw new InvalidOperationException($"{name} is already spawned.");
            NetworkObjectId = manager.SpawnManager.Add(this);
            OwnerClientId = NetworkManager.ServerClientId;
            IsSpawned = true;
            foreach (var behaviour in Behaviours()) behaviour.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            var manager = RequireServer("despawn");
            if (!IsSpawned) throw new InvalidOperationException($"{name} is not spawned.");
            DespawnLocally(manager);
            if (destroy) Destroy(gameObject);
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            var manager = RequireServer("change the ownership of");
            if (!IsSpawned) throw new InvalidOperationException($"{name} is not spawned.");
            ulong previous = OwnerClientId;
            if (previous == newOwnerClientId) return;
            OwnerClientId = newOwnerClientId;
            ulong local = manager.LocalClientId;
            if (previous == local)
            {
                foreach (var behaviour in Behaviours()) behaviour.OnLostOwnership();
            }
            else if (newOwnerClientId == local)
            {
                foreach (var behaviour in Behaviours()) behaviour.OnGainedOwnership();
            }
        }


        private NetworkManager RequireServer(string what)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening)
                throw new InvalidOperationException($"Cannot {what} {name}: the NetworkManager is not listening.");
            if (!manager.IsServer)
                throw new InvalidOperationException($"Cannot {what} {name}: only the server can.");
            return manager;
        }

        private void DespawnLocally(NetworkManager manager)
        {
            // Callbacks see the object still spawned, then it leaves the table.
            foreach (var behaviour in Behaviours()) behaviour.OnNetworkDespawn();
            if (manager is object) manager.SpawnManager.Remove(NetworkObjectId);
            IsSpawned = false;
        }

        // A spawned object whose GameObject is destroyed is despawned first, as Netcode does.
        private void OnDestroy()
        {
            if (!IsSpawned) return;
            try { DespawnLocally(NetworkManager.Singleton); }
            catch (Exception e) { Console.Error.WriteLine($"[Netcode] despawning destroyed {name}: {e}"); IsSpawned = false; }
        }

        // Every NetworkBehaviour in this object or its children that belongs to this NetworkObject.
        internal List<NetworkBehaviour> Behaviours()
        {
            var list = new List<NetworkBehaviour>();
            foreach (var behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                if (ReferenceEquals(behaviour.NetworkObject, this)) list.Add(behaviour);
            }
            return list;
        }
    }
}
