// Stand-in for the netcode library's NetworkManager (host or client over LoopbackTransport), NetworkClient,
// NetworkTime, NetworkDelivery and NetworkSpawnManager.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode;

public enum NetworkDelivery { Unreliable, Reliable = 2, ReliableSequenced }

public class NetworkClient
{
}

public readonly struct NetworkTime
{
    public NetworkTime(double time) { Time = time; }
    public double Time { get; }
}

public class NetworkSpawnManager
{
    public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
    internal ulong LastId;
}

public class NetworkManager : MonoBehaviour
{
    public const ulong ServerClientId = 0;
    public static NetworkManager Singleton { get; private set; }

    public bool IsServer { get; private set; }
    public bool IsClient { get; private set; }
    public bool IsHost => IsServer && IsClient;
    public bool IsListening { get; private set; }
    public bool IsConnectedClient { get; private set; }
    public bool ShutdownInProgress { get; private set; }
    public ulong LocalClientId { get; private set; }
    /// On the host every connected client (itself as 0 included); on a client itself and the host.
    public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = new();
    public IReadOnlyList<ulong> ConnectedClientsIds => ConnectedClients.Keys.OrderBy(id => id).ToList();
    public CustomMessagingManager CustomMessagingManager { get; private set; }
    public NetworkSpawnManager SpawnManager { get; private set; } = new();
    /// Host: seconds since StartHost. Client: the host's time in its hello plus the local time since (kept in step).
    public NetworkTime ServerTime => new(IsListening ? Time.timeAsDouble + timeOffset : 0d);

    public event Action<ulong> OnClientConnectedCallback;
    public event Action<ulong> OnClientDisconnectCallback;

    /// Stand-in hook: on a client, gives the object to bind to a spawn notice (network id, prefab key), or null
    /// to fall back to a live unspawned object with that key, then a prefab added with AddNetworkPrefab.
    public Func<ulong, string, NetworkObject> SpawnHandler;
    private readonly List<GameObject> prefabs = new();
    private readonly List<(ulong Id, ulong Owner, string Key, Vector3 Position, Quaternion Rotation)> pendingSpawns = new();

    private double timeOffset;
    private LoopbackTransport transport;
    /// The host's time as last received (client), and each client's as last reported (host).
    private double lastHostTime;
    private readonly Dictionary<ulong, double> clientTimes = new();
    private bool stepGivenUp;

    private void Awake() => Singleton = this;

    private void OnDestroy()
    {
        Shutdown();
        if (Singleton == this) Singleton = null;
    }

    public void AddNetworkPrefab(GameObject prefab) { if (prefab != null && !prefabs.Contains(prefab)) prefabs.Add(prefab); }

    /// Starts as host (client 0). Opens the loopback socket only when LoopbackTransport.Listen is set;
    /// otherwise the host plays alone in this process.
    public bool StartHost()
    {
        if (IsListening) return false;
        if (LoopbackTransport.Listen)
        {
            transport = new LoopbackTransport(this);
            if (!transport.StartListening()) { transport = null; return false; }
        }
        Begin(server: true, ServerClientId);
        timeOffset = -Time.timeAsDouble;
        ConnectedClients[ServerClientId] = new NetworkClient();
        OnClientConnectedCallback?.Invoke(ServerClientId);
        return true;
    }

    /// Starts as a client of the host at LoopbackTransport.Address:Port; connected once the host's hello arrives
    /// (IsConnectedClient, OnClientConnectedCallback with the id the host gave).
    public bool StartClient()
    {
        if (IsListening) return false;
        transport = new LoopbackTransport(this);
        transport.Connect();
        Begin(server: false, 0);
        return true;
    }

    private void Begin(bool server, ulong localId)
    {
        IsServer = server;
        IsClient = true;
        IsListening = true;
        IsConnectedClient = server;
        LocalClientId = localId;
        CustomMessagingManager = new CustomMessagingManager(this);
        SpawnManager = new NetworkSpawnManager();
        EngineLoop.BeforeFrame += Poll;
    }

    public void Shutdown(bool discardMessageQueue = false)
    {
        if (!IsListening || ShutdownInProgress) return;
        ShutdownInProgress = true;
        EngineLoop.BeforeFrame -= Poll;
        transport?.Close();
        transport = null;
        foreach (var obj in SpawnManager.SpawnedObjects.Values.ToList()) if (obj != null) obj.Unspawn();
        SpawnManager.SpawnedObjects.Clear();
        pendingSpawns.Clear();
        clientTimes.Clear();
        stepGivenUp = false;
        ConnectedClients.Clear();
        CustomMessagingManager = null;
        IsServer = IsClient = IsListening = IsConnectedClient = false;
        LocalClientId = 0;
        timeOffset = 0;
        ShutdownInProgress = false;
    }

    private void Poll()
    {
        transport?.Poll();
        if (IsListening && !IsServer) ResolvePendingSpawns();
        KeepInStep();
    }

    /// Host: sends its time, then waits while it is ahead of a client's last reported time. Client: waits while it
    /// is ahead of the host's last time, then reports its own. Messages that arrive meanwhile are handled as usual.
    /// Each may run StepLead ahead of the other, so the two never wait on each other at once (frames up to 2 StepLead long).
    /// A wait past StepTimeout ends keeping in step for this session, so a stuck peer cannot hold this one for long.
    private void KeepInStep()
    {
        if (transport == null) return;
        if (IsServer) SendTimeSync();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (transport != null && !stepGivenUp && Ahead())
        {
            if (clock.Elapsed.TotalSeconds >= LoopbackTransport.StepTimeout)
            {
                stepGivenUp = true;
                Debug.LogWarning($"[Netcode] No word from the other side for {LoopbackTransport.StepTimeout}s; frames no longer kept in step.");
                break;
            }
            Thread.Sleep(1);
            transport.Poll();
        }
        if (transport == null || IsServer || !IsConnectedClient) return;
        var report = NewBody();
        report.WriteValueSafe(ServerTime.Time);
        SendFrame(ServerClientId, Frame.Time, report);
    }

    private bool Ahead() => IsServer
        ? clientTimes.Count > 0 && ServerTime.Time > clientTimes.Values.Min() + LoopbackTransport.StepLead
        : IsConnectedClient && ServerTime.Time > lastHostTime + LoopbackTransport.StepLead;

    // ---- sending (host: to a client id; client: only to the host) ----

    internal void SendFrame(ulong clientId, Frame kind, FastBufferWriter body)
    {
        if (transport == null || IsServer && clientId == LocalClientId) return;
        if (!IsServer && clientId != ServerClientId) { Debug.LogWarning($"[Netcode] A client can only send to the host, not to {clientId}."); return; }
        transport.Send(IsServer ? clientId : ServerClientId, kind, body);
    }

    internal void SendToClients(Frame kind, FastBufferWriter body)
    {
        if (!IsServer) return;
        foreach (var id in ConnectedClients.Keys.ToList()) SendFrame(id, kind, body);
    }

    internal static FastBufferWriter NewBody() => new(64, Unity.Collections.Allocator.Temp, int.MaxValue);

    // ---- transport events ----

    internal void ClientJoined(ulong id)
    {
        ConnectedClients[id] = new NetworkClient();
        var hello = NewBody();
        hello.WriteValueSafe(id);
        hello.WriteValueSafe(ServerTime.Time);
        SendFrame(id, Frame.Hello, hello);
        foreach (var obj in SpawnManager.SpawnedObjects.Values) SendFrame(id, Frame.Spawn, obj.SpawnNotice());
        OnClientConnectedCallback?.Invoke(id);
    }

    internal void ClientLeft(ulong id)
    {
        clientTimes.Remove(id);
        if (!ConnectedClients.Remove(id)) return;
        foreach (var obj in SpawnManager.SpawnedObjects.Values.ToList())
            if (obj.OwnerClientId == id) obj.ChangeOwnership(ServerClientId);
        OnClientDisconnectCallback?.Invoke(id);
    }

    /// Client side: the host closed the connection or could not be reached.
    internal void HostLost()
    {
        var id = LocalClientId;
        IsConnectedClient = false;
        OnClientDisconnectCallback?.Invoke(id);
        Shutdown();
    }

    internal void SendTimeSync()
    {
        var sync = NewBody();
        sync.WriteValueSafe(ServerTime.Time);
        SendToClients(Frame.Time, sync);
    }

    internal void Receive(ulong sender, Frame kind, FastBufferReader body)
    {
        switch (kind)
        {
            case Frame.Hello when !IsServer:
                body.ReadValueSafe(out ulong id);
                body.ReadValueSafe(out double hostTime);
                LocalClientId = id;
                lastHostTime = hostTime;
                timeOffset = hostTime - Time.timeAsDouble;
                IsConnectedClient = true;
                ConnectedClients[ServerClientId] = new NetworkClient();
                ConnectedClients[id] = new NetworkClient();
                OnClientConnectedCallback?.Invoke(id);
                break;
            case Frame.Time when !IsServer:
                body.ReadValueSafe(out double time);
                lastHostTime = time;
                break;
            case Frame.Time when ConnectedClients.ContainsKey(sender):
                body.ReadValueSafe(out double clientTime);
                clientTimes[sender] = clientTime;
                break;
            case Frame.Named:
                body.ReadValueSafe(out string name);
                CustomMessagingManager?.Deliver(name, sender, body);
                break;
            case Frame.Rpc:
                NetworkBehaviour.Dispatch(this, sender, body);
                break;
            case Frame.Spawn when !IsServer:
                body.ReadValueSafe(out ulong spawnId);
                body.ReadValueSafe(out ulong owner);
                body.ReadValueSafe(out string key);
                body.ReadValueSafe(out Vector3 position);
                body.ReadValueSafe(out Quaternion rotation);
                if (SpawnManager.SpawnedObjects.TryGetValue(spawnId, out var known)) known.OwnerClientId = owner;
                else pendingSpawns.Add((spawnId, owner, key, position, rotation));
                ResolvePendingSpawns();
                break;
            case Frame.Despawn when !IsServer:
                body.ReadValueSafe(out ulong goneId);
                body.ReadValueSafe(out bool destroy);
                pendingSpawns.RemoveAll(p => p.Id == goneId);
                if (SpawnManager.SpawnedObjects.TryGetValue(goneId, out var gone))
                {
                    gone.Unspawn();
                    if (destroy) Destroy(gone.gameObject);
                }
                break;
            case Frame.Owner when !IsServer:
                body.ReadValueSafe(out ulong ownedId);
                body.ReadValueSafe(out ulong newOwner);
                if (SpawnManager.SpawnedObjects.TryGetValue(ownedId, out var owned)) owned.OwnerClientId = newOwner;
                else for (int i = 0; i < pendingSpawns.Count; i++)
                    if (pendingSpawns[i].Id == ownedId) pendingSpawns[i] = pendingSpawns[i] with { Owner = newOwner };
                break;
        }
    }

    /// Binds each spawn notice from the host to a local object: SpawnHandler, then a live unspawned object with
    /// the same key, then a copy of the added prefab with that key; it takes the pose the host's object had.
    /// Unmatched notices wait for later frames.
    private void ResolvePendingSpawns()
    {
        if (pendingSpawns.Count == 0) return;
        List<NetworkObject> live = null;
        for (int i = 0; i < pendingSpawns.Count; i++)
        {
            var (id, owner, key, position, rotation) = pendingSpawns[i];
            var obj = SpawnHandler?.Invoke(id, key);
            if (obj == null)
            {
                live ??= FindObjectsOfType<NetworkObject>().Where(o => !o.IsSpawned && !prefabs.Contains(o.gameObject)).ToList();
                obj = live.FirstOrDefault(o => !o.IsSpawned && o.PrefabKey == key);
            }
            if (obj == null && prefabs.FirstOrDefault(p => p != null && p.GetComponentInChildren<NetworkObject>(true)?.PrefabKey == key) is { } prefab)
            {
                var copy = Instantiate(prefab);
                copy.SetActive(true);
                obj = copy.GetComponentInChildren<NetworkObject>(true);
            }
            if (obj == null) continue;
            pendingSpawns.RemoveAt(i--);
            obj.transform.SetPositionAndRotation(position, rotation);
            obj.SpawnLocally(id, owner);
        }
    }
}
