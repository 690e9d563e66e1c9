// Stand-in for the netcode library's transport: length-framed messages over TCP on the loopback address,
// polled each frame (EngineLoop.BeforeFrame, again while a peer waits to keep in step) so that every handler runs on
// the frame thread.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Unity.Collections;

namespace Unity.Netcode;

internal enum Frame : byte { Hello, Time, Named, Rpc, Spawn, Despawn, Owner }

public sealed class LoopbackTransport
{
    /// Settings read by NetworkManager.StartHost/StartClient.
    public static string Address = "127.0.0.1";
    public static int Port = 7777;
    /// When false (the default) StartHost opens no socket and the host plays alone in this process.
    public static bool Listen;
    /// How long StartClient keeps trying to reach the host before it gives up (seconds of wall time).
    public static float ConnectTimeout = 20f;
    /// Host and clients keep one clock: a peer more than this many seconds ahead of the other's last reported
    /// time waits for it (the frame loops of two processes otherwise run at their own speeds)...
    public static float StepLead = 0.25f;
    /// ...for at most this long (seconds of wall time) at a time; past it, frames are no longer kept in step.
    public static float StepTimeout = 15f;

    private sealed class Link
    {
        public ulong ClientId;
        public Socket Socket;
        public byte[] Inbox = new byte[4096];
        public int Count;
        public bool Closed;
    }

    private readonly NetworkManager manager;
    private TcpListener listener;
    private readonly List<Link> links = new();
    private TcpClient connecting;
    private Task connectTask;
    private readonly Stopwatch connectClock = new();

    internal LoopbackTransport(NetworkManager manager) { this.manager = manager; }

    internal bool StartListening()
    {
        try
        {
            listener = new TcpListener(IPAddress.Parse(Address), Port);
            listener.Start();
            return true;
        }
        catch (SocketException e)
        {
            UnityEngine.Debug.LogError($"[Netcode] Cannot listen on {Address}:{Port}: {e.Message}");
            return false;
        }
    }

    internal void Connect()
    {
        connectClock.Restart();
        TryConnect();
    }

    private void TryConnect()
    {
        connecting = new TcpClient { NoDelay = true };
        connectTask = connecting.ConnectAsync(Address, Port);
    }

    internal void Close()
    {
        listener?.Stop();
        listener = null;
        foreach (var link in links) link.Socket.Close();
        links.Clear();
        connecting?.Close();
        connecting = null;
    }

    internal void Send(ulong clientId, Frame kind, FastBufferWriter body)
    {
        var link = links.Find(l => l.ClientId == clientId && !l.Closed);
        if (link == null) return;
        int length = 1 + body.Length;
        var frame = new byte[4 + length];
        BitConverter.TryWriteBytes(frame.AsSpan(0, 4), length);
        frame[4] = (byte)kind;
        body.ToArray().CopyTo(frame, 5);
        try { link.Socket.Send(frame); }
        catch (Exception) { link.Closed = true; }
    }

    internal void Poll()
    {
        if (listener != null)
        {
            while (listener != null && listener.Pending())
            {
                var socket = listener.AcceptSocket();
                socket.NoDelay = true;
                var link = new Link { Socket = socket, ClientId = NextClientId() };
                links.Add(link);
                manager.ClientJoined(link.ClientId);
            }
            if (!manager.IsListening) return;
        }
        else if (connecting != null && connectTask.IsCompleted)
        {
            if (connectTask.IsCompletedSuccessfully)
            {
                links.Add(new Link { Socket = connecting.Client, ClientId = NetworkManager.ServerClientId });
                connecting = null;
            }
            else if (connectClock.Elapsed.TotalSeconds < ConnectTimeout)
            {
                connecting.Close();
                TryConnect();
                return;
            }
            else
            {
                UnityEngine.Debug.LogError($"[Netcode] No host at {Address}:{Port}.");
                connecting.Close();
                connecting = null;
                manager.HostLost();
                return;
            }
        }
        foreach (var link in links.ToArray())
        {
            Read(link);
            while (!link.Closed && TryTakeFrame(link, out var kind, out var body))
            {
                try { manager.Receive(link.ClientId, kind, body); }
                catch (Exception e) { UnityEngine.Debug.LogError($"[Netcode] {kind} from {link.ClientId} failed: {e}"); }
                if (!manager.IsListening) return;
            }
            if (!link.Closed) continue;
            links.Remove(link);
            link.Socket.Close();
            if (manager.IsServer) manager.ClientLeft(link.ClientId);
            else { manager.HostLost(); return; }
        }
    }

    private ulong nextClientId = 1;
    private ulong NextClientId() => nextClientId++;

    private static void Read(Link link)
    {
        try
        {
            while (!link.Closed && link.Socket.Poll(0, SelectMode.SelectRead))
            {
                if (link.Socket.Available == 0) { link.Closed = true; break; }
                if (link.Count + link.Socket.Available > link.Inbox.Length)
                    Array.Resize(ref link.Inbox, Math.Max(link.Inbox.Length * 2, link.Count + link.Socket.Available));
                link.Count += link.Socket.Receive(link.Inbox, link.Count, link.Inbox.Length - link.Count, SocketFlags.None);
            }
        }
        catch (Exception) { link.Closed = true; }
    }

    private static bool TryTakeFrame(Link link, out Frame kind, out FastBufferReader body)
    {
        kind = default;
        body = default;
        if (link.Count < 4) return false;
        int length = BitConverter.ToInt32(link.Inbox, 0);
        if (link.Count < 4 + length) return false;
        kind = (Frame)link.Inbox[4];
        body = new FastBufferReader(link.Inbox, Allocator.Temp, length - 1, 5);
        Buffer.BlockCopy(link.Inbox, 4 + length, link.Inbox, 0, link.Count - 4 - length);
        link.Count -= 4 + length;
        return true;
    }
}
