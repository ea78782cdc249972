/*
 * Holds one node of the explorer tree. The kind, text and optional detail are fixed at
 * construction, the schema object the node stands for is set through init properties, and the
 * child list and expansion flag can change. The flags and the glyph name are worked out from Kind
 * alone, so a bound view needs no other state.
 */
using System.Collections.ObjectModel;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;

namespace TalleLin.Studio.ViewModels;

/// <summary>A node of the database explorer tree — a database, a folder, an object or a column.</summary>
public sealed class ExplorerNode
{
    /// <summary>
    /// Only kind and text are required. Table and detail default to null, and the view, trigger,
    /// index and alias links stay unset unless an object initializer gives them.
    /// </summary>
    public ExplorerNode(ExplorerNodeKind kind, string text, SchemaTable? table = null, string? detail = null)
    {
        Kind = kind;
        Text = text;
        Table = table;
        Detail = detail;
    }

    public ExplorerNodeKind Kind { get; }
    public string Text { get; }
    public string? Detail { get; }
    public SchemaTable? Table { get; }
    public string? Alias { get; init; }
    public SchemaView? View { get; init; }
    public SchemaTrigger? Trigger { get; init; }
    public SchemaIndex? Index { get; init; }

    /// <summary>For <see cref="ExplorerNodeKind.Folder"/>: which object kind its children are
    /// (tables, views, indexes, or triggers).</summary>
    public string? FolderOf { get; init; }

    public bool IsExpanded { get; set; }

    public bool IsUserTable => Kind == ExplorerNodeKind.Table;
    /// <summary>
    /// Unlike IsUserTable, this also matches system tables, so code that works on either kind can
    /// test one flag.
    /// </summary>
    public bool IsAnyTable => Kind is ExplorerNodeKind.Table or ExplorerNodeKind.SystemTable;

    public bool IsView => Kind == ExplorerNodeKind.View;
    public bool IsTrigger => Kind == ExplorerNodeKind.Trigger;

    public bool IsIndex => Kind == ExplorerNodeKind.Index;

    // main is always attached and cannot be detached; only database nodes can be.
    public bool IsAttachedDatabase => Kind == ExplorerNodeKind.Database && Alias is not null and not "main";

    /// <summary>The name of the <see cref="FluentIcon"/> shown beside this node.</summary>
    public string Glyph => Kind switch
    {
        ExplorerNodeKind.Database => nameof(FluentIcon.Database),
        ExplorerNodeKind.Folder => nameof(FluentIcon.Folder),
        ExplorerNodeKind.Table => nameof(FluentIcon.Table),
        ExplorerNodeKind.SystemTable => nameof(FluentIcon.SystemTable),
        ExplorerNodeKind.Column => nameof(FluentIcon.Column),
        ExplorerNodeKind.Index => nameof(FluentIcon.Index),
        ExplorerNodeKind.View => nameof(FluentIcon.View),
        ExplorerNodeKind.Trigger => nameof(FluentIcon.Trigger),
        _ => nameof(FluentIcon.ForeignKey),
    };

    /// <summary>
    /// Two spaces separate text from detail. Text "id" with detail "INTEGER" displays as "id
    /// INTEGER", and with no detail the text shows alone.
    /// </summary>
    public string Display => Detail is null ? Text : $"{Text}  {Detail}";

    /// <summary>
    /// Starts empty and is filled by callers. Being observable, its additions and removals appear
    /// in a bound tree.
    /// </summary>
    public ObservableCollection<ExplorerNode> Children { get; } = [];
}
