/*
 * Builds the server chooser for one engine from the saved and recent connections in
 * StudioSettings. The apply callback receives the connection string of each entry the user picks,
 * and the current callback supplies the engine and the text typed. Load rebuilds Items and the
 * selection under a _loading flag, so a rebuild never reports a server change back to the owner.
 * Save and Remember strip the password before storing, then reload so the stored entry is
 * selected. Two static probes parse connection strings to decide whether a password prompt is
 * needed and to suggest a save name.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleLin.Studio.Interop;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;

namespace TalleLin.Studio.ViewModels;

/// <summary>
///     One selectable connection source: a display row (with a ★ mark for
///     saved ones), the connection string it supplies, and — for saved rows — the Name
///     the Forget action removes.
/// </summary>
public sealed record ServerConnectionChoice(string Display, string ConnectionString,
    string? SavedName)
{
    /// <summary>
    /// Only saved rows carry a name, and that is what enables the Remove command.
    /// </summary>
    public bool IsSaved => SavedName is not null;

    /// <summary>
    /// Controls that render items through ToString show the Display text, star included.
    /// </summary>
    public override string ToString() => Display;
}

/// <summary>
///     The server chooser's combo — saved connections first, then the recents —
///     with Save (name-prompted) and Forget.
/// </summary>
public sealed partial class ServerConnectionList : ObservableObject
{
    private readonly StudioSettings _settings;
    private readonly IDialogService _dialogs;
    private readonly Action<string> _apply;
    private readonly Func<(string Engine, string ConnectionString)> _current;
    /// <summary>
    /// True only while Load runs; OnSelectedChanged checks it so selection changes made by a
    /// rebuild never reach _apply.
    /// </summary>
    private bool _loading;

    public ObservableCollection<ServerConnectionChoice> Items { get; } = [];

    /// <summary><paramref name="apply"/> receives the picked connection string (the
    /// owner's "server changed" hook); <paramref name="current"/> supplies the engine
    /// and the connection string currently entered.</summary>
    public ServerConnectionList(StudioSettings settings, IDialogService dialogs,
        Action<string> apply,
        Func<(string Engine, string ConnectionString)> current)
    {
        _settings = settings;
        _dialogs = dialogs;
        _apply = apply;
        _current = current;
    }

    /// <summary>
    /// Every selection change re-evaluates Remove, which is enabled only for saved entries.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveCommand))]
    public partial ServerConnectionChoice? Selected { get; set; }

    /// <summary>
    ///     Rebuilds the list for <paramref name="engine"/>: saved first, then recents
    ///     (deduped by string). Selects the entry matching <paramref name="select"/>
    ///     (the first entry when none is given); returns the string the caller's textbox
    ///     should hold — the selection, else <paramref name="select"/>, else empty.
    /// </summary>
    public string Load(string engine, string? select = null)
    {
        _loading = true;
        try
        {
            Items.Clear();
            // Strings compare ignoring case, so a recent that differs from a saved string only in
            // letter case counts as the same server.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var saved in _settings.SavedServers)
            {
                if (saved.Engine != engine)
                {
                    continue;
                }

                Items.Add(new ServerConnectionChoice("★ " + saved.Name, saved.ConnectionString,
                    saved.Name));
                seen.Add(saved.ConnectionString);
            }

            foreach (var recent in _settings.RecentServers)
            {
                // HashSet.Add returns false for a string already present, so a recent repeating a
                // saved entry or an earlier recent is skipped.
                if (recent.Engine != engine || !seen.Add(recent.ConnectionString))
                {
                    continue;
                }

                // Recents show the raw string.
                Items.Add(new ServerConnectionChoice(recent.ConnectionString,
                    recent.ConnectionString, null));
            }

            ServerConnectionChoice? match = null;
            foreach (var item in Items)
            {
                // With no select the first item matches, which puts saved entries first; otherwise
                // the first case-insensitive string match wins.
                if (select is null || string.Equals(item.ConnectionString, select,
                        StringComparison.OrdinalIgnoreCase))
                {
                    match = item;
                    break;
                }
            }

            Selected = match;
            // Example: when select is Server=x and nothing matches, Selected becomes null and
            // Server=x is returned; with no items and no select, the result is empty.
            return match?.ConnectionString ?? select ?? string.Empty;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>Remembers <paramref name="connectionString"/> (without its password) as a
    /// recent server and shows it in the chooser.</summary>
    public void Remember(string engine, string connectionString)
    {
        // The string is trimmed before stripping, and that cleaned string is both stored and used
        // as the selection target, so the recent just added ends up selected.
        var clean = ConnectionStrings.WithoutPassword(connectionString.Trim());
        _settings.AddRecentServer(engine, clean);
        Load(engine, clean);
    }

    // ── Actions ───────────────────────────────────────────────────────────────

    [RelayCommand]
    public async Task SaveAsync()
    {
        var (engine, text) = _current();
        // Blank or whitespace text ends the action before any dialog opens.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var clean = ConnectionStrings.WithoutPassword(text.Trim());
        // Re-saving the selected entry suggests its own name.
        var name = await _dialogs.AskTextAsync(Strings.ServerSaveTitle,
            Strings.ServerSaveLabel, Selected?.SavedName ?? SuggestName(clean));
        // A null or blank answer from the dialog saves nothing.
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        // Stores the trimmed name with the engine read at the start of this action and the
        // password-free string; the reload then selects that string.
        _settings.SaveServer(name.Trim(), engine, clean);
        Load(engine, clean);
    }

    [RelayCommand(CanExecute = nameof(CanRemove))]
    public void Remove()
    {
        var savedName = Selected?.SavedName;
        if (savedName is null)
        {
            return;
        }

        var engine = _current().Engine;
        _settings.RemoveSavedServer(savedName, engine);
        // Reloading without a select picks the first remaining entry, _loading keeps that pick
        // from reaching _apply, and the returned string is dropped.
        Load(engine);
    }

    private bool CanRemove => Selected?.IsSaved == true;

    partial void OnSelectedChanged(ServerConnectionChoice? value)
    {
        if (!_loading && value is not null)
        {
            _apply(value.ConnectionString);
        }
    }

    // ── Connection-string probes ──────────────────────────────────────────────

    /// <summary>
    ///     True when a password still has to be asked for: none is given, none is
    ///     embedded in the string (Password / Pwd), and integrated security is not on.
    ///     Blank connection strings never need one.
    /// </summary>
    public static bool NeedsPassword(string connectionString, string password)
    {
        if (!string.IsNullOrEmpty(password) ||
            string.IsNullOrWhiteSpace(connectionString))
        {
            return false;
        }

        // DbConnectionStringBuilder looks keys up ignoring case, so PWD or password also count
        // below.
        var builder = new System.Data.Common.DbConnectionStringBuilder
        {
            ConnectionString = connectionString
        };
        foreach (var key in new[] { "Password", "Pwd" })
        {
            if (builder.ContainsKey(key))
            {
                return false;
            }
        }

        foreach (var key in new[] { "Integrated Security", "Trusted_Connection" })
        {
            // The value is rendered in invariant culture, trimmed and lowercased, then compared
            // with true, yes and sspi; Integrated Security=SSPI returns false, while Integrated
            // Security=False falls through to true.
            if (builder.TryGetValue(key, out var flag) &&
                System.Convert.ToString(flag,
                    System.Globalization.CultureInfo.InvariantCulture) is { } s &&
                s.Trim().ToLowerInvariant() is "true" or "yes" or "sspi")
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>A save-prompt suggestion: the host plus the database found under any
    /// engine's alias key (<see cref="ServerDatabase" />) — the whole string when
    /// neither exists.</summary>
    public static string SuggestName(string connectionString)
    {
        var builder = new System.Data.Common.DbConnectionStringBuilder
        {
            ConnectionString = connectionString
        };
        string? host = null;
        foreach (var key in new[] { "Server", "Data Source", "Host" })
        {
            // Server, Data Source and Host are tried in that order, and the first non-empty value
            // becomes the host.
            if (builder.TryGetValue(key, out var value) && value is string text && text.Length > 0)
            {
                host = text;
                break;
            }

        }

        var database = ServerDatabase.Name(connectionString);
        // Example: Host=db1 with a database name of sales gives db1 / sales; with only one of the
        // two, that one is returned; with neither, the whole string is returned.
        return host is not null && database is not null
            ? host + " / " + database
            : host ?? database ?? connectionString;
    }
}
