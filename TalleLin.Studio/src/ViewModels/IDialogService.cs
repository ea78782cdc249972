/*
 * What the view models ask of the windows: file pickers, prompts, confirmations, messages, child
 * windows, the skin, the browser and the clipboard. Views/DialogService implements it
 * over the main window; tests can answer it without a screen.
 */
namespace TalleLin.Studio.ViewModels;

/// <summary>Dialogs and desktop services the view models use.</summary>
public interface IDialogService
{
    /// <summary>A file to open, or null when cancelled.</summary>
    Task<string?> OpenFileAsync(string title, FileKind kind);

    /// <summary>A file to write, or null when cancelled.</summary>
    Task<string?> SaveFileAsync(string title, FileKind kind, string suggestedName);

    /// <summary>Path and optional password of a new database, or null when cancelled.</summary>
    Task<NewDatabaseRequest?> AskNewDatabaseAsync();

    /// <summary>The typed password (empty allowed), or null when cancelled.</summary>
    Task<string?> AskPasswordAsync(string title, string message, bool confirm = false);

    /// <summary>The typed text, or null when cancelled.</summary>
    Task<string?> AskTextAsync(string title, string label, string initial);

    Task<bool> ConfirmAsync(string title, string message);

    /// <summary>Like ConfirmAsync, showing the SQL that will run.</summary>
    Task<bool> ConfirmSqlAsync(string title, string message, string sql);

    Task ShowMessageAsync(string title, string message, bool isError = false);

    /// <summary>Opens the window of a view model and waits until it closes.</summary>
    Task ShowWindowAsync(object viewModel);

    /// <summary>Opens the window of a view model without waiting.</summary>
    void ShowWindow(object viewModel);

    void SetTheme(string theme);

    void OpenUrl(string url);

    /// <summary>Hands an existing file to the system to open.</summary>
    void OpenFile(string path);

    Task SetClipboardAsync(string text);
}
