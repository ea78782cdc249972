/*
 * Keeps an AvaloniaEdit document in two-way sync with the query tab view model's Text and
 * publishes the caret or selection that line commands use. On top of the editor it adds find and
 * replace, SQL completion, snippet expansion and Shift+F5 key handling. Attach runs on every
 * DataContext change: it moves event subscriptions to the new view model and reuses one
 * TextDocument per view model, so text and undo history survive tab switches. The _syncing flag
 * stops the two text-change handlers from echoing each other. Every find-bar action rebuilds the
 * regex from the current toggles and rescans the whole document through TextSearch, so counts and
 * positions always match the current text.
 */
using System.Runtime.CompilerServices;
using System.Xml;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using AvaloniaEdit;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Highlighting.Xshd;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Views;

// Editor SQL com busca/troca, autocompletar e snippets; resultados, mensagens e plano abaixo.
public sealed partial class QueryTabView : UserControl
{
    /// <summary>
    /// Keys are held weakly, so a document lives only as long as its view model.
    /// </summary>
    private static readonly ConditionalWeakTable<QueryTabViewModel, TextDocument> Documents = new();
    /// <summary>
    /// Shared by every tab and filled on first use by Highlighting.
    /// </summary>
    private static IHighlightingDefinition? _highlighting;
    /// <summary>
    /// True while one side of the text sync is writing, so the change event that write raises on
    /// the other side is ignored instead of looping back.
    /// </summary>
    private bool _syncing;
    private QueryTabViewModel? _viewModel;
    /// <summary>
    /// Non-null only while a completion popup is open; the Closed handler resets it, and Esc, Tab
    /// and ShowCompletion check it.
    /// </summary>
    private CompletionWindow? _completion;

    public QueryTabView()
    {
        InitializeComponent();
        Editor.SyntaxHighlighting = Highlighting;
        Editor.Options.ConvertTabsToSpaces = true;
        Editor.Options.IndentationSize = 4;
        Editor.Options.HighlightCurrentLine = true;
        Editor.TextArea.SelectionChanged += (_, _) => UpdateSelection();
        Editor.TextArea.Caret.PositionChanged += (_, _) => UpdateSelection();
        Editor.TextArea.TextEntered += OnTextEntered;
        // Registered for the tunnelling phase so these shortcuts run before the text area's own
        // key handling, and setting Handled keeps, for example, Tab from also inserting
        // indentation after a snippet expands.
        Editor.TextArea.AddHandler(KeyDownEvent, OnEditorKeyDown, RoutingStrategies.Tunnel);
        FindBar.AddHandler(KeyDownEvent, OnFindBarKeyDown, RoutingStrategies.Tunnel);
        // Each edit to the search text or a toggle re-searches and selects the first match from
        // the selection or caret.
        FindText.TextChanged += (_, _) => UpdateFindStatus(selectMatch: true);
        MatchCase.IsCheckedChanged += (_, _) => UpdateFindStatus(selectMatch: true);
        WholeWord.IsCheckedChanged += (_, _) => UpdateFindStatus(selectMatch: true);
        UseRegex.IsCheckedChanged += (_, _) => UpdateFindStatus(selectMatch: true);
        // The same view can be given another view model when tabs switch; Attach swaps the
        // subscriptions and the document.
        DataContextChanged += (_, _) => Attach(DataContext as QueryTabViewModel);
    }

    /// <summary>
    /// Parses the embedded XSHD resource once and caches it, so a missing resource throws when the
    /// first tab view is constructed.
    /// </summary>
    private static IHighlightingDefinition Highlighting
    {
        get
        {
            if (_highlighting is not null) return _highlighting;
            using var stream = typeof(QueryTabView).Assembly.GetManifestResourceStream(
                                   "TalleLin.Studio.Editor.DravonixSql.xshd")
                               ?? throw new InvalidOperationException("DravonixSql.xshd");
            using var reader = XmlReader.Create(stream);
            return _highlighting = HighlightingLoader.Load(reader, HighlightingManager.Instance);
        }
    }

    /// <summary>
    /// Order matters: unsubscribe the old view model and its document first, close any popup bound
    /// to the old text area, then load the new document, and subscribe to its TextChanged only
    /// after the resync so that assignment is not pushed back.
    /// </summary>
    private void Attach(QueryTabViewModel? viewModel)
    {
        if (ReferenceEquals(viewModel, _viewModel)) return;
        if (_viewModel is not null)
        {
            _viewModel.NavigateRequested -= OnNavigateRequested;
            _viewModel.FindRequested -= OnFindRequested;
            _viewModel.PropertyChanged -= OnViewModelChanged;
            Editor.Document.TextChanged -= OnDocumentChanged;
        }

        _completion?.Close();
        _viewModel = viewModel;
        if (viewModel is null) return;
        viewModel.NavigateRequested += OnNavigateRequested;
        viewModel.FindRequested += OnFindRequested;
        viewModel.PropertyChanged += OnViewModelChanged;
        // The first attach creates the document from the view model's text; later attaches reuse
        // it.
        var document = Documents.GetValue(viewModel, vm => new TextDocument(vm.Text));
        // The view model's Text may have changed while no view was attached; comparing first
        // avoids rewriting the document when nothing changed.
        if (document.Text != viewModel.Text) document.Text = viewModel.Text;
        Editor.Document = document;
        document.TextChanged += OnDocumentChanged;
        // Abrir uma aba ja deve deixar o cursor digitando: foco no editor, nao no botao.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => Editor.Focus(), Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Editor to view model: copies the whole text on every change, and _syncing stops
    /// OnViewModelChanged from writing it straight back.
    /// </summary>
    private void OnDocumentChanged(object? sender, EventArgs e)
    {
        if (_viewModel is null || _syncing) return;
        _syncing = true;
        _viewModel.Text = Editor.Document.Text;
        _syncing = false;
    }

    /// <summary>
    /// View model to editor, for Text only; the equality check also skips the echo of a value this
    /// view just wrote.
    /// </summary>
    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(QueryTabViewModel.Text) || _viewModel is null || _syncing) return;
        if (Editor.Document.Text == _viewModel.Text) return;
        _syncing = true;
        // Read before Replace, because the replace can move the caret, and the caret handler would
        // then overwrite SelectionStart through UpdateSelection.
        var caret = _viewModel.SelectionStart;
        Editor.Document.Replace(0, Editor.Document.TextLength, _viewModel.Text);
        // Clamped to the new length: a caret at 120 with a new 80-character text ends at 80.
        Editor.CaretOffset = Math.Clamp(caret, 0, Editor.Document.TextLength);
        _syncing = false;
    }

    /// Publica a selecao atual; sem selecao, a posicao do cursor (alvo de comandos de linha).
    private void UpdateSelection()
    {
        if (_viewModel is null) return;
        if (Editor.SelectionLength > 0)
        {
            _viewModel.SelectionStart = Editor.SelectionStart;
            _viewModel.SelectionLength = Editor.SelectionLength;
        }
        else
        {
            _viewModel.SelectionStart = Editor.CaretOffset;
            _viewModel.SelectionLength = 0;
        }
    }

    private void OnNavigateRequested(object? sender, QueryMessage message)
    {
        var document = Editor.Document;
        // Message positions are 1-based; a line outside the document snaps to the first or last
        // line.
        var line = Math.Clamp(message.Line, 1, document.LineCount);
        var docLine = document.GetLineByNumber(line);
        // A column beyond the line's end goes to just past its last character: on a 10-character
        // line, column 40 becomes 11.
        var column = Math.Clamp(message.Column, 1, docLine.Length + 1);
        Editor.TextArea.Caret.Position = new TextViewPosition(line, column);
        Editor.ScrollTo(line, column);
        Editor.Focus();
    }

    private void OnMessageDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Reacts only to a double tap on the selected message with a view model attached.
        if (MessageList.SelectedItem is QueryMessage message) _viewModel?.NavigateToCommand.Execute(message);
    }

    // ---- Busca no editor (Ctrl+F / Ctrl+H) ------------------------------------

    /// Teclas do editor que o editor nao consome: busca, snippet e execucao por linha.
    private void OnEditorKeyDown(object? sender, KeyEventArgs e)
    {
        // With no view model attached, none of these keys are intercepted, Ctrl+F included.
        if (_viewModel is null) return;
        if (e.Key == Key.F && e.KeyModifiers == KeyModifiers.Control)
        {
            OpenFind(replace: false);
            e.Handled = true;
        }
        else if (e.Key == Key.H && e.KeyModifiers == KeyModifiers.Control)
        {
            OpenFind(replace: true);
            e.Handled = true;
        }
        else if (e.Key == Key.F3 && !string.IsNullOrEmpty(FindText.Text))
        {
            Find(backwards: e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            e.Handled = true;
        }
        else if (e.Key == Key.F5 && e.KeyModifiers == KeyModifiers.Shift)
        {
            // Shift+F5: executa so a linha do cursor.
            UpdateSelection();
            _viewModel.ExecuteCurrentLineCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && FindBar.IsVisible && _completion is null)
        {
            // Esc fecha a barra de busca; com o autocompletar aberto, o Esc e dele.
            CloseFind();
            e.Handled = true;
        }
        else if (e.Key == Key.Space && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            ShowCompletion(force: true);
            e.Handled = true;
        }
        else if (e.Key == Key.Tab && e.KeyModifiers == KeyModifiers.None && TryExpandSnippet())
        {
            // A snippet shortcut wins over the completion popup the word has opened.
            _completion?.Close();
            e.Handled = true;
        }
    }

    /// Tab apos palavra que e gatilho de alguma snippet, inclusive customizada, a expande.
    private bool TryExpandSnippet()
    {
        // For "sel" typed before the caret, the word starts three characters back, and that whole
        // range is replaced by the snippet's SQL.
        var (wordStart, word) = WordBeforeCaret();
        if (word.Length == 0) return false;
        var snippet = _viewModel?.Owner.Snippets.FindByShortcut(word);
        if (snippet is null) return false;
        Editor.Document.Replace(wordStart, word.Length, snippet.Sql);
        return true;
    }

    private void OnTextEntered(object? sender, TextInputEventArgs e)
    {
        if (e.Text is not { Length: 1 } text) return;
        // A character no name holds, or a word the list no longer matches, ends the popup, which
        // would otherwise stay open and empty and take the next keys.
        if (_completion is not null && (!(char.IsLetterOrDigit(text[0]) || text[0] == '_')
                                        || _completion.CompletionList.ListBox.ItemCount == 0))
            _completion.Close();
        // Qualquer letra ou ponto abre a sugestao.
        if (char.IsLetter(text[0]) || text[0] == '.')
            ShowCompletion(force: false);
    }

    /// Sugere tabelas, colunas e palavras-chave conforme o cursor; Ctrl+Espaco abre a qualquer hora.
    private void ShowCompletion(bool force)
    {
        // Only one popup at a time.
        if (_viewModel is null || _completion is not null) return;
        var (wordStart, word) = WordBeforeCaret();
        // Automatic popups need two word characters or a dot right before the caret: "SE" opens,
        // "S" does not, "t." opens with an empty word; force skips this check.
        if (!force && word.Length < 2 && !PreviousCharIs('.')) return;
        var items = SqlCompletion.Items(_viewModel.Owner.Schema, Editor.Document, wordStart, word);
        if (items.Count == 0) return;
        _completion = new CompletionWindow(Editor.TextArea)
        {
            StartOffset = wordStart,
            CloseWhenCaretAtBeginning = true,
        };
        foreach (var item in items) _completion.CompletionList.CompletionData.Add(item);
        // Clearing the field lets the next completion open and lets Esc and Tab see the popup as
        // closed.
        _completion.Closed += (_, _) => _completion = null;
        _completion.Show();
        // Pre-seleciona o item que casa com a palavra ja digitada.
        if (word.Length > 0) _completion.CompletionList.SelectItem(word);
    }

    private bool PreviousCharIs(char value) =>
        Editor.CaretOffset > 0 && Editor.Document.GetCharAt(Editor.CaretOffset - 1) == value;

    private (int Start, string Word) WordBeforeCaret()
    {
        var document = Editor.Document;
        var end = Editor.CaretOffset;
        var start = end;
        // Scans back over letters, digits and underscores: "FROM cu|" gives (5, "cu"); after a
        // space or a dot the word is empty and starts at the caret.
        while (start > 0 && (char.IsLetterOrDigit(document.GetCharAt(start - 1)) || document.GetCharAt(start - 1) == '_'))
            start--;
        return (start, document.GetText(start, end - start));
    }

    private SearchOptions CurrentOptions =>
        new(MatchCase.IsChecked == true, WholeWord.IsChecked == true, UseRegex.IsChecked == true);

    private void OpenFind(bool replace)
    {
        FindBar.IsVisible = true;
        // Ctrl+H shows the replace row; Ctrl+F hides it again.
        ReplaceText.IsVisible = ReplaceLabel.IsVisible = ReplaceButtons.IsVisible = replace;
        // Only a single-line selection prefills the search box; otherwise the previous search text
        // stays.
        if (Editor.SelectionLength > 0 && !Editor.SelectedText.Contains('\n'))
            FindText.Text = Editor.SelectedText;
        // No match is selected here, so opening the bar leaves the editor selection alone.
        UpdateFindStatus(selectMatch: false);
        FindText.Focus();
        FindText.SelectAll();
    }

    /// Ctrl+F/Ctrl+H vindos do menu ou da toolbar.
    private void OnFindRequested(object? sender, bool replace) => OpenFind(replace);

    private void CloseFind()
    {
        FindBar.IsVisible = false;
        Editor.Focus();
    }

    private System.Text.RegularExpressions.Regex? BuildSearch(out string? error) =>
        TextSearch.Build(FindText.Text ?? string.Empty, CurrentOptions, out error);

    /// Recalcula "x de y" a cada mudanca; com `selectMatch`, seleciona o 1o resultado a partir do cursor.
    private void UpdateFindStatus(bool selectMatch)
    {
        var regex = BuildSearch(out var error);
        if (regex is null)
        {
            // A null regex with no error clears the status; a null regex with an error shows the
            // invalid-pattern message.
            FindStatus.Text = error is null ? string.Empty : Strings.FindInvalid;
            return;
        }
        var matches = TextSearch.FindAll(Editor.Document.Text, regex);
        // Searches from the selection start, not its end, so a selected match stays selected while
        // the search text is refined.
        if (selectMatch && TextSearch.Next(matches, Editor.SelectionLength > 0
                ? Editor.SelectionStart : Editor.CaretOffset, backwards: false) is { } first)
            SelectMatch(first);
        ShowCount(matches);
    }

    private void ShowCount(List<TextMatch> matches)
    {
        if (matches.Count == 0) FindStatus.Text = Strings.FindNoMatches;
        else
        {
            // With no selection, or one that is not a match, the index is not above zero and only
            // the total is shown.
            var index = Editor.SelectionLength > 0 ? TextSearch.IndexOf(matches, Editor.SelectionStart) : 0;
            FindStatus.Text = index > 0
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.FindXOfY, index, matches.Count)
                : string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.FindCount, matches.Count);
        }
    }

    private void Find(bool backwards)
    {
        var regex = BuildSearch(out _);
        if (regex is null) return;
        var text = Editor.Document.Text;
        var matches = TextSearch.FindAll(text, regex);
        // Avanca a partir do fim da selecao (senao reacha o mesmo match).
        var from = backwards ? Editor.SelectionStart : Editor.SelectionStart + Math.Max(Editor.SelectionLength, 0);
        if (!backwards && Editor.SelectionLength == 0) from = Editor.CaretOffset;
        if (TextSearch.Next(matches, from, backwards) is { } match) SelectMatch(match);
        ShowCount(matches);
    }

    private void SelectMatch(TextMatch match)
    {
        Editor.Select(match.Start, match.Length);
        var location = Editor.Document.GetLocation(match.Start);
        // Scrolls to the match so it is visible.
        Editor.ScrollTo(location.Line, location.Column);
    }

    private void OnFindNext(object? sender, RoutedEventArgs e) => Find(backwards: false);

    private void OnFindPrevious(object? sender, RoutedEventArgs e) => Find(backwards: true);

    private void OnFindClose(object? sender, RoutedEventArgs e) => CloseFind();

    /// Troca o selecionado (ou o proximo, se nao bate) e segue; um replace por vez.
    private void OnReplaceOne(object? sender, RoutedEventArgs e)
    {
        var regex = BuildSearch(out _);
        if (regex is null) return;
        var text = Editor.Document.Text;
        var matches = TextSearch.FindAll(text, regex);
        var selected = new TextMatch(Editor.SelectionStart, Editor.SelectionLength);
        // The selection is replaced only when matches.Contains finds it among the current matches;
        // otherwise this press just moves to the next match.
        if (Editor.SelectionLength > 0 && matches.Contains(selected))
        {
            var replacement = TextSearch.Replacement(
                text, selected, regex, ReplaceText.Text ?? string.Empty, CurrentOptions);
            Editor.Document.Replace(selected.Start, selected.Length, replacement);
            // Collapsing to the end of the inserted text makes the following Find start after it,
            // so a replacement that contains the search text is not matched again at once.
            Editor.Select(selected.Start + replacement.Length, 0);
        }
        Find(backwards: false);
    }

    private void OnReplaceAll(object? sender, RoutedEventArgs e)
    {
        var regex = BuildSearch(out _);
        if (regex is null) return;
        var (result, count) = TextSearch.ReplaceAll(
            Editor.Document.Text, regex, ReplaceText.Text ?? string.Empty, CurrentOptions);
        // The document is touched only when something was replaced, and then in one change; the
        // status shows the count even when it is zero.
        if (count > 0) Editor.Document.Replace(0, Editor.Document.TextLength, result);
        FindStatus.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Strings.ReplacedCount, count);
    }

    private void OnFindBarKeyDown(object? sender, KeyEventArgs e)
    {
        // In the find bar, Esc always closes it, because no completion popup can own the key here.
        if (e.Key == Key.Escape)
        {
            CloseFind();
            e.Handled = true;
        }
        else if (e.Key is Key.Enter or Key.F3)
        {
            // Enter na caixa de troca troca um; no resto, Enter/F3 busca (Shift volta).
            if (e.Source == ReplaceText && e.Key == Key.Enter) OnReplaceOne(null, e);
            else Find(backwards: e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            e.Handled = true;
        }
        else if (e.Key == Key.H && e.KeyModifiers == KeyModifiers.Control)
        {
            // Ctrl+H inside the bar reveals the replace row without leaving the bar.
            OpenFind(replace: true);
            e.Handled = true;
        }
        else if (e.Key == Key.F && e.KeyModifiers == KeyModifiers.Control)
        {
            OpenFind(replace: false);
            e.Handled = true;
        }
    }
}
