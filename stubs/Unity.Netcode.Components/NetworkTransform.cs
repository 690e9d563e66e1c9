// Stand-in for the netcode library's NetworkTransform: the authority (host, or the owner for a client-authoritative
// one) sends its pose when it moves (and once a second), the other peers take it as is.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Unity.Netcode.Components;

public class NetworkTransform : NetworkBehaviour
{
    public float PositionThreshold = 0.001f;
    public float RotAngleThreshold = 0.01f;
    public bool InLocalSpace;

    private Vector3 sentPosition;
    private Quaternion sentRotation;
    private float sentAt = float.NegativeInfinity;

    protected virtual bool OnIsServerAuthoritative() => true;

    public bool CanCommitToTransform => IsSpawned && (OnIsServerAuthoritative() ? IsServer : IsOwner);

    private Vector3 Position => InLocalSpace ? transform.localPosition : transform.position;
    private Quaternion Rotation => InLocalSpace ? transform.localRotation : transform.rotation;

    protected virtual void LateUpdate()
    {
        if (!CanCommitToTransform || NetworkManager == null || !NetworkManager.IsListening) return;
        var position = Position;
        var rotation = Rotation;
        if ((position - sentPosition).magnitude < PositionThreshold && Quaternion.Angle(rotation, sentRotation) < RotAngleThreshold &&
            Time.unscaledTime - sentAt < 1f) return;
        sentPosition = position;
        sentRotation = rotation;
        sentAt = Time.unscaledTime;
        if (IsServer) PoseClientRpc(position, rotation);
        else PoseServerRpc(position, rotation);
    }

    [ServerRpc]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PoseServerRpc(Vector3 position, Quaternion rotation)
    {
        if (!RpcRunsHere(nameof(PoseServerRpc), position, rotation)) return;
        Apply(position, rotation);
        PoseClientRpc(position, rotation);
    }

    [ClientRpc]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PoseClientRpc(Vector3 position, Quaternion rotation)
    {
        if (!RpcRunsHere(nameof(PoseClientRpc), position, rotation)) return;
        Apply(position, rotation);
    }

    private void Apply(Vector3 position, Quaternion rotation)
    {
        if (CanCommitToTransform) return;
        if (InLocalSpace) { transform.localPosition = position; transform.localRotation = rotation; }
        else { transform.position = position; transform.rotation = rotation; }
    }
}

/// The owner moves it (players).
public class ClientNetworkTransform : NetworkTransform
{
    protected override bool OnIsServerAuthoritative() => false;
}
