/*
 * Window code-behind whose constructor only loads its paired markup, so the window's behaviour
 * comes from that markup's bindings rather than from code here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

public sealed partial class DatabaseServerWindow : Window
{
    public DatabaseServerWindow()
        => InitializeComponent();
}
