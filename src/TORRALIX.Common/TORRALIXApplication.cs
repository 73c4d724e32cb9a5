using Microsoft.Extensions.Hosting;

namespace Application.TORRALIX.Common;

public static class TORRALIXApplication
{
    /// <summary>
    /// The program's host, built at its start.
    /// </summary>
    public static IHost _Host { get; set; } = null!;
}
