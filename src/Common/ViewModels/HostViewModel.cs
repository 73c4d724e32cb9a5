namespace Application.TORRALIX.Bridge.Common.ViewModels;

/// <summary>
/// The screen that starts the bridge as host.
/// </summary>
public sealed class HostViewModel : ConnectionViewModel
{
}
