/*
 * Turns bound queries into trees of physical plan nodes. PlanQuery plans each SELECT core through
 * PlanCore and then adds set operations, a sort, a limit and a trim. PlanCore plans the FROM
 * clause through PlanChain, then adds aggregation, HAVING, window functions, the projection and
 * DISTINCT. PlanChain flattens the joins into a left-deep list and gives each condition to the
 * latest source it mentions. The first source gets an access from ChooseAccess, and each later one
 * gets a join strategy from JoinedAccess. Every cost and row count comes from stored statistics or
 * from DefaultRows, so it is only a rough estimate used to compare choices.
 */
using TalleLin.Catalog;
using TalleLin.Collations;
using TalleLin.Execution;
using TalleLin.Functions;
using TalleLin.Planning.Binding;
using TalleLin.Planning.Bound;
using TalleLin.Planning.Logical;
using TalleLin.Planning.Physical;
using TalleLin.Records;
using TalleLin.Sql;
using TalleLin.Sql.Ast;
using System;
using System.Collections.Generic;

namespace TalleLin.Planning;

/// <summary>
/// Chooses table access methods, join order, and join implementations.
/// Estimates are intentionally rough (1000 rows per base table, 1/2 per
/// selective filter); the aim is to avoid pathological plans when no
/// statistics are available, not to be precise.
/// </summary>
internal sealed class Planner
{
    /// <summary>
    /// Row count assumed for a table without statistics. ChooseAccess floors any count, this one or
    /// a stored one, at 1, so later divisions and logarithms always see a positive value.
    /// </summary>
    public const double DefaultRows = 1000;

    /// <summary>
    /// Result of ChooseAccess or LocalAccess. UsesCross marks an access whose seek values read
    /// columns of earlier join sources, so it has to run once per left row. Ordered marks an access
    /// that already yields rows in the requested order, so PlanQuery can leave out the sort. Cost
    /// is what JoinedAccess compares across its strategies.
    /// </summary>
    private sealed record AccessPlan(SourceNode Node, double Cost, double Rows, bool UsesCross, bool Ordered);

    /// <summary>Chooses the cheapest access: table scan, index scan, rowid seek, or automatic index.</summary>
    private AccessPlan ChooseAccess(BoundTableSource source, List<BoundExpression> conjuncts, bool allowCross, int width,
                                    OrderRequest? request, bool hasLimit)
    {
        TableInfo table = source.Table;
        // A stored count of zero still counts as one row. For example, statistics that report 0
        // give total = 1, which keeps every estimate derived below at 1 or more.
        double total = Math.Max(1, source.Resolved.Statistics?.Rows ?? DefaultRows);

        // Each extractable predicate becomes a search candidate for a useful
        // non-plain index, whether it is local or depends on an outer row.
        var expressionKeys = ExpressionKeys(source);
        // Each conjunct can add no term, one term, or two terms (a BETWEEN gives a lower and an
        // upper bound). The seek candidates below are built only from these terms.
        var terms = new List<SeekTerm>();
        // Holds the conjunct texts in ordinal string comparison. Implied matches a partial index's
        // predicate against this set by exact text.
        var signatures = new HashSet<string>(StringComparer.Ordinal);
        foreach (BoundExpression conjunct in conjuncts)
        {
            // allowCross decides whether a value may read columns of other sources at the same
            // query level. LocalAccess passes false and the nested-loop probe in JoinedAccess
            // passes true.
            Extract(conjunct, source, allowCross, terms, expressionKeys);
            // A conjunct whose signature comes back null is not recorded. Such a conjunct can
            // never satisfy a partial-index requirement.
            string? signature = BoundFormatter.Signature(conjunct, source.Offset, source.Width);
            if (signature is not null)
            {
                signatures.Add(signature);
            }
        }

        // Every candidate, seeks included, carries the full recombined predicate. A seek therefore
        // only narrows which rows are read, and each row it returns is still checked against all
        // conjuncts.
        BoundExpression? full = Combine(conjuncts);
        Func<DravonixValue[], ExecutionContext, bool>? predicate = full is null ? null : ExpressionCompiler.CompilePredicate(full);
        string? text = full is null ? null : BoundFormatter.Format(full);
        // All candidates share the same set of decoded columns and the same TableAccess. Only the
        // way rows are located differs between them.
        HashSet<int> needed = NeededColumns(source);
        TableAccess access = CreateAccess(source, needed);

        // The filter estimate halves the row count once per conjunct. For example, 1000 rows with
        // 3 conjuncts gives 125. With many conjuncts the estimate bottoms out at 1.
        double filtered = Math.Max(1, total / Math.Pow(2, conjuncts.Count));
        var candidates = new List<Candidate>();
        // Request terms use -1 for the rowid. A plain table scan walks the table in rowid order,
        // so it satisfies a request that leads with the rowid, and runs in reverse when that term
        // is descending.
        bool rowIdOrder = request is not null && request.Terms[0].Column == -1;
        // The table scan is always candidate zero, and its cost is the full row count. Building
        // the node is deferred to the lambda, so only the winning candidate's node is ever
        // created.
        candidates.Add(new Candidate(total, filtered, false, rowIdOrder, () => new TableScanNode
        {
            Access = access,
            RowWidth = width,
            Predicate = predicate,
            PredicateText = text,
            Reverse = rowIdOrder && request!.Terms[0].Descending,
            EstimatedRows = filtered
        }));
        AddRowIdCandidates(terms, access, width, predicate, text, total, request, candidates);

        // An index that is not plain qualifies only when the conjuncts imply
        // every term of its predicate.
        foreach (IndexInfo index in source.Resolved.Indexes)
        {
            IndexBinding? binding = BindingOf(source, index);
            // A plain index is always considered. Any other index needs a binding whose every
            // predicate term appears among the conjunct signatures.
            if (!index.IsPlain && (binding is null || !Implied(binding, signatures)))
            {
                continue;
            }
            AddIndexCandidates(index, binding, expressionKeys, source, terms, access, needed, width, predicate, text, total,
                               request, candidates);
        }

        // Picks the lowest cost and skips NaN costs. On a tie the earlier candidate stays, so the
        // table scan wins ties against every seek.
        Candidate best = candidates[0];
        for (int i = 1; i < candidates.Count; i++)
        {
            if (!double.IsNaN(candidates[i].Cost) && candidates[i].Cost < best.Cost)
            {
                best = candidates[i];
            }
        }

        // An ordered access is worth taking while its cost stays within a
        // logarithm-sized bound above the cheapest, which would still have to
        // sort its rows; with a LIMIT the ordered access counts at a tenth of its cost.
        if (request is not null && !best.Ordered)
        {
            // Runs only when an order is requested and the cheapest plan cannot supply it. The
            // ordered candidate with the lowest cost becomes the alternative.
            Candidate? ordered = null;
            foreach (Candidate candidate in candidates)
            {
                if (candidate.Ordered && (ordered is null || candidate.Cost < ordered.Cost))
                {
                    ordered = candidate;
                }
            }

            // Example: the best plan costs 1000 and has 125 rows, so the bound is 1000 + 125 ×
            // log2(127) × 0.1 ≈ 1087. An ordered full index scan costing 2500 is rejected without
            // a LIMIT, but counts as 250 with a LIMIT and is taken.
            if (ordered is not null
                && ordered.Cost * (hasLimit ? 0.1 : 1.0) <= best.Cost + best.Rows * Math.Log2(best.Rows + 2) * 0.1)
            {
                best = ordered;
            }
        }

        // The reported row count is capped at four times the filter estimate and floored at 1. For
        // example, with filtered = 125, an index estimate of 1000 is reported as 500. The cost
        // itself is not capped.
        return new AccessPlan(best.Build(), best.Cost,
            Math.Max(1, Math.Min(best.Rows, filtered * 4)), best.UsesCross, best.Ordered);
    }

    /// <summary>Rowid seeks get their own candidates since both equality and ranges are useful there.</summary>
    private static void AddRowIdCandidates(List<SeekTerm> terms, TableAccess access, int width,
                                           Func<DravonixValue[], ExecutionContext, bool>? predicate, string? text,
                                           double total, OrderRequest? request, List<Candidate> candidates)
    {
        // rowid = or IN (...) seek; the first such term is used.
        bool ascendingRowId = request is not null && request.Terms[0].Column == -1 && !request.Terms[0].Descending;
        // Only the first rowid equality or IN term is used. When one exists, the method returns
        // before any rowid range is looked at.
        foreach (SeekTerm term in terms)
        {
            if (term.Column == -1 && term.Op is SeekOp.Equal or SeekOp.In)
            {
                // Cost and row estimate both equal the number of values. For example, rowid IN (3,
                // 5, 9) gives a candidate costing 3.
                var values = new Evaluator[term.Values.Count];
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = Compile(term.Values[i]);
                }

                // Only an ascending rowid request counts as satisfied here. The node is built
                // without Reverse, so a descending rowid request still needs a sort.
                candidates.Add(new Candidate(values.Length, values.Length, term.Cross, ascendingRowId, () => new TableScanNode
                {
                    Access = access,
                    RowWidth = width,
                    RowIds = values,
                    Predicate = predicate,
                    PredicateText = text,
                    EstimatedRows = values.Length
                }));
                return;
            }
        }

        // Either the exclusive or the inclusive form of a bound is accepted, and the first
        // matching term in list order is used.
        SeekTerm? low = Find(terms, -1, SeekOp.Lower, SeekOp.LowerInclusive);
        SeekTerm? high = Find(terms, -1, SeekOp.Upper, SeekOp.UpperInclusive);
        if (low is null && high is null)
        {
            return;
        }

        // One bound keeps a third of the rows and two bounds keep a ninth. For example, 1000 rows
        // gives about 333 or 111.
        double rows = Math.Max(1, total / (low is not null && high is not null ? 9 : 3));
        // A rowid range scan can run in reverse to satisfy a descending rowid request.
        bool orderedRange = request is not null && request.Terms[0].Column == -1;
        bool reverse = orderedRange && request!.Terms[0].Descending;
        // The candidate depends on outer values when either bound does.
        candidates.Add(new Candidate(rows, rows, low?.Cross == true || high?.Cross == true, orderedRange, () => new TableScanNode
        {
            Access = access,
            RowWidth = width,
            Low = low is null ? null : Compile(low.Values[0]),
            LowInclusive = low?.Op == SeekOp.LowerInclusive,
            High = high is null ? null : Compile(high.Values[0]),
            HighInclusive = high?.Op == SeekOp.UpperInclusive,
            Reverse = reverse,
            Predicate = predicate,
            PredicateText = text,
            EstimatedRows = rows
        }));
    }

    /// <summary>
    /// Returns the first term in list order on the given column with either of the two operators,
    /// or null when none matches.
    /// </summary>
    private static SeekTerm? Find(List<SeekTerm> terms, int column, SeekOp a, SeekOp b)
    {
        foreach (SeekTerm term in terms)
        {
            if (term.Column == column && (term.Op == a || term.Op == b))
            {
                return term;
            }
        }

        return null;
    }

    /// <summary>
    /// Gives each distinct expression key of this source's indexes a
    /// synthetic negative column number and its value type.
    /// </summary>
    private static Dictionary<string, (int Column, DravonixType Type)> ExpressionKeys(BoundTableSource source)
    {
        // Maps an expression-key signature to its synthetic column number and value type, using
        // ordinal string comparison.
        var result = new Dictionary<string, (int Column, DravonixType Type)>(StringComparer.Ordinal);
        foreach (IndexBinding index in source.Indexes)
        {
            for (int i = 0; i < index.Columns.Count; i++)
            {
                string? signature = index.ColumnSignatures[i];
                BoundExpression? definition = index.Columns[i];
                // Positions that hold a plain column have no signature or definition and are
                // skipped. So are null-typed definitions and signatures that already have a
                // number.
                if (signature is null || definition is null || definition.Type == DravonixType.Null
                    || result.ContainsKey(signature))
                {
                    continue;
                }

                // Numbers start at -2 and go down (-2, -3, -4 …). -1 stays the rowid and ordinals
                // from 0 up stay real columns, so the three kinds never clash. The same expression
                // used by two indexes gets a single number.
                result[signature] = (-2 - result.Count, definition.Type);
            }
        }

        return result;
    }

    /// <summary>
    /// Finds the binding by reference identity with the catalog index. The result is null when this
    /// source has no binding for it.
    /// </summary>
    private static IndexBinding? BindingOf(BoundTableSource source, IndexInfo index)
    {
        foreach (IndexBinding candidate in source.Indexes)
        {
            if (ReferenceEquals(candidate.Index, index))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Every predicate requirement of the index must appear exactly among the conjunct signatures.
    /// An index with no requirements passes.
    /// </summary>
    private static bool Implied(IndexBinding binding, HashSet<string> signatures)
    {
        foreach (string requirement in binding.PredicateSignatures)
        {
            if (requirement.Length == 0 || !signatures.Contains(requirement))
            {
                return false;
            }
        }

        return true;
    }

    private static void AddIndexCandidates(IndexInfo index, IndexBinding? binding,
                                           Dictionary<string, (int Column, DravonixType Type)> expressionKeys,
                                           BoundTableSource source, List<SeekTerm> terms, TableAccess access,
                                           HashSet<int> needed, int width,
                                           Func<DravonixValue[], ExecutionContext, bool>? predicate, string? text,
                                           double total, OrderRequest? request, List<Candidate> candidates)
    {
        TableInfo table = source.Table;
        // Holds each index key position in the numbering that SeekTerm uses: a table ordinal, a
        // negative expression-key number, or int.MinValue.
        var keyColumns = new int[index.Columns.Count];
        var keyTypes = new DravonixType[keyColumns.Length];
        for (int i = 0; i < keyColumns.Length; i++)
        {
            if (index.Columns[i].Expression is null)
            {
                // A plain key column takes its ordinal and its declared type from the table.
                keyColumns[i] = table.GetOrdinal(index.Columns[i].Name);
                keyTypes[i] = table.Columns[keyColumns[i]].Type.Type;
            }
            else
            {
                string? signature = binding?.ColumnSignatures[i];
                // An expression key takes the synthetic number that ExpressionKeys gave its
                // signature, so extracted terms on the same expression can match it.
                if (signature is not null && expressionKeys.TryGetValue(signature, out var key))
                {
                    keyColumns[i] = key.Column;
                    keyTypes[i] = key.Type;
                }
                else
                {
                    keyColumns[i] = int.MinValue; // unusable: no term can name this key
                }
            }
        }

        // Equalities bind the leading key columns; at most one IN terminates
        // the run. The next key column may carry lower/upper bounds.
        var equalities = new List<SeekTerm>();
        bool usedIn = false;
        // Each position tries an equality first and falls back to an IN only while no IN has been
        // used. The run stops at the first position that has neither. For example, on index (a, b,
        // c) with a = 1, b IN (2, 3) and c IN (4, 5), the equalities are a and b, and c is left
        // for a range.
        for (int i = 0; i < keyColumns.Length; i++)
        {
            SeekTerm? term = FindUsable(terms, index, keyColumns, keyTypes, i, SeekOp.Equal);
            if (term is null && !usedIn)
            {
                term = FindUsable(terms, index, keyColumns, keyTypes, i, SeekOp.In);
                usedIn = term is not null;
            }

            if (term is null)
            {
                break;
            }

            equalities.Add(term);
        }

        SeekTerm? low = null;
        SeekTerm? high = null;
        // Range bounds are searched only at the first key position after the equality prefix. The
        // exclusive operator is tried before the inclusive one.
        if (equalities.Count < keyColumns.Length)
        {
            int position = equalities.Count;
            low = FindUsable(terms, index, keyColumns, keyTypes, position, SeekOp.Lower)
                  ?? FindUsable(terms, index, keyColumns, keyTypes, position, SeekOp.LowerInclusive);
            high = FindUsable(terms, index, keyColumns, keyTypes, position, SeekOp.Upper)
                   ?? FindUsable(terms, index, keyColumns, keyTypes, position, SeekOp.UpperInclusive);
        }

        // Which key positions the scan must supply (index-only path).
        bool[]? covering = index.HasExpressions ? null : new bool[keyColumns.Length];
        // The scan can be index-only when the index has no expression keys and every needed column
        // is a key column that IndexKeys.IsRecoverable accepts. One failure sets covering to null,
        // so the table row is read. When no columns are needed, the array stays all false and the
        // scan is still index-only.
        foreach (int column in needed)
        {
            if (covering is null)
            {
                break;
            }

            int position = Array.IndexOf(keyColumns, column);
            if (position < 0 || !IndexKeys.IsRecoverable(table.Columns[column], index.Columns[position]))
            {
                covering = null;
                break;
            }

            covering[position] = true;
        }

        // Cost per row: 1 when the index alone supplies the values, 2.5 when each index entry also
        // leads to a table row read.
        double cost = covering is not null ? 1 : 2.5;
        // A seek candidate exists only when at least one equality or bound applies to the index.
        if (equalities.Count > 0 || low is not null || high is not null)
        {
            long[]? perKey = null;
            // The base estimate, in order of preference: the full count when there are no
            // equalities; the stored rows-per-key entry for the prefix length when statistics have
            // enough entries; 1 for a unique index with every key bound; otherwise total ÷ 10^k.
            // For example, 1000 rows with 2 equalities and no statistics gives 10.
            double rows = equalities.Count == 0 ? total
                : (source.Resolved.Statistics?.RowsPerKey.TryGetValue(index.Name, out perKey) ?? false)
                  && perKey!.Length >= equalities.Count
                    ? Math.Max(1, perKey[equalities.Count - 1])
                : index.IsUnique && equalities.Count == keyColumns.Length ? 1
                : Math.Max(1, total / Math.Pow(10, equalities.Count));
            // Each term multiplies the estimate by its number of values. For example, an IN with
            // three values triples it, and a plain equality leaves it unchanged.
            foreach (SeekTerm term in equalities)
            {
                rows *= term.Values.Count;
            }

            // A range cuts the estimate to a third for one bound and to a ninth for two, as the
            // rowid range does.
            if (low is not null || high is not null)
            {
                rows = Math.Max(1, rows / (low is not null && high is not null ? 9 : 3));
            }

            bool descending;
            // Equality-bound columns are skipped when matching the order. An IN or a range limits
            // which directions count as ordered.
            bool ordered = Ordering(request, index, keyColumns, table, equalities, usedIn,
                                    low is not null || high is not null, out descending);

            // The seek depends on outer values when any of its equality or bound terms does.
            bool crossed = equalities.Exists(e => e.Cross) || low?.Cross == true || high?.Cross == true;
            double estimated = rows;

            // The node is built only if this candidate wins, and the seek values are compiled at
            // that point. The reverse flag comes from Ordering.
            Func<bool, IndexScanNode> make = reverse => new IndexScanNode
            {
                Access = access,
                RowWidth = width,
                Index = index,
                KeyColumns = keyColumns,
                KeyTypes = keyTypes,
                Equalities = CompileEqualities(equalities),
                Low = low is null ? null : Compile(low.Values[0]),
                LowInclusive = low?.Op == SeekOp.LowerInclusive,
                High = high is null ? null : Compile(high.Values[0]),
                HighInclusive = high?.Op == SeekOp.UpperInclusive,
                Reverse = reverse,
                IndexOnlyColumns = covering,
                Predicate = predicate,
                PredicateText = text,
                EstimatedRows = estimated
            };
            // Example: 10 estimated rows cost 11 when index-only and 26 when table rows are read.
            // The added 1 keeps a seek from costing zero.
            candidates.Add(new Candidate(1 + estimated * cost, estimated, crossed, ordered,
                                         () => make(descending)));
        }

        // A full index scan is offered only to satisfy an order, with no terms used at all. It is
        // estimated at every row and costs the full count times the per-row cost.
        if (request is not null && Ordering(request, index, keyColumns, table, new List<SeekTerm>(), false, false,
                                            out bool fullReverse))
        {
            candidates.Add(new Candidate(total * cost, total, false, true, () => new IndexScanNode
            {
                Access = access,
                RowWidth = width,
                Index = index,
                KeyColumns = keyColumns,
                KeyTypes = keyTypes,
                Equalities = Array.Empty<Evaluator[]>(),
                Reverse = fullReverse,
                IndexOnlyColumns = covering,
                Predicate = predicate,
                PredicateText = text,
                EstimatedRows = total
            }));
        }
    }

    /// <summary>
    /// Compiles the value lists of the equality terms of an index seek.
    /// </summary>
    private static Evaluator[][] CompileEqualities(List<SeekTerm> equalities)
    {
        // Gives one array per bound key position, holding one evaluator per value: a single one
        // for an equality and one per list item for an IN.
        var equalityValues = new Evaluator[equalities.Count][];
        for (int i = 0; i < equalityValues.Length; i++)
        {
            IReadOnlyList<BoundExpression> values = equalities[i].Values;
            equalityValues[i] = new Evaluator[values.Count];
            for (int value = 0; value < values.Count; value++)
            {
                equalityValues[i][value] = Compile(values[value]);
            }
        }

        return equalityValues;
    }

    /// <summary>
    /// Returns the first term in list order with the given operator on the column at this key
    /// position. A key marked int.MinValue matches no extracted term.
    /// </summary>
    private static SeekTerm? FindUsable(List<SeekTerm> terms, IndexInfo index, int[] keyColumns, DravonixType[] keyTypes,
                                        int position, SeekOp op)
    {
        foreach (SeekTerm term in terms)
        {
            // Terms on other operators or on other columns are passed over.
            if (term.Op != op || term.Column != keyColumns[position])
            {
                continue;
            }

            // A text key's byte order equals its comparison order only for the
            // collation it was built with.
            if (keyTypes[position] == DravonixType.Text && term.Collation != index.Columns[position].Collation)
            {
                continue;
            }

            return term;
        }

        return null;
    }

    /// <summary>
    /// Checks whether an index scan (descending when its own key is exactly
    /// reversed) matches the requested row order.
    /// </summary>
    private static bool Ordering(OrderRequest? request, IndexInfo index, int[] keyColumns, TableInfo table,
                                 List<SeekTerm> equalities, bool inUsed, bool hasRange, out bool reverse)
    {
        // reverse is false on every early exit. It is set only once the whole request has been
        // walked.
        reverse = false;
        if (request is null || inUsed)
        {
            return false; // IN keys interleave; prefix order is not whole-table order
        }

        // Request columns pinned by an equality have a single value inside the seek, so they
        // impose no order.
        var equalityColumns = new HashSet<int>();
        foreach (SeekTerm term in equalities)
        {
            equalityColumns.Add(term.Column);
        }

        // Matching starts at the first key position after the equality prefix. resolved stays null
        // until some term fixes the scan direction, and every later term must agree with it.
        int position = equalities.Count;
        bool? resolved = null;
        foreach (var term in request.Terms)
        {
            if (term.Column >= 0 && equalityColumns.Contains(term.Column))
            {
                continue; // pinned by an equality
            }

            // A rowid term is accepted only after every key position has been matched. Its own
            // descending flag is the direction it asks for.
            if (term.Column == -1)
            {
                if (position < keyColumns.Length)
                {
                    return false;
                }

                bool requestedRowId = term.Descending;
                if (resolved is not null && resolved != requestedRowId)
                {
                    return false;
                }

                resolved = requestedRowId;
                break; // rowid is unique, later terms cannot matter
            }

            // Each remaining request term must name the next key column in sequence, or the index
            // cannot supply the order.
            if (position >= keyColumns.Length || keyColumns[position] != term.Column)
            {
                return false;
            }

            IndexColumn key = index.Columns[position];
            // The text check compares the request's collation with the key's collation.
            if (table.Columns[term.Column].Type.Type == DravonixType.Text && term.Collation != key.Collation)
            {
                return false; // would need a resort to compare bytes of another collation
            }

            // A term asks for a reverse scan when its direction differs from the key's direction.
            // For example, with key (a ASC, b DESC), ORDER BY a DESC, b ASC needs reverse on both
            // terms and passes. ORDER BY a ASC, b ASC mixes forward and reverse and fails.
            bool required = term.Descending != key.Descending;
            if (resolved is not null && resolved != required)
            {
                return false;
            }

            resolved = required;
            position++;
        }

        // When equalities pin every request term, resolved stays null, the scan runs forward, and
        // the method reports a match.
        reverse = resolved.GetValueOrDefault();
        return !(reverse && hasRange); // ranges are only scanned forward
    }

    /// <summary>Columns the access has to decode: used stored columns and the inputs of used virtual columns.</summary>
    private static HashSet<int> NeededColumns(BoundTableSource source)
    {
        TableInfo table = source.Table;
        var needed = new HashSet<int>();
        // The rowid slot and the rowid alias column are never put in the decode set.
        foreach (int ordinal in source.Used)
        {
            if (ordinal == source.RowIdSlot || ordinal == table.RowIdOrdinal)
            {
                continue;
            }

            // A stored column is decoded directly. A virtual column instead adds the columns its
            // definition reads.
            if (!table.Columns[ordinal].IsVirtual)
            {
                needed.Add(ordinal);
                continue;
            }

            foreach ((int target, BoundExpression definition) in source.VirtualColumns)
            {
                if (target != ordinal)
                {
                    continue;
                }

                // The columns read by the virtual definition are added, again leaving out the
                // rowid.
                var readColumns = new HashSet<int>();
                BoundWalker.CollectColumns(definition, readColumns);
                foreach (int column in readColumns)
                {
                    if (column != source.RowIdSlot && column != table.RowIdOrdinal)
                    {
                        needed.Add(column);
                    }
                }
            }
        }

        return needed;
    }

    private static TableAccess CreateAccess(BoundTableSource source, HashSet<int> needed)
    {
        TableInfo table = source.Table;
        // Decode ordinals are sorted ascending.
        var decode = new int[needed.Count];
        needed.CopyTo(decode);
        Array.Sort(decode);

        // Indexed by table ordinal. Only decoded columns that have a default expression get an
        // evaluator, and every other slot stays null.
        var defaults = new Evaluator[table.Columns.Count];
        foreach (int ordinal in decode)
        {
            BoundExpression? expression = source.Defaults[ordinal];
            if (expression is not null)
            {
                defaults[ordinal] = Compile(expression);
            }
        }

        // Only virtual columns the query actually uses get a compiled evaluator.
        var virtuals = new List<(int Target, Evaluator Expression)>();
        foreach ((int target, BoundExpression expression) in source.VirtualColumns)
        {
            if (source.Used.Contains(target))
            {
                virtuals.Add((target, Compile(expression)));
            }
        }

        return new TableAccess
        {
            Database = source.Resolved.DatabaseAlias,
            Table = table,
            Alias = source.Name,
            Offset = source.Offset,
            DecodeOrdinals = decode,
            Defaults = defaults,
            Virtuals = virtuals.ToArray()
        };
    }

    /// <summary>Adds the seek terms that a comparison ("&gt;", "&lt;=", "="), a BETWEEN, or an IN list yields.</summary>
    private static void Extract(BoundExpression condition, BoundTableSource source, bool allowCross, List<SeekTerm> terms,
                                Dictionary<string, (int Column, DravonixType Type)> keys)
    {
        // Conditions other than the three cases below yield no term.
        switch (condition)
        {
            // NotEqual gives no seek. The column side is tried on the left first, and only when
            // that fails is the comparison read the other way round.
            case BoundBinary binary when binary.IsComparison && binary.Operator != BinaryOperator.NotEqual:
                if (TryColumn(binary.Left, source, keys, out int leftColumn) && TryValue(binary.Right, source, allowCross, out bool rightCross))
                {
                    // The column is on the left, so the operator is taken as written; for example,
                    // col < v becomes an Upper bound.
                    terms.Add(new SeekTerm(leftColumn, Op(binary.Operator, false), new[] { binary.Right }, binary.CompareCollation, rightCross));
                }
                else if (TryColumn(binary.Right, source, keys, out int rightColumn) && TryValue(binary.Left, source, allowCross, out bool leftCross))
                {
                    // The column is on the right, so the operator is flipped; for example, v < col
                    // becomes a Lower bound on col.
                    terms.Add(new SeekTerm(rightColumn, Op(binary.Operator, true), new[] { binary.Left }, binary.CompareCollation, leftCross));
                }
                break;

            case BoundBetween between when !between.Negated:
                // A BETWEEN gives its two inclusive terms only when both bounds are usable values.
                // Otherwise it gives nothing.
                if (TryColumn(between.Operand, source, keys, out int column)
                    && TryValue(between.Low, source, allowCross, out bool lowCross)
                    && TryValue(between.High, source, allowCross, out bool highCross))
                {
                    terms.Add(new SeekTerm(column, SeekOp.LowerInclusive, new[] { between.Low }, between.CompareCollation, lowCross));
                    terms.Add(new SeekTerm(column, SeekOp.UpperInclusive, new[] { between.High }, between.CompareCollation, highCross));
                }
                break;

            // If any list value is unusable, the whole IN gives no term. A one-item list becomes a
            // plain equality, which lets it join the equality prefix before any IN.
            case BoundInList list when !list.Negated:
                if (TryColumn(list.Operand, source, keys, out int inColumn))
                {
                    bool cross = false;
                    foreach (BoundExpression value in list.Values)
                    {
                        if (!TryValue(value, source, allowCross, out bool valueCross))
                        {
                            return;
                        }

                        cross |= valueCross;
                    }

                    terms.Add(new SeekTerm(inColumn, list.Values.Count == 1 ? SeekOp.Equal : SeekOp.In,
                                           list.Values, list.CompareCollation, cross));
                }
                break;
        }
    }

    /// <summary>
    /// Maps a comparison with the column on the left to a seek bound, and mirrors it when flipped
    /// is true. The default arm covers the remaining comparison operators. For example, 5 &lt;= col
    /// flipped gives LowerInclusive.
    /// </summary>
    private static SeekOp Op(BinaryOperator op, bool flipped) => op switch
    {
        BinaryOperator.Equal => SeekOp.Equal,
        BinaryOperator.Less => flipped ? SeekOp.Lower : SeekOp.Upper,
        BinaryOperator.LessOrEqual => flipped ? SeekOp.LowerInclusive : SeekOp.UpperInclusive,
        BinaryOperator.Greater => flipped ? SeekOp.Upper : SeekOp.Lower,
        _ => flipped ? SeekOp.UpperInclusive : SeekOp.LowerInclusive
    };

    /// <summary>True when the expression is this source's own column (or its rowid alias) or an indexed expression key.</summary>
    private static bool TryColumn(BoundExpression expression, BoundTableSource source,
                                  Dictionary<string, (int Column, DravonixType Type)> keys, out int column)
    {
        // column is reported only when the method returns true.
        column = 0;
        // COLLATE wrappers are stripped. The collation used for the seek is the one the comparison
        // itself records.
        while (expression is BoundCollate collated)
        {
            expression = collated.Operand;
        }

        // A non-column expression can still match an indexed expression key by its signature, and
        // then reports that key's synthetic number.
        if (expression is not BoundColumn && keys.Count > 0)
        {
            string? signature = BoundFormatter.Signature(expression, source.Offset, source.Width);
            if (signature is not null && keys.TryGetValue(signature, out var key))
            {
                column = key.Column;
                return true;
            }
        }

        // The expression must be a column of the current query level that lies inside this
        // source's slot range.
        if (expression is not BoundColumn local || local.Depth != 0
            || local.Ordinal < source.Offset || local.Ordinal >= source.Offset + source.Width)
        {
            return false;
        }

        // Converts from the shared row layout to the table's own ordinal.
        int ordinal = local.Ordinal - source.Offset;
        // Both the rowid slot and the rowid alias column map to the shared rowid number -1.
        if (ordinal == source.RowIdSlot || ordinal == source.Table.RowIdOrdinal)
        {
            column = -1; // rowid
            return true;
        }

        column = ordinal;
        // A virtual column reports its ordinal but returns false, so no seek is built on it.
        return !source.Table.Columns[ordinal].IsVirtual;
    }

    /// <summary>True when the expression depends on no column of this source's own row.</summary>
    private static bool TryValue(BoundExpression expression, BoundTableSource source, bool allowCross, out bool cross)
    {
        // cross becomes true when the value reads a column of another source at the same query
        // level.
        cross = false;
        // Walks every node of the expression tree, not just the top one.
        foreach (BoundExpression node in BoundWalker.All(expression))
        {
            switch (node)
            {
                case BoundColumn column:
                    if (column.Depth > 0)
                    {
                        continue; // outer scope, constant for this scan
                    }

                    if (column.Ordinal >= source.Offset && column.Ordinal < source.Offset + source.Width)
                    {
                        return false; // references this source's own row
                    }

                    // The break leaves only the switch, so walking continues and can still reject
                    // later nodes.
                    cross = true;
                    break;
                // A correlated subquery or a non-deterministic call could change from row to row,
                // so the expression is not used as a seek value.
                case BoundSubquery sq when sq.IsCorrelated:
                    return false;
                case BoundCall call when !call.Function.Deterministic:
                    return false;
            }
        }

        // A value that reads other sources is accepted only when the caller allows cross terms.
        return allowCross || !cross;
    }

    // ---- Queries --------------------------------------------------------

    public PlanNode PlanQuery(BoundQuery query)
    {
        PlanNode node;
        bool ordered = false;
        // A single SELECT is planned with its ORDER BY and its LIMIT flag, and may report that its
        // access already supplies the order.
        if (query.Compound.Count == 0)
        {
            node = PlanCore(query.First, query.OrderBy, query.Limit is not null, out ordered);
        }
        else
        {
            // For compound queries, each part is planned without an order and converted to the
            // result column types. The parts are then chained left-associatively, so A UNION B
            // EXCEPT C becomes (A UNION B) EXCEPT C, and the estimates add up.
            HashKeyColumn[] distinctColumns = HashColumns(query.Columns);
            node = Convert(PlanCore(query.First, Array.Empty<BoundOrderTerm>(), false, out _), query.First, query.Columns);
            foreach (BoundCompoundPart part in query.Compound)
            {
                PlanNode right = Convert(PlanCore(part.Core, Array.Empty<BoundOrderTerm>(), false, out _), part.Core, query.Columns);
                node = new SetOperationNode
                {
                    Left = node,
                    Right = right,
                    Operator = part.Operator,
                    Columns = distinctColumns,
                    EstimatedRows = node.EstimatedRows + right.EstimatedRows
                };
            }
        }

        if (query.OrderBy.Count > 0)
        {
            // The sort is left out only when the chosen access already yields the requested order.
            if (!ordered)
            {
                // Each key uses the term's Index as the column position in the row, with its own
                // direction and collation.
                var keys = new SortKey[query.OrderBy.Count];
                for (int i = 0; i < keys.Length; i++)
                {
                    BoundOrderTerm term = query.OrderBy[i];
                    keys[i] = new SortKey(term.Index, term.Descending, term.Collation);
                }

                // TopCount passes the SortNode limit plus offset when a LIMIT exists, and null
                // otherwise.
                node = new SortNode { Child = node, Keys = keys, TopCount = TopCount(query), EstimatedRows = node.EstimatedRows };
            }
        }

        if (query.Limit is not null || query.Offset is not null)
        {
            // The limit and offset are applied after sorting.
            node = new LimitNode
            {
                Child = node,
                Limit = query.Limit is null ? null : Compile(query.Limit),
                Offset = query.Offset is null ? null : Compile(query.Offset),
                EstimatedRows = node.EstimatedRows
            };
        }

        // Any columns beyond the result's column count are dropped from the output rows.
        if (node.Width > query.Columns.Count)
        {
            node = new TrimNode { Child = node, Count = query.Columns.Count, EstimatedRows = node.EstimatedRows };
        }

        return node;
    }

    public static Evaluator Compile(BoundExpression expression) => ExpressionCompiler.Compile(expression);

    /// <summary>Chooses the byte representation used by hash operations for a value type.</summary>
    public static HashKeyColumn HashColumn(DravonixType type, CollationKind collation) => new(
        type == DravonixType.Real ? KeyNormalization.Double : KeyNormalization.Exact, collation);

    /// <summary>Row-key descriptors for DISTINCT, set operators, and recursive duplicate control.</summary>
    private static HashKeyColumn[] HashColumns(IReadOnlyList<BoundOutputColumn> columns)
    {
        // Builds one hash key descriptor per result column, from that column's value type and
        // collation.
        var result = new HashKeyColumn[columns.Count];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = HashColumn(columns[i].ValueType, columns[i].Collation);
        }

        return result;
    }

    /// <summary>
    /// Returns null without a LIMIT. Otherwise it returns an evaluator that computes limit plus
    /// offset when the query runs.
    /// </summary>
    private static Evaluator? TopCount(BoundQuery query)
    {
        if (query.Limit is null)
        {
            return null;
        }

        Evaluator limit = Compile(query.Limit);
        Evaluator? offset = query.Offset is null ? null : Compile(query.Offset);
        return (row, context) =>
        {
            DravonixValue count = limit(row, context);
            if (count.IsNull || count.AsInt64() < 0)
            {
                return DravonixValue.Null; // negative LIMIT means no limit
            }

            long skip = 0;
            if (offset is not null)
            {
                DravonixValue value = offset(row, context);
                // A null or negative offset counts as zero.
                skip = value.IsNull || value.AsInt64() < 0 ? 0 : value.AsInt64();
            }

            // The addition saturates. For example, limit 10 with offset 5 gives 15, and limit
            // long.MaxValue with offset 1 stays long.MaxValue instead of overflowing.
            return DravonixValue.FromInt64(count.AsInt64() > long.MaxValue - skip ? long.MaxValue : count.AsInt64() + skip);
        };
    }

    /// <summary>Adds a type conversion layer where a lower source is not in the result column's type class.</summary>
    private static PlanNode Convert(PlanNode plan, BoundSelectCore core, IReadOnlyList<BoundOutputColumn> columns)
    {
        // Reads the part's leading row positions as the result columns and converts each one whose
        // type differs from the result type.
        bool changed = false;
        var projections = new Evaluator[columns.Count];
        for (int i = 0; i < columns.Count; i++)
        {
            // A per-iteration copy, so each closure reads its own column.
            int index = i;
            BoundExpression source = core.Projections[i];
            DravonixType target = columns[i].ValueType;
            // A column is converted only when both types are known (neither is Null) and differ.
            // Otherwise it passes through unchanged.
            if (source.Type != target && source.Type != DravonixType.Null && target != DravonixType.Null)
            {
                changed = true;
                SourcePosition position = source.Position;
                projections[i] = (row, _) => FunctionTypes.ToCommon(row[index], target, position);
            }
            else
            {
                projections[i] = (row, _) => row[index];
            }
        }

        // When no column needed converting, the plan comes back unchanged and no extra projection
        // is added.
        return changed
            ? new ProjectNode { Child = plan, Projections = projections, Label = "CONVERT", EstimatedRows = plan.EstimatedRows }
            : plan;
    }

    private PlanNode PlanCore(BoundSelectCore core, IReadOnlyList<BoundOrderTerm> orderBy, bool hasLimit, out bool ordered)
    {
        ordered = false;
        PlanNode node;
        // A SELECT without FROM runs over one empty row. Its WHERE becomes an ordinary filter.
        if (core.From is null)
        {
            node = SingleRowNode.Instance;
            if (core.Where is not null)
            {
                node = Filter(node, core.Where);
            }
        }
        else
        {
            // An index order is requested only when the SELECT ends at the
            // access method: no aggregation, DISTINCT, or per-row rewriting
            // after the scan.
            OrderRequest? request = null;
            // An index order is requested only for a single table source.
            if (orderBy.Count > 0 && !core.IsAggregate && !core.Distinct && core.Windows is null
                && core.From is BoundTableSource singleSource)
            {
                request = OrderRequest.Create(core, orderBy, singleSource);
            }

            // Splits the WHERE into conjuncts so PlanChain can place each one at the earliest
            // source that can check it.
            node = PlanChain(core.From, Split(core.Where), core.From.Width, request, hasLimit, out ordered, out _);
        }

        if (core.IsAggregate)
        {
            // Group keys get compiled evaluators plus hash descriptors that choose a byte form
            // from their type and collation.
            var keys = new Evaluator[core.GroupKeys.Count];
            var keyColumns = new HashKeyColumn[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i] = Compile(core.GroupKeys[i]);
                keyColumns[i] = HashColumn(core.GroupKeys[i].Type, core.GroupKeys[i].Collation);
            }

            var aggregates = new AggregateSpec[core.Aggregates.Count];
            for (int i = 0; i < aggregates.Length; i++)
            {
                BoundAggregate aggregate = core.Aggregates[i];
                aggregates[i] = new AggregateSpec(aggregate.Kind, aggregate.Argument is null ? null : Compile(aggregate.Argument),
                                                  aggregate.Distinct, aggregate.Argument?.Type ?? DravonixType.Null, aggregate.Collation,
                                                  aggregate.Argument?.Position ?? SourcePosition.Start)
                {
                    Separator = aggregate.Separator is null ? null : Compile(aggregate.Separator)
                };
            }

            // Without GROUP BY there is exactly one output row. With grouping, the estimate is a
            // tenth of the input, floored at 1.
            node = new AggregateNode { Child = node, Keys = keys, KeyColumns = keyColumns, Aggregates = aggregates,
                                       EstimatedRows = keys.Length == 0 ? 1 : Math.Max(1, node.EstimatedRows / 10) };
            // HAVING filters the grouped rows, after aggregation.
            if (core.Having is not null)
            {
                node = Filter(node, core.Having);
            }
        }

        WindowBinding? windows = core.Windows;
        if (windows is not null)
        {
            // Records on the binding, before the window node is built, the width of the rows
            // entering it.
            windows.BaseWidth = node.Width;
            node = new WindowNode { Child = node, Windows = CompileWindows(windows), EstimatedRows = node.EstimatedRows };
        }

        // The projection runs after aggregation and windows, so its expressions can read their
        // outputs.
        var projections = new Evaluator[core.Projections.Count];
        for (int i = 0; i < projections.Length; i++)
        {
            projections[i] = Compile(core.Projections[i]);
        }

        node = new ProjectNode { Child = node, Projections = projections, EstimatedRows = node.EstimatedRows };
        // The DISTINCT key covers only the first VisibleCount projected columns. Any columns after
        // them are not compared.
        if (core.Distinct)
        {
            var distinctColumns = new HashKeyColumn[core.VisibleCount];
            for (int i = 0; i < distinctColumns.Length; i++)
            {
                distinctColumns[i] = HashColumn(core.Projections[i].Type, core.Projections[i].Collation);
            }

            node = new DistinctNode { Child = node, Columns = distinctColumns, EstimatedRows = node.EstimatedRows };
        }

        return node;
    }

    private static WindowSpecPlan[] CompileWindows(WindowBinding binding)
    {
        // Compiles each window into a WindowSpecPlan. Arguments, partition keys, order keys and
        // frame offsets become evaluators.
        var result = new WindowSpecPlan[binding.Windows.Count];
        for (int i = 0; i < result.Length; i++)
        {
            BoundWindow window = binding.Windows[i];
            var arguments = new Evaluator[window.Arguments.Count];
            for (int a = 0; a < arguments.Length; a++)
            {
                arguments[a] = Compile(window.Arguments[a]);
            }

            var partitions = new Evaluator[window.PartitionBy.Count];
            var partitionCollations = new CollationKind[partitions.Length];
            for (int p = 0; p < partitions.Length; p++)
            {
                partitions[p] = Compile(window.PartitionBy[p]);
                // Only text partition keys keep their collation. Every other type is compared as
                // Binary.
                partitionCollations[p] = window.PartitionBy[p].Type == DravonixType.Text ? window.PartitionBy[p].Collation
                    : CollationKind.Binary;
            }

            var orders = new Evaluator[window.OrderBy.Count];
            var descending = new bool[orders.Length];
            var orderCollations = new CollationKind[orders.Length];
            for (int o = 0; o < orders.Length; o++)
            {
                orders[o] = Compile(window.OrderBy[o].Expression);
                descending[o] = window.OrderBy[o].Descending;
                orderCollations[o] = window.OrderBy[o].Collation;
            }

            result[i] = new WindowSpecPlan
            {
                Function = window.Function,
                Aggregate = window.Aggregate,
                Arguments = arguments,
                Partition = partitions,
                PartitionCollations = partitionCollations,
                Order = orders,
                Descending = descending,
                OrderCollations = orderCollations,
                Unit = window.Unit,
                StartKind = window.StartKind,
                StartOffset = window.StartOffset is null ? null : Compile(window.StartOffset),
                EndKind = window.EndKind,
                EndOffset = window.EndOffset is null ? null : Compile(window.EndOffset),
                ResultType = window.ResultType,
                Collation = window.Collation,
                Name = window.Name,
                Position = window.Position
            };
        }

        return result;
    }

    public PlanNode PlanRecursive(PlanNode anchor, BoundSelectCore recursive, IReadOnlyList<BoundOutputColumn> columns,
                                  WorkingTableNode working, bool distinct, BoundExpression? limit, BoundExpression? offset)
    {
        // The recursive step is planned like a compound part: no order, its types converted to the
        // result columns, then trimmed to their count.
        PlanNode step = Convert(PlanCore(recursive, Array.Empty<BoundOrderTerm>(), false, out _), recursive, columns);
        if (step.Width > columns.Count)
        {
            step = new TrimNode { Child = step, Count = columns.Count, EstimatedRows = step.EstimatedRows };
        }

        // The recursive result is estimated at ten times the anchor's rows, counting the anchor as
        // at least one row.
        PlanNode node = new RecursiveCteNode
        {
            Anchor = anchor,
            Recursive = step,
            Working = working,
            Distinct = distinct,
            Columns = HashColumns(columns),
            EstimatedRows = Math.Max(1, anchor.EstimatedRows) * 10
        };
        // A LIMIT or OFFSET on the CTE wraps the whole recursive node.
        if (limit is not null || offset is not null)
        {
            node = new LimitNode { Child = node, Limit = limit is null ? null : Compile(limit), Offset = offset is null ? null : Compile(offset), EstimatedRows = node.EstimatedRows };
        }

        return node;
    }

    /// <summary>
    /// Every filter is assumed to keep half of its input, floored at 1.
    /// </summary>
    private static FilterNode Filter(PlanNode child, BoundExpression condition) => new()
    {
        Child = child,
        Predicate = ExpressionCompiler.CompilePredicate(condition),
        PredicateText = BoundFormatter.Format(condition),
        EstimatedRows = Math.Max(1, child.EstimatedRows / 2)
    };

    /// <summary>Divides a condition on top-level ANDs.</summary>
    public static List<BoundExpression> Split(BoundExpression? condition)
    {
        // A null condition gives an empty list.
        var result = new List<BoundExpression>();
        if (condition is null)
        {
            return result;
        }

        // Right is pushed before left, so left is popped first and the original order is kept. For
        // example, (a AND b) AND c gives [a, b, c].
        var stack = new Stack<BoundExpression>();
        stack.Push(condition);
        while (stack.Count > 0)
        {
            BoundExpression current = stack.Pop();
            if (current is BoundBinary { Operator: BinaryOperator.And } binary)
            {
                stack.Push(binary.Right);
                stack.Push(binary.Left);
            }
            else
            {
                result.Add(current);
            }
        }

        return result;
    }

    /// <summary>Connects conditions with AND in the original order.</summary>
    public static BoundExpression? Combine(IReadOnlyList<BoundExpression> conjuncts)
    {
        // Returns null for an empty list and the condition itself for a single one.
        if (conjuncts.Count == 0)
        {
            return null;
        }

        // Builds a left-deep tree: [a, b, c] becomes (a AND b) AND c, typed Boolean and placed at
        // the first condition's position.
        BoundExpression result = conjuncts[0];
        for (int i = 1; i < conjuncts.Count; i++)
        {
            result = new BoundBinary(result.Position, BinaryOperator.And, result, conjuncts[i], DravonixType.Boolean);
        }

        return result;
    }

    // ---- FROM clause ----------------------------------------------------

    private PlanNode PlanChain(BoundFrom root, List<BoundExpression> where, int width, OrderRequest? request, bool hasLimit,
                               out bool ordered, out double rows)
    {
        // Each item records the join kind and ON condition of the join that brought it in. The
        // first item is always Inner with no ON.
        var items = new List<FromItem>();
        Flatten(root, items);

        // Conditions are assigned to the smallest prefix of sources that
        // contains all referenced columns; outer joins keep their ON term
        // attached to their own step because their semantics depend on it.
        var localConditions = new List<BoundExpression>[items.Count];
        // Holds conditions that must run after an outer join has produced its null-extended rows.
        var postLeftFilters = new List<BoundExpression>[items.Count];
        for (int i = 0; i < items.Count; i++)
        {
            localConditions[i] = new List<BoundExpression>();
            postLeftFilters[i] = new List<BoundExpression>();
        }

        // WHERE terms and the ON terms of inner joins form one pool, so they can move to any step.
        var crossPredicates = new List<BoundExpression>(where);
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].Kind == JoinKind.Left)
            {
                localConditions[i].AddRange(Split(items[i].On));
            }
            else
            {
                crossPredicates.AddRange(Split(items[i].On));
            }
        }

        // Each pooled condition goes to the latest item it references, and to item 0 when it
        // references none. When that item is a LEFT join, the condition has to see the
        // null-extended rows, so it becomes a filter above the join instead of a join condition.
        foreach (BoundExpression condition in crossPredicates)
        {
            int owner = LastItem(condition, items);
            (items[owner].Kind == JoinKind.Left ? postLeftFilters[owner] : localConditions[owner]).Add(condition);
        }

        ordered = false;
        // The first iteration always sets current.
        PlanNode current = null!;
        rows = 1;
        for (int i = 0; i < items.Count; i++)
        {
            if (i == 0)
            {
                // The order request reaches the access only when the chain has a single source,
                // because a join would mix up the rows.
                AccessPlan access = LocalAccess(items[0], localConditions[0], width, items.Count == 1 ? request : null, hasLimit);
                current = access.Node;
                rows = access.Rows;
                ordered = access.Ordered;
            }
            else
            {
                // JoinedAccess returns the new running row estimate through rows.
                SourceNode right = JoinedAccess(items[i], localConditions[i], width, rows, out rows);
                current = new JoinNode
                {
                    Left = current,
                    Right = right,
                    IsLeftJoin = items[i].Kind == JoinKind.Left,
                    RightOffset = items[i].Start,
                    RightWidth = items[i].From.Width,
                    EstimatedRows = rows
                };
            }

            // The post-join filters wrap the join and halve the running estimate.
            if (postLeftFilters[i].Count > 0)
            {
                current = Filter(current, Combine(postLeftFilters[i])!);
                rows = Math.Max(1, rows / 2);
            }
        }

        return current;
    }

    private static void Flatten(BoundFrom from, List<FromItem> items)
    {
        // Only the left side of each join is walked, so the list follows the left-deep spine. A
        // join nested on the right stays as one item, and LocalAccess plans it as its own chain.
        if (from is BoundJoin join)
        {
            Flatten(join.Left, items);
            items.Add(new FromItem(join.Right, join.Kind, join.Condition));
        }
        else
        {
            items.Add(new FromItem(from, JoinKind.Inner, null));
        }
    }

    private static int LastItem(BoundExpression condition, List<FromItem> items)
    {
        // Finds the highest-numbered item holding any current-level column of the condition. For
        // example, t1.a = t3.b gives the index of t3. Outer-level columns are ignored.
        int last = 0;
        foreach (BoundExpression node in BoundWalker.All(condition))
        {
            if (node is BoundColumn column && column.Depth == 0)
            {
                // Only items after the current best are checked, so the result can only grow.
                for (int i = items.Count - 1; i > last; i--)
                {
                    if (items[i].Contains(column.Ordinal))
                    {
                        last = i;
                        break;
                    }
                }
            }
        }

        return last;
    }

    private static bool OnlyUses(BoundExpression expression, FromItem item, out bool usesItem)
    {
        // A constant expression returns true with usesItem false. The hash-key search relies on
        // this to require at least one of the item's columns.
        usesItem = false;
        foreach (BoundExpression node in BoundWalker.All(expression))
        {
            if (node is BoundColumn column && column.Depth == 0)
            {
                if (!item.Contains(column.Ordinal))
                {
                    return false;
                }

                usesItem = true;
            }
        }

        return true;
    }

    private AccessPlan LocalAccess(FromItem item, List<BoundExpression> conjuncts, int width, OrderRequest? request, bool hasLimit)
    {
        switch (item.From)
        {
            case BoundTableSource source:
            {
                // A first source or a materialized source may not use values from other sources.
                return ChooseAccess(source, conjuncts, false, width, request, hasLimit);
            }

            case BoundDerivedSource derived:
            {
                // A derived table filters its rows with the conjuncts assigned to it.
                BoundExpression? predicate = Combine(conjuncts);
                // The derived table's estimate is divided by the number of conjuncts plus one. For
                // example, 100 rows with one conjunct gives 50.
                double rows = Math.Max(1, derived.Plan.EstimatedRows / (conjuncts.Count + 1));
                SourceNode node = new DerivedNode
                {
                    Plan = derived.Plan,
                    Alias = derived.Name,
                    Offset = derived.Offset,
                    RegionWidth = derived.Width,
                    RowWidth = width,
                    Predicate = predicate is null ? null : ExpressionCompiler.CompilePredicate(predicate),
                    PredicateText = predicate is null ? null : BoundFormatter.Format(predicate),
                    EstimatedRows = rows
                };
                // Reading a derived table is charged its full estimated row count, before any
                // filtering.
                return new AccessPlan(node, derived.Plan.EstimatedRows, rows, false, false);
            }

            default:
            {
                // A nested join is planned as its own chain and read like a
                // derived table.
                PlanNode plan = PlanChain(item.From, new List<BoundExpression>(), width, null, false, out _, out double nested);
                BoundExpression? predicate = Combine(conjuncts);
                double rows = Math.Max(1, nested / (conjuncts.Count + 1));
                SourceNode node = new DerivedNode
                {
                    Plan = plan,
                    Alias = "(join)",
                    Offset = item.From.Offset,
                    SourceOffset = item.From.Offset,
                    RegionWidth = item.From.Width,
                    RowWidth = width,
                    Predicate = predicate is null ? null : ExpressionCompiler.CompilePredicate(predicate),
                    PredicateText = predicate is null ? null : BoundFormatter.Format(predicate),
                    EstimatedRows = rows
                };
                return new AccessPlan(node, nested, rows, false, false);
            }
        }
    }

    private SourceNode JoinedAccess(FromItem item, List<BoundExpression> conjuncts, int width, double leftRows, out double rows)
    {
        // Splits the conjuncts: local ones read only this item's columns, and the remaining ones
        // also read earlier sources.
        var local = new List<BoundExpression>();
        var remaining = new List<BoundExpression>();
        foreach (BoundExpression conjunct in conjuncts)
        {
            (OnlyUses(conjunct, item, out _) ? local : remaining).Add(conjunct);
        }

        // Alternative A: seek the right table once per left row (nested loop).
        double nestedCost = double.PositiveInfinity;
        AccessPlan? eachPass = null;
        // The per-row probe sees every conjunct and may seek on values from earlier sources.
        if (item.From is BoundTableSource source)
        {
            eachPass = ChooseAccess(source, conjuncts, true, width, null, false);
            // A nested loop is costed only when the probe uses such values. Otherwise its cost
            // stays infinite, and a probe without cross terms is left to the hash and materialize
            // paths.
            if (eachPass.UsesCross)
            {
                nestedCost = leftRows * eachPass.Cost;
            }
        }

        // Hash candidate and the cross-insensitive fallback "materialize once,
        // loop per row". Cross filters stay out of that fallback, so it cannot
        // share the nested loop's plan or estimates.
        AccessPlan materialized = LocalAccess(item, local, width, null, false);
        // Looks for hash keys only in the conjuncts that cross sources.
        List<HashJoinKey> equalities = HashKeys(remaining, item);
        // Example: a materialized cost of 1000 with 50 left rows gives hash 1050 and loop 1000 +
        // 50 × 125 = 7250. A probe seek costing 11 gives nested 550, so the nested loop wins.
        double hashCost = equalities.Count > 0 ? materialized.Cost + leftRows : double.PositiveInfinity;
        double loopCost = materialized.Cost + leftRows * materialized.Rows;

        BoundExpression? remainingPredicate = Combine(remaining);
        // On equal costs the nested loop wins, then the hash lookup.
        if (eachPass is not null && nestedCost <= hashCost && nestedCost <= loopCost)
        {
            rows = Math.Max(1, leftRows * eachPass.Rows);
            return eachPass.Node;
        }

        if (hashCost <= loopCost)
        {
            // Build keys are evaluated on the materialized rows, probe keys on each left row.
            Evaluator[] build = new Evaluator[equalities.Count];
            Evaluator[] probe = new Evaluator[equalities.Count];
            HashKeyColumn[] keyColumns = new HashKeyColumn[equalities.Count];
            var keyText = new List<string>(equalities.Count);
            for (int i = 0; i < equalities.Count; i++)
            {
                build[i] = Compile(equalities[i].Build);
                probe[i] = Compile(equalities[i].Probe);
                keyColumns[i] = equalities[i].Column;
                keyText.Add(BoundFormatter.Format(equalities[i].Conjunct));
            }

            // Each left row is assumed to match a tenth of the materialized rows, but at least
            // one.
            rows = Math.Max(1, leftRows * Math.Max(1, materialized.Rows / 10));
            return new HashLookupNode
            {
                Source = materialized.Node,
                Offset = item.Start,
                RegionWidth = item.From.Width,
                RowWidth = width,
                BuildKeys = build,
                ProbeKeys = probe,
                KeyColumns = keyColumns,
                KeyText = string.Join(" AND ", keyText),
                Predicate = remainingPredicate is null ? null : ExpressionCompiler.CompilePredicate(remainingPredicate),
                PredicateText = remainingPredicate is null ? null : BoundFormatter.Format(remainingPredicate),
                EstimatedRows = rows
            };
        }

        // The loop estimate divides the cross product by one plus the number of remaining
        // conjuncts.
        rows = Math.Max(1, leftRows * materialized.Rows / (remaining.Count + 1));
        return new MaterializeNode
        {
            Source = materialized.Node,
            Offset = item.Start,
            RegionWidth = item.From.Width,
            RowWidth = width,
            Predicate = remainingPredicate is null ? null : ExpressionCompiler.CompilePredicate(remainingPredicate),
            PredicateText = remainingPredicate is null ? null : BoundFormatter.Format(remainingPredicate),
            EstimatedRows = rows
        };
    }

    /// <summary>
    /// Finds equality conjuncts usable as hash join keys: one side reads only
    /// this item's columns, the other side none of them.
    /// </summary>
    private static List<HashJoinKey> HashKeys(List<BoundExpression> cross, FromItem item)
    {
        // Each key keeps its conjunct so the plan text can show it. Conjuncts that are not keys
        // stay in the remaining predicate.
        var result = new List<HashJoinKey>();
        foreach (BoundExpression conjunct in cross)
        {
            // Only a top-level equality can become a hash key.
            if (conjunct is not BoundBinary { Operator: BinaryOperator.Equal } equal)
            {
                continue;
            }

            BoundExpression probe, build;
            // The build side must read this item's columns and nothing else. The probe side must
            // read none of them and must be hashable.
            if (OnlyUses(equal.Left, item, out bool leftUses) && leftUses && UsesNone(equal.Right, item) && Hashable(equal.Right))
            {
                build = equal.Left;
                probe = equal.Right;
            }
            else if (OnlyUses(equal.Right, item, out bool rightUses) && rightUses && UsesNone(equal.Left, item) && Hashable(equal.Left))
            {
                build = equal.Right;
                probe = equal.Left;
            }
            else
            {
                continue;
            }

            if (!Hashable(build))
            {
                continue; // the build side cannot be hashed
            }

            // Affinities must put equal values into one byte representation
            // (integer/real pairs normalize to a double; any other difference
            // would change which rows compare equal).
            if (build.Type != probe.Type && !(ValueOps.IsNumeric(build.Type) && ValueOps.IsNumeric(probe.Type)))
            {
                // The two sides' types differ and are not both numeric, so hashing could split
                // values that compare equal. The pair is skipped.
                continue;
            }

            // If either side is Real, both are normalized to a double. For example, integer 3 and
            // real 3.0 then hash alike. Otherwise bytes are compared exactly.
            KeyNormalization normalization = build.Type == DravonixType.Real || probe.Type == DravonixType.Real
                ? KeyNormalization.Double : KeyNormalization.Exact;
            result.Add(new HashJoinKey(build, probe, new HashKeyColumn(normalization, equal.CompareCollation), conjunct));
        }

        return result;
    }

    /// <summary>
    /// Outer-level columns do not count as using the item.
    /// </summary>
    private static bool UsesNone(BoundExpression expression, FromItem item)
    {
        foreach (BoundExpression node in BoundWalker.All(expression))
        {
            if (node is BoundColumn column && column.Depth == 0 && item.Contains(column.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Rejects an expression that could give a different value each time it is evaluated.
    /// </summary>
    private static bool Hashable(BoundExpression expression)
    {
        foreach (BoundExpression node in BoundWalker.All(expression))
        {
            if ((node is BoundSubquery { IsCorrelated: true })
                || (node is BoundCall { Function.Deterministic: false }))
            {
                return false; // re-evaluated per hashed row; might vary per call
            }
        }

        // A Null-typed side never becomes a hash key.
        return expression.Type != DravonixType.Null;
    }

    /// <summary>
    /// Each item covers the half-open slot range [Start, End) of the shared row, which is what
    /// Contains tests.
    /// </summary>
    private sealed record FromItem(BoundFrom From, JoinKind Kind, BoundExpression? On)
    {
        public int Start => From.Offset;
        public int End => From.Offset + From.Width;
        public bool Contains(int ordinal) => ordinal >= Start && ordinal < End;
    }

    /// <summary>
    /// The lower operators bound the column from below (column &gt; or &gt;= value). The upper
    /// operators bound it from above.
    /// </summary>
    private enum SeekOp
    {
        Equal,
        In,
        Lower,
        LowerInclusive,
        Upper,
        UpperInclusive
    }

    /// <summary>
    /// Build is run only for the winning candidate, so the losing ones never build or compile a
    /// node.
    /// </summary>
    private sealed record Candidate(double Cost, double Rows, bool UsesCross, bool Ordered, Func<SourceNode> Build);

    /// <param name="Values">
    /// One value (or, for <see cref="SeekOp.In"/>, the whole IN list) per term.
    /// </param>
    private sealed record SeekTerm(int Column, SeekOp Op, IReadOnlyList<BoundExpression> Values,
                                   CollationKind Collation, bool Cross);

    /// <summary>
    /// Build is evaluated over this item's rows and Probe over the left row. Column picks the byte
    /// normalization and collation for both.
    /// </summary>
    private sealed record HashJoinKey(BoundExpression Build, BoundExpression Probe, HashKeyColumn Column,
                                      BoundExpression Conjunct);
}
