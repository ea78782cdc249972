/*
 * Turns a parsed CREATE TABLE into a TableInfo by making several passes over the statement. The
 * first passes find the single primary key from column or table constraints and decide whether it
 * is the rowid alias. A per-column pass then builds ColumnInfo entries and gathers defaults,
 * checks, unique definitions, foreign keys and generated columns. A pass over the generated
 * columns validates them and types any that declared no type. Table constraints come next, then
 * unique constraints get auto-index names, and a final check rejects duplicate constraint names.
 */
using TalleLin.Collations;
using TalleLin.Functions;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Sql;
using TalleLin.Sql.Ast;
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;

namespace TalleLin.Catalog;

/// <summary>
/// Builds the catalog metadata for a CREATE TABLE statement: primary keys, unique and check
/// constraints, and foreign keys.
/// </summary>
internal static class TableDefinitionBuilder
{
    /// <summary>Prefix of the names the engine gives to anonymous unique constraints and indexes.</summary>
    public const string AutoIndexPrefix = "dravonix_autoindex_";

    /// <summary>
    /// Builds the catalog entry for a parsed CREATE TABLE. Column constraints (NOT NULL, UNIQUE,
    /// CHECK, PRIMARY KEY) and table constraints both land in the same <see cref="TableInfo"/>.
    /// </summary>
    /// <param name="inferGeneratedType">
    /// Optional: types a GENERATED column that declares none (<c>b AS (a + 1)</c>). It runs against
    /// the ordinary columns, which is why a generated column may name those. Foreign-key targets are
    /// resolved afterwards, once every table in the script exists.
    /// </param>
    public static TableInfo Build(
        CreateTableStatement statement,
        string sql,
        CollationKind defaultCollation,
        Func<SqlExpression, IReadOnlyList<ColumnInfo>, ColumnType?>? inferGeneratedType = null)
    {
        var tableName = statement.Table.Name;
        // The column limit is fixed at 2000 and is checked before any other work, so an oversized
        // statement fails without scanning its columns.
        if (statement.Columns.Count > Engine.EngineLimits.MaxColumns)
        {
            throw SqlErrors.At(statement.Position, SqlErrorCode.InvalidDefinition, EngineMessages.SqlTooManyColumns,
                tableName, statement.Columns.Count, Engine.EngineLimits.MaxColumns);
        }

        SqlNode? primaryKey = null;
        List<IndexColumn>? primaryKeyColumns = null;
        string? primaryKeyName = null;
        int rowIdAlias = -1;
        var autoincrement = false;

        // Column names are case-insensitive, so the first spelling wins.
        var names = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < statement.Columns.Count; i++)
        {
            var column = statement.Columns[i];
            // Because the dictionary ignores case, "Id" and "ID" count as the same column and the
            // second one fails here. The stored index is the column's position in the statement,
            // which later passes use to reach statement.Columns and columns.
            if (!names.TryAdd(column.Name, i))
            {
                throw SqlErrors.At(column.Position, SqlErrorCode.InvalidDefinition, EngineMessages.DuplicateColumn,
                    column.Name, tableName);
            }

            foreach (var constraint in column.Constraints)
            {
                if (constraint.Kind == ColumnConstraintKind.PrimaryKey)
                {
                    // A second PRIMARY KEY is rejected whether it appears on another column or on
                    // the same column.
                    if (primaryKey is not null)
                    {
                        throw SqlErrors.At(constraint.Position, SqlErrorCode.InvalidDefinition, EngineMessages.SqlMultiplePrimaryKeys, tableName);
                    }

                    primaryKey = constraint;
                    primaryKeyName = constraint.Name;
                    // A column-level key has one ascending-or-descending column and no COLLATE, so
                    // its collation is left at the default and resolved later by WithCollations.
                    primaryKeyColumns = [new IndexColumn(column.Name, constraint.Descending)];
                    autoincrement = constraint.Autoincrement;
                }
            }
        }

        foreach (var constraint in statement.Constraints)
        {
            if (constraint.Kind == TableConstraintKind.PrimaryKey)
            {
                // This check also rejects a table-level key when any column already declared
                // PRIMARY KEY, because primaryKey is shared by both loops.
                if (primaryKey is not null)
                {
                    throw SqlErrors.At(constraint.Position, SqlErrorCode.InvalidDefinition, EngineMessages.SqlMultiplePrimaryKeys, tableName);
                }

                primaryKey = constraint;
                primaryKeyName = constraint.Name;
                primaryKeyColumns = new List<IndexColumn>();
                foreach (var indexed in constraint.Columns)
                {
                    RequireColumn(names, indexed.Name, indexed.Position, tableName);
                    // A missing COLLATE becomes default, which WithCollations treats as "none
                    // given" and replaces with the column's own collation.
                    primaryKeyColumns.Add(new IndexColumn(indexed.Name, indexed.Descending, indexed.Collation ?? default));
                }
            }
        }

        // A single INTEGER key is the storage key the record is stored by (rowid table).
        if (primaryKeyColumns is { Count: 1 })
        {
            // The name was checked by RequireColumn or came from the column itself, so the lookup
            // cannot miss.
            var position = names[primaryKeyColumns[0].Name];
            // Only a declared INTEGER qualifies. "id PRIMARY KEY" with no type is stored as
            // Integer at the type fallback below, but it is not the rowid alias, so it gets its
            // own unique index.
            if (statement.Columns[position].Type is { Type: DravonixType.Integer })
            {
                rowIdAlias = position;
            }
        }

        // AUTOINCREMENT only makes sense on the INTEGER PRIMARY KEY rowid alias.
        if (autoincrement && rowIdAlias < 0)
        {
            // autoincrement is only set together with primaryKey, so the null-forgiving access
            // holds.
            throw SqlErrors.At(primaryKey!.Position, SqlErrorCode.InvalidDefinition, EngineMessages.SqlAutoincrementNotRowId);
        }

        var primaryKeyColumnSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // With no primary key the set stays empty, so no column is forced NOT NULL or flagged as a
        // key column.
        foreach (var column in primaryKeyColumns ?? [])
        {
            primaryKeyColumnSet.Add(column.Name);
        }

        var columns = new List<ColumnInfo>(statement.Columns.Count);
        var checks = new List<CheckConstraintInfo>();
        var foreignKeys = new List<ForeignKeyInfo>();
        var uniqueDefinitions = new List<(string? Name, List<IndexColumn> Columns, SourcePosition Position)>();
        // GENERATED columns, checked in a second pass once all columns are known; one left untyped
        // is typed there from its expression.
        var generatedColumns = new List<int>();

        for (var index = 0; index < statement.Columns.Count; index++)
        {
            var column = statement.Columns[index];
            var notNull = false;
            var columnCollation = (CollationKind?)null;
            SqlExpression? defaultValue = null;
            ColumnConstraint? generated = null;

            foreach (var constraint in column.Constraints)
            {
                switch (constraint.Kind)
                {
                    case ColumnConstraintKind.NotNull:
                        notNull = true;
                        break;
                    case ColumnConstraintKind.Collate:
                        columnCollation = constraint.Collation;
                        break;
                    case ColumnConstraintKind.Default:
                        defaultValue = constraint.Expression!;
                        // A default may not name any column, so "DEFAULT (a + 1)" fails at
                        // RequireConstant with the column-reference message.
                        RequireConstant(defaultValue, string.Format(CultureInfo.InvariantCulture, EngineMessages.SqlWhereDefault, column.Name), allowColumns: false);
                        break;
                    case ColumnConstraintKind.Unique:
                        // A column-level UNIQUE covers only this column, ascending and with no
                        // explicit collation. Its position is kept so that a later virtual-column
                        // error can point at it.
                        uniqueDefinitions.Add((constraint.Name, [new IndexColumn(column.Name, false)], constraint.Position));
                        break;
                    case ColumnConstraintKind.Check:
                        RequireConstant(constraint.Expression!, EngineMessages.SqlWhereCheck, allowColumns: true);
                        // The formatted text of the expression is stored beside the parsed tree.
                        checks.Add(new CheckConstraintInfo(constraint.Name, constraint.Expression!, SqlFormatter.Format(constraint.Expression!)));
                        break;
                    case ColumnConstraintKind.References:
                    {
                        var reference = constraint.Reference!;
                        // A column-level reference names at most one parent column; more need a
                        // composite child key.
                        if (reference.Columns.Count > 1)
                        {
                            throw SqlErrors.At(reference.Position, SqlErrorCode.InvalidDefinition,
                                EngineMessages.SqlForeignKeyColumnCount, 1, reference.Columns.Count);
                        }

                        foreignKeys.Add(new ForeignKeyInfo(constraint.Name, [column.Name], reference.Table,
                            reference.Columns, reference.OnDelete, reference.OnUpdate));
                        break;
                    }
                    case ColumnConstraintKind.Generated:
                        generated = constraint;
                        RequireConstant(constraint.Expression!, string.Format(CultureInfo.InvariantCulture,
                            EngineMessages.SqlWhereGenerated, column.Name), allowColumns: true);
                        break;
                }
            }

            // A generated column cannot be part of the primary key, so generated columns are never
            // the rowid alias or auto-increment. The rebuild in the generated-column pass relies
            // on this.
            if (generated is not null && primaryKeyColumnSet.Contains(column.Name))
            {
                throw SqlErrors.At(generated.Position, SqlErrorCode.InvalidDefinition, EngineMessages.SqlGeneratedPrimaryKey, column.Name);
            }

            // A column with no declared type is treated as Integer here. A generated column with
            // no type is retyped in the next pass.
            var type = column.Type ?? ColumnType.Integer;

            // COLLATE only makes sense on text, the same refusal a collated comparison makes
            if (columnCollation is not null && type.Type != DravonixType.Text)
                throw SqlErrors.At(column.Position, SqlErrorCode.InvalidDefinition, EngineMessages.SqlCollateNotText, column.Name, type.ToSql());

            var isPrimaryKey = primaryKeyColumnSet.Contains(column.Name);
            // Key columns are always NOT NULL. Text columns take their COLLATE or else the table
            // default, and every other type is Binary.
            columns.Add(new ColumnInfo(
                column.Name,
                type,
                notNull || isPrimaryKey,
                type.Type == DravonixType.Text ? (columnCollation ?? defaultCollation) : CollationKind.Binary,
                isPrimaryKey) { IsRowIdAlias = index == rowIdAlias, IsAutoincrement = index == rowIdAlias && autoincrement, DefaultValue = defaultValue, Generated = generated?.Expression, IsStored = generated?.Stored ?? false });

            if (generated is not null)
            {
                // Every generated column is queued here, typed or not. The next pass validates all
                // of them and retypes only those whose statement column has no type.
                generatedColumns.Add(index);
            }
        }

        // Checks the GENERATED columns and types those that declared none from their expressions.
        // A generated column may only name the ordinary columns of this table.
        foreach (var index in generatedColumns)
        {
            // The columns list is complete at this point, so a reference to a later column can be
            // checked.
            var column = columns[index];
            // A generated column naming another generated column is rejected. Entries replaced
            // further down keep Generated set, so the check still sees them.
            if (column.Generated!.Any(e => e is ColumnExpression reference
                                           && names.TryGetValue(reference.Column, out var i) && columns[i].IsGenerated, out var culprit))
            {
                throw SqlErrors.At(culprit.Position, SqlErrorCode.InvalidDefinition,
                    EngineMessages.SqlGeneratedUsesGenerated, column.Name, ((ColumnExpression)culprit).Column);
            }

            // A VIRTUAL column is computed by every read, so a name that is not one of the ordinary
            // columns has to fail here - left alone it would fail later, at a row that never reads it
            if (column.Generated!.Any(candidate => candidate is ColumnExpression reference && (reference.Table is not null && !reference.Table.Equals(tableName, StringComparison.OrdinalIgnoreCase) || !names.ContainsKey(reference.Column)), out var missing))
            {
                var reference = (ColumnExpression)missing;
                throw SqlErrors.At(reference.Position, SqlErrorCode.UnknownColumn, EngineMessages.SqlColumnNotInTable,
                    reference.Column, tableName);
            }

            // The test reads the statement, not the ColumnInfo, because ColumnInfo already holds
            // the Integer fallback type.
            if (statement.Columns[index].Type is null)
            {
                // The inference sees the full column list. It can only meet ordinary columns,
                // because references to generated ones were rejected just above. With no callback,
                // or a null result, the column fails as needing a type.
                var type = inferGeneratedType?.Invoke(column.Generated!, columns)
                    ?? throw SqlErrors.At(statement.Columns[index].Position, SqlErrorCode.InvalidDefinition,
                        EngineMessages.SqlGeneratedNeedsType, column.Name);

                // The rebuilt entry resets the collation to the table default for text and Binary
                // otherwise. It keeps NotNull, key flag, expression and storage kind.
                columns[index] = new ColumnInfo(column.Name, type, column.NotNull,
                    type.Type == DravonixType.Text ? defaultCollation : CollationKind.Binary, column.IsPrimaryKey)
                { IsRowIdAlias = false, Generated = column.Generated, IsStored = column.IsStored };
            }
        }

        foreach (var constraint in statement.Constraints)
        {
            switch (constraint.Kind)
            {
                case TableConstraintKind.Unique:
                    var uniqueColumns = new List<IndexColumn>();
                    foreach (var indexed in constraint.Columns)
                    {
                        // Unique columns are checked by name here. Their virtual status is checked
                        // only once every unique definition is collected.
                        RequireColumn(names, indexed.Name, indexed.Position, tableName);
                        uniqueColumns.Add(new IndexColumn(indexed.Name, indexed.Descending, indexed.Collation ?? default));
                    }

                    uniqueDefinitions.Add((constraint.Name, uniqueColumns, constraint.Position));
                    break;
                case TableConstraintKind.Check:
                    RequireConstant(constraint.Expression!, EngineMessages.SqlWhereCheck, allowColumns: true);
                    checks.Add(new CheckConstraintInfo(constraint.Name, constraint.Expression!, SqlFormatter.Format(constraint.Expression!)));
                    break;
                case TableConstraintKind.ForeignKey:
                {
                    var reference = constraint.Reference!;
                    var childColumns = new List<string>();
                    foreach (var indexed in constraint.Columns)
                    {
                        RequireColumn(names, indexed.Name, indexed.Position, tableName);
                        childColumns.Add(indexed.Name);
                    }

                    // An empty parent list passes. Otherwise the counts must match, so "FOREIGN
                    // KEY(a, b) REFERENCES p(x)" fails reporting 2 and 1.
                    if (reference.Columns.Count > 0 && reference.Columns.Count != childColumns.Count)
                    {
                        throw SqlErrors.At(reference.Position, SqlErrorCode.InvalidDefinition,
                            EngineMessages.SqlForeignKeyColumnCount, childColumns.Count, reference.Columns.Count);
                    }

                    foreignKeys.Add(new ForeignKeyInfo(constraint.Name, childColumns, reference.Table,
                        reference.Columns, reference.OnDelete, reference.OnUpdate));
                    break;
                }
            }
        }

        var uniques = new List<UniqueConstraintInfo>();

        // An INTEGER PRIMARY KEY is the rowid alias and carries no separate index; any other
        // primary key (composite, or a non-integer type) gets a unique index of its own.
        if (primaryKeyColumns is not null && rowIdAlias < 0)
        {
            uniques.Add(new UniqueConstraintInfo(
                primaryKeyName,
                WithCollations(primaryKeyColumns, columns, names),
                IsPrimaryKey: true,
                IndexName: AutoIndexName(tableName, 1)));
        }

        foreach (var unique in uniqueDefinitions)
        {
            foreach (var indexed in unique.Columns)
            {
                // Both column-level and table-level unique columns pass this check. The primary
                // key's index skips it because generated key columns were already rejected.
                if (columns[names[indexed.Name]].IsVirtual)
                {
                    throw SqlErrors.At(unique.Position, SqlErrorCode.InvalidDefinition, EngineMessages.SqlVirtualNotIndexable, indexed.Name);
                }
            }

            // The number is taken before the add, so for table "t" with a composite key the first
            // UNIQUE gets dravonix_autoindex_t_2, and without that key it gets dravonix_autoindex_t_1.
            uniques.Add(new UniqueConstraintInfo(
                unique.Name,
                WithCollations(unique.Columns, columns, names),
                IsPrimaryKey: false,
                IndexName: AutoIndexName(tableName, uniques.Count + 1)));
        }

        // All constraint names of a table share one namespace.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Anonymous constraints yield no name, so they never collide. Names are compared ignoring
        // case, so "pk" and "PK" clash.
        foreach (var name in AllConstraintNames(primaryKeyName, uniques, checks, foreignKeys))
        {
            if (!usedNames.Add(name))
            {
                // The error points at the whole statement rather than at either constraint.
                throw SqlErrors.At(statement.Position, SqlErrorCode.InvalidDefinition, EngineMessages.SqlDuplicateConstraintName, name, tableName);
            }
        }

        return new TableInfo(tableName, 0, columns, sql) { Uniques = uniques, Checks = checks, ForeignKeys = foreignKeys, PrimaryKeyName = primaryKeyName };
    }

    /// <summary>Name of an anonymous constraint's index; long and unusual so it cannot collide with a user name.</summary>
    public static string AutoIndexName(string table, int number) => string.Create(CultureInfo.InvariantCulture, $"{AutoIndexPrefix}{table}_{number}");

    /// <summary>Resolves index column collations: text columns honor a declared COLLATE, anything else is binary.</summary>
    public static List<IndexColumn> WithCollations(IReadOnlyList<IndexColumn> list, IReadOnlyList<ColumnInfo> columns, IReadOnlyDictionary<string, int> names)
    {
        var resolved = new List<IndexColumn>(list.Count);
        foreach (var indexed in list)
        {
            // Callers pass only names already found in the dictionary, so the lookup cannot miss.
            var column = columns[names[indexed.Name]];
            // An explicit COLLATE on a non-text column is dropped here and becomes Binary. For a
            // text column, an index collation left at default falls back to the column's resolved
            // collation.
            var collation = column.Type.Type == DravonixType.Text
                ? (indexed.Collation != default ? indexed.Collation : column.Collation)
                : CollationKind.Binary;
            // The column's declared spelling is stored, so "UNIQUE(ID)" on column "id" records
            // "id".
            resolved.Add(new IndexColumn(column.Name, indexed.Descending, collation));
        }

        return resolved;
    }

    /// <summary>
    /// Names are produced lazily in a fixed order: primary key, uniques, checks, then foreign keys.
    /// The duplicate check therefore reports the later of two clashing names.
    /// </summary>
    private static IEnumerable<string> AllConstraintNames(string? primaryName, List<UniqueConstraintInfo> uniques, List<CheckConstraintInfo> checks, List<ForeignKeyInfo> foreignKeys)
    {
        if (primaryName is not null)
        {
            yield return primaryName;
        }

        foreach (var unique in uniques)
        {
            // The primary key's name was already yielded above, so unique entries flagged
            // IsPrimaryKey are skipped here to avoid reporting it twice.
            if (unique.Name is not null && !unique.IsPrimaryKey)
            {
                yield return unique.Name;
            }
        }

        foreach (var check in checks)
        {
            if (check.Name is not null)
            {
                yield return check.Name;
            }
        }

        foreach (var foreignKey in foreignKeys)
        {
            if (foreignKey.Name is not null)
            {
                yield return foreignKey.Name;
            }
        }
    }

    private static void RequireColumn(Dictionary<string, int> names, string name, SourcePosition position, string table)
    {
        // The dictionary's comparer ignores case, so a differently cased reference still matches.
        if (!names.ContainsKey(name))
        {
            throw SqlErrors.At(position, SqlErrorCode.UnknownColumn, EngineMessages.SqlColumnNotInTable, name, table);
        }
    }

    /// <summary>
    /// DEFAULT, CHECK and GENERATED sit in the definition, so they may not yield anyone else's data:
    /// a parameter's value is data of whoever binds it, and a subquery reads arbitrary rows
    /// no constraint accounts for. A check's column is the column it guards; the default's pass the
    /// same walk and fail at it.
    /// </summary>
    public static void RequireConstant(SqlExpression expression, string where, bool allowColumns)
    {
        // Parameters and subqueries are always rejected. Column references are rejected only when
        // allowColumns is false, which is how DEFAULT differs from CHECK and GENERATED; a bare
        // niladic name such as CURRENT_TIMESTAMP is a function, not a column.
        if (expression.Any(e => e is ParameterExpression || (SqlAstWalker.IsSubquery(e))
            || (!allowColumns && e is ColumnExpression column && !(column.Table is null && FunctionRegistry.TryGetNiladic(column.Column, out _))), out var offender))
        {
            // The offending node picks the wording: parameter, column reference, or otherwise
            // subquery. The caller's where text names the clause being checked.
            var what = offender is ParameterExpression ? EngineMessages.SqlWhatParameter
                : offender is ColumnExpression ? EngineMessages.SqlWhatColumnReference
                : EngineMessages.SqlWhatSubquery;
            throw SqlErrors.At(offender.Position, SqlErrorCode.InvalidDefinition, EngineMessages.SqlNotAllowedIn, what, where);
        }
    }
}
