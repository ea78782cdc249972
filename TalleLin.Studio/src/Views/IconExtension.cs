using System;
using Avalonia.Markup.Xaml;

namespace TalleLin.Studio.Views;

/// <summary>XAML markup that returns a built-in icon.</summary>
/// <example>
/// <code><![CDATA[
/// <Button Content="{icon:Icon table, Size=12}" />
/// <TextBlock Text="{icon:Icon name}" />
/// ]]></code>
/// </example>
public sealed class IconExtension : MarkupExtension
{
    /// <summary>Icon key (<c>table</c>, <c>save</c>, …).</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Edge length in device-independent pixels; default <c>16</c>.</summary>
    public double Size { get; set; } = 16;

    /// <summary>Icon only.</summary>
    public IconExtension() { }

    /// <summary>Equivalent to <c>{icon:Icon name}</c>.</summary>
    public IconExtension(string name) => Name = name;

    /// <summary>
    /// Optional caption. When non-null, returns an icon with this text as a label.
    /// </summary>
    public string? Text { get; set; }

    /// <inheritdoc/>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        Text is null ? Icons.Create(Name, Size) : Icons.Label(Name, Text, Size);
}
