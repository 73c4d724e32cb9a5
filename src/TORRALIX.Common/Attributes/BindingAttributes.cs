namespace Application.TORRALIX.Common.Attributes;

/// <summary>
/// A change of the property while its process runs writes "&lt;name&gt; &lt;value&gt;" to the process's input.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class InputBindingAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

/// <summary>
/// Each output line of the process goes through the extractor and the converter, and sets the
/// property when the line carries the name.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class OutputBindingAttribute(string name, Type extractorType, Type converterType) : Attribute
{
    public string Name { get; } = name;
    public Type ExtractorType { get; } = extractorType;
    public Type ConverterType { get; } = converterType;
}
