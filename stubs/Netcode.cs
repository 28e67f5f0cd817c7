/*
 * Stand-in for the networking library (Unity.Netcode). One process plays the host: StartHost and
 * Shutdown switch hosting, Spawn gives an object an id and registers it so references resolve,
 * and a server RPC called on the host runs its body with __rpc_exec_stage set to Execute, as the
 * library does when the RPC's message arrives.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsHost { get; private set; }
        public ulong LocalClientId => 0;
        private void Awake() { Singleton = this; }
        public bool StartHost() { IsListening = true; IsHost = true; return true; }
        public void Shutdown() { IsListening = false; IsHost = false; }
    }

    public class NetworkObject : MonoBehaviour
    {
        static ulong nextId;
        internal static readonly Dictionary<ulong, NetworkObject> spawned = new();
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; private set; }
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkObjectId = ++nextId; IsSpawned = true; spawned[NetworkObjectId] = this;
        }
        public void Despawn(bool destroy = true)
        {
            IsSpawned = false; spawned.Remove(NetworkObjectId);
            if (destroy) Destroy(gameObject);
        }
        public bool TrySetParent(NetworkObject parent, bool worldPositionStays = true)
        {
            if (!IsSpawned || !parent.IsSpawned) return false;
            transform.SetParent(parent.transform);
            return true;
        }
    }

    internal enum __RpcExecStage { None, Send, Execute }

    public class NetworkBehaviour : MonoBehaviour
    {
        internal __RpcExecStage __rpc_exec_stage;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;
        /// <summary>
        /// Sends a server RPC to the host itself: the RPC method is called again with the stage at
        /// Execute, so its body runs. Returns true while the call is only being sent.
        /// </summary>
        protected bool SendToHost(Action again)
        {
            if (__rpc_exec_stage == __RpcExecStage.Execute) return false;
            __rpc_exec_stage = __RpcExecStage.Execute;
            try { again(); } finally { __rpc_exec_stage = __RpcExecStage.None; }
            return true;
        }
    }

    public struct NetworkObjectReference
    {
        readonly ulong id;
        public NetworkObjectReference(NetworkObject networkObject) { id = networkObject.NetworkObjectId; }
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            return NetworkObject.spawned.TryGetValue(id, out networkObject) && networkObject;
        }
    }
}
