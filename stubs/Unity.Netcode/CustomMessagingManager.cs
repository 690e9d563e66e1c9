// Stand-in for the netcode library's CustomMessagingManager: named messages to the handlers registered on the
// peer they are sent to. A host sending to its own id delivers at once, inside the send call.
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode;

public class CustomMessagingManager
{
    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    private readonly NetworkManager manager;
    private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();

    internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

    public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

    public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
        NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
    {
        if (!manager.IsListening) return;
        if (manager.IsServer && clientId == manager.LocalClientId)
        {
            Deliver(messageName, clientId, new FastBufferReader(messageStream, Allocator.Temp));
            return;
        }
        if (manager.IsServer && !manager.ConnectedClients.ContainsKey(clientId))
        {
            Debug.LogWarning($"[Netcode] Named message {messageName} to unknown client {clientId} dropped.");
            return;
        }
        var body = NetworkManager.NewBody();
        body.WriteValueSafe(messageName);
        body.WriteBytesSafe(messageStream.ToArray());
        manager.SendFrame(clientId, Frame.Named, body);
    }

    /// The handler reads the payload from position 0; messages without a handler are dropped.
    internal void Deliver(string name, ulong sender, FastBufferReader payload)
    {
        if (!handlers.TryGetValue(name, out var handler)) return;
        handler(sender, new FastBufferReader(ReadRest(payload), Allocator.Temp));
    }

    private static byte[] ReadRest(FastBufferReader reader)
    {
        var rest = new byte[reader.Length - reader.Position];
        reader.ReadBytesSafe(ref rest, rest.Length);
        return rest;
    }
}
