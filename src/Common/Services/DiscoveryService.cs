using Application.TORRALIX.Common;
using Microsoft.Extensions.Logging;

namespace Application.TORRALIX.Bridge.Common.Services;

/// <summary>
/// The discovery server process that the bridge engine finds its peers through.
/// </summary>
public sealed class DiscoveryService(ILogger<DiscoveryService> logger)
    : ProcessHost("Application.TORRALIX.Discovery.x64.exe", logger, [$"-port {DefaultPort}"]), ISingletonService
{
    private const int DefaultPort = 8950;

    public int Port => DefaultPort;
}
