namespace Application.TORRALIX.Bridge.Common;

public static class BandwidthExtensions
{
    private static readonly string[] s_units = ["bit/s", "kbit/s", "Mbit/s", "Gbit/s"];

    /// <summary>
    /// Bytes per second as bits per second with one decimal, in the largest unit that keeps the
    /// number at least 1, e.g. 2500000 gives "20.0 Mbit/s".
    /// </summary>
    public static string ToBandwidthUnitFromBytes(this uint bytesPerSecond)
    {
        var value = bytesPerSecond * 8d;
        var unit = 0;
        while (value >= 1000 && unit < s_units.Length - 1)
        {
            value /= 1000;
            unit++;
        }
        return $"{value:F1} {s_units[unit]}";
    }
}
