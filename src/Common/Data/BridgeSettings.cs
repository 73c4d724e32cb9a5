using Application.TORRALIX.Common.Config;

namespace Application.TORRALIX.Bridge.Common.Data;

/// <summary>
/// The bridge settings file that the engine is launched with.
/// </summary>
public sealed class BridgeConfig : SettingsBase
{
    public TORRALIXRoot? TORRALIXRoot { get; set; } = new();
    public LaunchConfig? LaunchConfig { get; set; }
}

/// <summary>
/// The machine that the bridge carries and the groups it sends.
/// </summary>
public sealed class DestinationSettings : SettingsBase
{
    public TORRALIXRoot TORRALIXRoot { get; set; } = new();
}

public sealed class TORRALIXRoot
{
    public string? MachineName { get; set; }
    public object? TCP { get; set; }
    public object? RUDP { get; set; }
    public object? Unicast { get; set; }
    public Groups? Groups { get; set; } = new();
    public Networks? Networks { get; set; }
}

public sealed class Groups
{
    public string? ReceiveRegex { get; set; }
    public List<string>? Receive { get; set; }
    public List<string>? Send { get; set; }
}

public sealed class Networks
{
    public string? DiscoveryServer { get; set; }
}

public sealed class LaunchConfig
{
    public bool Host { get; set; }
    public bool Join { get; set; }
    public string? BridgeName { get; set; }
    public List<string>? SourceGroups { get; set; }
    public string? Address { get; set; }
    public string? EncryptionKey { get; set; }
}

/// <summary>
/// What a bridge screen hands to VPNService.StartVPNAsync.
/// </summary>
public interface IConnectionData
{
    string BridgeName { get; }

    /// <summary>
    /// Copies the address and the encryption key into <paramref name="launchConfig"/>.
    /// </summary>
    void CopyTo(LaunchConfig launchConfig);
}
