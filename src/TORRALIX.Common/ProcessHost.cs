/*
 * Starts a helper executable from the program's directory and exposes its lines as observables and
 * its state as a reactive property. The constructor scans the concrete type's properties once.
 * Each [OutputBinding] property is fed from Output through its extractor and converter. Each
 * [InputBinding] property watches its own changes and writes them to standard input while
 * ProcessState is Running. LaunchAsync replaces m_process, which the input writes, MemoryUse and
 * the Exited check all read. The subscriptions go into Disposables, so Dispose ends the bindings.
 */
using System.Diagnostics;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using Application.TORRALIX.Common.Attributes;
using Application.TORRALIX.Common.ValueConverters;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Application.TORRALIX.Common;

/// <summary>
/// Runs one helper executable found beside the program, with its default arguments followed by the
/// launch arguments, and binds the [OutputBinding] and [InputBinding] properties to its lines.
/// </summary>
public abstract class ProcessHost : BaseViewModel
{
    private readonly string m_executableName;
    private readonly string[] m_defaultArgs;
    private readonly ILogger m_logger;
    /// <summary>
    /// Fed from the process's read threads, so every subscriber runs on those threads and not on
    /// the caller's.
    /// </summary>
    private readonly Subject<string> m_output = new();
    private readonly Subject<string> m_errors = new();
    private Process? m_process;

    public IObservable<string> Output => m_output;
    public IObservable<string> Errors => m_errors;

    [Reactive] public ProcessState ProcessState { get; private set; }

    /// <summary>
    /// Working set of the process in megabytes, 0 when it is not running.
    /// </summary>
    public double MemoryUse
    {
        get
        {
            var process = m_process;
            // Reads the field once, because LaunchAsync can replace it while this getter runs.
            if (process is null || process.HasExited)
            {
                return 0;
            }
            process.Refresh();
            // WorkingSet64 is in bytes; dividing by 1048576 (1024 × 1024) gives megabytes, e.g.
            // 157286400 bytes gives 150.
            return process.WorkingSet64 / 1048576d;
        }
    }

    protected ProcessHost(string executableName, ILogger logger, string[] defaultArgs)
    {
        m_executableName = executableName;
        m_logger = logger;
        m_defaultArgs = defaultArgs;

        // GetType() returns the derived type, so the attributes declared on ProxyHXService or
        // VPNService properties are found here.
        foreach (var property in GetType().GetProperties())
        {
            if (property.GetCustomAttribute<OutputBindingAttribute>() is { } output)
            {
                var extractor = (IValueExtractor)Activator.CreateInstance(output.ExtractorType)!;
                var converter = (IValueConverter)Activator.CreateInstance(output.ConverterType)!;
                // A line that lacks the name, or whose text the converter rejects, becomes null
                // and is dropped, so the property keeps its last value.
                Output
                    .Select(line => extractor.Extract(line, output.Name) is { } text ? converter.Convert(text) : null)
                    .Where(value => value is not null)
                    .Subscribe(value => property.SetValue(this, value))
                    .AddToDisposables(this);
            }

            if (property.GetCustomAttribute<InputBindingAttribute>() is { } input)
            {
                // Changes made while no process runs are not written and not queued; only later
                // changes reach the process.
                Changed
                    .Where(e => e.PropertyName == property.Name && ProcessState == ProcessState.Running)
                    .Subscribe(_ => m_process?.StandardInput.WriteLine($"{input.Name} {property.GetValue(this)}"))
                    .AddToDisposables(this);
            }
        }
    }

    public Task LaunchAsync(string[] args)
    {
        var path = Path.Combine(AppContext.BaseDirectory, m_executableName);
        // Default arguments come first, e.g. DiscoveryService gives "-port 8950"; everything is
        // joined with single spaces, so an argument that contains a space becomes two.
        var arguments = string.Join(" ", m_defaultArgs.Concat(args));
        m_logger.LogInformation("Launching {Path} {Arguments}", path, arguments);

        var process = new Process
        {
            StartInfo = new ProcessStartInfo(path, arguments)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            },
            EnableRaisingEvents = true,
        };
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) m_output.OnNext(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) m_errors.OnNext(e.Data); };
        // Only the current process marks the state Stopped, so an earlier process that exits after
        // a relaunch cannot stop the new one's state.
        process.Exited += (_, _) =>
        {
            if (m_process == process)
            {
                ProcessState = ProcessState.Stopped;
            }
        };
        process.Start();
        // AutoFlush sends each input WriteLine to the process at once.
        process.StandardInput.AutoFlush = true;
        // m_process is set before the state becomes Running, so an input binding that fires on the
        // state change already writes to this process.
        m_process = process;
        ProcessState = ProcessState.Running;
        // Reading starts only after the handlers are attached, so no output line is missed.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ends the process and its children.
    /// </summary>
    public async Task StopAsync()
    {
        var process = m_process;
        if (process is null)
        {
            return;
        }
        // Kills the whole tree, so any child processes started by the helper end as well.
        process.Kill(entireProcessTree: true);
        await process.WaitForExitAsync();
        ProcessState = ProcessState.Stopped;
    }
}
