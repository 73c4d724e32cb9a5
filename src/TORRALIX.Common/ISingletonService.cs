namespace Application.TORRALIX.Common;

/// <summary>
/// Marks a service that the application's host registers as a singleton.
/// </summary>
public interface ISingletonService
{
}
