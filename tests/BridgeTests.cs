/*
 * Runs the bridge through the real host from Program.BuildHost. Each launched helper prints its
 * command line and then plays back the lines a test wrote to "<executable>.txt" in a per-test
 * temporary directory. Tests drive the screens' commands and the services' properties, record the
 * VPNService state after each engine line in m_states, and poll with Until, because output arrives
 * on background threads. The settings file, the environment variable and the console are shared by
 * the whole process, so the tests run one at a time.
 */
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Text.Json;
using Application.TORRALIX.Bridge.Common.Data;
using Application.TORRALIX.Bridge.Common.Services;
using Application.TORRALIX.Bridge.Common.ViewModels;
using Application.TORRALIX.Bridge.UI;
using Application.TORRALIX.Bridge.UI.ViewModels;
using Application.TORRALIX.Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OxyPlot;
using OxyPlot.Series;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Application.TORRALIX.Bridge.Tests;

/// <summary>
/// Each test builds the program's host and runs the helpers' stand-in, which plays back the lines
/// that the test writes.
/// </summary>
public sealed class BridgeTests : IDisposable
{
    /// <summary>
    /// The engine's executable name; it is both the playback file's base name and the first word of
    /// the command line it echoes.
    /// </summary>
    private const string Engine = "Application.TORRALIX.Bridge.x64.exe";
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own empty playback
    /// directory.
    /// </summary>
    private readonly string m_playbackDir = Directory.CreateTempSubdirectory().FullName;
    private readonly IHost m_host;
    private readonly VPNService m_vpn;
    private readonly ProxyHXService m_hx;
    // The state after each engine line; the service's own handlers have run before this one.
    private readonly ConcurrentDictionary<string, string> m_states = new();

    public BridgeTests()
    {
        // Set before any process starts; launched helpers inherit the environment and find their
        // playback files in this directory.
        Environment.SetEnvironmentVariable("TORRALIX_STANDIN_DIR", m_playbackDir);
        m_host = Program.BuildHost();
        m_vpn = m_host.Services.GetRequiredService<VPNService>();
        m_hx = m_host.Services.GetRequiredService<ProxyHXService>();
        // Keyed by line text, so a repeated line keeps only its last state. The format is
        // "Connected ActiveConnections InJoinWarmupPeriod HasConnectionTest
        // [UnsupportedConnectionTestNodes]", e.g. "True 1 False True []".
        m_vpn.Output.Subscribe(line => m_states[line] =
            $"{m_vpn.Connected} {m_vpn.ActiveConnections} {m_vpn.InJoinWarmupPeriod} {m_vpn.HasConnectionTest} [{m_vpn.UnsupportedConnectionTestNodes}]");
    }

    public void Dispose()
    {
        // Stops both processes before the host is disposed, so no helper outlives its test; Wait()
        // is used because Dispose cannot await.
        m_vpn.StopAsync().Wait();
        m_hx.StopAsync().Wait();
        m_host.Dispose();
    }

    /// <summary>
    /// Writes the whole playback for one executable, one line per output line.
    /// </summary>
    private void Play(string executable, params string[] lines) =>
        File.WriteAllLines(Path.Combine(m_playbackDir, executable + ".txt"), lines);

    private async Task<ConnectionViewModel> StartAsync(ConnectionViewModel screen, params string[] engineLines)
    {
        // Appends "done" so a test can wait for the last line it cares about with Until(() =>
        // m_states.ContainsKey("done")).
        Play(Engine, [.. engineLines, "done"]);
        screen.BridgeName = "Bridge-A";
        screen.Address = "127.0.0.1:9000";
        screen.EncryptionKey = "secret";
        await screen.StartCommand.Execute();
        return screen;
    }

    /// <summary>
    /// Polls up to 100 times, 100 ms apart (about 10 s), then asserts once more, so a timeout fails
    /// the test instead of passing silently.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(100);
        }
        Assert.True(condition());
    }

    [Fact]
    public void SettingsLoadBackWhatWasSavedAndDefaultsWhenAbsent()
    {
        // Deleting the file forces the defaults: TORRALIXRoot and its Groups are created by their
        // initializers, while LaunchConfig stays null.
        File.Delete(new BridgeConfig().GetSettingsFilePath());
        var settings = new ApplicationSettingsService();
        var config = settings.Load<BridgeConfig>();
        Assert.NotNull(config.TORRALIXRoot!.Groups);
        Assert.Null(config.LaunchConfig);

        config.TORRALIXRoot.MachineName = "Saved";
        config.LaunchConfig = new() { Join = true };
        settings.Save<BridgeConfig>();

        // A new service has an empty cache, so this load really reads the saved file.
        var loaded = new ApplicationSettingsService().Load<BridgeConfig>();
        Assert.Equal("Saved", loaded.TORRALIXRoot!.MachineName);
        Assert.True(loaded.LaunchConfig!.Join);
    }

    [Fact]
    public async Task HostAndJoinScreensStartTheEngineWithTheirSettingsFile()
    {
        // The destination settings the host loaded; their values should appear, rearranged, in the
        // engine's config.
        var destination = m_host.Services.GetRequiredService<DestinationSettings>().TORRALIXRoot;
        var path = new BridgeConfig().GetSettingsFilePath();
        foreach (var screen in new ConnectionViewModel[] { new HostViewModel(), new JoinViewModel() })
        {
            m_states.Clear();
            await StartAsync(screen);
            // The stand-in prints the lines of an argument that names a file, so "{" shows that
            // the path came as one argument.
            await Until(() => m_states.ContainsKey("done"));
            // The engine should be launched with "-reportbps 500" followed by the settings file
            // path.
            Assert.Contains($"{Engine} -reportbps 500 {path}", m_states.Keys);
            Assert.Contains("{", m_states.Keys);

            var config = JsonSerializer.Deserialize<BridgeConfig>(File.ReadAllText(path))!;
            Assert.Equal(screen is HostViewModel, config.LaunchConfig!.Host);
            Assert.Equal(screen is JoinViewModel, config.LaunchConfig.Join);
            Assert.Equal("Bridge-A", config.TORRALIXRoot!.MachineName);
            // The destination's send groups become the bridge's receive groups and its source
            // groups, and the destination machine name becomes LaunchConfig.BridgeName, while the
            // screen's BridgeName becomes TORRALIXRoot.MachineName.
            Assert.Equal(destination.Groups!.Send, config.TORRALIXRoot.Groups!.Receive);
            Assert.Equal(destination.Groups.Send, config.LaunchConfig.SourceGroups);
            Assert.Equal(destination.MachineName, config.LaunchConfig.BridgeName);
            Assert.Equal(("127.0.0.1:9000", "secret"), (config.LaunchConfig.Address, config.LaunchConfig.EncryptionKey));
            // The discovery server is the loopback host at DiscoveryService.Port (8950).
            Assert.Equal($"127.0.0.1:{m_host.Services.GetRequiredService<DiscoveryService>().Port}", config.TORRALIXRoot.Networks!.DiscoveryServer);

            // Both screens use the same VPNService, so the first run must be stopped before the
            // second screen starts.
            await screen.StopCommand.Execute();
            await Until(() => m_vpn.ProcessState == ProcessState.Stopped);
        }
    }

    [Fact]
    public async Task ConnectionLinesSetTheConnectionAndTestState()
    {
        // Expected trace: connecting sets Connected with 0 connections. Adding a with
        // support_conntest gives 1 and HasConnectionTest. Adding b and c without it gives 3 and
        // lists "b; c; ". Closing b removes it from the list, and closing a clears
        // HasConnectionTest because no supporting node is left. Warm-up is true only between its
        // two lines. Adding d with support gives 2 and HasConnectionTest again. Losing the host
        // clears Connected, the test flag and the list, but keeps the count at 2.
        await StartAsync(new HostViewModel(),
            "Connected to Host",
            "Accepted connection from 'a' support_conntest",
            "Accepted connection from 'b'",
            "Accepted connection from 'c'",
            "closed connection 'b'",
            "closed connection 'a'",
            "Starting connection warmup",
            "Finished connection warmup",
            "Test connection for Client 'c': 12 ms",
            "Accepted connection from 'd' support_conntest",
            "Lost connection to Host");
        await Until(() => m_states.ContainsKey("done"));

        Assert.Equal("True 0 False False []", m_states["Connected to Host"]);
        Assert.Equal("True 1 False True []", m_states["Accepted connection from 'a' support_conntest"]);
        Assert.Equal("True 3 False True [b; c; ]", m_states["Accepted connection from 'c'"]);
        Assert.Equal("True 2 False True [c; ]", m_states["closed connection 'b'"]);
        Assert.Equal("True 1 False False [c; ]", m_states["closed connection 'a'"]);
        Assert.Equal("True 1 True False [c; ]", m_states["Starting connection warmup"]);
        Assert.Equal("True 1 False False [c; ]", m_states["Finished connection warmup"]);
        Assert.Equal("True 2 False True [c; ]", m_states["Accepted connection from 'd' support_conntest"]);
        Assert.Equal("False 2 False False []", m_states["Lost connection to Host"]);
        // The last "Test connection" line is kept as the result text.
        Assert.Equal("Test connection for Client 'c': 12 ms", m_vpn.ConnectionTestResult);
    }

    [Fact]
    public async Task RejectionsStopTheBridgeAndShowTheirMessage()
    {
        // ErrorCommand's results are the messages the user sees; collected here in order.
        var messages = new ConcurrentQueue<string>();
        using var errors = m_vpn.ErrorCommand.Subscribe(messages.Enqueue);

        // Each rejection should stop the engine, leave Connected false, and raise exactly one
        // message.
        var screen = await StartAsync(new JoinViewModel(), "Connected to Host", "Connection rejected: Bridge name is in use");
        await Until(() => messages.Count == 1 && m_vpn.ProcessState == ProcessState.Stopped);
        Assert.False(m_vpn.Connected);

        // Reuses the same screen, so the second start runs with the same bridge name and key.
        await StartAsync(screen, "Connection rejected: Encryption is invalid");
        await Until(() => messages.Count == 2 && m_vpn.ProcessState == ProcessState.Stopped);
        // The name-in-use message quotes the screen's BridgeName, here "Bridge-A".
        Assert.Equal(["The bridge name \"Bridge-A\" is already in use.", "The encryption key was rejected by the host."], messages);
    }

    [Fact]
    public async Task ReportLinesSetAndLogTheStatistics()
    {
        var log = new LogCapture();
        // Added to the host's logger factory, so the service's statistic logs reach LogCapture.
        m_host.Services.GetRequiredService<ILoggerFactory>().AddProvider(log);
        await StartAsync(new HostViewModel(),
            "Bps: Send=1250000 Receive=2500000 SendFail=7",
            "Stats: RecvReorderedPackets=2 Rtt=45678 MinRtt=40000 MaxRtt=52000 SendLostPackets=3 SendCongestionCount=1 SendCongestionWindow=64 RecvDroppedPackets=0",
            // No Send here, Receive is no number, and the Stats line is of the other kind.
            "Bps: SendFail=9 Receive=abc",
            "Stats: Send=5 SendLostPackets=4",
            "Sent Send=6");
        await Until(() => m_states.ContainsKey("done"));

        // Only the "Bps:" prefix feeds these values, and only for whole names. The second Bps line
        // has no Send and an unparsable Receive, so those keep 1250000 and 2500000 while SendFail
        // becomes 9. "Stats: Send=5" and "Sent Send=6" leave SendBps alone.
        Assert.Equal((1250000u, 2500000u, 9u), (m_vpn.SendBps, m_vpn.ReceiveBps, m_vpn.SendFailBps));
        Assert.Equal((45678u, 40000u, 52000u), (m_vpn.Rtt, m_vpn.MinRtt, m_vpn.MaxRtt));
        // SendLostPackets is 4 from the later Stats line; the other counters keep the values of
        // the first Stats line, whose pairs came in a different order.
        Assert.Equal((4u, 1u, 64u, 0u, 2u), (m_vpn.SendLostPackets, m_vpn.SendCongestionCount, m_vpn.SendCongestionWindow, m_vpn.RecvDroppedPackets, m_vpn.RecvReorderedPackets));
        // Each logged statistic should use event id 2, named after its [LoggedStatistic] as
        // "VPN:<name> (<unit>)", with the raw parsed value in the message.
        Assert.Contains((new EventId(2, "VPN:Send (bit/s)"), "[VPN:Send (bit/s)] value: 1250000"), log.Entries);
        Assert.Contains((new EventId(2, "VPN:Round Trip Time (RTT) (ms)"), "[VPN:Round Trip Time (RTT) (ms)] value: 45678"), log.Entries);
        Assert.DoesNotContain(log.Entries, x => x.Id.Name == "VPN:MinRtt");
    }

    [Fact]
    public async Task InputPropertiesReachTheRunningEngine()
    {
        // Set while the engine is stopped, so it is not sent; the last assertion checks that
        // "bufferdelay 100" never arrives.
        m_vpn.BufferLength = 100;
        await StartAsync(new HostViewModel());
        m_vpn.BufferLength = 200;
        m_vpn.ReportStatsInterval = 1000;
        m_vpn.ConnectionTestCmd = "10.0.0.5";

        // Each input property should reach the engine as its command name plus value, e.g.
        // BufferLength 200 as "bufferdelay 200".
        string[] commands = ["Command received: bufferdelay 200", "Command received: reportstats 1000", "Command received: conntest 10.0.0.5"];
        await Until(() => commands.All(m_states.ContainsKey));
        Assert.DoesNotContain("Command received: bufferdelay 100", m_states.Keys);
    }

    [Fact]
    public async Task StopEndsTheEngineAndResetsTheState()
    {
        var screen = await StartAsync(new JoinViewModel(),
            "Connected to Host",
            "Accepted connection from 'a' support_conntest",
            "Accepted connection from 'b'",
            "Starting connection warmup",
            "Bps: Send=1250000 Receive=2500000 SendFail=0");
        await Until(() => m_states.ContainsKey("done"));

        // Stopping after a warm-up and a bandwidth report checks that every piece of state goes
        // back to its default.
        await screen.StopCommand.Execute();
        await Until(() => m_vpn.ProcessState == ProcessState.Stopped);
        // MemoryUse is 0 once the process has exited.
        Assert.Equal(0, m_vpn.MemoryUse);
        Assert.Equal((false, 0u, false, false, ""), (m_vpn.Connected, m_vpn.ActiveConnections, m_vpn.InJoinWarmupPeriod, m_vpn.HasConnectionTest, m_vpn.UnsupportedConnectionTestNodes));
        Assert.Equal((0u, 0u), (m_vpn.SendBps, m_vpn.ReceiveBps));
    }

    [Fact]
    public async Task GpuReportSetsEachProxyValueFromItsName()
    {
        // The pairs are out of order, so each property must pick its value by name rather than by
        // position.
        Play("Application.TORRALIX.ProxyHX.x64.exe",
            "GPU: SystemVideoEncode=45.5 Process3D=12.5 ProcessVideoDecode=3.25 ProcessVideoEncode=40.125 System3D=20 SystemVideoDecode=5");
        await m_hx.LaunchAsync([]);
        // All six values come from one line, so a nonzero SystemVideoDecode shows that the line
        // was read.
        await Until(() => m_hx.SystemVideoDecode != 0);

        Assert.Equal((12.5, 3.25, 40.125), (m_hx.Process3D, m_hx.ProcessVideoDecode, m_hx.ProcessVideoEncode));
        Assert.Equal((20d, 5d, 45.5), (m_hx.System3D, m_hx.SystemVideoDecode, m_hx.SystemVideoEncode));
    }

    /// <summary>
    /// Starts both services with one report each and sets BufferLength. It returns once the
    /// statistics have ticked for 2 s and show the send rate: 1250000 bytes/s × 8 = 10,000,000
    /// bit/s, divided by 1000 twice, gives "10.0 Mbit/s".
    /// </summary>
    private async Task<SystemStatsViewModel> StartStatisticsAsync()
    {
        var stats = m_host.Services.GetRequiredService<SystemStatsViewModel>();
        Play("Application.TORRALIX.ProxyHX.x64.exe", "GPU: Process3D=12.5 ProcessVideoDecode=3.25 ProcessVideoEncode=40.125 System3D=20 SystemVideoDecode=5 SystemVideoEncode=45.5");
        await m_hx.LaunchAsync([]);
        await StartAsync(new HostViewModel(),
            "Bps: Send=1250000 Receive=2500000 SendFail=0",
            "Stats: Rtt=45678 MinRtt=40000 MaxRtt=52000 SendLostPackets=3 SendCongestionCount=1 SendCongestionWindow=64 RecvDroppedPackets=0 RecvReorderedPackets=2");
        m_vpn.BufferLength = 200;
        await Until(() => stats.UpTime >= TimeSpan.FromSeconds(2) && stats.SendBpsString == "10.0 Mbit/s");
        return stats;
    }

    /// <summary>
    /// Every line series of the six charts, for checks that apply to all points at once.
    /// </summary>
    private static IEnumerable<LineSeries> Series(SystemStatsViewModel stats) =>
        new[] { stats.SendPlotModel, stats.ReceivePlotModel, stats.RttPlotModel, stats.PacketLossPlotModel, stats.ProcessGPUPlotModel, stats.SystemGPUPlotModel }
            .SelectMany(x => x.Series.Cast<LineSeries>());

    [Fact]
    public async Task StatisticsWindowFollowsTheServicesEachSecond()
    {
        var stats = await StartStatisticsAsync();
        // Waits one more tick so every string and series has taken the reported values.
        await Task.Delay(1100);

        // The expected formats: 2500000 bytes/s gives "20.0 Mbit/s", an Rtt of 45678 µs gives
        // "45.67 ms", a BufferLength of 200 gives "200 ms", and 3 lost packets give "3 %".
        Assert.Equal(("20.0 Mbit/s", "45.67 ms", "200 ms", "3 %"), (stats.ReceiveBpsString, stats.RTTString, stats.BufferString, stats.PacketLossString));
        Assert.Equal(("12.5 %", "3.25 %", "40.12 %"), (stats.ProcessGPU3DComputeString, stats.ProcessGPUDecodeString, stats.ProcessGPUEncodeString));
        Assert.Equal(("20 %", "5 %", "45.5 %"), (stats.SystemGPU3DComputeString, stats.SystemGPUDecodeString, stats.SystemGPUEncodeString));
        Assert.Matches(@"^\d+\.\d %$", stats.CpuUsageString);
        Assert.Matches(@"^\d+\.\d %$", stats.MemoryUsageString);
        Assert.NotEqual("0.0 %", stats.MemoryUsageString);
        Assert.Equal($"0d 0h 0m {stats.UpTime.Seconds}s", stats.UpTimeString);
        // Every series should have a nonzero point, except the lost packets percentage, which may
        // stay at 0.
        Assert.All(Series(stats), x => Assert.Contains(x.Points, p => p.Y != 0 || x.Title == "Lost packets percentage"));
    }

    [Fact]
    public async Task StatisticsWindowTicksWhileEitherServiceRunsAndResetsWhenBothStop()
    {
        var stats = await StartStatisticsAsync();
        // Only the HX proxy stops; uptime should keep counting because the engine still runs.
        await m_hx.StopAsync();
        var upTime = stats.UpTime;
        await Until(() => stats.UpTime >= upTime + TimeSpan.FromSeconds(2));
        Assert.Equal("10.0 Mbit/s", stats.SendBpsString);

        // With both stopped, the next tick should reset uptime to zero, show zero values (0
        // bytes/s gives "0.0 bit/s"), and empty every series.
        m_vpn.StopVPN();
        await Until(() => m_vpn.ProcessState == ProcessState.Stopped);
        await Task.Delay(1100);
        Assert.Equal((TimeSpan.Zero, "0d 0h 0m 0s"), (stats.UpTime, stats.UpTimeString));
        Assert.Equal(("0.0 bit/s", "0 ms", "0.0 %"), (stats.SendBpsString, stats.RTTString, stats.ProcessGPUEncodeString));
        Assert.All(Series(stats), x => Assert.Empty(x.Points));
    }

    [Fact]
    public async Task ProgramShowsUsageOrRunsUntilItsInputEnds()
    {
        // No arguments gives the usage exit code 2.
        Assert.Equal(2, await Program.Main([]));

        var input = Console.In;
        // Input "charts" then end of input: Main writes the PNG files, leaves its loop, stops
        // everything and returns 0.
        Console.SetIn(new StringReader("charts\n"));
        try
        {
            Assert.Equal(0, await Program.Main(["join", "Bridge-B", "127.0.0.1:9000", "secret"]));
        }
        finally
        {
            Console.SetIn(input);
        }
        Assert.All(["SendPlotModel", "ReceivePlotModel", "RttPlotModel", "PacketLossPlotModel", "ProcessGPUPlotModel", "SystemGPUPlotModel"],
            x => Assert.True(File.Exists($"{x}.png")));
    }

    /// <summary>
    /// Serves as both provider and logger, returning itself for every category; IsEnabled is always
    /// true, so every level is recorded.
    /// </summary>
    private sealed class LogCapture : ILoggerProvider, ILogger
    {
        public ConcurrentQueue<(EventId Id, string Message)> Entries { get; } = new();
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        /// <summary>
        /// Stores the event id with the formatted message, which is what the statistics test
        /// compares.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            Entries.Enqueue((eventId, formatter(state, exception)));
        public void Dispose()
        {
        }
    }
}
