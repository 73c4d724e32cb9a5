namespace Application.TORRALIX.Common;

public interface IValueExtractor
{
    /// <summary>
    /// The text of the value named <paramref name="name"/> in <paramref name="line"/>, or null.
    /// </summary>
    string? Extract(string line, string name);
}
