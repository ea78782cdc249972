/*
 * Keeps a query diagram of table boxes, column links and per-column output rows, and turns it into
 * a SELECT statement or builds it back from one. AddTable finds a source in the schema, places a
 * box in a grid of four per row, and proposes links from foreign keys through Join, which never
 * stores the same column pair twice. ToSql walks Outputs several times to write the select list,
 * WHERE, GROUP BY, HAVING and ORDER BY, and asks From for a table order that needs no right join.
 * TryLoad clears the design and lets the nested Reader tokenize and parse the text straight into
 * the same collections, then clears again on any ViewDesignException. Name quotes every identifier
 * that is not a plain word or that matches the keyword list the reader also uses.
 */
using System.Globalization;
using System.Text;
using System.Collections.ObjectModel;
using TalleLin.Tools;
using TalleLin.Studio.Resources;

namespace TalleLin.Studio.Services;

/// <summary>Visual query designer: a set of tables, relations between their columns, output
/// and filters per column, and the statement that results - with the reverse operation, so a
/// saved view opens in the diagram again.</summary>
public sealed class ViewDesign
{
    /// <summary>Width of a box in the diagram.</summary>
    private const double BoxWidth = 210;

    /// <summary>Space left between boxes in a row.</summary>
    private const double BoxGap = 60;

    /// <summary>
    /// Supplies the tables, views, columns and foreign keys; the design only reads from it.
    /// </summary>
    private readonly DatabaseSchema _schema;

    public ViewDesign(DatabaseSchema schema) => _schema = schema;

    /// <summary>
    /// Boxes in placement order: From tries them as the first table in this order, and the grid
    /// positions are worked out from their index.
    /// </summary>
    public ObservableCollection<DesignTable> Tables { get; } = [];

    public ObservableCollection<DesignJoin> Joins { get; } = [];

    /// <summary>
    /// One row per column and aggregate; their order is the order of the select list, the WHERE and
    /// HAVING terms and the ORDER BY keys.
    /// </summary>
    public ObservableCollection<DesignOutput> Outputs { get; } = [];

    public bool Distinct { get; set; }

    /// <summary>
    /// Null writes no LIMIT clause; the reader only ever stores a positive count here.
    /// </summary>
    public long? Limit { get; set; }

    /// <summary>Tables (and, when editing, views) to pick from.</summary>
    public List<DesignSource> Sources(string? except)
    {
        // System tables are left out. A view is skipped when its name equals except, compared by
        // name alone whatever its schema. Names in main or temp are listed bare and all others as
        // schema.name.
        var sources = new List<DesignSource>();
        foreach (var table in _schema.AllTables)
            if (!table.IsSystem) sources.Add(new DesignSource(Display(table.Schema, table.Name), false));
        foreach (var view in _schema.AllViews)
            if (except is null || !view.Name.Equals(except, StringComparison.OrdinalIgnoreCase))
                sources.Add(new DesignSource(Display(view.Schema, view.Name), true));
        // A case-insensitive sort mixes tables and views into one alphabetical list.
        sources.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
        return sources;
    }

    /// <summary>Adds a box for the table or view with its columns. For a table this also
    /// suggests ON conditions from foreign keys between it and the boxes already placed, unless
    /// <paramref name="suggestJoins"/> is false.</summary>
    public DesignTable AddTable(string source, string? alias = null, bool suggestJoins = true)
    {
        (var schema, var name) = Split(source);
        // Split gives a null schema for a bare name, which then matches that name in any schema.
        // The first match wins, and tables are searched before views, so a table hides a view of
        // the same name.
        SchemaTable? table = null;
        SchemaView? view = null;
        foreach (var candidate in _schema.AllTables)
            if (candidate.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                && (schema is null || candidate.Schema.Equals(schema, StringComparison.OrdinalIgnoreCase)))
            { table = candidate; break; }
        if (table is null)
            foreach (var candidate in _schema.AllViews)
                if (candidate.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                    && (schema is null || candidate.Schema.Equals(schema, StringComparison.OrdinalIgnoreCase)))
                { view = candidate; break; }
        if (table is null && view is null)
            throw new ViewDesignException(
                string.Format(CultureInfo.CurrentCulture, Strings.DesignerUnknownSource, source));

        var sourceName = table?.Name ?? view!.Name;
        var sourceSchema = table?.Schema ?? view!.Schema;
        // Objects in main or temp are written without a schema prefix; a table orders in schema
        // archive becomes archive.orders, with each part passed through Name for quoting.
        var main = sourceSchema == "main" || sourceSchema == "temp";
        var foundAs = main ? Name(sourceName) : Name(sourceSchema) + "." + Name(sourceName);
        // Without an explicit alias the box takes the object's name, numbered when that alias is
        // taken: orders, then orders2, then orders3.
        var box = new DesignTable(sourceName, foundAs, alias ?? UniqueAlias(sourceName), view is not null);
        foreach (var column in table?.Columns ?? view!.Columns)
            box.Columns.Add(new DesignColumn(box, column.Name, column.Type, column.IsPrimaryKey));
        // Places the box by the count before adding it: four to a row, 270 apart across and 260
        // down, so the fifth box (Count 4) lands at X 20, Y 280.
        box.X = 20 + Tables.Count % 4 * (BoxWidth + BoxGap);
        box.Y = 20 + Tables.Count / 4 * 260;
        Tables.Add(box);

        // Only tables carry foreign keys to suggest from, and the box must already be in Tables
        // because SuggestJoins walks that collection.
        if (table is not null && suggestJoins)
            SuggestJoins(box, table);
        return box;
    }

    /// <summary>Removes a box with everything attached to it.</summary>
    public void RemoveTable(DesignTable table)
    {
        // Walking backwards keeps the indexes valid while removing; joins and outputs go first so
        // nothing is left pointing at columns of a box that is no longer in Tables.
        for (var i = Joins.Count - 1; i >= 0; i--)
            if (ReferenceEquals(Joins[i].Left.Table, table) || ReferenceEquals(Joins[i].Right.Table, table))
                Joins.RemoveAt(i);
        for (var i = Outputs.Count - 1; i >= 0; i--)
            if (ReferenceEquals(Outputs[i].Column.Table, table))
                Outputs.RemoveAt(i);
        Tables.Remove(table);
    }

    /// <summary>Links two columns; linking the same two again returns the existing condition
    /// rather than repeating it.</summary>
    public DesignJoin? Join(DesignColumn left, DesignColumn right,
        DesignJoinType type = DesignJoinType.Inner)
    {
        // A link inside one box is refused with null; FROM conditions only connect different
        // boxes.
        if (ReferenceEquals(left.Table, right.Table))
            return null;

        // Matching is by column identity in either direction, so a reversed pair returns the
        // existing join with its original type, not the type asked for.
        foreach (var join in Joins)
            if (ReferenceEquals(join.Left, left) && ReferenceEquals(join.Right, right)
                || ReferenceEquals(join.Left, right) && ReferenceEquals(join.Right, left))
                return join;

        var created = new DesignJoin(left, right, type);
        Joins.Add(created);
        return created;
    }

    /// <summary>Selects or deselects a column for output.</summary>
    public void Toggle(DesignColumn column, bool selected)
    {
        // Adds or removes only when the state changes, so repeated calls leave at most one new
        // output; removal takes only the first output found for the column. IsSelected is set
        // either way.
        var output = Find(column);
        if (selected && output is null)
            Outputs.Add(new DesignOutput(column));
        else if (!selected && output is not null)
            Outputs.Remove(output);
        column.IsSelected = selected;
    }

    /// <summary>
    /// Returns the first output on this column; the reader can create several for one column, one
    /// per aggregate.
    /// </summary>
    public DesignOutput? Find(DesignColumn column)
    {
        foreach (var output in Outputs)
            if (ReferenceEquals(output.Column, column))
                return output;
        return null;
    }

    /// <summary>
    /// Empties the design completely; TryLoad relies on this both before reading and after a failed
    /// read.
    /// </summary>
    public void Clear()
    {
        Distinct = false;
        Limit = null;
        Joins.Clear();
        Outputs.Clear();
        Tables.Clear();
    }

    /// <summary>The statement the design describes.</summary>
    public string ToSql()
    {
        if (Tables.Count == 0)
            throw new ViewDesignException(Strings.DesignerNoTables);

        var builder = new StringBuilder(Distinct ? "SELECT DISTINCT " : "SELECT ");
        var columns = false;
        // Any aggregate on any output, shown or hidden, switches on GROUP BY and HAVING.
        var grouped = false;
        foreach (var output in Outputs)
            grouped |= output.Aggregate.Length > 0;
        foreach (var output in Outputs)
        {
            // Hidden outputs still take part in filters and sorting below; they are left out of
            // the select list only.
            if (!output.Output)
                continue;
            if (columns)
                builder.Append(",\n       ");
            builder.Append(output.Expression);
            // An aggregate with a blank alias gets a generated one: SUM on column total becomes
            // sum_total. The reader drops exactly this alias again, so a round trip keeps Alias
            // empty.
            var alias = output.Alias.Trim();
            if (alias.Length > 0)
                builder.Append(" AS ").Append(Name(alias));
            else if (output.Aggregate.Length > 0)
                builder.Append(" AS ").Append(Name(output.Aggregate.ToLowerInvariant() + "_" + output.Column.Name));
            columns = true;
        }
        // Reached when there are no outputs or when every output is hidden.
        if (!columns)
            throw new ViewDesignException(Strings.DesignerNoColumns);

        builder.Append('\n').Append(From());

        var wheres = new List<string>();
        foreach (var output in Outputs)
        {
            // A filter that does not begin with an operator becomes an equality: 5 gives the
            // column reference followed by = 5, while > 5 or LIKE 'a%' is appended as written.
            // Filters on aggregates wait for HAVING.
            var filter = output.Filter.Trim();
            if (filter.Length > 0 && output.Aggregate.Length == 0)
                wheres.Add(output.Column.Reference + " " + (StartsWithOperator(filter) ? filter : "= " + filter));
        }
        if (wheres.Count > 0)
            builder.Append("\nWHERE ").Append(string.Join("\n  AND ", wheres));

        if (grouped)
        {
            var groups = new List<string>();
            foreach (var output in Outputs)
                if (output.Aggregate.Length == 0 && output.Output)
                    groups.Add(output.Column.Reference);
            if (groups.Count > 0)
                builder.Append("\nGROUP BY ").Append(string.Join(", ", groups));

            var havings = new List<string>();
            foreach (var output in Outputs)
            {
                var filter = output.Filter.Trim();
                // HAVING compares the output's Expression, not the bare column, and uses the same
                // operator rule as WHERE.
                if (filter.Length > 0 && output.Aggregate.Length > 0)
                    havings.Add(output.Expression + " " + (StartsWithOperator(filter) ? filter : "= " + filter));
            }
            if (havings.Count > 0)
                builder.Append("\nHAVING ").Append(string.Join(" AND ", havings));
        }

        // Any non-empty Sort other than DESC sorts ascending without writing ASC; keys follow the
        // order of Outputs.
        var orders = new List<string>();
        foreach (var output in Outputs)
            if (output.Sort.Length > 0)
                orders.Add(output.Expression + (output.Sort == "DESC" ? " DESC" : string.Empty));
        if (orders.Count > 0)
            builder.Append("\nORDER BY ").Append(string.Join(", ", orders));

        // The count is written with invariant digits, whatever the user's culture.
        if (Limit is { } count)
            builder.Append("\nLIMIT ").Append(count.ToString(CultureInfo.InvariantCulture));

        return builder.ToString();
    }

    /// <summary>The FROM clause, trying each table as the first one until the links can be
    /// written without a right join; tables no condition reaches are cross joined.</summary>
    private string From()
    {
        // Each box is tried in turn as the first table; the first success wins, and otherwise the
        // error from the last failed attempt is reported.
        string? error = null;
        foreach (var root in Tables)
        {
            var built = TryFrom(root, out error);
            if (built is not null)
                return built;
        }
        throw new ViewDesignException(error ?? Strings.DesignerNoTables);
    }

    private string? TryFrom(DesignTable root, out string? error)
    {
        error = null;
        // Grows the set of linked tables in passes: each pass adds every unlinked table that has
        // at least one join to a linked table, and stops when all are linked. After a pass that
        // adds nothing, the first box that no condition reaches is appended as CROSS JOIN, in
        // Tables order, and the passes go on from it, so the boxes linked to it keep their
        // conditions.
        var linked = new List<DesignTable> { root };
        var builder = new StringBuilder("FROM ").Append(Source(root));
        var progress = true;
        while (linked.Count < Tables.Count)
        {
            if (!progress)
            {
                var unreached = Tables.First(table => !linked.Contains(table));
                builder.Append("\nCROSS JOIN ").Append(Source(unreached));
                linked.Add(unreached);
            }
            progress = false;
            foreach (var table in Tables)
            {
                if (linked.Contains(table))
                    continue;
                var conditions = new List<string>();
                var outer = false;
                foreach (var join in Joins)
                {
                    DesignColumn here, there;
                    bool keyTable, sideTable;
                    // Looks at each join from the side of the table being added. keyTable means
                    // this table is the side a right outer join would keep, which a LEFT JOIN
                    // cannot express, so this root is dropped; with A LEFT JOIN B, starting from B
                    // makes A a keyTable, while starting from A makes B a sideTable.
                    if (ReferenceEquals(join.Left.Table, table) && linked.Contains(join.Right.Table))
                    {
                        (here, there) = (join.Left, join.Right);
                        keyTable = join.Type == DesignJoinType.Left;
                        sideTable = join.Type == DesignJoinType.Right;
                    }
                    else if (ReferenceEquals(join.Right.Table, table) && linked.Contains(join.Left.Table))
                    {
                        (here, there) = (join.Right, join.Left);
                        keyTable = join.Type == DesignJoinType.Right;
                        sideTable = join.Type == DesignJoinType.Left;
                    }
                    else
                        continue;
                    if (keyTable)
                    {
                        error = string.Format(CultureInfo.CurrentCulture, Strings.DesignerNeedsRight, table.Title);
                        return null;
                    }
                    // One outer condition makes the whole join LEFT; all conditions to already
                    // linked tables go into one ON joined by AND.
                    outer |= sideTable;
                    conditions.Add(there.Reference + " = " + here.Reference);
                }
                if (conditions.Count == 0)
                    continue;
                builder.Append('\n').Append(outer ? "LEFT JOIN " : "JOIN ")
                    .Append(Source(table)).Append(" ON ").Append(string.Join(" AND ", conditions));
                linked.Add(table);
                progress = true;
            }
        }
        return builder.ToString();
    }

    /// <summary>Reads a SELECT back into the diagram; true when every part was understood
    /// and false otherwise, leaving the diagram empty rather than half a query.</summary>
    public bool TryLoad(string sql)
    {
        Clear();
        try
        {
            // The reader writes straight into Tables, Joins and Outputs as it goes; Arrange then
            // replaces the grid positions AddTable gave.
            new Reader(this, sql).Read();
            Arrange();
            return true;
        }
        catch (ViewDesignException)
        {
            Clear();
            return false;
        }
    }

    /// <summary>Lines the boxes up in rows, the way a fresh diagram is laid out.</summary>
    public void Arrange()
    {
        // Uses the same formula as AddTable, now by index: four boxes to a row, 270 across and 260
        // down.
        for (var index = 0; index < Tables.Count; index++)
        {
            Tables[index].X = 20 + index % 4 * (BoxWidth + BoxGap);
            Tables[index].Y = 20 + index / 4 * 260;
        }
    }

    /// <summary>
    /// Words that Name always quotes and that the reader refuses as unquoted identifiers or
    /// aliases, matched case-insensitively.
    /// </summary>
    private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "FROM", "WHERE", "GROUP", "ORDER", "BY", "HAVING", "JOIN", "LEFT", "RIGHT",
        "INNER", "OUTER", "CROSS", "ON", "AND", "OR", "NOT", "AS", "TABLE", "VIEW", "INDEX",
        "LIMIT", "OFFSET", "UNION", "KEY", "PRIMARY", "DEFAULT", "NULL", "IS", "IN", "LIKE",
        "BETWEEN", "CASE", "WHEN", "THEN", "ELSE", "END", "CHECK", "VALUES", "INSERT", "UPDATE",
        "DELETE", "SET", "INTO", "CREATE", "DROP", "ALTER", "TRIGGER", "DISTINCT", "ALL", "ASC", "DESC",
    };

    /// <summary>Values the order and aggregate menus offer, in the order they are listed.</summary>
    public static readonly IReadOnlyList<string> Sorts = [string.Empty, "ASC", "DESC"];

    /// <summary>
    /// The empty first entry means no aggregate; the code tests Aggregate by its length rather than
    /// against null.
    /// </summary>
    public static readonly IReadOnlyList<string> Aggregates =
        [string.Empty, "COUNT", "SUM", "AVG", "MIN", "MAX"];

    /// <summary>
    /// Leaves a name bare only when it starts with a letter or underscore, holds only letters,
    /// digits and underscores, and is not in Keywords; order or my table goes through
    /// ValueText.Identifier, as does an empty name.
    /// </summary>
    public static string Name(string name)
        => name.Length > 0 && (char.IsLetter(name[0]) || name[0] == '_') && !Keywords.Contains(name)
           && name.All(c => char.IsLetterOrDigit(c) || c == '_')
            ? name
            : ValueText.Identifier(name);

    /// <summary>SELECT of a CREATE VIEW statement: the text after its top-level AS</summary>
    public static string SelectOf(string createView)
    {
        // Tracks parenthesis depth, so an AS inside a subquery or column list is not taken for the
        // view's AS.
        var depth = 0;
        // The bound i + 2 <= Length keeps createView[i + 1] in range when the first letter is
        // checked.
        for (var i = 0; i + 2 <= createView.Length; i++)
        {
            var ch = createView[i];
            // A double-quoted identifier is skipped by jumping to its closing quote, so the name
            // in CREATE VIEW "a as b" AS SELECT 1 is passed over and "SELECT 1" is returned. An
            // unclosed quote ends the scan.
            if (ch == '(') depth++;
            else if (ch == ')') depth--;
            else if (ch == '"') { i = createView.IndexOf('"', i + 1); if (i < 0) break; }
            else if (depth == 0 && (ch == 'A' || ch == 'a') && (createView[i + 1] == 'S' || createView[i + 1] == 's')
                     && (i == 0 || char.IsWhiteSpace(createView[i - 1]))
                     && (i + 2 == createView.Length || char.IsWhiteSpace(createView[i + 2])))
                return createView[(i + 2)..].Trim().TrimEnd(';');
        }
        // Without a top-level AS, the text is returned unchanged.
        return createView;
    }

    /// <summary>
    /// Tells whether a filter already carries its comparison. It reads filter[0], so callers pass
    /// only trimmed, non-empty text; the first word, up to a space, is compared with LIKE, IN, IS,
    /// BETWEEN and NOT.
    /// </summary>
    private static bool StartsWithOperator(string filter)
        => filter[0] is '<' or '>' or '=' or '!'
           || filter.Split(' ', 2)[0].Equals("LIKE", StringComparison.OrdinalIgnoreCase)
           || filter.Split(' ', 2)[0].Equals("IN", StringComparison.OrdinalIgnoreCase)
           || filter.Split(' ', 2)[0].Equals("IS", StringComparison.OrdinalIgnoreCase)
           || filter.Split(' ', 2)[0].Equals("BETWEEN", StringComparison.OrdinalIgnoreCase)
           || filter.Split(' ', 2)[0].Equals("NOT", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The alias is written only when it differs from the object name, ignoring case: orders AS o,
    /// but plain orders when the alias is orders.
    /// </summary>
    private static string Source(DesignTable table)
        => table.Alias.Equals(table.Source, StringComparison.OrdinalIgnoreCase)
            ? table.QualifiedName
            : table.QualifiedName + " AS " + Name(table.Alias);

    private static string Display(string schema, string name)
        => schema == "main" || schema == "temp" ? name : schema + "." + name;

    /// <summary>
    /// Splits at the first dot: archive.orders gives (archive, orders), and a bare name gives a
    /// null schema.
    /// </summary>
    private static (string? Schema, string Name) Split(string source)
    {
        var at = source.IndexOf('.', StringComparison.Ordinal);
        return at < 0 ? (null, source) : (source[..at], source[(at + 1)..]);
    }

    /// <summary>
    /// Counts up from 2 until no box uses the alias, compared case-insensitively.
    /// </summary>
    private string UniqueAlias(string name)
    {
        var alias = name;
        for (var suffix = 2; Exists(alias); suffix++)
            alias = name + suffix.ToString(CultureInfo.InvariantCulture);
        return alias;
    }

    private bool Exists(string alias)
    {
        foreach (var table in Tables)
            if (table.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private DesignTable? FindTable(string alias)
    {
        foreach (var table in Tables)
            if (table.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase))
                return table;
        return null;
    }

    private static DesignColumn? FindColumn(DesignTable table, string name)
    {
        foreach (var column in table.Columns)
            if (column.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                return column;
        return null;
    }

    /// <summary>Relations both ways between the new table and the tables already in the
    /// designer; a key pair already drawn is left alone.</summary>
    private void SuggestJoins(DesignTable added, SchemaTable table)
    {
        // For each other table box, checks both directions: keys of the new table that point at
        // the other box, and keys of any schema table named like the other box that point at the
        // new one. Matching is by name alone, ignoring schema, and view boxes are skipped.
        foreach (var other in Tables)
        {
            if (ReferenceEquals(other, added) || other.IsView)
                continue;
            foreach (var key in table.ForeignKeys)
                if (key.Table.Equals(other.Source, StringComparison.OrdinalIgnoreCase))
                    JoinKey(added, other, key);
            foreach (var candidate in _schema.AllTables)
                if (candidate.Name.Equals(other.Source, StringComparison.OrdinalIgnoreCase))
                    foreach (var key in candidate.ForeignKeys)
                        if (key.Table.Equals(added.Source, StringComparison.OrdinalIgnoreCase))
                            JoinKey(other, added, key);
        }
    }

    /// <summary>
    /// Pairs key columns by position; a missing or empty target column falls back to the parent's
    /// first key column. Pairs not found in the boxes are skipped, and each found pair becomes its
    /// own inner join through Join.
    /// </summary>
    private void JoinKey(DesignTable child, DesignTable parent, SchemaForeignKey key)
    {
        for (var index = 0; index < key.From.Count; index++)
        {
            var from = FindColumn(child, key.From[index]);
            var to = index < key.To.Count && key.To[index].Length > 0
                ? FindColumn(parent, key.To[index])
                : PrimaryKey(parent);
            if (from is not null && to is not null)
                Join(from, to);
        }
    }

    /// <summary>
    /// Returns the first column marked as a key, so a key of several columns yields only its first.
    /// </summary>
    private static DesignColumn? PrimaryKey(DesignTable table)
    {
        foreach (var column in table.Columns)
            if (column.IsKey)
                return column;
        return null;
    }

    /// <summary>Reads a SELECT into the diagram; anything this reader does not know ends the
    /// attempt rather than being guessed at.</summary>
    private sealed class Reader
    {
        private readonly ViewDesign _design;
        private readonly string _sql;
        /// <summary>
        /// Each token's text, its start and end in the source, and whether it was a quoted
        /// identifier; string literals keep their quotes and are not marked Quoted.
        /// </summary>
        private readonly List<(string Text, int Start, int End, bool Quoted)> _tokens;
        /// <summary>
        /// Index of the current token; every helper moves it forward, and the reader never steps
        /// back.
        /// </summary>
        private int _at;

        public Reader(ViewDesign design, string sql)
        {
            _design = design;
            _sql = sql;
            _tokens = Tokenize(sql);
        }

        public void Read()
        {
            // Accepts only SELECT [DISTINCT] list FROM source joins, then optional WHERE, GROUP
            // BY, HAVING, ORDER BY and LIMIT n in that order, then an optional semicolon; anything
            // else fails.
            Expect("SELECT");
            if (Accept("DISTINCT"))
                _design.Distinct = true;

            // Select items are kept as names for now, because the FROM boxes they refer to do not
            // exist yet; they are resolved after the joins are read.
            var columns = new List<(string? Aggregate, string Table, string Column, string? Alias)>();
            do
            {
                string? aggregate = null;
                // An aggregate is recognized only as a known name followed by (; both tokens are
                // skipped and exactly one column reference must follow, so COUNT(*) or any
                // expression fails.
                if (Peek(1) == "(" && IsAggregate(Current))
                {
                    aggregate = Current.ToUpperInvariant();
                    _at += 2;
                }
                var reference = ColumnRef();
                if (aggregate is not null)
                    Expect(")");
                string? alias = null;
                if (Is("AS"))
                {
                    _at++;
                    alias = Identifier();
                }
                columns.Add((aggregate, reference.Table, reference.Column, alias));
            }
            while (Accept(","));

            Expect("FROM");
            AddSource();
            // CROSS JOIN adds a box with no links. LEFT [OUTER] JOIN and [INNER] JOIN need ON and
            // one or more column = column terms joined by AND. The loop ends at the first word
            // that starts none of these, so a RIGHT join goes no further.
            while (true)
            {
                var type = DesignJoinType.Inner;
                if (Is("CROSS"))
                {
                    _at++;
                    Expect("JOIN");
                    AddSource();
                    continue;
                }
                if (Is("LEFT"))
                {
                    _at++;
                    Accept("OUTER");
                    type = DesignJoinType.Left;
                }
                else if (Is("INNER"))
                    _at++;
                else if (!Is("JOIN"))
                    break;
                Expect("JOIN");
                var joined = AddSource();
                Expect("ON");
                do
                {
                    var left = Column(ColumnRef());
                    Expect("=");
                    var right = Column(ColumnRef());
                    (var other, var here) = ReferenceEquals(left.Table, joined)
                        ? (right, left)
                        : (left, right);
                    // One side of each condition must be on the table just joined. The link is
                    // stored as earlier table then joined table, so a LEFT type keeps the earlier
                    // side, as TryFrom expects of Join.Left.
                    if (!ReferenceEquals(here.Table, joined))
                        Fail();
                    _design.Join(other, here, type);
                }
                while (Accept("AND"));
            }

            // Outputs are created only now, after every alias in FROM is known.
            foreach (var reference in columns)
            {
                var output = new DesignOutput(Column((reference.Table, reference.Column)))
                {
                    Aggregate = reference.Aggregate ?? string.Empty,
                    Alias = reference.Alias ?? string.Empty,
                };
                // Drops the alias ToSql would generate anyway (sum_total for SUM of total), so the
                // output shows no alias.
                if (reference.Aggregate is not null && reference.Alias
                    is not null && reference.Alias.Equals(
                        reference.Aggregate.ToLowerInvariant() + "_" + reference.Column,
                        StringComparison.OrdinalIgnoreCase))
                    output.Alias = string.Empty;
                output.Column.IsSelected = true;
                _design.Outputs.Add(output);
            }

            // The WHERE filter text stops at the words that may follow it.
            if (Accept("WHERE"))
                Conditions(false, "GROUP", "ORDER", "LIMIT", ";");
            if (Accept("GROUP"))
            {
                // Grouping columns are only checked; ToSql derives GROUP BY from the shown plain
                // outputs, so a grouping column that is not one of them cannot be kept.
                Expect("BY");
                do
                {
                    var grouping = Column(ColumnRef());
                    if (!_design.Outputs.Any(output => ReferenceEquals(output.Column, grouping) && output.Output && output.Aggregate.Length == 0))
                        Fail();
                }
                while (Accept(","));
            }
            if (Accept("HAVING"))
                Conditions(true, "ORDER", "LIMIT", ";");
            if (Accept("ORDER"))
            {
                Expect("BY");
                do
                {
                    // Each ORDER BY key attaches to the output with the same column and aggregate,
                    // or to a new hidden one.
                    string? aggregate = null;
                    if (Peek(1) == "(" && IsAggregate(Current))
                    {
                        aggregate = Current.ToUpperInvariant();
                        _at += 2;
                    }
                    var column = Column(ColumnRef());
                    if (aggregate is not null)
                        Expect(")");
                    var direction = "ASC";
                    if (Accept("DESC"))
                        direction = "DESC";
                    else
                        Accept("ASC");
                    Output(column, aggregate).Sort = direction;
                }
                while (Accept(","));
            }
            if (Accept("LIMIT"))
            {
                // Accepts only a plain positive whole number; NumberStyles.None rejects signs,
                // spaces and separators.
                if (_at >= _tokens.Count || !long.TryParse(
                        _tokens[_at].Text, NumberStyles.None, CultureInfo.InvariantCulture, out var count)
                    || count <= 0)
                    throw Fail();
                _design.Limit = count;
                _at++;
            }
            Accept(";");
            // Any token left after the optional semicolon means the text went beyond what the
            // design can hold.
            if (_at < _tokens.Count)
                Fail();
        }

        /// <summary>
        /// Reuses an output with the same column and aggregate, so a filter or sort on a selected
        /// column lands on that row; otherwise it adds a hidden output so the condition or sort is
        /// still kept in the design.
        /// </summary>
        private DesignOutput Output(DesignColumn column, string? aggregate)
        {
            foreach (var output in _design.Outputs)
                if (ReferenceEquals(output.Column, column) && output.Aggregate == (aggregate ?? string.Empty))
                    return output;
            var added = new DesignOutput(column) { Output = false, Aggregate = aggregate ?? string.Empty };
            column.IsSelected = true;
            _design.Outputs.Add(added);
            return added;
        }

        /// <summary>
        /// Each term must start with a column reference, wrapped in an aggregate for HAVING. The
        /// rest of the term, up to the next top-level AND, OR, HAVING or stop word, is copied as
        /// raw text.
        /// </summary>
        private void Conditions(bool aggregated, params string[] stops)
        {
            do
            {
                string? aggregate = null;
                if (aggregated)
                {
                    if (Peek(1) != "(" || !IsAggregate(Current))
                        Fail();
                    aggregate = Current.ToUpperInvariant();
                    _at += 2;
                }
                var column = Column(ColumnRef());
                if (aggregate is not null)
                    Expect(")");

                // Slices the original text by token positions, so spacing, literals and operators
                // stay exactly as written.
                var start = _at < _tokens.Count ? _tokens[_at].Start : _sql.Length;
                var depth = 0;
                // depth keeps an AND inside parentheses within the term, and between keeps the AND
                // of BETWEEN x AND y within it too.
                var between = false;
                while (_at < _tokens.Count)
                {
                    var token = _tokens[_at];
                    if (!token.Quoted && depth == 0 && (Array.IndexOf(stops, token.Text.ToUpperInvariant()) >= 0
                        || token.Text.Equals("AND", StringComparison.OrdinalIgnoreCase) && !between
                        || token.Text.Equals("OR", StringComparison.OrdinalIgnoreCase)
                        || token.Text.Equals("HAVING", StringComparison.OrdinalIgnoreCase)))
                        break;
                    if (!token.Quoted && token.Text == "(")
                        depth++;
                    else if (!token.Quoted && token.Text == ")")
                        depth--;
                    else if (!token.Quoted && token.Text.Equals("BETWEEN", StringComparison.OrdinalIgnoreCase))
                        between = true;
                    else if (!token.Quoted && between && token.Text.Equals("AND", StringComparison.OrdinalIgnoreCase))
                        between = false;
                    _at++;
                }
                var end = _at < _tokens.Count ? _tokens[_at].Start : _sql.Length;
                var filter = _sql[start..end].Trim();
                // An empty remainder, or stopping at OR, ends the read, because the design joins
                // filters only with AND.
                if (filter.Length == 0 || Is("OR"))
                    Fail();
                // Removes the = that ToSql adds, so a = 5 reads back as filter 5; other operators
                // stay in the text.
                if (filter.StartsWith("= ", StringComparison.Ordinal))
                    filter = filter[2..].Trim();
                Output(column, aggregate).Filter = filter;
            }
            while (Accept("AND"));
        }

        /// <summary>A table named or named with its alias, which the designer names the box by.</summary>
        private DesignTable AddSource()
        {
            // Accepts name or schema.name, then an alias given with AS, or a bare word that is not
            // a keyword, a comma or a semicolon.
            var source = Identifier();
            if (Accept("."))
                source += "." + Identifier();
            string? alias = null;
            if (Accept("AS"))
                alias = Identifier();
            else if (_at < _tokens.Count && (_tokens[_at].Quoted || !IsKeyword(Current))
                && Current is not ("," or ";"))
                alias = Identifier();
            // A second box with the same alias could not be told apart in conditions, so it fails
            // the read.
            if (alias is not null && _design.FindTable(alias) is not null)
                Fail();
            // An unknown source from AddTable is turned into the reader's own failure text. The
            // text names every link itself, so AddTable suggests none from foreign keys; suggested,
            // they would stand in for the text's own, with the wrong join type.
            try
            {
                return _design.AddTable(source, alias, suggestJoins: false);
            }
            catch (ViewDesignException)
            {
                Fail();
                throw;
            }
        }

        /// <summary>The column a reference names, by its table alias and name.</summary>
        private DesignColumn Column((string Table, string Column) reference)
        {
            // A column with no table prefix is accepted only while the design has exactly one box.
            var table = reference.Table.Length == 0
                ? _design.Tables.Count == 1 ? _design.Tables[0] : null
                : _design.FindTable(reference.Table);
            return (table is null ? null : FindColumn(table, reference.Column))
                ?? throw Fail();
        }

        private (string Table, string Column) ColumnRef()
        {
            var first = Identifier();
            if (!Accept("."))
                return (string.Empty, first);
            return (first, Identifier());
        }

        private string Identifier()
        {
            if (_at >= _tokens.Count)
                Fail();
            var token = _tokens[_at];
            // Unquoted identifiers must start with a letter or underscore and must not be
            // keywords; quoted ones are taken as written.
            if (!token.Quoted && (!char.IsLetter(token.Text[0]) && token.Text[0] != '_' || IsKeyword(token.Text)))
                Fail();
            _at++;
            return token.Text;
        }

        /// <summary>
        /// Past the last token this reads as an empty string, so lookahead checks need no bounds
        /// test.
        /// </summary>
        private string Current => _at < _tokens.Count ? _tokens[_at].Text : string.Empty;

        private string? Peek(int ahead) => _at + ahead < _tokens.Count ? _tokens[_at + ahead].Text : null;

        private bool Is(string word)
            => _at < _tokens.Count && !_tokens[_at].Quoted
               && _tokens[_at].Text.Equals(word, StringComparison.OrdinalIgnoreCase);

        private bool Accept(string word)
        {
            if (!Is(word))
                return false;
            _at++;
            return true;
        }

        private void Expect(string word)
        {
            if (!Accept(word))
                Fail();
        }

        private static bool IsAggregate(string word) => word.ToUpperInvariant()
            is "COUNT" or "SUM" or "AVG" or "MIN" or "MAX";

        private static bool IsKeyword(string word) => Keywords.Contains(word);

        /// <summary>
        /// Always throws; the return type lets callers write throw Fail() where an expression is
        /// required.
        /// </summary>
        private static ViewDesignException Fail()
            => throw new ViewDesignException(Strings.DesignerCannotRead);

        /// <summary>
        /// Skips whitespace and -- comments to the end of the line. Quoted identifiers in "", `` or
        /// [] lose their delimiters, with a doubled " or ` read as one; literals in '' keep their
        /// quotes. Words may start with @, and take dots only when they start with a digit, as in
        /// 3.5; five two-character operators are recognized, and anything else is one character.
        /// </summary>
        private static List<(string Text, int Start, int End, bool Quoted)> Tokenize(string sql)
        {
            var tokens = new List<(string, int, int, bool)>();
            var at = 0;
            while (at < sql.Length)
            {
                var current = sql[at];
                if (char.IsWhiteSpace(current))
                    at++;
                else if (current == '-' && at + 1 < sql.Length && sql[at + 1] == '-')
                {
                    while (at < sql.Length && sql[at] != '\n')
                        at++;
                }
                else
                {
                    var start = at;
                    if (current is '"' or '[' or '`')
                    {
                        var close = current == '[' ? ']' : current;
                        var text = new StringBuilder();
                        at++;
                        while (at < sql.Length)
                        {
                            if (sql[at] == close)
                            {
                                if (close == ']' || at + 1 >= sql.Length || sql[at + 1] != close)
                                    break;
                                text.Append(close);
                                at += 2;
                            }
                            else
                                text.Append(sql[at++]);
                        }
                        // Steps past the closing delimiter, or past the end when none was found.
                        at++;
                        tokens.Add((text.ToString(), start, at, true));
                    }
                    else if (current == '\'')
                    {
                        at++;
                        while (at < sql.Length)
                        {
                            if (sql[at] == '\'' && (at + 1 >= sql.Length || sql[at + 1] != '\''))
                                break;
                            at += sql[at] == '\'' ? 2 : 1;
                        }
                        at++;
                        // Math.Min keeps the slice inside the text when a literal runs to the end.
                        tokens.Add((sql[start..Math.Min(at, sql.Length)], start, at, false));
                    }
                    else if (char.IsLetterOrDigit(current) || current == '_' || current == '@')
                    {
                        while (at < sql.Length && (char.IsLetterOrDigit(sql[at])
                                   || sql[at] == '_' || sql[at] == '.' && char.IsDigit(sql[start])))
                            at++;
                        tokens.Add((sql[start..at], start, at, false));
                    }
                    else if (at + 1 < sql.Length
                             && sql.Substring(at, 2) is "<>" or "<=" or ">=" or "!=" or "||")
                    {
                        tokens.Add((sql.Substring(at, 2), start, at + 2, false));
                        at += 2;
                    }
                    else
                    {
                        tokens.Add((current.ToString(), start, at + 1, false));
                        at++;
                    }
                }
            }
            return tokens;
        }
    }
}

/// <summary>A statement that refused to read back into the designer, or asked the designer
/// for something it cannot draw.</summary>
public sealed class ViewDesignException : Exception
{
    public ViewDesignException()
    {
    }

    /// <summary>
    /// Every throw in the designer passes a text from Strings, formatted in the current culture
    /// when it includes a name.
    /// </summary>
    public ViewDesignException(string message) : base(message)
    {
    }

    public ViewDesignException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
