using System.Reactive.Disposables;
using ReactiveUI;

namespace Application.TORRALIX.Common;

/// <summary>
/// Base of the view models and services: disposes what AddToDisposables hands it, and shows errors
/// through ErrorCommand, whose results are the messages that the view prints.
/// </summary>
public abstract class BaseViewModel : ReactiveObject, IDisposable
{
    internal CompositeDisposable Disposables { get; } = new();

    public ReactiveCommand<string, string> ErrorCommand { get; } = ReactiveCommand.Create<string, string>(message => message);

    /// <summary>
    /// The event invoker that PropertyChanged.Fody calls for every woven property.
    /// </summary>
    protected void OnPropertyChanged(string propertyName) => this.RaisePropertyChanged(propertyName);

    public virtual void Dispose() => Disposables.Dispose();
}

public static class DisposableExtensions
{
    public static T AddToDisposables<T>(this T disposable, BaseViewModel owner) where T : IDisposable
    {
        owner.Disposables.Add(disposable);
        return disposable;
    }
}
