/*
 * Holds the visual query designer's model as observable objects the canvas binds to. A DesignTable
 * is one placed source with its position and Columns, and each DesignColumn points back to its
 * table and builds its Reference from the table's Alias and its own name through ViewDesign.Name.
 * A DesignJoin links two columns and derives its condition, badge and description from them and
 * its join type. A DesignOutput wraps one column as a grid row whose expression adds any
 * aggregate. Properties generated from ObservableProperty raise change notifications, so the view
 * follows changes to position, selection, join type and row settings.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using TalleLin.Studio.Resources;

namespace TalleLin.Studio.Services;

/// <summary>One source (table or view) that can be placed on the builder canvas.</summary>
public sealed record DesignSource(string Name, bool IsView);

/// <summary>
/// A box representing one source on the canvas together with its columns.
/// </summary>
public sealed partial class DesignTable : ObservableObject
{
    /// <summary>
    /// X and Y hold the box position on the canvas, and the generated properties notify so a bound
    /// box moves when they change.
    /// </summary>
    [ObservableProperty]
    private double _x;

    [ObservableProperty]
    private double _y;

    public DesignTable(string source, string qualifiedName, string alias, bool isView)
    {
        Source = source;
        QualifiedName = qualifiedName;
        Alias = alias;
        IsView = isView;
    }


    /// <summary>The bare name shown in the heading.</summary>
    public string Source { get; }

    /// <summary>The qualified name of the source.</summary>
    public string QualifiedName { get; }

    /// <summary>The name every column reference uses.</summary>
    public string Alias { get; }

    public bool IsView { get; }

    /// <summary>What the title bar reads; the alias is shown only when it adds information.</summary>
    public string Title => Alias.Equals(Source, System.StringComparison.OrdinalIgnoreCase)
        ? Source
        : Source + " (" + Alias + ")";

    public ObservableCollection<DesignColumn> Columns { get; } = new();
}

/// <summary>One column of a box, with whether it is selected.</summary>
public sealed partial class DesignColumn : ObservableObject
{
    public DesignColumn(DesignTable table, string name, string type, bool isKey)
    {
        Table = table;
        Name = name;
        Type = type;
        IsKey = isKey;
    }

    public DesignTable Table { get; }

    public string Name { get; }

    public string Type { get; }

    public bool IsKey { get; }

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>The name with its source, quoted exactly as the statement writes it.</summary>
    public string Reference => ViewDesign.Name(Table.Alias) + "." + ViewDesign.Name(Name);
}

/// <summary>How a join keeps unmatched rows: none, those of the left table, or those of the right.</summary>
public enum DesignJoinType { Inner, Left, Right }

/// <summary>
/// A line on the canvas joining two columns. The condition it contributes to
/// the statement is built from those columns.
/// </summary>
public sealed partial class DesignJoin : ObservableObject
{
    public DesignJoin(DesignColumn left, DesignColumn right, DesignJoinType type)
    {
        Left = left;
        Right = right;
        Type = type;
    }

    public DesignColumn Left { get; }

    public DesignColumn Right { get; }

    /// <summary>
    /// Changing Type also announces Badge and Description, which are computed from it and store
    /// nothing of their own.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Badge), nameof(Description))]
    private DesignJoinType _type;

    public string Badge => Type switch
    {
        DesignJoinType.Left => "LEFT",
        DesignJoinType.Right => "RIGHT",
        _ => "INNER"
    };

    /// <summary>
    /// A Left join names the left column's table and a Right join names the right column's, both
    /// through the table Title; Inner uses the matching-rows text.
    /// </summary>
    public string Description => Type switch
    {
        DesignJoinType.Left => string.Format(CultureInfo.CurrentCulture, Strings.JoinAllFrom, Left.Table.Title),
        DesignJoinType.Right => string.Format(CultureInfo.CurrentCulture, Strings.JoinAllFrom, Right.Table.Title),
        _ => Strings.JoinMatching
    };

    /// <summary>The condition this join contributes to the statement.</summary>
    public string Condition => Left.Reference + " = " + Right.Reference;

    /// <summary>Cycles Inner → Left → Right.</summary>
    public void Cycle() => Type = Type switch
    {
        DesignJoinType.Inner => DesignJoinType.Left,
        DesignJoinType.Left => DesignJoinType.Right,
        _ => DesignJoinType.Inner
    };
}

/// <summary>
/// One row of the output grid: a chosen column, its alias and the sorting,
/// filter and aggregate attached to it.
/// </summary>
public sealed partial class DesignOutput : ObservableObject
{
    public DesignOutput(DesignColumn column) => Column = column;

    public DesignColumn Column { get; }

    public string ColumnName => Column.Name;

    /// <summary>
    /// This uses the table Title, so the grid shows the alias only when it differs from the source
    /// name.
    /// </summary>
    public string TableName => Column.Table.Title;

    /// <summary>
    /// New rows are included in the output by default; alias, sort, filter and aggregate start
    /// empty.
    /// </summary>
    [ObservableProperty]
    private bool _output = true;

    [ObservableProperty]
    private string _alias = string.Empty;

    [ObservableProperty]
    private string _sort = string.Empty;

    [ObservableProperty]
    private string _filter = string.Empty;

    [ObservableProperty]
    private string _aggregate = string.Empty;

    /// <summary>The expression this row contributes, aggregate applied.</summary>
    public string Expression => Aggregate.Length == 0
        ? Column.Reference
        : Aggregate + "(" + Column.Reference + ")";
}
