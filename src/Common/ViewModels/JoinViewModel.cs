namespace Application.TORRALIX.Bridge.Common.ViewModels;

/// <summary>
/// The screen that starts the bridge as join.
/// </summary>
public sealed class JoinViewModel : ConnectionViewModel
{
}
