/*
 * Connection states: Wifi, Mobile or Disconnected, with Wifi as zero default.
 */
namespace Paprika.Shared.Network
{
    public enum NetworkStatus
    {
        Wifi,
        Mobile,
        Disconnected
    }
}
