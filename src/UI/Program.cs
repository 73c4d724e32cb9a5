/*
 * Builds the dependency-injection host, starts the discovery and HX proxy processes, then starts a
 * host or join bridge from the four command-line arguments and runs a console loop. While running
 * it prints a statistics line every second, a bridge line whenever the connection state changes,
 * and each error. Typed lines stop the bridge, export the charts, or set the engine's input
 * properties. When standard input ends, the bridge and the three processes are stopped in turn and
 * Main returns 0.
 */
using System.Globalization;
using System.Reactive.Linq;
using System.Reflection;
using Application.TORRALIX.Bridge.Common.Data;
using Application.TORRALIX.Bridge.Common.Services;
using Application.TORRALIX.Bridge.Common.ViewModels;
using Application.TORRALIX.Bridge.UI.ViewModels;
using Application.TORRALIX.Common;
using Application.TORRALIX.Common.Attributes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OxyPlot;
using OxyPlot.SkiaSharp;
using ReactiveUI;

namespace Application.TORRALIX.Bridge.UI;

/// <summary>
/// The program's start and its console view: it prints what the screens show and takes typed
/// commands.
/// </summary>
public static class Program
{
	/// <summary>
	/// Builds the application's host with the settings and the services, and sets
	/// TORRALIXApplication._Host.
	/// </summary>
	public static IHost BuildHost()
	{
		var builder = Host.CreateApplicationBuilder();
		builder.Services.AddSingleton<ApplicationSettingsService>();
		// Resolved through the settings service, so the registered BridgeConfig is the same
		// instance that service caches and Save<BridgeConfig>() writes.
		builder.Services.AddSingleton(x => x.GetRequiredService<ApplicationSettingsService>().Load<BridgeConfig>());
		builder.Services.AddSingleton(x => x.GetRequiredService<ApplicationSettingsService>().Load<DestinationSettings>());
		// Registers every concrete class in the services' assembly that implements
		// ISingletonService, such as DiscoveryService and ProxyHXService, so a new service needs
		// no line here.
		foreach (var type in typeof(VPNService).Assembly.GetTypes()
			.Where(x => x.IsClass && !x.IsAbstract && typeof(ISingletonService).IsAssignableFrom(x)))
		{
			builder.Services.AddSingleton(type);
		}
		builder.Services.AddSingleton<SystemStatsViewModel>();
		// Each call builds a new host and replaces TORRALIXApplication._Host; the tests call this
		// once per test.
		return TORRALIXApplication._Host = builder.Build();
	}

	public static async Task<int> Main(string[] args)
	{
		// Needs exactly four arguments with "host" or "join" first; anything else prints the usage
		// and returns 2 before any process starts.
		if (args.Length != 4 || args[0] is not ("host" or "join"))
		{
			Console.Error.WriteLine("usage: host|join <bridge name> <address> <encryption key>");
			return 2;
		}

		using var host = BuildHost();
		var vpnService = host.Services.GetRequiredService<VPNService>();
		var hxService = host.Services.GetRequiredService<ProxyHXService>();
		var discoveryService = host.Services.GetRequiredService<DiscoveryService>();
		var stats = host.Services.GetRequiredService<SystemStatsViewModel>();

		// LaunchAsync returns as soon as the process has started, so these awaits do not wait for
		// the helpers to be ready.
		await discoveryService.LaunchAsync([]);
		await hxService.LaunchAsync([]);

		// Either screen type gets its commands from ConnectionViewModel, and both commands work on
		// the single VPNService.
		ConnectionViewModel screen = args[0] == "host" ? new HostViewModel() : new JoinViewModel();
		screen.BridgeName = args[1];
		screen.Address = args[2];
		screen.EncryptionKey = args[3];

		// Reads the formatted strings every second on a timer thread; disposing the subscription
		// at the end of Main stops the printing.
		using var statsLine = Observable.Interval(TimeSpan.FromSeconds(1)).Subscribe(_ => Console.WriteLine(
			$"stats: CPU {stats.CpuUsageString}, memory {stats.MemoryUsageString}, buffer {stats.BufferString}, " +
			$"send {stats.SendBpsString}, receive {stats.ReceiveBpsString}, packet loss {stats.PacketLossString}, RTT {stats.RTTString}, " +
			$"process GPU 3D {stats.ProcessGPU3DComputeString} decode {stats.ProcessGPUDecodeString} encode {stats.ProcessGPUEncodeString}, " +
			$"system GPU 3D {stats.SystemGPU3DComputeString} decode {stats.SystemGPUDecodeString} encode {stats.SystemGPUEncodeString}, " +
			$"uptime {stats.UpTimeString}"));
		// WhenAnyValue emits the current values when subscribed and again on each change.
		// DistinctUntilChanged drops any emission whose text equals the previous line.
		using var bridgeLine = vpnService.WhenAnyValue(
				x => x.Connected, x => x.ActiveConnections, x => x.InJoinWarmupPeriod,
				x => x.HasConnectionTest, x => x.UnsupportedConnectionTestNodes, x => x.ConnectionTestResult,
				(connected, connections, warmup, connectionTest, unsupported, testResult) =>
					$"bridge: connected {connected}, active connections {connections}, warm-up {warmup}, " +
					$"connection test {connectionTest}, unsupported nodes '{unsupported}', last test '{testResult}'")
			.DistinctUntilChanged()
			.Subscribe(Console.WriteLine);
		using var errorLine = vpnService.ErrorCommand.Subscribe(x => Console.WriteLine($"error: {x}"));

		// Completes when StartVPNAsync's task does.
		await screen.StartCommand.Execute();

		while (Console.ReadLine() is { } line)
		{
			// Splits into at most two parts, so the value may contain spaces, e.g. "conntest a b"
			// gives the name "conntest" and the value "a b".
			var parts = line.Trim().Split(' ', 2);
			if (parts[0] == "stop")
			{
				await screen.StopCommand.Execute();
			}
			else if (parts[0] == "charts")
			{
				WriteCharts(stats);
			}
			else if (parts.Length == 2 && typeof(VPNService).GetProperties()
				.FirstOrDefault(x => x.GetCustomAttribute<InputBindingAttribute>()?.Name == parts[0]) is { } property)
			{
				try
				{
					// Converts the text to the property's type with the invariant culture, e.g.
					// "200" becomes 200 for a numeric property. Setting the property makes
					// ProcessHost write "<name> <value>" to the engine when it runs. A name that
					// matches no [InputBinding] property, or a line with no value, is ignored.
					property.SetValue(vpnService, Convert.ChangeType(parts[1], property.PropertyType, CultureInfo.InvariantCulture));
				}
				catch (Exception e) when (e is FormatException or OverflowException)
				{
					// Unparsable or out-of-range values are reported and the loop continues; any
					// other exception ends Main.
					Console.WriteLine($"error: {e.Message}");
				}
			}
		}

		// ReadLine returning null ends the loop. The bridge is stopped through the service first,
		// then each process is killed with its children and awaited.
		vpnService.StopVPN();
		await vpnService.StopAsync();
		await hxService.StopAsync();
		await discoveryService.StopAsync();
		return 0;
	}

	/// <summary>
	/// Writes each chart of the statistics window as a PNG file named after it.
	/// </summary>
	private static void WriteCharts(SystemStatsViewModel stats)
	{
		// Exports every PlotModel property of SystemStatsViewModel, so a new chart is written with
		// no change here. The files go to the current directory and overwrite earlier ones.
		foreach (var property in typeof(SystemStatsViewModel).GetProperties().Where(x => x.PropertyType == typeof(PlotModel)))
		{
			using var stream = File.Create($"{property.Name}.png");
			new PngExporter { Width = 800, Height = 400 }.Export((PlotModel)property.GetValue(stats)!, stream);
			Console.WriteLine($"charts: {property.Name}.png");
		}
	}
}
