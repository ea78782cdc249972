/*
 * Stands in for the Studio's dialog service so view models run without windows. Every prompt
 * method takes the next scripted answer from one shared queue, casts it to the prompt's result
 * type and returns a completed task, so answers must be queued in the order the view model asks,
 * whatever the prompt. Messages, confirmed SQL, shown windows, opened files and clipboard text are
 * recorded for asserts.
 */
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Tests;

/// <summary>Answers the view model's prompts in the order they are asked and records what it was shown.</summary>
public sealed class FakeDialogs : IDialogService
{
    /// <summary>
    /// Holds null too, which the string prompts return as a cancel.
    /// </summary>
    readonly Queue<object?> _answers = new();

    public List<string> Messages { get; } = [];
    public List<string> Sql { get; } = [];
    public List<object> Windows { get; } = [];
    public List<string> Opened { get; } = [];
    public string? Clipboard { get; private set; }

    /// <summary>Queues answers: a path or text (null cancels), a NewDatabaseRequest, or a bool for a confirmation.</summary>
    public FakeDialogs Answer(params object?[] answers)
    {
        foreach (var answer in answers)
            _answers.Enqueue(answer);
        return this;
    }

    // A prompt nobody scripted fails the test here.
    Task<T> Next<T>() => Task.FromResult((T)_answers.Dequeue()!);

    /// <summary>
    /// An answer of the wrong type fails the cast. For example, a string queued where ConfirmAsync
    /// expects a bool, or null for a bool prompt, throws instead of answering.
    /// </summary>
    public Task<string?> OpenFileAsync(string title, FileKind kind) => Next<string?>();
    public Task<string?> SaveFileAsync(string title, FileKind kind, string suggestedName) => Next<string?>();
    public Task<NewDatabaseRequest?> AskNewDatabaseAsync() => Next<NewDatabaseRequest?>();
    public Task<string?> AskPasswordAsync(string title, string message, bool confirm = false) => Next<string?>();
    public Task<string?> AskTextAsync(string title, string label, string initial) => Next<string?>();
    public Task<bool> ConfirmAsync(string title, string message) => Next<bool>();

    public Task<bool> ConfirmSqlAsync(string title, string message, string sql)
    {
        // The SQL is recorded before the answer is taken, so it is kept whether the test confirms
        // or declines.
        Sql.Add(sql);
        return Next<bool>();
    }

    public Task ShowMessageAsync(string title, string message, bool isError = false)
    {
        // Error and plain messages both land here; tests assert it is empty to show nothing was
        // reported.
        Messages.Add(message);
        return Task.CompletedTask;
    }

    public Task ShowWindowAsync(object viewModel)
    {
        // Both window methods record the view model instead of opening anything; the async one
        // completes at once.
        Windows.Add(viewModel);
        return Task.CompletedTask;
    }

    public void ShowWindow(object viewModel) => Windows.Add(viewModel);
    public void SetTheme(string theme) { }
    public void OpenUrl(string url) { }
    public void OpenFile(string path) => Opened.Add(path);

    public Task SetClipboardAsync(string text)
    {
        Clipboard = text;
        return Task.CompletedTask;
    }
}
