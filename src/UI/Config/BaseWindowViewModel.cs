using Application.TORRALIX.Common;
using ReactiveUI.Fody.Helpers;

namespace Components.UI.Config;

/// <summary>
/// Base of the window view models: which buttons the window's title bar shows.
/// </summary>
public abstract class BaseWindowViewModel : BaseViewModel
{
	[Reactive] public bool ShowHelpButton { get; set; }
	[Reactive] public bool ShowMinimizeButton { get; set; }
}
