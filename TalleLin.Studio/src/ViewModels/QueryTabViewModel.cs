/*
 * A query tab's state and commands: it holds the SQL text with its unsaved marker, picks what to
 * run (the selection, the whole text or the statement under the cursor), and fills Results,
 * Messages and Plan. RunAsync clears the outputs, hands per-result and per-row callbacks to
 * QueryRunner.RunAsync with Ui.Post, and ends in Finish, which resets IsRunning, history and
 * status. EditTable is a one-shot switch read by the next run: it makes only the first result
 * editable through a RowEditSession, and that session is what the save, discard, cell editor and
 * follow-foreign-key commands use. Saving edits or discarding them re-runs the query through
 * ReloadAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleLin.Data;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;
using TalleLin.Tools;

namespace TalleLin.Studio.ViewModels;

/// <summary>
/// okno kodu SQL: zapisywany plik, aktywna baza, wynik wykonania i
/// czas zapytania wyświetlany bezpośrednio w zakładce.
/// </summary>
public sealed partial class QueryTabViewModel : ObservableObject
{
	/// <summary>
	/// wskaźniki kart wyjścia — kolejność zgodna z zakładkami w oknie
	/// </summary>
	public const int ResultsOutput = 0,
		MessagesOutput = 1,
		PlanOutput = 2;

	private readonly MainWindowViewModel _owner;
	/// <summary>
	/// Exists only while a run is active; Finish disposes it and sets it to null, so Cancel does
	/// nothing outside a run.
	/// </summary>
	private CancellationTokenSource? _cancellation;

	public QueryTabViewModel(
		MainWindowViewModel owner,
		string title,
		string text = "",
		string? filePath = null)
	{
		_owner = owner;
		Title = title;
		FilePath = filePath;
		Text = text;
		// Must come after the Text assignment, because setting Text goes through OnTextChanged and
		// marks the tab dirty.
		IsDirty = false;
	}

	/// <summary>
	/// wyniki wszystkich instrukcji, w kolejności wykonania
	/// </summary>
	public ObservableCollection<ResultViewModel> Results { get; } = [];

	/// <summary>
	/// komunikaty, ostrzeżenia oraz błędy wykonania
	/// </summary>
	public ObservableCollection<QueryMessage> Messages { get; } = [];

	/// <summary>
	/// żądanie przejścia do pozycji błędu: numer linii kodu i kolumny
	/// </summary>
	public event EventHandler<QueryMessage>? NavigateRequested;

	[ObservableProperty]
	public partial string Text { get; set; }

	/// <summary>
	/// zaznaczenie wykonywane przez F5 — ustawia je edytor
	/// </summary>
	public int SelectionStart { get; set; }

	/// <summary>
	/// długość zaznaczenia w znakach edytowanego kodu
	/// </summary>
	public int SelectionLength { get; set; }

	[ObservableProperty, NotifyPropertyChangedFor(nameof(Header))]
	public partial string Title { get; set; }

	[ObservableProperty]
	public partial string? FilePath { get; set; }

	[ObservableProperty, NotifyPropertyChangedFor(nameof(Header))]
	public partial bool IsDirty { get; set; }

	/// <summary>
	/// Toggling this re-evaluates CanExecute of the listed commands, which are all guarded by
	/// CanRun or by IsRunning itself.
	/// </summary>
	[ObservableProperty, NotifyCanExecuteChangedFor(
		nameof(ExecuteCommand),
		nameof(ExecuteCurrentLineCommand),
		nameof(ExplainCommand),
		nameof(CancelCommand),
		nameof(SaveChangesCommand),
		nameof(DiscardChangesCommand))]
	public partial bool IsRunning { get; set; }

	/// <summary>
	/// Holds one of ResultsOutput, MessagesOutput or PlanOutput.
	/// </summary>
	[ObservableProperty]
	public partial int SelectedOutputIndex { get; set; }

	/// <summary>
	/// wynik zaznaczony na liście wyników zakładki
	/// </summary>
	[ObservableProperty]
	public partial ResultViewModel? SelectedResult { get; set; }

	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasPlan))]
	public partial ObservableCollection<PlanNode>? Plan { get; set; }

	/// <summary>
	/// False both when no plan exists and when the plan has no nodes.
	/// </summary>
	public bool HasPlan => Plan is { Count: > 0 };

	/// <summary>
	/// tytuł zakładki ze znacznikiem niezapisanych zmian
	/// </summary>
	public string Header => (IsDirty ? "● " : string.Empty) + Title;

	/// <summary>
	/// tabela źródłowa — włącza edycję wyników następnego wykonania
	/// </summary>
	public SchemaTable? EditTable { get; set; }

	/// <summary>
	/// główne okno, do którego należy zakładka
	/// </summary>
	public MainWindowViewModel Owner => _owner;

	/// <summary>
	/// Zaznaczenie albo cały tekst do wykonania wraz z numerem linii,
	/// od której się zaczyna.
	/// </summary>
	public (string Sql, int Offset) SqlToRun()
	{
		// Falls back to the whole text with offset 0 when nothing is selected or the selection
		// runs past the text.
		string full = Text;

		if (SelectionLength > 0
			&& SelectionStart >= 0
			&& SelectionStart + SelectionLength <= full.Length)
		{
			// The offset is the zero-based line of the selection start, counted from the newlines
			// before it: in "a\nb\nSELECT 1" with the selection starting at index 4, two newlines
			// precede it, giving 2.
			int line = 0;

			for (int i = 0; i < SelectionStart; i++)
			{
				if (full[i] == '\n') line++;
			}

			return (full.Substring(SelectionStart, SelectionLength), line);
		}

		return (full, 0);
	}

	/// <summary>
	/// Wstawia gotową komendę pod kursorem w edytorze.
	/// </summary>
	public void Insert(string snippet)
	{
		// A stale cursor past the end is clamped: with 10 characters and SelectionStart 15, the
		// snippet goes at 10.
		int at = Math.Clamp(SelectionStart, 0, Text.Length);
		// Assigning Text raises OnTextChanged, so inserting marks the tab dirty.
		Text = Text.Insert(at, snippet);
		// Moves the cursor just past the inserted snippet and clears any selection.
		SelectionStart = at + snippet.Length;
		SelectionLength = 0;
	}

	[RelayCommand(CanExecute = nameof(CanRun))]
	public Task ExecuteAsync()
	{
		(string sql, int offset) = SqlToRun();
		return RunAsync(sql, offset);
	}

	/// <summary>
	/// wykonuje zaznaczenie — albo, bez zaznaczenia, instrukcję pod kursorem
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanRun))]
	public Task ExecuteCurrentLineAsync()
	{
		// A selection takes priority and runs exactly as F5 does.
		if (SelectionLength > 0) return ExecuteAsync();

		(int at, int length) = StatementLocator.AtLine(Text, SelectionStart);

		// A zero length means StatementLocator found no statement at the cursor, so nothing runs.
		if (length == 0) return Task.CompletedTask;

		// The statement's starting line becomes the offset, so error lines match the full editor
		// text.
		return RunAsync(Text.Substring(at, length), StatementLocator.LineOf(Text, at));
	}

	/// <summary>
	/// przekazany [sql] wykonuje się — gdy [lineOffset] > 0, numery wierszy
	/// w komunikatach błędów są przesunięte o tę wartość
	/// </summary>
	private async Task RunAsync(string sql, int lineOffset)
	{
		StudioDatabase? db = _owner.Database;

		// Returns before touching any state, so earlier results stay shown and IsRunning stays
		// false.
		if (db is null || string.IsNullOrWhiteSpace(sql))
			return;

		Results.Clear();
		Messages.Clear();
		Plan = null;
		SelectedResult = null;
		_cancellation = new CancellationTokenSource();
		IsRunning = true;
		_owner.Status = Strings.StatusRunning;

		SchemaTable? editTable = EditTable;
		// Consumed here so that only this run gets editable results; later runs are read-only
		// unless EditTable is set again.
		EditTable = null;

		// tabela do zapisania wyświetlanej struktury jako perzystentnego
		// widoku — instrukcja SELECT rozpoznana automatycznie albo ręcznie
		// przypisana aktualna tabela
		string? sourceSql = editTable is not null
			? "SELECT rowid, * FROM " + editTable.QualifiedName
			: StatementLocator.IsSingleQuery(sql, out string sourceQuery)
				? sourceQuery
				: null;

		// Logged before running, so failed and cancelled statements are logged too.
		SqlLog.Shared.Add(SqlLogSource.User, db.DisplayName, sql);

		QueryOutcome outcome = await QueryRunner.RunAsync(
			db.Connection,
			sql,
			lineOffset,
			result =>
			{
				// tylko pierwsza instrukcja SELECT — zmiany reszty odwoływałyby
				// się do tabeli zawierającej również ROWID jako kolumny
				bool editable = editTable is not null && Results.Count == 0;

				// Results.Count is still the count before this result is added, so numbering
				// starts at 1 and the first result is the one that gets the session, the source
				// SQL and the source table.
				ResultViewModel vm = new(
					result,
					Results.Count + 1,
					editable ? new RowEditSession(editTable!, result) : null)
				{
					SaveCommand = editable ? SaveChangesCommand : null,
					DiscardCommand = editable ? DiscardChangesCommand : null,
					SourceSql = Results.Count == 0 ? sourceSql : null,
					ViewFirstColumn = editTable is not null ? 1 : 0,
					SaveAsViewCommand = SaveAsViewCommand,
					CellEditorCommand = OpenCellEditorCommand,
					ChartCommand = OpenChartCommand,
					SourceTable = Results.Count == 0 ? editTable : null,
					FollowLinkCommand = FollowForeignKeyCommand,
					Exporter = _owner.ExportResultAsync
				};

				// Added before the next rows arrive, since the row callback appends to result.Rows
				// of this same result.
				Results.Add(vm);

				// Selects the first result only; later results leave the user's choice alone.
				if (SelectedResult is null)
					SelectedResult = vm;
			},
			(result, rows) => result.Rows.AddRange(rows),
			Ui.Post,
			_owner.Settings.MaxGridRows,
			_cancellation.Token);

		// zakończenie trafia do GUI przez Ui.Post — po wynikach, które
		// zostały tam przekazane wcześniej.
		// RunAsync completes only after Finish has run, so callers awaiting it, such as
		// ReloadAsync, see the final Messages and IsRunning.
		TaskCompletionSource finished = new();

		Ui.Post(() =>
		{
			Finish(outcome, sql);
			finished.SetResult();
		});

		await finished.Task;
	}

	[RelayCommand]
	public Task OpenCellEditorAsync(CellRef? cell)
	{
		// Ignores cells outside the current rows and columns.
		if (cell is null
			|| cell.Row < 0
			|| cell.Row >= cell.Result.Result.Rows.Count
			|| cell.Column < 0
			|| cell.Column >= cell.Result.Result.Columns.Count)
		{
			return Task.CompletedTask;
		}

		ResultViewModel result = cell.Result;
		RowEditSession? session = result.EditSession;

		// The setter is given only for an editable column of a row not marked deleted; otherwise
		// null is passed to the editor in its place.
		Func<object?, string?>? apply = session is not null
			&& session.CanEdit(cell.Column)
			&& !session.IsDeleted(cell.Row)
			? value => session.SetValue(cell.Row, cell.Column, value)
			: null;

		// Falls back to an empty type name when the result has fewer type entries than columns.
		string type = cell.Column < result.Result.Types.Count
			? result.Result.Types[cell.Column]
			: string.Empty;

		CellEditorViewModel editor = new(
			_owner.Dialogs,
			result.Result.Columns[cell.Column],
			type,
			result.Result.Rows[cell.Row][cell.Column],
			apply);

		return _owner.Dialogs.ShowWindowAsync(editor);
	}

	/// <summary>
	/// otwiera nową zakładkę z wierszami wskazanymi przez klucz obcy
	/// kliknięty w komórce
	/// </summary>
	[RelayCommand]
	public Task FollowForeignKeyAsync(CellRef? cell)
	{
		if (cell is null
			|| cell.Row < 0
			|| cell.Row >= cell.Result.Result.Rows.Count)
			return Task.CompletedTask;

		// Only results that carry a source table, meaning the first result of an edit run, can
		// follow links.
		SchemaTable? source = cell.Result.SourceTable;

		if (source is null) return Task.CompletedTask;

		SchemaForeignKey? fk = cell.Result.ForeignKeyAt(cell.Column);

		if (fk is null) return Task.CompletedTask;

		SchemaTable? parent = FindTable(source.Schema, fk.Table);

		if (parent is null)
		{
			_owner.Status = string.Format(
				System.Globalization.CultureInfo.CurrentCulture,
				Strings.FollowLinkNoTable,
				fk.Table);

			return Task.CompletedTask;
		}

		string? sql = FollowSql(cell.Result.Result, cell.Row, fk, parent);

		if (sql is null)
		{
			_owner.Status = Strings.FollowLinkNull;
			return Task.CompletedTask;
		}

		QueryTabViewModel tab = _owner.NewQuery(sql, parent.Name);
		// Clears the unsaved marker that filling the new tab with generated SQL may have set.
		tab.IsDirty = false;
		// System tables open read-only; other tables open with editable results.
		tab.EditTable = parent.IsSystem ? null : parent;

		return tab.ExecuteAsync();
	}

	/// <summary>
	/// kwerenda odwzorowująca wiersz tabeli źródłowej do wiersza wskazanego
	/// przez klucz obcy — wartości odczytane z aktualnego wyniku, kolumny
	/// przedstawione zgodnie z kolejnością definicji klucza; gdy klucz nie
	/// nazywa kolumn, za nie służy parowanie po kolejnej pozycji klucza
	/// głównego tabeli nadrzędnej
	/// </summary>
	public static string? FollowSql(
		ResultSet result,
		int row,
		SchemaForeignKey fk,
		SchemaTable parent)
	{
		// Copies the target columns so the fallback below can replace them.
		var targets = new List<string>(fk.To.Count);

		foreach (string column in fk.To)
		{
			targets.Add(column);
		}

		// Also true for a key with no target columns, because TrueForAll holds on an empty list.
		if (targets.TrueForAll(string.IsNullOrEmpty))
		{
			targets.Clear();

			// Parent primary key columns, ordered by their position in the key.
			List<string> keys = parent.Columns
				.Where(c => c.IsPrimaryKey)
				.OrderBy(c => c.PrimaryKeyOrder)
				.Select(c => c.Name)
				.ToList();

			// gdy klucz główny nie pasuje do kolumn klucza obcego, pozostaje ROWID
			targets.AddRange(keys.Count == fk.From.Count ? keys : ["rowid"]);
		}

		var conditions = new List<string>(fk.From.Count);

		// Pairs source and target columns by position and stops at the shorter list, so the rowid
		// fallback uses only the first source column.
		for (int k = 0; k < fk.From.Count && k < targets.Count; k++)
		{
			string column = fk.From[k];
			string target = targets[k];

			int index = -1;

			for (int c = 0; c < result.Columns.Count; c++)
			{
				// Finds the first result column with the key column's name, ignoring case.
				if (result.Columns[c].Equals(
						column, StringComparison.OrdinalIgnoreCase))
				{
					index = c;
					break;
				}
			}

			// A key column missing from the result means the row cannot be matched.
			if (index < 0) return null;

			object? value = result.Rows[row][index];

			// A null key value points to no parent row.
			if (value is null) return null;

			conditions.Add($"{ValueText.Identifier(target)} = "
				+ ValueText.Literal(value));
		}

		// For a key author_id with no target and a parent key id, a row holding 7 yields a query
		// on the parent table with id matched to the literal 7 and a trailing semicolon.
		return $"SELECT rowid, * FROM {parent.QualifiedName} WHERE "
			+ string.Join(" AND ", conditions) + ";";
	}

	private SchemaTable? FindTable(string schema, string name)
	{
		// Uses the cached schema when present, otherwise loads it from the open database.
		DatabaseSchema? sch = _owner.Schema ?? _owner.Database?.LoadSchema();

		foreach (SchemaTable table in sch?.AllTables
			?? Array.Empty<SchemaTable>())
		{
			if (table.Schema.Equals(schema, StringComparison.OrdinalIgnoreCase)
				&& table.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
				return table;
		}

		return null;
	}

	[RelayCommand]
	public Task OpenChartAsync(ResultViewModel? result)
	{
		// A result without columns has nothing to chart.
		if (result is null || result.Result.Columns.Count == 0)
			return Task.CompletedTask;

		ChartViewModel chart = new(_owner.Dialogs, result);

		return _owner.Dialogs.ShowWindowAsync(chart);
	}

	/// <summary>
	/// zapisuje wyświetlaną strukturę jako perzystentny widok bazy
	/// </summary>
	[RelayCommand]
	public async Task SaveAsViewAsync(ResultViewModel? result)
	{
		string? sql = result?.SourceSql;

		StudioDatabase? db = _owner.Database;

		// Only results that recorded source SQL can be saved; RunAsync sets it on the first result
		// alone.
		if (sql is null || db is null) return;

		DatabaseSchema schema = _owner.Schema ?? db.LoadSchema();

		StringBuilder suggestedName = new("v_");

		// Builds the suggested name from the title without its extension, lowercased, with every
		// non-alphanumeric character turned into '_': "Query 1.sql" gives "v_query_1".
		foreach (char c in Path.GetFileNameWithoutExtension(Title))
			suggestedName.Append(char.IsLetterOrDigit(c)
				? char.ToLowerInvariant(c) : '_');

		string name = suggestedName.ToString();

		string? viewSql = null;

		// Asks again after each rejected name; cancelling the dialog leaves the method with
		// nothing executed.
		while (viewSql is null)
		{
			string? chosen = await _owner.Dialogs.AskTextAsync(
				Strings.SaveAsViewTitle, Strings.SaveAsViewLabel, name);

			if (chosen is null) return;

			name = chosen.Trim();

			// The name is checked against the "main" schema.
			string? issue = TableRename.ValidateName(schema, "main", null, name);

			if (issue is null)
				viewSql = result!.View.ViewSql(
					name,
					sql,
					result.Result.Columns,
					result.Result.Types,
					result.ViewFirstColumn);
			else
				await _owner.Dialogs.ShowMessageAsync(
					Strings.SaveAsViewTitle, issue, true);
		}

		// Nothing is executed until the user confirms the generated SQL.
		bool confirmed = await _owner.Dialogs.ConfirmSqlAsync(
			Strings.SaveAsViewTitle,
			string.Format(
				System.Globalization.CultureInfo.CurrentCulture,
				Strings.SaveAsViewMessage,
				name),
			viewSql);

		if (!confirmed) return;

		try
		{
			db.Execute(viewSql);
			// Refreshes the explorer so the new view appears there.
			_owner.RefreshExplorer();
			_owner.Status = string.Format(
				System.Globalization.CultureInfo.CurrentCulture,
				Strings.SaveAsViewDone,
				name);
		}
		catch (TalleLinException ex)
		{
			await _owner.Dialogs.ShowMessageAsync(
				Strings.SaveAsViewTitle, ex.Message, true);
		}
	}

	/// <summary>
	/// żądanie otwarcia panelu wyszukiwania (false) lub zamiany (true) edytora
	/// </summary>
	public event EventHandler<bool>? FindRequested;

	[RelayCommand]
	public void Find() => FindRequested?.Invoke(this, false);

	[RelayCommand]
	public void Replace() => FindRequested?.Invoke(this, true);

	[RelayCommand(CanExecute = nameof(IsRunning))]
	public void Cancel()
	{
		_cancellation?.Cancel();
	}

	[RelayCommand(CanExecute = nameof(CanRun))]
	public void Explain()
	{
		StudioDatabase? db = _owner.Database;

		(string sql, int offset) = SqlToRun();

		if (db is null || string.IsNullOrWhiteSpace(sql))
			return;

		Messages.Clear();

		try
		{
			// Runs synchronously and does not set IsRunning.
			Plan = new ObservableCollection<PlanNode>(db.Explain(sql));
			SelectedOutputIndex = PlanOutput;
		}
		catch (SqlException ex)
		{
			Plan = null;

			Messages.Add(new QueryMessage(
				QueryMessageKind.Error,
				ex.Message,
				ex.Line > 0 ? ex.Line + offset : 0,
				ex.Column));

			SelectedOutputIndex = MessagesOutput;
		}
		catch (TalleLinException ex)
		{
			Plan = null;

			Messages.Add(new QueryMessage(
				QueryMessageKind.Error,
				ex.Message,
				0,
				0));

			SelectedOutputIndex = MessagesOutput;
		}
	}

	[RelayCommand(CanExecute = nameof(CanRun))]
	public async Task SaveChangesAsync()
	{
		StudioDatabase? db = _owner.Database;
		RowEditSession? session = FirstEditSession();

		if (db is null || session is null || !session.HasChanges)
		{
			await _owner.Dialogs.ShowMessageAsync(
				Strings.AppTitle,
				Strings.EditNoChanges,
				false);

			return;
		}

		// Statements are joined with ";\n" and closed with ";": "UPDATE …" and "DELETE …" give
		// "UPDATE …;\nDELETE …;".
		string sql = string.Join(";\n", session.GenerateSql()) + ";";

		bool confirmed = await _owner.Dialogs.ConfirmSqlAsync(
			Strings.EditConfirmTitle,
			Strings.EditConfirmMessage,
			sql);

		if (!confirmed) return;

		try
		{
			session.Apply(db.Connection, db.DisplayName);
			// Stored in history as a successful run with 0 ms.
			_owner.History?.Add(sql, false, 0);
		}
		catch (TalleLinException ex)
		{
			await _owner.Dialogs.ShowMessageAsync(
				Strings.ErrorTitle,
				ex.Message,
				true);

			return;
		}

		// Reloads before adding the notice, because the re-run clears Messages.
		await ReloadAsync(session.Table);

		Messages.Insert(0, new QueryMessage(
			QueryMessageKind.Info,
			Strings.EditSaved,
			0,
			0));
	}

	[RelayCommand(CanExecute = nameof(CanRun))]
	public async Task DiscardChangesAsync()
	{
		RowEditSession? session = FirstEditSession();

		// Discarding re-runs the query with the same table, which rebuilds the results and drops
		// the unsaved edits.
		if (session is not null)
			await ReloadAsync(session.Table);
	}

	/// <summary>
	/// kwerenda przetwarzana ponownie bez wpływu na znacznik zmian zakładki
	/// </summary>
	private Task ReloadAsync(SchemaTable table)
	{
		// Keeps the unsaved marker as it was across the re-run.
		bool dirty = IsDirty;

		EditTable = table;

		// Re-runs whatever SqlToRun picks now, which is the current selection or the full text.
		Task task = ExecuteAsync();

		IsDirty = dirty;

		return task;
	}

	/// <summary>
	/// Ustawia kursor na błędzie wskazanym w komunikacie.
	/// </summary>
	[RelayCommand]
	public void NavigateTo(QueryMessage message)
	{
		if (message is { HasPosition: true })
			NavigateRequested?.Invoke(this, message);
	}

	/// <summary>pierwsza sesja edycji wśród wyników zakładki</summary>
	public RowEditSession? FirstEditSession()
	{
		// Returns the first result that has a session; RunAsync gives one only to the first
		// result.
		foreach (ResultViewModel result in Results)
		{
			if (result.EditSession is not null)
				return result.EditSession;
		}

		return null;
	}

	private bool CanRun() => !IsRunning;

	partial void OnTextChanged(string value)
	{
		IsDirty = true;
	}

	private void Finish(QueryOutcome outcome, string sql)
	{
		foreach (QueryMessage message in outcome.Messages)
			Messages.Add(message);

		IsRunning = false;
		_cancellation?.Dispose();
		_cancellation = null;

		// Opens the Messages tab when the run failed or produced no result sets.
		SelectedOutputIndex = outcome.Failed || Results.Count == 0
			? MessagesOutput
			: ResultsOutput;

		_owner.History?.Add(
			sql,
			outcome.Failed,
			outcome.Elapsed.TotalMilliseconds);

		// The elapsed time is shown with up to three decimals in the current culture: 12.34567 ms
		// becomes "12.346".
		_owner.Status = string.Format(
			System.Globalization.CultureInfo.CurrentCulture,
			outcome.Failed ? Strings.StatusFailed : Strings.StatusDone,
			outcome.RowCount,
			outcome.Elapsed.TotalMilliseconds.ToString(
				"0.###", System.Globalization.CultureInfo.CurrentCulture));

		// polecenie zmieniające strukturę bazy odświeża eksplorator
		if (ChangesSchema(sql))
			_owner.RefreshExplorer();
	}

	/// <summary>
	/// wykonanie polecenia zmieniającego strukturę bazy lub załączenie
	/// schematu — <c>true</c> gdy eksplorator bazy powinien się odświeżyć
	/// </summary>
	internal static bool ChangesSchema(string sql) =>
		new[] { "CREATE", "ALTER", "DROP", "ATTACH", "DETACH", "ANALYZE", "RENAME" }
			.Any(keyword => sql.Contains(
				keyword, StringComparison.OrdinalIgnoreCase));
}
