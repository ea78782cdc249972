/*
 * Opens the DLL guide in the PDF viewer window and prints it, then exports schema and result PDFs
 * from the main view model and checks what reaches the disk. Printing runs the lp and lpstat
 * scripts from stubs, which the constructor puts first on PATH. The checks read the files those
 * scripts write into the test folder.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalleLin.Studio.Services;
using TalleLin.Studio.ViewModels;
using TalleLin.Studio.Views;
using Xunit;

namespace TalleLin.Studio.Tests;

/// <summary>The PDF viewer on the headless platform, printing to the stand-in printer of stubs/, and the schema and result PDFs.</summary>
public sealed class PdfViewerTests : StudioTest
{
    /// <summary>The repository's stubs/ folder, found above the test's output.</summary>
    internal static readonly string Stubs = FindStubs();

    /// <summary>
    /// Climbs one parent at a time from the test's output folder until it finds a directory that
    /// contains stubs.
    /// </summary>
    static string FindStubs()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs");
    }

    static readonly string Guide = Path.Combine(AppContext.BaseDirectory, "Docs", "TalleLin-DLL-Guide.pdf");

    public PdfViewerTests()
    {
        // The stand-in lp/lpstat first on PATH, with its jobs filed in this test's folder.
        var path = Environment.GetEnvironmentVariable("PATH")!;
        // The check keeps PATH from growing each time a test instance is built. The ':' separator
        // is the Unix one.
        if (!path.StartsWith(Stubs + ":", StringComparison.Ordinal))
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + path);
        Environment.SetEnvironmentVariable("TALLELIN_PRINT_SPOOL", Folder);
    }

    /// <summary>
    /// Page images arrive after the calls that ask for them, so this runs UI jobs in 10 ms steps,
    /// at most 500 times (about five seconds). It fails if the condition still does not hold.
    /// </summary>
    static void Pump(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        Assert.True(done());
    }

    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task GuideOpensInTheViewerThatRendersZoomsTurnsPagesAndSavesACopy()
    {
        var (owner, main) = MainWindowTests.Open();
        await main.OpenDllGuideCommand.ExecuteAsync(null);

        var viewer = Assert.IsType<PdfViewerWindow>(Assert.Single(owner.OwnedWindows));
        var pdf = (PdfViewerViewModel)viewer.DataContext!;
        var buttons = viewer.GetVisualDescendants().OfType<Button>().ToList();
        Pump(() => pdf.Pages[0].Image is not null);
        // Buttons are picked by position. The checks that follow show that the second button moves
        // to page 2 and the first moves back to page 1.
        Click(buttons[1]);
        Pump(() => pdf.CurrentPage == 2 && pdf.Pages[1].Image is not null);
        Click(buttons[0]);
        Pump(() => pdf.CurrentPage == 1);
        pdf.ZoomInCommand.Execute(null);
        // Zoom moves in steps of 0.25 from 1: in once gives 1.25, then out twice gives 0.75.
        Assert.Equal(1.25, pdf.Zoom);
        pdf.ZoomOutCommand.Execute(null);
        pdf.ZoomOutCommand.Execute(null);
        Assert.Equal(0.75, pdf.Zoom);
        Click(buttons[5]);
        // After the sixth button is clicked, the page fills the viewport width less 24, within one
        // pixel.
        Assert.Equal(viewer.FindControl<ScrollViewer>("Scroller")!.Viewport.Width - 24, pdf.Pages[0].DisplayWidth, 1.0);
        viewer.Close();
        // Closing the viewer releases every rendered page image.
        Assert.All(pdf.Pages, p => Assert.Null(p.Image));

        var copy = PathOf("copy.pdf");
        using (var english = new PdfViewerViewModel(new FakeDialogs().Answer(copy), Guide, "Guide"))
            await english.SaveCopyCommand.ExecuteAsync(null);
        Assert.Equal(File.ReadAllBytes(Guide), File.ReadAllBytes(copy));
    }

    [AvaloniaTheory]
    [InlineData("all")]
    [InlineData("current")]
    [InlineData("range")]
    public async Task PrintSendsTheChosenPagesToTheStandInPrinter(string choice)
    {
        var owner = new Window();
        owner.Show();
        using var pdf = new PdfViewerViewModel(new DialogService(owner), Guide, "Guide");
        var printing = pdf.PrintCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();

        var dialog = Assert.IsType<PdfPrintWindow>(Assert.Single(owner.OwnedWindows));
        var options = (PdfPrintViewModel)dialog.DataContext!;
        // The printer list comes from the lpstat script, which reports one printer.
        Assert.Equal(["TalleLin-Printer"], options.Printers);
        options.OnlyCurrent = choice == "current";
        (options.Range, options.FromPage, options.ToPage) = (choice == "range", 2, 2);
        Click(dialog.GetVisualDescendants().OfType<Button>().Single(b => b.IsDefault));
        await printing;

        // The first print job writes 1.txt and 1.pdf. "all" sends page 1 to the page count,
        // "current" sends page 1 because the viewer opens there, and "range" sends the 2-to-2
        // range set above.
        var pages = choice switch { "all" => $"1-{pdf.PageCount}", "current" => "1-1", _ => "2-2" };
        Assert.Equal($"printer=TalleLin-Printer\ncopies=1\npages={pages}\n", File.ReadAllText(PathOf("1.txt")));
        Assert.Equal(File.ReadAllBytes(Guide), File.ReadAllBytes(PathOf("1.pdf")));
    }

    [AvaloniaFact]
    public async Task SchemaAndResultPdfsAreSavedAndPrintedThroughTheSystem()
    {
        var dialogs = new FakeDialogs();
        using var main = new MainWindowViewModel(dialogs, new StudioSettings { CheckForUpdates = false });
        main.OpenMemoryCommand.Execute(null);
        main.Database!.Execute("CREATE TABLE fruit (name TEXT); INSERT INTO fruit VALUES ('fig');");
        main.RefreshExplorer();
        main.SelectedNode = All(main.Explorer).First(n => n.Text == "fruit");
        await main.SelectTopCommand.ExecuteAsync(null);

        // The two save prompts take these paths in order, schema first.
        dialogs.Answer(PathOf("schema.pdf"), PathOf("result.pdf"));
        await main.SchemaPdfCommand.ExecuteAsync(null);
        await main.ResultPdfCommand.ExecuteAsync(null);
        await main.PrintSchemaCommand.ExecuteAsync(null);
        await main.PrintResultCommand.ExecuteAsync(null);

        using (var schema = PdfiumDocument.Open(PathOf("schema.pdf")))
        using (var result = PdfiumDocument.Open(PathOf("result.pdf")))
            Assert.Equal((1, 1), (schema.PageCount, result.PageCount));
        // Each printed PDF is handed to the system to open: the schema first, then the result.
        Assert.Equal(2, dialogs.Opened.Count);
        var printed = dialogs.Opened.Select(File.ReadAllText).ToList();
        // The printed schema PDF carries the schema title but not the table's data, which only the
        // result PDF holds.
        Assert.Contains("/Title (Schema of ", printed[0], StringComparison.Ordinal);
        Assert.DoesNotContain("(fig)", printed[0], StringComparison.Ordinal);
        Assert.Contains("(fig)", printed[1], StringComparison.Ordinal);
        Assert.Empty(dialogs.Windows);
        Assert.Empty(dialogs.Messages);
    }
}
