/*
 * Static guards that refuse schema changes that would strand other stored definitions, and the
 * shapes a compiled trigger takes. Removal checks gather the objects that still name the target
 * and fail with one message listing them. Name and parameter checks run over lexer tokens rather
 * than raw text, so they go by the SQL's real structure. Each trigger is compiled once into
 * scripts plus a parameter dictionary that every firing rewrites in place. Programs are grouped
 * per table and event, and one shared empty group stands for the common case of no triggers.
 */
using TalleLin.Catalog;
using TalleLin.Data;
using TalleLin.Execution;
using TalleLin.Execution.Dml;
using TalleLin.Planning.Logical;
using TalleLin.Resources;
using TalleLin.Sql;
using TalleLin.Transactions;
using TalleLin.Records;
using TalleLin.Planning;

namespace TalleLin.Engine;

/// <summary>
/// One logical session over a <see cref="CachedDatabase"/>. It owns the active transaction,
/// orchestrates each statement from tokens to result set, and persists the schema to a reserved
/// table. Schema changes made inside a transaction travel with it, and a rollback restores the
/// in-memory catalog to the storage it is rolled back to.
/// </summary>
internal sealed partial class DravonixSession : IStatementDatabases, ISchemaResolver, IDisposable
{
    /// <summary>
    /// An empty parameter set, for the common case of a statement with none.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, DravonixValue> NoParameters =
        new Dictionary<string, DravonixValue>();

    /// <summary>
    /// The output shape of an explained plan: one row per step, with its parent and a description.
    /// </summary>
    private static readonly IReadOnlyList<BoundOutputColumn> ExplainColumns =
        [Column("id", DravonixType.Integer), Column("parent", DravonixType.Integer), Column("detail", DravonixType.Text)];

    /// <summary>
    /// Throws when a column, table, or index cannot be removed because something else names it. A
    /// stored expression is compiled on every use, so a resolution that disappears silently would
    /// surface later as a <c>check expression references unknown column</c> against DDL that never
    /// mentioned the constraint.
    /// </summary>
    private static void RequireNoDependents(SchemaCatalog catalog, string name, string? column,
        bool ownTriggers, SourcePosition position, string message)
    {
        // The names that still refer to the target are collected first, so a single error can
        // report all of them at once.
        var dependents = Dependents(catalog, name, column, ownTriggers);
        // The message gets three arguments: the object name, the dependents joined with commas,
        // and the column, or an empty string when a whole table or index is being removed.
        if (dependents.Count > 0)
            throw SqlErrors.At(position, SqlErrorCode.InvalidDefinition, message,
                name, string.Join(", ", dependents), column ?? string.Empty);
    }

    /// <summary>
    /// Whether <paramref name="sql"/> names <paramref name="name"/> as an identifier anywhere. An
    /// over-match is the safe side: a view that is dropped when it did not use the object is an
    /// inconvenience, while one that survives to reference it is merely broken, and the name is
    /// already taken once DDL has run.
    /// </summary>
    private static bool MentionsName(string sql, string name)
    {
        // Tokenizing, rather than searching the text, means a string literal or a longer
        // identifier such as orders_archive never matches a search for orders.
        foreach (var token in SqlLexer.Tokenize(sql))
        {
            // Only identifier tokens count, and the comparison ignores case, so a stored Orders
            // matches a removal of ORDERS.
            if (token.Kind == TokenKind.Identifier
                && token.Text.Equals(name, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // Reached when no identifier token in the whole statement equals the name.
        return false;
    }

    /// <summary>
    /// Throws when <paramref name="sql"/> contains a parameter. Stored programs are fixed at
    /// creation: <c>prepare</c> supplies only the statement's own parameters, so a check that
    /// reached for one would fail on every later use with a confusing error.
    /// </summary>
    private static void RejectParameters(string sql, SourcePosition position, string message)
    {
        // The first parameter token found throws at once, so the rest of the text is not scanned.
        foreach (var token in SqlLexer.Tokenize(sql))
            if (token.Kind == TokenKind.Parameter)
                throw SqlErrors.At(position, SqlErrorCode.InvalidDefinition, message);
    }

    /// <summary>
    /// One trigger, compiled once into the scripts that run when it fires.
    /// </summary>
    private sealed class TriggerProgram
    {
        public required TriggerInfo Info { get; init; }

        /// <summary>
        /// The trigger's program, already a <see cref="CachedScript"/>. Each step's literals are
        /// read at run time through <see cref="Parameters"/>.
        /// </summary>
        public required CachedScript Body { get; init; }

        /// <summary>Null when the trigger has no <c>WHEN</c>.</summary>
        public CachedScript? When { get; init; }

        /// <summary>
        /// Which columns an <c>UPDATE OF</c> watches, or null when any change counts. Computed once
        /// here rather than per row.
        /// </summary>
        public int[]? UpdateOrdinals { get; init; }

        /// <summary>
        /// The values the program's parameters are bound to, with <see cref="NewNames"/> and
        /// <see cref="OldNames"/> saying which entries hold the firing row on each side. A firing
        /// replaces these, so no statement is planned or compiled per row.
        /// </summary>
        public required Dictionary<string, DravonixValue> Parameters { get; init; }

        /// <summary>
        /// Keys into Parameters for the new row's column values, overwritten on each firing.
        /// </summary>
        public required string[] NewNames { get; init; }

        /// <summary>
        /// Keys into Parameters for the old row's column values, overwritten on each firing.
        /// </summary>
        public required string[] OldNames { get; init; }
    }

    /// <summary>
    /// What fires for one (table, event) pair. Most tables have no triggers, and that empty
    /// answer is the common one.
    /// </summary>
    private sealed class TriggerSet
    {
        /// <summary>
        /// One shared instance serves every pair with no triggers, so its lists must never be added
        /// to.
        /// </summary>
        public static readonly TriggerSet None = new();

        public List<TriggerProgram> Before { get; } = new();

        public List<TriggerProgram> After { get; } = new();

        /// <summary>
        /// True when neither list has a program, so callers can skip all firing work for the row.
        /// </summary>
        public bool IsEmpty => Before.Count == 0 && After.Count == 0;
    }
}
