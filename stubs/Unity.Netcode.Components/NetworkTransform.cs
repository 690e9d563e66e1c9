// Stand-in for the netcode library's NetworkTransform: src/ only names its namespace (a using), so it stays empty.
namespace Unity.Netcode.Components;

public class NetworkTransform : NetworkBehaviour
{
}
