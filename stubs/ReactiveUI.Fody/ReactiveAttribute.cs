// Stand-in for ReactiveUI.Fody's [Reactive] attribute, which no registry here serves. It is compiled,
// internal, into each project that uses it; PropertyChanged.Fody weaves the properties.
namespace ReactiveUI.Fody.Helpers;

[AttributeUsage(AttributeTargets.Property)]
internal sealed class ReactiveAttribute : Attribute
{
}
