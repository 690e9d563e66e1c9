// Stand-in for the netcode library's NetworkBehaviour, with a small RPC helper for stand-in [ServerRpc]/[ClientRpc]
// methods: the arguments are serialised and the same method is invoked (by reflection, so patches run) on the peer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Unity.Netcode;

public abstract class NetworkBehaviour : MonoBehaviour
{
    private NetworkObject networkObject;
    private bool executingRpc;

    public NetworkManager NetworkManager => NetworkManager.Singleton;
    public NetworkObject NetworkObject => networkObject != null ? networkObject : networkObject = GetComponentInParent<NetworkObject>();
    public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
    public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
    public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
    public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
    public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;

    public virtual void OnNetworkSpawn() { }
    public virtual void OnNetworkDespawn() { }

    /// Stand-in RPC helper. First statement of a stand-in RPC method, passing all its arguments in order:
    ///     if (!RpcRunsHere(nameof(FooServerRpc), a, b, c)) return;
    /// A method named *ClientRpc (or marked [ClientRpc]) goes from the host to the clients (ClientRpcParams among
    /// the arguments narrows them); any other goes to the host ([ServerRpc(RequireOwnership)] is honoured).
    /// Returns true where the body runs now: on the host for a ServerRpc, on the host (as client 0) for a
    /// ClientRpc, and on the receiving peer when the message arrives (the method is invoked again there).
    protected bool RpcRunsHere(string method, params object[] args)
    {
        if (executingRpc) { executingRpc = false; return true; }
        var manager = NetworkManager;
        if (manager == null || !manager.IsListening) return false;
        var rpc = Rpc.Get(GetType(), method);
        if (rpc.ToServer)
        {
            if (rpc.RequireOwnership && OwnerClientId != manager.LocalClientId)
            {
                Debug.LogError($"[Netcode] Only the owner can invoke {method}, which requires ownership.");
                return false;
            }
            if (manager.IsServer) return true;
            manager.SendFrame(NetworkManager.ServerClientId, Frame.Rpc, Encode(rpc, args));
            return false;
        }
        if (!manager.IsServer) return false;
        var targets = args.OfType<ClientRpcParams>().Select(p => p.Send.TargetClientIds).FirstOrDefault(ids => ids != null)
                      ?? manager.ConnectedClientsIds;
        var body = targets.Any(id => id != manager.LocalClientId) ? Encode(rpc, args) : default;
        foreach (var id in targets.Distinct()) if (id != manager.LocalClientId) manager.SendFrame(id, Frame.Rpc, body);
        return manager.IsHost && targets.Contains(manager.LocalClientId);
    }

    private FastBufferWriter Encode(Rpc rpc, object[] args)
    {
        var body = NetworkManager.NewBody();
        body.WriteValueSafe(NetworkObjectId);
        body.WriteValueSafe(Array.IndexOf(NetworkObject.GetComponentsInChildren<NetworkBehaviour>(true), this));
        body.WriteValueSafe(rpc.Method.Name);
        var parameters = rpc.Method.GetParameters();
        if (args.Length != parameters.Length) throw new ArgumentException($"{rpc.Method.Name} takes {parameters.Length} arguments, got {args.Length}.");
        for (int i = 0; i < parameters.Length; i++)
            if (!Rpc.IsParams(parameters[i].ParameterType)) RpcCodec.Write(body, parameters[i].ParameterType, args[i]);
        return body;
    }

    internal static void Dispatch(NetworkManager manager, ulong sender, FastBufferReader body)
    {
        body.ReadValueSafe(out ulong objectId);
        body.ReadValueSafe(out int index);
        body.ReadValueSafe(out string method);
        if (!manager.SpawnManager.SpawnedObjects.TryGetValue(objectId, out var obj) || obj == null)
        {
            // Here a message for an object that has not spawned yet is dropped, while the library
            // holds such messages back until the object spawns or a timeout passes.
            Debug.LogWarning($"[Netcode] {method} for unknown network object {objectId} dropped.");
            return;
        }
        var behaviours = obj.GetComponentsInChildren<NetworkBehaviour>(true);
        if (index < 0 || index >= behaviours.Length) return;
        var target = behaviours[index];
        var rpc = Rpc.Get(target.GetType(), method);
        if (rpc.ToServer != manager.IsServer) return;
        if (rpc.ToServer && rpc.RequireOwnership && sender != target.OwnerClientId)
        {
            Debug.LogWarning($"[Netcode] {method} from client {sender}, who does not own object {objectId}, dropped.");
            return;
        }
        var parameters = rpc.Method.GetParameters();
        var values = new object[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            var type = parameters[i].ParameterType;
            // ServerRpcParams carries nothing here, so a ServerRpc body cannot learn who sent it;
            // the library fills in the sender's client ID under Receive.SenderClientId.
            values[i] = type == typeof(ServerRpcParams) ? default(ServerRpcParams)
                : type == typeof(ClientRpcParams) ? default(ClientRpcParams)
                : RpcCodec.Read(body, type);
        }
        target.executingRpc = true;
        try { rpc.Method.Invoke(target, values); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        finally { target.executingRpc = false; }
    }

    private sealed class Rpc
    {
        public MethodInfo Method;
        public bool ToServer, RequireOwnership;
        private static readonly Dictionary<(Type, string), Rpc> cache = new();

        public static bool IsParams(Type type) => type == typeof(ServerRpcParams) || type == typeof(ClientRpcParams);

        public static Rpc Get(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out var rpc)) return rpc;
            MethodInfo method = null;
            for (var t = type; method == null && t != null; t = t.BaseType)
                method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name);
            if (method == null) throw new MissingMethodException(type.Name, name);
            var server = method.GetCustomAttribute<ServerRpcAttribute>();
            // The direction comes from the ClientRpc attribute or the name suffix, and every other
            // method counts as a ServerRpc; in the library only methods marked [ServerRpc] or
            // [ClientRpc] are RPCs, and their names must end in that suffix.
            bool toServer = method.GetCustomAttribute<ClientRpcAttribute>() == null && !name.EndsWith("ClientRpc");
            return cache[(type, name)] = new Rpc { Method = method, ToServer = toServer, RequireOwnership = toServer && (server?.RequireOwnership ?? false) };
        }
    }
}

[AttributeUsage(AttributeTargets.Method)]
public class ServerRpcAttribute : Attribute { public bool RequireOwnership = true; }

[AttributeUsage(AttributeTargets.Method)]
public class ClientRpcAttribute : Attribute { }

public struct ServerRpcParams { }
public struct ClientRpcSendParams { public IReadOnlyList<ulong> TargetClientIds; }
public struct ClientRpcParams { public ClientRpcSendParams Send; }

/// Stand-in: writes and reads RPC arguments by type (unmanaged values byte for byte, strings, arrays).
internal static class RpcCodec
{
    private static readonly Dictionary<Type, (MethodInfo Write, MethodInfo Read)> raw = new();

    /// <summary>
    /// Every value type, including one that implements INetworkSerializable, is copied byte for
    /// byte here; the library calls NetworkSerialize for such types, and a struct holding
    /// references cannot be sent here at all.
    /// </summary>
    public static void Write(FastBufferWriter writer, Type type, object value)
    {
        if (type == typeof(string))
        {
            writer.WriteValueSafe(value != null);
            if (value != null) writer.WriteValueSafe((string)value);
        }
        else if (type.IsArray)
        {
            var array = (Array)value;
            writer.WriteValueSafe(array?.Length ?? -1);
            if (array != null) foreach (var item in array) Write(writer, type.GetElementType(), item);
        }
        else if (type.IsValueType) Raw(type).Write.Invoke(null, [writer, value]);
        else throw new NotSupportedException($"RPC argument type {type} is not serialisable.");
    }

    public static object Read(FastBufferReader reader, Type type)
    {
        if (type == typeof(string))
        {
            reader.ReadValueSafe(out bool present);
            if (!present) return null;
            reader.ReadValueSafe(out string text);
            return text;
        }
        if (type.IsArray)
        {
            reader.ReadValueSafe(out int length);
            if (length < 0) return null;
            var array = Array.CreateInstance(type.GetElementType(), length);
            for (int i = 0; i < length; i++) array.SetValue(Read(reader, type.GetElementType()), i);
            return array;
        }
        if (type.IsValueType) return Raw(type).Read.Invoke(null, [reader]);
        throw new NotSupportedException($"RPC argument type {type} is not serialisable.");
    }

    private static (MethodInfo Write, MethodInfo Read) Raw(Type type)
    {
        if (!raw.TryGetValue(type, out var pair))
            raw[type] = pair = (typeof(RpcCodec).GetMethod(nameof(WriteRaw), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(type),
                typeof(RpcCodec).GetMethod(nameof(ReadRaw), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(type));
        return pair;
    }

    private static void WriteRaw<T>(FastBufferWriter writer, object value) where T : unmanaged
    {
        if (RuntimeHelpers.IsReferenceOrContainsReferences<T>()) throw new NotSupportedException($"RPC argument type {typeof(T)} holds references.");
        writer.WriteValueSafe((T)value);
    }

    private static object ReadRaw<T>(FastBufferReader reader) where T : unmanaged
    {
        reader.ReadValueSafe(out T value);
        return value;
    }
}
