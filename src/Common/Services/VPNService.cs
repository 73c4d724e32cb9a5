/*
 * Runs the bridge executable as a child process through ProcessHost and turns the text lines it
 * writes into reactive state. The constructor subscribes to Output before any launch. Each filter
 * matches a fixed phrase and updates Connected, ActiveConnections, InJoinWarmupPeriod, the two
 * connection-test address lists or ConnectionTestResult. Two rejection phrases instead stop the
 * process and raise an error. StartVPNAsync rewrites and saves BridgeConfig from the connection
 * data and destination settings, then launches with the saved file path; StopVPN stops the process
 * and resets the state those handlers build up.
 */
using System.Reflection;
using Application.TORRALIX.Bridge.Common.Attributes;
using Application.TORRALIX.Bridge.Common.Data;
using Application.TORRALIX.Bridge.Common.ValueExtractors;
using Application.TORRALIX.Common;
using Application.TORRALIX.Common.Attributes;
using Application.TORRALIX.Common.ValueConverters;
using Microsoft.Extensions.Logging;
using DynamicData.Binding;
using Disposables = System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Application.TORRALIX.Bridge.Common.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Application.TORRALIX.Bridge.Common.Services;

public sealed class VPNService : ProcessHost, ISingletonService
{
    private readonly ILogger m_logger;
    /// <summary>
    /// Event id 1 under the VPN facility tags process state, error and output lines; statistics use
    /// id 2 with their own names.
    /// </summary>
    private readonly EventId m_eventId;
    private readonly BridgeConfig m_bridgeConfig;
    private readonly DestinationSettings m_destSettings;
    private readonly DiscoveryService m_discoveryService;
    private readonly ApplicationSettingsService m_settingsService;

    [Reactive] public uint MaximumBufferLength { get; set; }
    /// <summary>
    /// Set true by a "Connected to Host" line and false by "Lost connection to Host" or StopVPN.
    /// </summary>
    [Reactive] public bool Connected { get; set; }
    /// <summary>
    /// Raised for each "Accepted connection from" line and lowered, never below zero, for each
    /// "closed connection" line; StopVPN resets it to zero.
    /// </summary>
    [Reactive] public uint ActiveConnections { get; set; }
    [Reactive] public bool InJoinWarmupPeriod { get; set; }

    [Reactive, InputBinding("bufferdelay")]
    public uint BufferLength { get; set; }

    [Reactive, InputBinding("reportstats")]
    public uint ReportStatsInterval { get; set; }

    [Reactive, InputBinding("conntest")]
    public string ConnectionTestCmd { get; set; }

    /// <summary>
    /// Holds the whole latest output line containing "Test connection for Client"; StopVPN does not
    /// clear it.
    /// </summary>
    [Reactive] public string ConnectionTestResult { get; set; }
    /// <summary>
    /// True while at least one address in m_connectionTestSupported remains.
    /// </summary>
    [Reactive] public bool HasConnectionTest { get; set; }
    /// <summary>
    /// Text of m_connectionTestUnsupported with each address followed by "; ", so nodes a and b
    /// give "a; b; ".
    /// </summary>
    [Reactive] public string UnsupportedConnectionTestNodes { get; set; }

    /// <summary>
    /// LoggedStatistic supplies the name and unit that BuildStatisticsLoggers logs under.
    /// OutputBinding pairs an output name with an extractor and StringToUintValueConverter; the
    /// three rate values use the bps extractor, the rest the stats extractor.
    /// </summary>
    [Reactive, LoggedStatistic("Send", "bit/s"),
     OutputBinding("Send", typeof(VPNBpsValueExtrator), typeof(StringToUintValueConverter))]
    public uint SendBps { get; set; }

    [Reactive, LoggedStatistic("Receive", "bit/s"),
     OutputBinding("Receive", typeof(VPNBpsValueExtrator), typeof(StringToUintValueConverter))]
    public uint ReceiveBps { get; set; }

    [Reactive, LoggedStatistic("SendFail", "bit/s"),
     OutputBinding("SendFail", typeof(VPNBpsValueExtrator), typeof(StringToUintValueConverter))]
    public uint SendFailBps { get; set; }

    [Reactive, LoggedStatistic("Round Trip Time (RTT)", "ms"),
     OutputBinding("Rtt", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))]
    public uint Rtt { get; set; }

    [Reactive,
     OutputBinding("MinRtt", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))]
    public uint MinRtt { get; set; }

    [Reactive,
     OutputBinding("MaxRtt", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))]
    public uint MaxRtt { get; set; }

    [Reactive, LoggedStatistic("Send Lost Packets", "Count"),
     OutputBinding("SendLostPackets", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))]
    public uint SendLostPackets { get; set; }

    [Reactive,
     OutputBinding("SendCongestionCount", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))]
    public uint SendCongestionCount { get; set; }

    [Reactive,
     OutputBinding("SendCongestionWindow", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))]
    public uint SendCongestionWindow { get; set; }

    [Reactive, LoggedStatistic("Receive Dropped Packets", "Count"),
     OutputBinding("RecvDroppedPackets", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))]
    public uint RecvDroppedPackets { get; set; }

    [Reactive, LoggedStatistic("Receive Reordered Packets", "Count"),
     OutputBinding("RecvReorderedPackets", typeof(VPNStatsValueExtrator), typeof(StringToUintValueConverter))]
    public uint RecvReorderedPackets { get; set; }

    /// <summary>
    /// Addresses of accepted nodes, split by whether their accept line carried support_conntest; a
    /// repeated accept line adds the same address again.
    /// </summary>
    private List<string> m_connectionTestSupported = new();
    private List<string> m_connectionTestUnsupported = new();

    /// <summary>
    /// The base receives the executable name, the logger and the default argument "-reportbps 500".
    /// </summary>
    public VPNService(BridgeConfig config, DestinationSettings destSettings, ApplicationSettingsService settingsService,
        DiscoveryService discoveryService, ILogger<VPNService> logger)
        : base("Application.TORRALIX.Bridge.x64.exe", logger,
            // default args
            new[] { "-reportbps 500" })
    {
        const string facilityName = "VPN";

        m_logger = logger;
        m_bridgeConfig = config;
        m_destSettings = destSettings;
        m_settingsService = settingsService;
        m_discoveryService = discoveryService;

        m_eventId = new EventId(1, facilityName);

        // Logs each ProcessState value, including the current one WhenAnyValue emits on subscribe.
        this
            .WhenAnyValue(x => x.ProcessState)
            .Subscribe(x => logger.Log(LogLevel.Information, m_eventId, $"[{facilityName}] {x}"))
            .AddToDisposables(this);

        Errors
            .Subscribe(x => logger.Log(LogLevel.Error, m_eventId, $"[{facilityName}] {x}"))
            .AddToDisposables(this);

        Output
            .Subscribe(x => logger.Log(LogLevel.Information, m_eventId, $"[{facilityName}] {x}"))
            .AddToDisposables(this);

        // Track connections
        Output
            .Where(x => !string.IsNullOrEmpty(x) && x.Contains("closed connection"))
            .Subscribe(x =>
            {
                // The count is lowered for every "closed connection" line, before the address is
                // parsed, so it stays paired with the raise made for each accepted line. A line that
                // arrives after StopVPN reset the count leaves it at zero.
                if (ActiveConnections > 0)
                {
                    ActiveConnections--;
                }
                if (string.IsNullOrEmpty(x))
                {
                    return;
                }
                var parts = x.Split('\'');
                if (parts.Length >= 3)
                {
                    var ipAddress = parts[1];
                    var found = false;
                    // The text is rebuilt without the closing address while scanning a copy, so
                    // removing from the real list does not disturb the enumeration; every
                    // duplicate of the address is removed.
                    UnsupportedConnectionTestNodes = "";
                    foreach (var n in m_connectionTestUnsupported.ToList())
                    {
                        if (n == ipAddress)
                        {
                            found = true;
                            m_connectionTestUnsupported.Remove(n);
                        }
                        else
                        {
                            UnsupportedConnectionTestNodes += n + "; ";
                        }
                    }
                    // An address found among unsupported nodes is not also looked up among
                    // supported ones.
                    if (found)
                    {
                        return;
                    }
                    foreach (var n in m_connectionTestSupported)
                    {
                        if (n == ipAddress)
                        {
                            // Only the first matching entry is removed, and the immediate return
                            // keeps the enumerator from advancing over the changed list.
                            m_connectionTestSupported.Remove(n);
                            HasConnectionTest = m_connectionTestSupported.Count > 0;
                            return;
                        }
                    }
                }
            })
            .AddToDisposables(this);

        Output
            .Where(x => !string.IsNullOrEmpty(x) && x.Contains("Accepted connection from"))
            .Subscribe(x =>
            {
                // Counted before parsing, so a line without a quoted address still raises the
                // count, matching the unconditional lowering on close.
                ActiveConnections++;
                var parts = x.Split('\'');
                if (parts.Length >= 3)
                {
                    var ipAddress = parts[1];
                    // The support_conntest marker anywhere in the line picks the list. Unsupported
                    // nodes also refresh the displayed text.
                    if (x.Contains("support_conntest"))
                    {
                        m_connectionTestSupported.Add(ipAddress);
                        HasConnectionTest = m_connectionTestSupported.Count > 0;
                        return;
                    }
                    m_connectionTestUnsupported.Add(ipAddress);
                    UnsupportedConnectionTestNodes = "";
                    foreach (var n in m_connectionTestUnsupported)
                    {
                        UnsupportedConnectionTestNodes += n + "; ";
                    }
                }
            })
            .AddToDisposables(this);

        // This only ever sets true; the lost-connection handler and StopVPN clear it.
        Output
            .Where(x => !string.IsNullOrEmpty(x) && x.Contains("Connected to Host"))
            .Select(_ => true)
            .BindTo(this, x => x.Connected)
            .AddToDisposables(this);

        // Losing the host drops all connection-test bookkeeping but leaves ActiveConnections and
        // the warm-up flag unchanged.
        Output
            .Where(x => !string.IsNullOrEmpty(x) && x.Contains("Lost connection to Host"))
            .Subscribe(x =>
            {
                Connected = false;
                m_connectionTestSupported.Clear();
                m_connectionTestUnsupported.Clear();
                UnsupportedConnectionTestNodes = "";
                HasConnectionTest = false;
            })
            .AddToDisposables(this);

        // Warm-up is set by the start line and cleared by the finish line, or by StopVPN when the
        // bridge is stopped before that line arrives.
        Output
            .Where(x => !string.IsNullOrEmpty(x) && x.Contains("Starting connection warmup"))
            .Select(_ => true)
            .BindTo(this, x => x.InJoinWarmupPeriod)
            .AddToDisposables(this);

        Output
            .Where(x => !string.IsNullOrEmpty(x) && x.Contains("Finished connection warmup"))
            .Select(_ => false)
            .BindTo(this, x => x.InJoinWarmupPeriod)
            .AddToDisposables(this);

        // StopVPN resets state before the error is raised. The message quotes the MachineName that
        // StartVPNAsync set from the bridge name.
        Output
            .Where(x => !string.IsNullOrEmpty(x) && x.Contains("Connection rejected: Bridge name is in use"))
            .Subscribe(x =>
            {
                StopVPN();
                // The command's observable is subscribed and the subscription disposed at once, so
                // nothing waits for its result.
                ErrorCommand.Execute($"The bridge name \"{m_bridgeConfig.TORRALIXRoot.MachineName}\" is already in use.").Subscribe().Dispose();
            })
            .AddToDisposables(this);

        Output
            .Where(x => !string.IsNullOrEmpty(x) && x.Contains("Connection rejected: Encryption is invalid"))
            .Subscribe(x =>
            {
                StopVPN();
                ErrorCommand.Execute("The encryption key was rejected by the host.").Subscribe().Dispose();
            })
            .AddToDisposables(this);

        Output
            .Where(x => !string.IsNullOrEmpty(x) && x.Contains("Test connection for Client"))
            .Subscribe(x => ConnectionTestResult = x)
            .AddToDisposables(this);

        BuildStatisticsLoggers();
    }

    /// <summary>
    /// Finds properties marked LoggedStatistic by reflection and logs every change under event id 2
    /// with a name such as "VPN:Send (bit/s)". WhenAnyPropertyChanged emits this object, so
    /// GetValue reads the property's current value.
    /// </summary>
    private void BuildStatisticsLoggers()
    {
        var properties = this.GetType().GetProperties()
            .Where(x => x.GetCustomAttributes<LoggedStatisticAttribute>(false).Any());

        foreach (var property in properties)
        {
            // The filter above already ensured the attribute exists, hence the null-forgiving
            // operator.
            var statistic = property.GetCustomAttribute<LoggedStatisticAttribute>()!;
            var eventName = $"VPN:{statistic.Name} ({statistic.Unit})";
            var eventId = new EventId(2, eventName);
            this
                .WhenAnyPropertyChanged(property.Name)
                .Subscribe(x => m_logger.Log(LogLevel.Information, eventId, $"[{eventName}] value: {property.GetValue(x)}"))
                .AddToDisposables(this);
        }
    }

    public void StopVPN()
    {
        // Stop the VPN
        StopAsync();

        // StopAsync's task is not awaited; these resets run right after the call returns.
        Connected = false;
        ActiveConnections = 0;
        InJoinWarmupPeriod = false;

        m_connectionTestSupported.Clear();
        m_connectionTestUnsupported.Clear();
        UnsupportedConnectionTestNodes = "";
        HasConnectionTest = false;

        // Only these four statistics are zeroed; SendFailBps, MinRtt, MaxRtt and the other
        // counters keep their last values.
        SendBps = 0;
        ReceiveBps = 0;
        Rtt = 0;
        SendLostPackets = 0;
    }

    public async Task StartVPNAsync(IConnectionData connectionData)
    {
        // LaunchConfig is created on first use, then overwritten from connectionData.
        m_bridgeConfig.LaunchConfig ??= new();
        connectionData.CopyTo(m_bridgeConfig.LaunchConfig!);
        // A HostViewModel means host mode and any other connection data means join, so exactly one
        // of Host and Join ends up true.
        m_bridgeConfig.LaunchConfig!.Host = connectionData is HostViewModel;
        m_bridgeConfig.LaunchConfig!.Join = !m_bridgeConfig.LaunchConfig!.Host;
        // With Host or Join just set true, MachineName takes connectionData.BridgeName.
        m_bridgeConfig.TORRALIXRoot!.MachineName = (m_bridgeConfig.LaunchConfig!.Join == true) || (m_bridgeConfig.LaunchConfig!.Host == true) ? connectionData.BridgeName : Environment.MachineName + "-Bridge";
        // The TCP, RUDP, Unicast and receive-regex settings are cleared. The bridge then receives
        // exactly the groups the destination settings send, which may be null.
        m_bridgeConfig.TORRALIXRoot!.TCP = null;
        m_bridgeConfig.TORRALIXRoot!.RUDP = null;
        m_bridgeConfig.TORRALIXRoot!.Unicast = null;
        m_bridgeConfig.TORRALIXRoot!.Groups!.ReceiveRegex = null;
        m_bridgeConfig.TORRALIXRoot!.Groups!.Receive = m_destSettings.TORRALIXRoot.Groups?.Send;
        // The launch BridgeName comes from the destination machine name, unlike the root
        // MachineName above.
        m_bridgeConfig.LaunchConfig!.BridgeName = m_destSettings.TORRALIXRoot.MachineName;
        // SourceGroups mirrors the receive groups assigned two lines earlier.
        m_bridgeConfig.LaunchConfig!.SourceGroups = m_bridgeConfig.TORRALIXRoot.Groups.Receive;

        m_bridgeConfig.TORRALIXRoot!.Networks ??= new();
        m_bridgeConfig.TORRALIXRoot!.Networks!.DiscoveryServer = $"127.0.0.1:{m_discoveryService.Port}";

        // Saved before launch because the process gets the settings file path, not the values.
        m_settingsService.Save<BridgeConfig>();

        // The path is wrapped in double quotes so a path containing spaces stays one argument.
        string[] args =
        [
            $"\"{m_bridgeConfig.GetSettingsFilePath()}\"",
        ];

        await LaunchAsync(args);
    }
}
