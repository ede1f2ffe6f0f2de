// Stand-in for the FishNet networking library (FishNet, FishNet.Managing, FishNet.Object,
// FishNet.Connection). This machine is the host: the server and its own client at once.
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Server;
using FishNet.Object;
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        static NetworkManager networkManager;
        public static NetworkManager NetworkManager =>
            networkManager ? networkManager : networkManager = UnityEngine.Object.FindObjectsOfType<NetworkManager>().FirstOrDefault();
        public static ServerManager ServerManager => NetworkManager?.ServerManager;
    }
}

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        /// <summary>True for the connection of this machine's own client.</summary>
        public bool IsLocalClient => InstanceFinder.NetworkManager?.LocalConnection == this;
    }
}

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        public bool IsServer { get; private set; }
        public ServerManager ServerManager { get; } = new ServerManager();
        /// <summary>The host's own client connection.</summary>
        public NetworkConnection LocalConnection { get; private set; }

        /// <summary>Starts the server and this machine's client on it.</summary>
        public void StartHost()
        {
            IsServer = true;
            LocalConnection = AddClient();
        }

        /// <summary>A client connects to the server.</summary>
        public NetworkConnection AddClient() => new NetworkConnection();
    }
}

namespace FishNet.Managing.Server
{
    public class ServerManager
    {
        /// <summary>Spawns the object over the network; as its own client, this machine starts it too.</summary>
        public void Spawn(GameObject go, NetworkConnection ownerConnection = null)
        {
            NetworkObject nob = go.GetComponent<NetworkObject>();
            if (nob == null || nob.IsSpawned) return;
            nob.IsSpawned = true;
            nob.Owner = ownerConnection;
            foreach (NetworkBehaviour nb in go.GetComponentsInChildren<NetworkBehaviour>(true))
                nb.OnStartClient();
        }

        public void Despawn(NetworkObject networkObject, DespawnType? despawnType = null)
        {
            if (networkObject == null || !networkObject.IsSpawned) return;
            networkObject.IsSpawned = false;
            UnityEngine.Object.Destroy(networkObject.gameObject);
        }
    }
}

namespace FishNet.Object
{
    public enum DespawnType { Destroy }

    public class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; internal set; }
        public NetworkConnection Owner { get; internal set; }
        public void GiveOwnership(NetworkConnection newOwner) => Owner = newOwner;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public NetworkConnection Owner => NetworkObject?.Owner;
        public bool IsOwner => Owner != null && Owner.IsLocalClient;
        public virtual void OnStartClient() { }
    }
}

namespace FishNet.Object.Synchronizing
{
    /// <summary>Marks a field that the server keeps in step on every client.</summary>
    public class SyncVarAttribute : System.Attribute { }
}

namespace FishNet.Transporting
{
    public enum Channel { Reliable, Unreliable }
}
