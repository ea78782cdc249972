using CommunityToolkit.Mvvm.ComponentModel;

namespace TalleLin.Studio.ViewModels;

/// <summary>One entry in the interface-language submenu — a checkbox.</summary>
/// <param name="key">The culture to switch to, or <c>null</c> for the system language.</param>
/// <param name="name">The entry's label, in that language.</param>
/// <param name="isChecked">Whether it is the selected language.</param>
public sealed partial class LanguageOption(string? key, string name, bool isChecked) : ObservableObject
{
    /// <summary>The culture to switch to, or <c>null</c> for the system language.</summary>
    public string? Key { get; } = key;

    /// <summary>The entry's label — the language's own name for it.</summary>
    public string Name { get; } = name;

    /// <summary>Whether it is the selected language.</summary>
    [ObservableProperty]
    public partial bool IsChecked { get; set; } = isChecked;
}
