// Stand-in for the netcode library's NetworkObject and NetworkObjectReference: network ids given by the host,
// spawn/despawn/ownership notices carried to the clients.
using System;
using UnityEngine;

namespace Unity.Netcode;

public sealed class NetworkObject : MonoBehaviour
{
    public ulong NetworkObjectId { get; internal set; }
    public ulong OwnerClientId { get; internal set; }
    public bool IsSpawned { get; private set; }
    public NetworkManager NetworkManager => NetworkManager.Singleton;
    public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

    /// Stand-in: what a client matches a spawn notice by. Defaults to the object's name without "(Clone)",
    /// so a copy of a prefab carries the prefab's name.
    public string PrefabKey
    {
        get => string.IsNullOrEmpty(prefabKey) ? name.Replace("(Clone)", "").Trim() : prefabKey;
        set => prefabKey = value;
    }
    [SerializeField] private string prefabKey;

    public void Spawn(bool destroyWithScene = false) => SpawnWithOwnership(NetworkManager.ServerClientId, destroyWithScene);

    /// Host only; on a client this does nothing (the host's notice binds the client's object).
    public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
    {
        var manager = NetworkManager;
        if (manager == null || !manager.IsListening) throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects");
        // On a client, or for an object that is already spawned, this returns silently here, while
        // the library throws NotServerException or SpawnStateException.
        if (!manager.IsServer || IsSpawned) return;
        SpawnLocally(++manager.SpawnManager.LastId, clientId);
        manager.SendToClients(Frame.Spawn, SpawnNotice());
    }

    public void Despawn(bool destroy = true)
    {
        // Despawning on a client or despawning an unspawned object does nothing here, while the
        // library throws in both cases.
        if (!IsSpawned || NetworkManager == null || !NetworkManager.IsServer) return;
        DespawnForClients(destroy);
        if (destroy) Destroy(gameObject);
    }

    private void DespawnForClients(bool destroy)
    {
        var notice = NetworkManager.NewBody();
        notice.WriteValueSafe(NetworkObjectId);
        notice.WriteValueSafe(destroy);
        NetworkManager.SendToClients(Frame.Despawn, notice);
        Unspawn();
    }

    public void ChangeOwnership(ulong newOwnerClientId)
    {
        var manager = NetworkManager;
        // These throw InvalidOperationException, while the library throws NotServerException and
        // SpawnStateException.
        if (manager == null || !manager.IsServer) throw new InvalidOperationException("Only the server can change ownership");
        if (!IsSpawned) throw new InvalidOperationException("Object is not spawned");
        OwnerClientId = newOwnerClientId;
        var notice = NetworkManager.NewBody();
        notice.WriteValueSafe(NetworkObjectId);
        notice.WriteValueSafe(newOwnerClientId);
        manager.SendToClients(Frame.Owner, notice);
    }

    internal FastBufferWriter SpawnNotice()
    {
        var notice = NetworkManager.NewBody();
        notice.WriteValueSafe(NetworkObjectId);
        notice.WriteValueSafe(OwnerClientId);
        notice.WriteValueSafe(PrefabKey);
        notice.WriteValueSafe(transform.position);
        notice.WriteValueSafe(transform.rotation);
        return notice;
    }

    internal void SpawnLocally(ulong id, ulong owner)
    {
        NetworkObjectId = id;
        OwnerClientId = owner;
        IsSpawned = true;
        NetworkManager.SpawnManager.SpawnedObjects[id] = this;
        foreach (var behaviour in GetComponentsInChildren<NetworkBehaviour>(true)) behaviour.OnNetworkSpawn();
    }

    internal void Unspawn()
    {
        if (!IsSpawned) return;
        IsSpawned = false;
        var spawned = NetworkManager?.SpawnManager.SpawnedObjects;
        if (spawned != null && spawned.TryGetValue(NetworkObjectId, out var current) && ReferenceEquals(current, this))
            spawned.Remove(NetworkObjectId);
        foreach (var behaviour in GetComponentsInChildren<NetworkBehaviour>(true)) behaviour.OnNetworkDespawn();
    }

    /// Destroying a spawned object on the host despawns it for the clients too.
    private void OnDestroy()
    {
        if (!IsSpawned) return;
        if (NetworkManager != null && NetworkManager.IsServer) DespawnForClients(true);
        else Unspawn();
    }
}

public struct NetworkObjectReference : IEquatable<NetworkObjectReference>
{
    private ulong networkObjectId;

    public NetworkObjectReference(NetworkObject networkObject)
    {
        if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
        if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
        networkObjectId = networkObject.NetworkObjectId;
    }

    public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
    {
        networkObject = null;
        var manager = networkManager ?? NetworkManager.Singleton;
        return manager != null && manager.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out networkObject) && networkObject != null;
    }

    public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new(networkObject);

    public bool Equals(NetworkObjectReference other) => networkObjectId == other.networkObjectId;
    public override bool Equals(object obj) => obj is NetworkObjectReference other && Equals(other);
    public override int GetHashCode() => networkObjectId.GetHashCode();
}
