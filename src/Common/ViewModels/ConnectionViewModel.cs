/*
 * Holds the bridge name, address and key that a host or join screen edits, and turns them into
 * start and stop commands on the shared VPNService. The start command passes the screen itself as
 * IConnectionData, so the service reads BridgeName and gets the address and key through CopyTo.
 */
using System.Reactive;
using Application.TORRALIX.Bridge.Common.Data;
using Application.TORRALIX.Bridge.Common.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Application.TORRALIX.Bridge.Common.ViewModels;

/// <summary>
/// What the host and join screens share: the connection data and the commands that start and stop
/// the bridge with it.
/// </summary>
public abstract class ConnectionViewModel : BridgeViewModel, IConnectionData
{
    [Reactive] public string BridgeName { get; set; } = "";
    [Reactive] public string Address { get; set; } = "";
    [Reactive] public string EncryptionKey { get; set; } = "";

    public ReactiveCommand<Unit, Unit> StartCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> StopCommand { get; private set; } = null!;

    /// <summary>
    /// Must run before StartCommand or StopCommand is used, because both stay null until this
    /// assigns them.
    /// </summary>
    public override void Initialize(IServiceProvider serviceProvider, ILogger logger)
    {
        var vpnService = serviceProvider.GetRequiredService<VPNService>();
        // Executing the command completes only when StartVPNAsync's task does.
        StartCommand = ReactiveCommand.CreateFromTask(() => vpnService.StartVPNAsync(this));
        StopCommand = ReactiveCommand.Create(vpnService.StopVPN);
    }

    public void CopyTo(LaunchConfig launchConfig)
    {
        // Only these two values are copied; the service reads BridgeName through the interface
        // instead.
        launchConfig.Address = Address;
        launchConfig.EncryptionKey = EncryptionKey;
    }
}
