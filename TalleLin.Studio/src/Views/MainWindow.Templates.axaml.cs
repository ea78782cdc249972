/*
 * Holds reusable data templates, built in code, for recent files, explorer objects and query tabs.
 * Each factory ignores its arguments and builds a fresh control tree whose bindings resolve
 * against the item used as DataContext. One static template instance is shared by every control
 * that uses it.
 */
using System;
using System.ComponentModel;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

/// <summary>
/// Ventana principal con pestañas de consulta.
/// </summary>
public sealed partial class MainWindow : Window
{
	/// <summary>
	/// Archivo: nombre en negrita y ruta completa debajo.
	/// </summary>
	public static readonly IDataTemplate FileTemplate = new FuncDataTemplate<object>((_, _) => new StackPanel
	{
		Children =
		{
			new TextBlock
			{
				// Both text blocks bind to the item itself: the first passes it through
				// Converters.FileName, and the second shows it unchanged in the smaller hint
				// style.
				[!TextBlock.TextProperty] = new Binding { Converter = Converters.FileName },
				FontWeight = FontWeight.SemiBold
			},
			new TextBlock
			{
				[!TextBlock.TextProperty] = new Binding(),
				Classes = { "hint" },
				FontSize = 11
			}
		}
	});

	/// <summary>
	/// Objeto: icono, nombre y descripción.
	/// </summary>
	public static readonly IDataTemplate ObjectTemplate = new FuncDataTemplate<object>((_, _) => new StackPanel
	{
		Orientation = Orientation.Horizontal,
		Spacing = 6,
		Children =
		{
			new Image
			{
				// The image source comes from the item's Glyph through Converters.Icon, while Text
				// and Detail are plain path bindings.
				[!Image.SourceProperty] = new Binding("Glyph") { Converter = Converters.Icon },
				Width = 16,
				Height = 16,
				VerticalAlignment = VerticalAlignment.Center
			},
			new TextBlock
			{
				[!TextBlock.TextProperty] = new Binding("Text")
			},
			new TextBlock
			{
				[!TextBlock.TextProperty] = new Binding("Detail"),
				Classes = { "hint" },
				FontSize = 11,
				VerticalAlignment = VerticalAlignment.Center
			}
		}
	});

	/// <summary>
	/// Cabecera de una pestaña de consulta con su botón de cierre.
	/// </summary>
	public static readonly IDataTemplate QueryTabHeaderTemplate = new FuncDataTemplate<object>((_, _) => new StackPanel
	{
		Orientation = Orientation.Horizontal,
		Spacing = 6,
		Children =
		{
			new ContentControl
			{
				// The close button sends the tab item itself as the parameter to
				// Owner.CloseTabCommand, so closing works only when the item exposes an Owner
				// that carries that command.
				Content = new IconExtension("QueryTab").ProvideValue(null!),
				VerticalAlignment = VerticalAlignment.Center
			},
			new TextBlock
			{
				[!TextBlock.TextProperty] = new Binding("Header"),
				VerticalAlignment = VerticalAlignment.Center,
				FontSize = 14
			},
			new Button
			{
				Content = new IconExtension("Close") { Size = 11 }.ProvideValue(null!),
				Padding = new Thickness(4, 2),
				Background = Brushes.Transparent,
				[!Button.CommandProperty] = new Binding("Owner.CloseTabCommand"),
				[!Button.CommandParameterProperty] = new Binding()
			}
		}
	});

	/// <summary>
	/// Contenido de una pestaña de consulta.
	/// </summary>
	public static readonly IDataTemplate QueryTabContentTemplate = new FuncDataTemplate<object>((_, _) => new QueryTabView());
}
