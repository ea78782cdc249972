/*
 * Collects a target path and an optional password. The overwrite warning follows the path, and the
 * password fields are enabled only while encryption is checked. Cancel or Escape closes with no
 * result, and Create closes with a NewDatabaseRequest.
 */
using System.IO;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

using TalleLin.Studio.Resources;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

/// <summary>
/// Asistente para crear una base nueva en disco, opcionalmente cifrada.
/// </summary>
public sealed partial class NewDatabaseWindow : Window
{
	public NewDatabaseWindow()
	{
		InitializeComponent();
	}

	private void OnCancel(object? sender, RoutedEventArgs e) => Close();

	private void OnKeyDown(object? sender, KeyEventArgs e)
	{
		if (e.Key == Key.Escape)
		{
			Close();
		}
	}

	private void UpdateOverwriteWarning()
	{
		Warning.Text = File.Exists(PathBox.Text) ? Strings.NewDatabaseOverwrite : string.Empty;
	}

	private void OnPathChanged(object? sender, TextChangedEventArgs e) => UpdateOverwriteWarning();

	private void OnEncryptChanged(object? sender, RoutedEventArgs e)
	{
		Password.IsEnabled = Confirm.IsEnabled = Encrypt.IsChecked.GetValueOrDefault();
	}

	private async void OnBrowse(object? sender, RoutedEventArgs e)
	{
		// The suggested name is the current path's file name, or a default name when the box is
		// null.
		var file = await DialogService.PickNewDatabaseFileAsync(this, Path.GetFileName(PathBox.Text ?? "nueva.tallelin")).ConfigureAwait(true);
		if (file is not null)
		{
			PathBox.Text = file;
		}
	}

	private void OnCreate(object? sender, RoutedEventArgs e)
	{
		var file = PathBox.Text?.Trim() ?? string.Empty;
		if (file.Length == 0)
		{
			return;
		}

		if (Encrypt.IsChecked.GetValueOrDefault())
		{
			// An empty password or a confirmation that differs shows the error and keeps the
			// dialog open.
			if (string.IsNullOrEmpty(Password.Text) || Password.Text != Confirm.Text)
			{
				Error.Text = Strings.PasswordMismatch;
				Error.IsVisible = true;
				return;
			}
		}

		// The password is passed only while encryption is checked; otherwise the request carries
		// null.
		Close(new NewDatabaseRequest(file, Encrypt.IsChecked.GetValueOrDefault() ? Password.Text : null));
	}
}
