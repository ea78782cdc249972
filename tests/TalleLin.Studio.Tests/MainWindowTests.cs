/*
 * Builds the real MainWindow and its dialogs on the headless Avalonia platform and drives them as
 * a user would: it raises Click events, fills text boxes and runs dispatcher jobs before each
 * check. Open gives the other tests, here and in PdfViewerTests, a shown window wired to a fresh
 * MainWindowViewModel.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalleLin.Studio.Services;
using TalleLin.Studio.ViewModels;
using TalleLin.Studio.Views;
using Xunit;

namespace TalleLin.Studio.Tests;

/// <summary>The main window and its dialogs on the headless platform, joined to their view models as App joins them.</summary>
public class MainWindowTests
{
    /// <summary>
    /// CheckForUpdates is off unless settings are passed in. RunJobs drains the UI work queued by
    /// showing the window, so bindings are applied before the caller looks at the controls.
    /// </summary>
    internal static (MainWindow Window, MainWindowViewModel Vm) Open(StudioSettings? settings = null)
    {
        var window = new MainWindow();
        var vm = new MainWindowViewModel(new DialogService(window), settings ?? new StudioSettings { CheckForUpdates = false });
        window.DataContext = vm;
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, vm);
    }

    [AvaloniaFact]
    public void MainWindowOpensWithItsMenusRecentFilesAndExplorer()
    {
        var (window, vm) = Open(new StudioSettings { CheckForUpdates = false, RecentFiles = ["/data/a.tallelin", "/data/b.tallelin"] });
        vm.Explorer.Add(new ExplorerNode(ExplorerNodeKind.Table, "orders", null, "(3 columns)"));
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(7, window.GetVisualDescendants().OfType<Menu>().Single().ItemCount);
        Assert.Equal(2, window.FindControl<ListBox>("RecentList")!.ItemCount);
        var texts = window.FindControl<TreeView>("ExplorerTree")!.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("orders", texts);
        Assert.Contains("(3 columns)", texts);
        Assert.NotNull(window.CaptureRenderedFrame());
    }

    /// <summary>
    /// Each row gives path, encrypt, password, confirm and accepted. An empty path, mismatched
    /// passwords and an empty password with encryption on are refused; matching passwords, or no
    /// encryption, are accepted.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("", false, "", "", false)]
    [InlineData("new.tallelin", true, "a", "b", false)]
    [InlineData("new.tallelin", true, "", "", false)]
    [InlineData("new.tallelin", true, "a", "a", true)]
    [InlineData("new.tallelin", false, "", "", true)]
    public async Task NewDatabaseDialogRefusesAnEmptyPathAndMismatchedPasswords(
        string path, bool encrypt, string password, string confirm, bool accepted)
    {
        var owner = new Window();
        owner.Show();
        var dialog = new NewDatabaseWindow();
        // ShowDialog is not awaited here. Its task stays incomplete while the dialog is open,
        // which is how the IsCompleted check below tells a refusal from an acceptance.
        var result = dialog.ShowDialog<NewDatabaseRequest?>(owner);
        dialog.FindControl<TextBox>("PathBox")!.Text = path;
        dialog.FindControl<CheckBox>("Encrypt")!.IsChecked = encrypt;
        dialog.FindControl<TextBox>("Password")!.Text = password;
        dialog.FindControl<TextBox>("Confirm")!.Text = confirm;

        dialog.GetVisualDescendants().OfType<Button>().Single(b => b.IsDefault).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(accepted, result.IsCompleted);
        // A password is returned only when encryption is on. A refused dialog stays open and is
        // closed by hand.
        if (accepted)
            Assert.Equal(new NewDatabaseRequest(path, encrypt ? password : null), await result);
        else
            dialog.Close();
    }

    public static IEnumerable<object[]> SkinKeys => Skin.All.Select(skin => new object[] { skin.Key });

    [AvaloniaTheory]
    [MemberData(nameof(SkinKeys))]
    public void EachSkinRepaintsTheWindow(string key)
    {
        var (window, vm) = Open();

        vm.SetSkinCommand.Execute(key);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(Color.Parse(Skin.For(key).Window), ((ISolidColorBrush)window.Background!).Color);
        Assert.Equal(key, vm.Settings.Theme);
    }

    [AvaloniaFact]
    public async Task AboutOpensOverTheMainWindowWithTheVersion()
    {
        var (window, vm) = Open();

        // Not awaited yet, because the command waits for the modal About window. The test closes
        // that window first and only then awaits.
        var shown = vm.AboutCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();

        var about = Assert.IsType<AboutWindow>(Assert.Single(window.OwnedWindows));
        Assert.Contains(about.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == new AboutViewModel().VersionText);
        about.Close();
        await shown;
    }
}
