/*
 * Declares an empty window type that adds nothing to Avalonia's Window.
 */
using Avalonia.Controls;

namespace TalleLin.Studio.Views;

public sealed partial class ViewDesignerWindow : Window
{
}
