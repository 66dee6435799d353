#if NETFRAMEWORK
namespace Obsaria.Signage.Cloud.ClientCore.Weather;

/// <summary>
/// .NET Framework has no SocketsHttpHandler; its HttpClientHandler takes the same redirect and
/// decompression settings. It has no connect timeout of its own: the source's per-request
/// budget covers the connect there.
/// </summary>
internal sealed class SocketsHttpHandler : HttpClientHandler
{
    public TimeSpan ConnectTimeout { get; set; }
}
#endif
