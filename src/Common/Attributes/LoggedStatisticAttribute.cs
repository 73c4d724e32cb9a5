namespace Application.TORRALIX.Bridge.Common.Attributes;

/// <summary>
/// Each change of the property is logged as "VPN:&lt;name&gt; (&lt;unit&gt;)".
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class LoggedStatisticAttribute(string name, string unit) : Attribute
{
    public string Name { get; } = name;
    public string Unit { get; } = unit;
}
