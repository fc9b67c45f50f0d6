/*
 * Two network API versions; v1 is the zero default value.
 */
namespace Paprika.Shared.Network
{
    public enum ApiVersion
    {
        v1,
        v2
    }
}
