namespace Application.TORRALIX.Common;

/// <summary>
/// Samples the machine's CPU times from /proc/stat once per sampling period.
/// </summary>
public sealed class CpuNotifier : IDisposable
{
    private readonly Timer m_timer;
    private (ulong Idle, ulong Total) m_lastTimes = ReadCpuTimes();
    private double m_percentageUsed;

    public CpuNotifier(double samplingPeriodMs)
    {
        var period = TimeSpan.FromMilliseconds(samplingPeriodMs);
        m_timer = new Timer(_ => Sample(), null, period, period);
    }

    /// <summary>
    /// CPU use of the whole machine over the last sampling period, in percent.
    /// </summary>
    public double GetCpuPercentageUsed() => m_percentageUsed;

    private void Sample()
    {
        var times = ReadCpuTimes();
        var total = times.Total - m_lastTimes.Total;
        var idle = times.Idle - m_lastTimes.Idle;
        m_percentageUsed = total == 0 ? 0 : 100d * (total - idle) / total;
        m_lastTimes = times;
    }

    // The first line is "cpu user nice system idle iowait irq softirq steal ...", in clock ticks.
    private static (ulong Idle, ulong Total) ReadCpuTimes()
    {
        var ticks = File.ReadLines("/proc/stat").First()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(ulong.Parse).ToArray();
        return (ticks[3] + ticks[4], ticks.Aggregate((a, b) => a + b));
    }

    public void Dispose() => m_timer.Dispose();
}
