// Stands in for Unity Netcode's NetworkObjectReference: a spawned object's id, looked up again in the
// host's spawn table. The default value refers to nothing.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public struct NetworkObjectReference
    {
        private ulong networkObjectId;

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException($"{networkObject.name} must be spawned to be referenced.", nameof(networkObject));
            networkObjectId = networkObject.NetworkObjectId;
        }

        public bool TryGet(out NetworkObject networkObject)
        {
            networkObject = null;
            var manager = NetworkManager.Singleton;
            if (manager == null || networkObjectId == 0) return false;
            if (!manager.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out var found) || found == null) return false;
            networkObject = found;
            return true;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
    }
}
