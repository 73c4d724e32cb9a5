/*
 * Keeps live text readouts and six rolling OxyPlot charts of a VPN service and an HX proxy service
 * (CPU, memory, GPU, bandwidth, packet loss, round trip time, buffer and uptime) for a stats
 * window. A one-second timer, paired with a flag that is true while either service is Running,
 * drives three kinds of subscription: uptime advance, text refresh, and one point-append per
 * chart. The text refresh writes the RTT and GPU fields that the RTT and GPU charts then read back
 * as samples. When both services stop, all text is reset and every chart series is emptied.
 */
using Application.TORRALIX.Bridge.Common;
using Application.TORRALIX.Bridge.Common.Services;
using Components.UI.Config;
using Application.TORRALIX.Common;
using Application.TORRALIX.Common.Config;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Collections.Generic;
using System.Diagnostics;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Legends;

namespace Application.TORRALIX.Bridge.UI.ViewModels;

public class SystemStatsViewModel : BaseWindowViewModel
{
	private readonly CpuNotifier m_cpuNotifier;

	/// <summary>
	/// Interval is cold, so every subscription below starts its own one-second timer; text and
	/// chart ticks run independently, and a chart may read fields written on the previous text
	/// tick.
	/// </summary>
	private readonly IObservable<long> m_timer;
	private readonly IObservable<bool> m_isRunning;
	/// <summary>
	/// A series holds at most MaxPoints + 1 points, and the value also labels the X axis.
	/// </summary>
	private const uint MaxPoints = 60;

	/// <summary>
	/// These fields are written by the text tick and read by the chart sample functions, so the
	/// charts show the same truncated or zeroed values as the text.
	/// </summary>
	private double m_rttValue = 0.0;
	private double m_processGPUEncodeValue = 0.0;
	private double m_processGPUDecodeValue = 0.0;
	private double m_processGPU3DComputeValue = 0.0;
	private double m_systemGPUEncodeValue = 0.0;
	private double m_systemGPUDecodeValue = 0.0;
	private double m_systemGPU3DComputeValue = 0.0;

	[Reactive] public string? CpuUsageString { get; set; }
	[Reactive] public string? MemoryUsageString { get; set; }
	[Reactive] public string? ProcessGPUEncodeString { get; set; }
	[Reactive] public string? ProcessGPUDecodeString { get; set; }
	[Reactive] public string? ProcessGPU3DComputeString { get; set; }
	[Reactive] public string? SystemGPUEncodeString { get; set; }
	[Reactive] public string? SystemGPUDecodeString { get; set; }
	[Reactive] public string? SystemGPU3DComputeString { get; set; }
	[Reactive] public string? BufferString { get; set; }
	[Reactive] public string? SendBpsString { get; set; }
	[Reactive] public string? ReceiveBpsString { get; set; }
	[Reactive] public string? PacketLossString { get; set; }
	[Reactive] public string? RTTString { get; set; }
	[Reactive] public string? UpTimeString { get; set; }
	[Reactive] public TimeSpan UpTime { get; set; }

	public PlotModel SendPlotModel { get; init; }
	public PlotModel ReceivePlotModel { get; init; }
	public PlotModel RttPlotModel { get; init; }
	public PlotModel PacketLossPlotModel { get; init; }
	public PlotModel ProcessGPUPlotModel { get; init; }
	public PlotModel SystemGPUPlotModel { get; init; }

	/// <summary>
	/// Working set of the current process converted from bytes to MiB, for example 104857600 bytes
	/// gives 100.0; the Process handle is disposed after each read.
	/// </summary>
	private static double UIMemoryUse
	{
		get
		{
			using var process = Process.GetCurrentProcess();
			return process.WorkingSet64 / 1048576d;
		}
	}

	public SystemStatsViewModel(VPNService vpnService, ProxyHXService hxService, DiscoveryService discoveryService)
	{
		CpuUsageString = "0 %";
		MemoryUsageString = "0 %";
		ProcessGPUEncodeString = "0 %";
		ProcessGPUDecodeString = "0 %";
		ProcessGPU3DComputeString = "0 %";
		SystemGPUEncodeString = "0 %";
		SystemGPUDecodeString = "0 %";
		SystemGPU3DComputeString = "0 %";
		BufferString = "0 ms";
		SendBpsString = "0 Bps";
		ReceiveBpsString = "0 Bps";
		PacketLossString = "0 %";
		RTTString = "0 ms";
		UpTimeString = "0d 0h 0m 0s";

		ShowHelpButton = false;
		ShowMinimizeButton = false;

		m_cpuNotifier = new CpuNotifier(1000.0);
		m_cpuNotifier.AddToDisposables(this);

		m_timer = Observable.Interval(TimeSpan.FromSeconds(1));

		// True while either service runs, from the latest state of both.
		m_isRunning = Observable.CombineLatest
		(
			vpnService.WhenAnyValue(x => x.ProcessState).Select(x => x == ProcessState.Running),
			hxService.WhenAnyValue(x => x.ProcessState).Select(x => x == ProcessState.Running),
			(vpnRunning, hxRunning) => vpnRunning || hxRunning
		);

		// Runs when neither service runs, so the text is zeroed and the charts cleared; the next
		// tick with a running service refills them.
		m_isRunning.Where(x => x == false).Select(_ => TimeSpan.Zero).Subscribe(x => {
			// WhenAnyValue emits current state on subscribe, so if neither service runs this
			// handler fires inside the constructor before any plot model is assigned.
			UpTime = x;
			CpuUsageString = "0.0 %";
			MemoryUsageString = "0.0 %";
			SendBpsString = "0.0 bit/s";
			ReceiveBpsString = "0.0 bit/s";
			PacketLossString = "0.0 %";
			RTTString = "0 ms";
			BufferString = "0 ms";
			SystemGPUEncodeString = "0.0 %";
			SystemGPUDecodeString = "0.0 %";
			ProcessGPUEncodeString = "0.0 %";
			ProcessGPUDecodeString = "0.0 %";
			SystemGPU3DComputeString = "0.0 %";
			ProcessGPU3DComputeString = "0.0 %";

			ClearPlot(SendPlotModel);
			ClearPlot(ReceivePlotModel);
			ClearPlot(RttPlotModel);
			ClearPlot(PacketLossPlotModel);
			ClearPlot(ProcessGPUPlotModel);
			ClearPlot(SystemGPUPlotModel);
		}).AddToDisposables(this);

		// Formats whole components, for example 90061 seconds gives "1d 1h 1m 1s".
		this.WhenAnyValue(x => x.UpTime).Select(x => $"{x.Days}d {x.Hours}h {x.Minutes}m {x.Seconds}s").Subscribe(x => UpTimeString = x).AddToDisposables(this);

		// Bytes per second times 8 over one million gives megabits, for example 1,250,000 Bps
		// plots as 10.
		SendPlotModel = CreatePlotModel(
			"Send",
			new[]
			{
				"Sent in megabits"
			},
			new List<Func<double>> { () => TruncateValue(vpnService.SendBps * 8d / 1000000) });

		ReceivePlotModel = CreatePlotModel(
			"Receive",
			new[]
			{
				"Received in megabits"
			},
			new List<Func<double>> { () => TruncateValue(vpnService.ReceiveBps * 8d / 1000000) });

		// Reads the field set by the text tick rather than the service, so it plots 0 whenever the
		// VPN service is not running.
		RttPlotModel = CreatePlotModel(
			"Round Trip Time",
			new[]
			{
				"Round Trip Time in milliseconds"
			},
			new List<Func<double>> { () => m_rttValue });

		PacketLossPlotModel = CreatePlotModel(
			"Packet Loss",
			new[]
			{
				"Lost packets percentage"
			},
			new List<Func<double>> { () => vpnService.SendLostPackets });

		ProcessGPUPlotModel = CreatePlotModel(
			"Process GPU",
			new[]
			{
				"3D percentage",
				"Decode percentage",
				"Encode percentage"
			},
			new List<Func<double>> { () => m_processGPU3DComputeValue, () => m_processGPUDecodeValue, () => m_processGPUEncodeValue });

		SystemGPUPlotModel = CreatePlotModel(
			"System GPU",
			new[]
			{
				"3D percentage",
				"Decode percentage",
				"Encode percentage"
			},
			new List<Func<double>> { () => m_systemGPU3DComputeValue, () => m_systemGPUDecodeValue, () => m_systemGPUEncodeValue });

		// Only a timer tick advances, with the latest running state, so nothing ticks before the
		// first second elapses and a service starting or stopping adds no tick.
		m_timer.WithLatestFrom(m_isRunning).Where(x => x.Second).Select(_ => UpTime.Add(TimeSpan.FromSeconds(1))).BindTo(this, x => x.UpTime).AddToDisposables(this);

		// Each service state is read fresh here because the combined flag only tells that at least
		// one service is running.
		m_timer.WithLatestFrom(m_isRunning).Where(x => x.Second).Subscribe(_ =>
		{
			bool bVpnRunOk = vpnService.ProcessState == ProcessState.Running;
			bool bHxRunOk = hxService.ProcessState == ProcessState.Running;

			// CPU is sampled only while a service runs, otherwise 0 is shown.
			var cpuPercentageUsed = bVpnRunOk || bHxRunOk ? m_cpuNotifier.GetCpuPercentageUsed() : 0;
			CpuUsageString = $"{cpuPercentageUsed:N1} %";

			// Used memory is the sum of three services plus this UI in MiB, over the GC's total
			// available memory; 512 of 16384 MiB shows "3.1 %".
			var totalUsedMemoryInMB = vpnService.MemoryUse + hxService.MemoryUse + discoveryService.MemoryUse + UIMemoryUse;
			var totalMemoryInMB = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576d;
			var percentage = bVpnRunOk || bHxRunOk ? (totalUsedMemoryInMB / totalMemoryInMB) * 100 : 0;

			MemoryUsageString = $"{percentage:N1} %";

			var bufferLength = bVpnRunOk ? vpnService.BufferLength : 0;
			BufferString = $"{bufferLength} ms";

			SendBpsString = vpnService.SendBps.ToBandwidthUnitFromBytes();
			ReceiveBpsString = vpnService.ReceiveBps.ToBandwidthUnitFromBytes();

			var sendLostPackets = bVpnRunOk ? vpnService.SendLostPackets : 0;
			PacketLossString = $"{sendLostPackets} %";

			// Rtt is divided by 1000, truncated and shown as ms, for example 23456 gives 23.45.
			m_rttValue = bVpnRunOk ? TruncateValue(vpnService.Rtt / 1000d) : 0;
			RTTString = $"{m_rttValue} ms";

			// GPU figures come from the HX service but are kept while either service runs, and
			// they are truncated to two decimals.
			m_processGPUEncodeValue = bVpnRunOk || bHxRunOk ? TruncateValue(hxService.ProcessVideoEncode) : 0;
			m_processGPUDecodeValue = bVpnRunOk || bHxRunOk ? TruncateValue(hxService.ProcessVideoDecode) : 0;
			m_processGPU3DComputeValue = bVpnRunOk || bHxRunOk ? TruncateValue(hxService.Process3D) : 0;

			m_systemGPUEncodeValue = bVpnRunOk || bHxRunOk ? TruncateValue(hxService.SystemVideoEncode) : 0;
			m_systemGPUDecodeValue = bVpnRunOk || bHxRunOk ? TruncateValue(hxService.SystemVideoDecode) : 0;
			m_systemGPU3DComputeValue = bVpnRunOk || bHxRunOk ? TruncateValue(hxService.System3D) : 0;

			ProcessGPUEncodeString = $"{m_processGPUEncodeValue} %";
			ProcessGPUDecodeString = $"{m_processGPUDecodeValue} %";
			ProcessGPU3DComputeString = $"{m_processGPU3DComputeValue} %";

			SystemGPUEncodeString = $"{m_systemGPUEncodeValue} %";
			SystemGPUDecodeString = $"{m_systemGPUDecodeValue} %";
			SystemGPU3DComputeString = $"{m_systemGPU3DComputeValue} %";
		}).AddToDisposables(this);
	}

	/// <summary>
	/// Builds a chart with one line series per sample function and subscribes it to the timer, so
	/// the series stay filled for the view model's lifetime. The values list may hold at most three
	/// functions, since each index picks a color, and lineSeriesTitle must be at least as long.
	/// </summary>
	private PlotModel CreatePlotModel(
		string chartTitle,
		string[] lineSeriesTitle,
		List<Func<double>> values)
	{
		var model = new PlotModel()
		{
			Title = ""
		};

		List<LineSeries> lineSeriesList = new();
		List<OxyColor> colors = new()
		{
			OxyColor.Parse("#2ca02c"),
			OxyColor.Parse("#ff7f0e"),
			OxyColor.Parse("#1f77b4"),
		};

		var legend = new Legend
		{
			LegendPosition = LegendPosition.TopRight,
			LegendPlacement = LegendPlacement.Outside,
			LegendOrientation = LegendOrientation.Horizontal,
			LegendTitleFontWeight = FontWeights.Bold
		};

		model.Legends.Add(legend);

		foreach (var (val, idx) in values.Select((val, idx) => (val, idx)))
		{
			var lineSerie = new LineSeries
			{
				Title = lineSeriesTitle[idx] ?? "",
				InterpolationAlgorithm = null,
				MarkerType = MarkerType.None,
				MarkerStroke = colors[idx],
				Color = colors[idx],
			};

			lineSeriesList.Add(lineSerie);
			model.Series.Add(lineSerie);
		}

		// Points use elapsed seconds as X and tick labels are blanked, so only the axis title
		// shows the window.
		var axisX = new DateTimeAxis()
		{
			Position = AxisPosition.Bottom,
			Title = $"{MaxPoints} seconds",
			MajorGridlineStyle = LineStyle.None,
			MinorGridlineStyle = LineStyle.None,
			IsZoomEnabled = false,
			IsPanEnabled = false,
			MajorTickSize = 0,
			MinorTickSize = 0,
			LabelFormatter = _ => string.Empty,
		};

		var axisY = new LinearAxis()
		{
			Position = AxisPosition.Left,
			MajorGridlineStyle = LineStyle.Solid,
			MinorGridlineStyle = LineStyle.Dot,
			Minimum = 0,
			IsZoomEnabled = false,
			IsPanEnabled = false,
		};

		model.Axes.Add(axisX);
		model.Axes.Add(axisY);

		model.Background = OxyColor.FromRgb(35, 35, 35);
		model.TextColor = OxyColors.White;

		// Elapsed time counts from chart creation, not service start, so after a clear new points
		// continue from the current offset.
		var start = DateTime.UtcNow;

		m_timer.WithLatestFrom(m_isRunning).Where(x => x.Second).Subscribe(_ =>
		{
			var currentTime = DateTime.UtcNow - start;

			// Points are mutated under the model's SyncRoot, the lock the plot holds while
			// rendering, so drawing never sees a half-updated list.
			lock (model.SyncRoot)
			{
				foreach (var (val, idx) in values.Select((val, idx) => (val, idx)))
				{
					LineSeries series = lineSeriesList[idx];

					// One point is dropped before adding once the count exceeds MaxPoints: at 61
					// points one is removed and one added, so the series stays at 61.
					if (series.Points.Count > MaxPoints)
					{
						series.Points.RemoveAt(0);
					}

					series.Points.Add(new DataPoint(currentTime.TotalSeconds, val()));
				}
			}

			// Called outside the lock so the redraw request with updated data does not hold
			// SyncRoot.
			model.InvalidatePlot(updateData: true);
		}).AddToDisposables(this);

		return model;
	}

	/// <summary>
	/// Cuts toward zero at two decimals, for example 12.3456 becomes 12.34 and -1.239 becomes
	/// -1.23.
	/// </summary>
	private static double TruncateValue(double value)
	{
		return Math.Truncate(value * 100) / 100;
	}

	private static void ClearPlot(PlotModel plotModel)
	{
		// Needed because the reset handler can fire in the constructor while plot models are still
		// null.
		if (plotModel is null) { return; }

		lock (plotModel.SyncRoot)
		{
			// Only LineSeries points are cleared, and CreatePlotModel adds no other series type.
			foreach (var item in plotModel.Series)
			{
				if (item is LineSeries lineSeries)
				{
					lineSeries.Points.Clear();
				}
			}
		}

		plotModel.InvalidatePlot(updateData: true);
	}
}
