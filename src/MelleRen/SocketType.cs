/*
 * Socket open modes; the only mode is a TCP client, value 0.
 */
namespace MelleRen
{
    public enum SocketType
    {
        TCP_CLIENT = 0
    };
}
