// Stands in for Unity Netcode's NetworkBehaviour: the network state of the NetworkObject on this object
// or a parent, and the spawn/ownership callbacks that NetworkObject calls.
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour
    {
        private NetworkObject networkObject;

        public NetworkObject NetworkObject
        {
            get
            {
                if (networkObject == null)
                {
                    // The nearest NetworkObject up the hierarchy, active or not.
                    for (var t = transform; t != null && networkObject == null; t = t.parent)
                        networkObject = t.GetComponent<NetworkObject>();
                }
                return networkObject;
            }
        }

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager != null && NetworkManager.IsListening && NetworkManager.IsServer;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnGainedOwnership() { }
        public virtual void OnLostOwnership() { }
    }
}
