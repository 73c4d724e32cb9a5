using Application.TORRALIX.Common;

namespace Application.TORRALIX.Bridge.Common.ValueExtractors;

/// <summary>
/// Reads report lines of the form "&lt;kind&gt;: Name=Value Name=Value ...", whose pairs come in any
/// order; a value is taken only for its whole name.
/// </summary>
public abstract class ReportValueExtractor(string kind) : IValueExtractor
{
    private readonly string m_prefix = kind + ":";

    public string? Extract(string line, string name)
    {
        if (!line.StartsWith(m_prefix, StringComparison.Ordinal))
        {
            return null;
        }
        foreach (var pair in line[m_prefix.Length..].Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length == 2 && parts[0] == name)
            {
                return parts[1];
            }
        }
        return null;
    }
}

/// <summary>
/// The engine's bandwidth report, in bytes per second:
/// "Bps: Send=1250000 Receive=2500000 SendFail=0".
/// </summary>
public sealed class VPNBpsValueExtrator() : ReportValueExtractor("Bps");

/// <summary>
/// The engine's statistics report, round trip times in microseconds:
/// "Stats: Rtt=45678 MinRtt=40000 MaxRtt=52000 SendLostPackets=3 SendCongestionCount=1
/// SendCongestionWindow=64 RecvDroppedPackets=0 RecvReorderedPackets=2".
/// </summary>
public sealed class VPNStatsValueExtrator() : ReportValueExtractor("Stats");

/// <summary>
/// The HX proxy's GPU report, in percent: "GPU: Process3D=12.5 ProcessVideoDecode=3.25
/// ProcessVideoEncode=40.125 System3D=20 SystemVideoDecode=5 SystemVideoEncode=45.5".
/// </summary>
public sealed class ProxyHXGpuValueExtractor() : ReportValueExtractor("GPU");
