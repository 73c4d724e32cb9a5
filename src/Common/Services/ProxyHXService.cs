/*
 * Runs the HX proxy executable with no default arguments and exposes its GPU report as six
 * numbers. ProcessHost's constructor finds each [OutputBinding] property here by reflection and
 * subscribes it to the process output. For example, the line "GPU: Process3D=12.5 …" goes through
 * ProxyHXGpuValueExtractor to the text "12.5", through StringToDoubleValueConverter to 12.5, and
 * then sets Process3D, which [Reactive] turns into a change notification.
 */
using Application.TORRALIX.Bridge.Common.ValueExtractors;
using Application.TORRALIX.Common;
using Application.TORRALIX.Common.Attributes;
using Application.TORRALIX.Common.ValueConverters;
using Microsoft.Extensions.Logging;
using ReactiveUI.Fody.Helpers;

namespace Application.TORRALIX.Bridge.Common.Services;

/// <summary>
/// The HX proxy process, which reports the GPU use of the video processing in percent.
/// </summary>
public sealed class ProxyHXService(ILogger<ProxyHXService> logger)
    : ProcessHost("Application.TORRALIX.ProxyHX.x64.exe", logger, []), ISingletonService
{
    /// <summary>
    /// Keeps its last value when a line lacks this name or its text does not parse as a number. It
    /// stays 0 until the first report arrives.
    /// </summary>
    [Reactive, OutputBinding("Process3D", typeof(ProxyHXGpuValueExtractor), typeof(StringToDoubleValueConverter))]
    public double Process3D { get; set; }

    [Reactive, OutputBinding("ProcessVideoDecode", typeof(ProxyHXGpuValueExtractor), typeof(StringToDoubleValueConverter))]
    public double ProcessVideoDecode { get; set; }

    [Reactive, OutputBinding("ProcessVideoEncode", typeof(ProxyHXGpuValueExtractor), typeof(StringToDoubleValueConverter))]
    public double ProcessVideoEncode { get; set; }

    [Reactive, OutputBinding("System3D", typeof(ProxyHXGpuValueExtractor), typeof(StringToDoubleValueConverter))]
    public double System3D { get; set; }

    [Reactive, OutputBinding("SystemVideoDecode", typeof(ProxyHXGpuValueExtractor), typeof(StringToDoubleValueConverter))]
    public double SystemVideoDecode { get; set; }

    [Reactive, OutputBinding("SystemVideoEncode", typeof(ProxyHXGpuValueExtractor), typeof(StringToDoubleValueConverter))]
    public double SystemVideoEncode { get; set; }
}
