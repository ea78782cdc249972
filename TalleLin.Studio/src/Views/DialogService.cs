/*
 * DialogService hangs every picker, prompt and tool window off one owner window, which is passed
 * in at construction. The file pickers build their type lists from Filters for the given FileKind.
 * They return a local path, or null when nothing is chosen. The prompt methods wrap PromptWindow
 * factories and reduce its string result to a value, or to true or false. ShowWindowAsync maps a
 * view model to a modal window, while ShowWindow opens a modeless one. OpenUrl and OpenFile hand
 * their target to the operating system shell only after a check passes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Search;
using TalleLin.Studio.Resources;
using TalleLin.Studio.ViewModels;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using Avalonia.Platform.Storage;
using TalleLin.Studio.ViewModels;
using Avalonia.Input.Platform;

namespace TalleLin.Studio.Views;

public sealed class DialogService : IDialogService
{
    /// <summary>
    /// The owner supplies the storage provider, the clipboard and the icon, and it is the parent of
    /// every dialog, so every call depends on it.
    /// </summary>
    private readonly Window _owner;
    public DialogService(Window owner) => _owner = owner;

    /// <summary>
    /// Only the first file counts because AllowMultiple is false. The result is null when the
    /// picker returns no file or the file has no local path.
    /// </summary>
    public async Task<string?> OpenFileAsync(string title, FileKind kind)
    {
        // ConfigureAwait(true) resumes on the captured context, so the code after the await stays
        // on the UI thread.
        var files = await _owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = Filters(kind)
        }).ConfigureAwait(true);
        return files.Count == 0 ? null : files[0].TryGetLocalPath();
    }

    /// <summary>
    /// The picker asks before overwriting an existing file. The result is null when nothing is
    /// saved or the file has no local path.
    /// </summary>
    public async Task<string?> SaveFileAsync(string title, FileKind kind, string suggestedName)
    {
        var saved = await _owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            FileTypeChoices = Filters(kind),
            ShowOverwritePrompt = true
        }).ConfigureAwait(true);
        return saved?.TryGetLocalPath();
    }

    public Task<NewDatabaseRequest?> AskNewDatabaseAsync() => new NewDatabaseWindow().ShowDialog<NewDatabaseRequest?>(_owner);

    public Task<string?> AskPasswordAsync(string title, string message, bool confirm)
        => PromptWindow.Password(title, message, confirm).ShowDialog<string?>(_owner);

    public Task<string?> AskTextAsync(string title, string label, string initial)
        => PromptWindow.Text(title, label, initial).ShowDialog<string?>(_owner);

    /// <summary>
    /// Any non-null string from the prompt counts as confirmation, and null counts as refusal.
    /// </summary>
    public async Task<bool> ConfirmAsync(string title, string message)
        => await PromptWindow.Confirm(title, message, null).ShowDialog<string?>(_owner).ConfigureAwait(true) is not null;

    /// <summary>
    /// This works like ConfirmAsync, except that it passes the SQL text as the third argument where
    /// ConfirmAsync passes null.
    /// </summary>
    public async Task<bool> ConfirmSqlAsync(string title, string message, string sql)
        => await PromptWindow.Confirm(title, message, sql).ShowDialog<string?>(_owner).ConfigureAwait(true) is not null;

    public Task ShowMessageAsync(string title, string message, bool isError = false)
        => PromptWindow.Message(title, message, isError).ShowDialog<string?>(_owner);

    /// <summary>
    /// Each supported view model gets a new window with the view model as its DataContext. The
    /// window is shown modally, so the returned task finishes when it closes. AboutWindow also
    /// receives this service. An unknown type throws ArgumentException, carrying the type's name.
    /// </summary>
    public Task ShowWindowAsync(object viewModel)
    {
        Window window = viewModel switch
        {
            TableDesignerViewModel table          => new TableDesignerWindow { DataContext = table },
            ViewDesignerViewModel view            => new ViewDesignerWindow { DataContext = view },
            CellEditorViewModel cell              => new CellEditorWindow { DataContext = cell },
            ChartViewModel chart                  => new ChartWindow { DataContext = chart },
            IndexDesignerViewModel index          => new IndexDesignerWindow { DataContext = index },
            ServerTransferViewModel transfer      => new ServerTransferWindow { DataContext = transfer },
            DatabaseServerViewModel server        => new DatabaseServerWindow { DataContext = server },
            HistoryViewModel history              => new HistoryWindow { DataContext = history },
            SnippetsViewModel snippets            => new SnippetsWindow { DataContext = snippets },
            ReportViewModel report                => new ReportWindow { DataContext = report },
            SqlLogViewModel log                   => new SqlLogWindow { DataContext = log },
            PragmasViewModel pragmas              => new PragmasWindow { DataContext = pragmas },
            AboutViewModel about                  => new AboutWindow(this) { DataContext = about },
            UpdateViewModel update                => new UpdateWindow { DataContext = update },
            PdfPrintViewModel print               => new PdfPrintWindow { DataContext = print },
            _ => throw new ArgumentException(viewModel.GetType().Name, nameof(viewModel))
        };
        return window.ShowDialog(_owner);
    }

    /// <summary>
    /// Only PdfViewerViewModel is supported here. The window copies the owner's icon, and the
    /// method returns right after Show without waiting for the window.
    /// </summary>
    public void ShowWindow(object viewModel)
    {
        var window = viewModel switch
        {
            PdfViewerViewModel view => new PdfViewerWindow { DataContext = view, Icon = _owner.Icon },
            _ => throw new ArgumentException(viewModel.GetType().Name, nameof(viewModel))
        };
        window.Show(_owner);
    }

    public void SetTheme(string theme) => App.ApplyTheme(theme);

    public void OpenUrl(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// The shell opens the path with its default handler only if it names an existing file. A
    /// directory or a missing path is ignored. Dispose releases the returned Process object at
    /// once.
    /// </summary>
    public void OpenFile(string path)
    {
        if (File.Exists(path))
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
    }

    /// <summary>
    /// When the owner has no clipboard, the method finishes without copying anything.
    /// </summary>
    public async Task SetClipboardAsync(string text)
    {
        if (_owner.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(text).ConfigureAwait(true);
    }

    /// <summary>
    /// This is static so that callers holding only a Window can use it. It offers the database
    /// filters and sets "tallelin" as the default extension.
    /// </summary>
    internal static async Task<string?> PickNewDatabaseFileAsync(Window owner, string suggested)
    {
        var saved = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Strings.NewDatabaseTitle,
            SuggestedFileName = suggested,
            FileTypeChoices = Filters(FileKind.Database),
            DefaultExtension = "tallelin",
            ShowOverwritePrompt = true
        }).ConfigureAwait(true);
        return saved?.TryGetLocalPath();
    }

    /// <summary>
    /// Most kinds list their own pattern first and then "all" (*). For example, Sql gives [SQL
    /// *.sql, All *]. Image and Pdf offer only their own pattern. Every kind not listed falls to
    /// the last arm: CSV, JSON, Excel and SQL inserts, with no all-files choice.
    /// </summary>
    private static List<FilePickerFileType> Filters(FileKind kind)
    {
        var all = new FilePickerFileType(Strings.FilterAll) { Patterns = ["*"] };
        return kind switch
        {
            FileKind.Database => [new FilePickerFileType(Strings.FilterDatabase) { Patterns = ["*.tallelin", "*.db"] }, all],
            FileKind.Sql => [new FilePickerFileType(Strings.FilterSql) { Patterns = ["*.sql"] }, all],
            FileKind.Any => [all],
            FileKind.Image => [new FilePickerFileType(Strings.FilterImage) { Patterns = ["*.png"] }],
            FileKind.Project => [new FilePickerFileType(Strings.FilterProject) { Patterns = ["*" + Services.StudioProject.Extension] }, all],
            FileKind.Pdf => [new FilePickerFileType(Strings.FilterPdf) { Patterns = ["*.pdf"] }],
            FileKind.ImportData => [new FilePickerFileType(Strings.FilterData) { Patterns = ["*.csv", "*.json", "*.xlsx", "*.txt"] }, all],
            _ => [
                new FilePickerFileType(Strings.FilterCsv) { Patterns = ["*.csv"] },
                new FilePickerFileType(Strings.FilterJson) { Patterns = ["*.json"] },
                new FilePickerFileType(Strings.FilterExcel) { Patterns = ["*.xlsx"] },
                new FilePickerFileType(Strings.FilterSqlInserts) { Patterns = ["*.sql"] },
            ]
        };
    }
}
