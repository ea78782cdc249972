/*
 * Turns bound scalar, EXISTS and IN subqueries into row delegates that the expression evaluator
 * calls once per enclosing row. Each delegate owns a Runner that opens the subplan, streams its
 * batches to a consumer callback, and closes it again. Uncorrelated results are stored in the
 * execution context under the subquery's id, so the subplan runs only on the first row that needs
 * it. Correlated subqueries push the enclosing row as the outer row for each run and are never
 * cached.
 */
using TalleLin.Catalog;
using TalleLin.Collations;
using TalleLin.Planning.Bound;
using TalleLin.Records;
using TalleLin.Sql;

namespace TalleLin.Execution;

/// <summary>
/// Compiles a <see cref="BoundSubquery"/> into a row delegate that runs its subplan
/// on demand.  Uncorrelated results are cached in the execution context and reused
/// for every later row.
/// </summary>
internal static class SubqueryEvaluator
{
    /// <summary>Compiles <paramref name="subquery"/> into an evaluator over the enclosing row.</summary>
    public static Evaluator Compile(BoundSubquery subquery) => subquery.Kind switch
    {
        SubqueryKind.Scalar => Scalar(subquery),
        SubqueryKind.Exists => Exists(subquery),
        _ => In(subquery),
    };

    /// <summary>
    /// A scalar subquery yields the subplan's single value, or <c>NULL</c> for an
    /// empty result.  The first row's value is read before the subplan is closed,
    /// because the value cell may belong to the pooled batch.
    /// </summary>
    private static Evaluator Scalar(BoundSubquery subquery)
    {
        // Created once at compile time, so every evaluation of this delegate reuses the runner's
        // single batch.
        Runner runner = new(subquery);
        int id = subquery.Id;
        bool correlated = subquery.IsCorrelated;
        Sql.SourcePosition position = subquery.Position;

        return (row, context) =>
        {
            // A cache hit skips the subplan entirely, and a miss falls through to run it.
            if (!correlated && context.TryGetCached(id, out object? cached))
            {
                return ((ValueBox)cached!).Value;
            }

            DravonixValue value = DravonixValue.Null;
            int count = 0;

            runner.Run(row, context, (batch, _) =>
            {
                // The count accumulates across batches, so a second row raises the shape error
                // whether it arrives in the first batch or a later one. For example, two batches
                // of one row each give count 2.
                count += batch.Count;
                if (count > 1)
                {
                    throw SqlErrors.At(position, SqlErrorCode.SubqueryShape,
                        Resources.EngineMessages.SqlSubqueryTooManyRows);
                }

                value = batch[0][0];
                // Returning true keeps the scan going, so a second row is still detected.
                return true;
            });

            // The value is cached only after the run completes, so a run that throws the
            // too-many-rows error leaves nothing cached.
            if (!correlated)
            {
                context.SetCached(id, new ValueBox(value));
            }

            return value;
        };
    }

    /// <summary>
    /// An <c>EXISTS</c> subquery is a scan that stops at the first row.  An
    /// uncorrelated one runs once per statement and is remembered for every later row.
    /// </summary>
    private static Evaluator Exists(BoundSubquery subquery)
    {
        Runner runner = new(subquery);
        int id = subquery.Id;
        bool correlated = subquery.IsCorrelated;

        return (row, context) =>
        {
            if (!correlated && context.TryGetCached(id, out object? cached))
            {
                return ((ValueBox)cached!).Value;
            }

            bool found = false;

            runner.Run(row, context, (_, _) =>
            {
                found = true;
                // Returning false ends the scan after the first batch, and the runner then
                // disposes the plan.
                return false;
            });

            DravonixValue result = SqlBoolean.From(found);
            if (!correlated)
            {
                context.SetCached(id, new ValueBox(result));
            }

            return result;
        };
    }

    /// <summary>
    /// An <c>IN</c> subquery applies SQL's three valued logic across the result's
    /// rows.  An uncorrelated result is hashed once and the hash is cached.  The
    /// keys are normalized with <see cref="KeyNormalization.Exact"/> for
    /// integer valued keys and <see cref="KeyNormalization.Double"/> whenever either side is
    /// <c>REAL</c>, so <c>1</c> matches <c>1.0</c> without rounding large integers.
    /// </summary>
    private static Evaluator In(BoundSubquery subquery)
    {
        Runner runner = new(subquery);
        // The left-hand operand is compiled once and evaluated against each enclosing row before
        // the subplan is considered.
        Evaluator operand = ExpressionCompiler.Compile(subquery.Operand);
        int id = subquery.Id;
        bool negated = subquery.Negated;
        CollationKind collation = subquery.CompareCollation;
        Sql.SourcePosition position = subquery.Position;

        KeyNormalization normalization = subquery.Operand.Type == DravonixType.Real
            || subquery.ColumnType == DravonixType.Real
            ? KeyNormalization.Double
            : KeyNormalization.Exact;
        // The same key settings encode both the cached set's entries and each probe, so equal
        // values produce equal byte keys.
        HashKeyColumn key = new(normalization, collation);

        if (!subquery.IsCorrelated)
        {
            return (row, context) =>
            {
                DravonixValue probe = operand(row, context);

                if (!context.TryGetCached(id, out object? cached))
                {
                    InSet set = new InSet();

                    runner.Run(row, context, (batch, _) =>
                    {
                        for (int i = 0; i < batch.Count; i++)
                        {
                            DravonixValue value = batch[i][0];
                            if (value.IsNull)
                            {
                                // NULL elements are not hashed. Only the flag records them, for
                                // the non-match case below.
                                set.HasNull = true;
                            }
                            else
                            {
                                set.Values.Add(HashKey.Encode(in value, key));
                            }
                        }
                        return true;
                    });

                    context.SetCached(id, set);
                    cached = set;
                }

                InSet sets = (InSet)cached!;
                // A NULL probe yields NULL for both IN and NOT IN, unless the result is empty.
                if (probe.IsNull)
                {
                    return sets.Values.Count == 0 && !sets.HasNull ? SqlBoolean.From(negated) : probe;
                }

                if (sets.Values.Contains(HashKey.Encode(in probe, key)))
                {
                    return SqlBoolean.From(!negated);
                }

                // Three-valued result: 3 IN (1, NULL) gives NULL, 3 NOT IN (1, NULL) gives NULL,
                // and 3 NOT IN (1, 2) gives true.
                return sets.HasNull ? DravonixValue.Null : SqlBoolean.From(negated);
            };
        }

        // A correlated result can change with every outer row, so no set is built. Each element is
        // compared directly using the subquery's collation.
        return (row, context) =>
        {
            DravonixValue probe = operand(row, context);

            bool found = false;
            bool sawNull = false;

            runner.Run(row, context, (batch, _) =>
            {
                for (int i = 0; i < batch.Count; i++)
                {
                    DravonixValue value = batch[i][0];
                    if (value.IsNull || probe.IsNull)
                    {
                        sawNull = true;
                        // A NULL probe against any row gives NULL, so the first row decides it.
                        if (probe.IsNull) return false;
                    }
                    else if (ValueOps.AreEqual(in probe, in value, collation, position))
                    {
                        found = true;
                        // A NULL seen before the match does not matter, because a match decides
                        // the result on its own.
                        return false;       // a match ends the probe
                    }
                }
                return true;
            });

            if (found)
            {
                return SqlBoolean.From(!negated);
            }

            // No match: NULL if the result held a NULL (unknown), otherwise the non-match result.
            return sawNull ? DravonixValue.Null : SqlBoolean.From(negated);
        };
    }

    /// <summary>
    /// Runs a subplan and hands each batch to a consumer until it returns false.
    /// A correlated subquery's enclosing row is pushed as the outer row for the run.
    /// The batch is allocated on first use and reused for every later run.
    /// </summary>
    private sealed class Runner
    {
        private BoundSubquery _subquery;
        private RowBatch? _batch;

        public Runner(BoundSubquery subquery) => _subquery = subquery;

        public void Run(DravonixValue[] row, ExecutionContext context, System.Func<RowBatch, ExecutionContext, bool> consume)
        {
            // The batch is sized to the subplan's width and created on the first run only.
            RowBatch batch = _batch ??= new RowBatch(_subquery.Plan!.Width);

            if (_subquery.IsCorrelated)
            {
                // The outer row is pushed before the try block, so the finally block pops it
                // exactly once, even when opening the plan or the consumer throws.
                context.PushOuter(row);
            }

            try
            {
                using Operator plan = _subquery.Plan!.Open(context);
                // The loop ends when the plan reports no more batches or the consumer asks to
                // stop. In both cases, the using declaration disposes the plan before the finally
                // block runs.
                while (plan.Next(batch))
                {
                    if (!consume(batch, context))
                    {
                        return;
                    }
                }
            }
            finally
            {
                // Clearing the batch after every run ensures the next run starts with an empty
                // batch, even after an early stop or an exception.
                batch.Clear();
                if (_subquery.IsCorrelated)
                {
                    context.PopOuter();
                }
            }
        }
    }

    /// <summary>Boxes a subquery's value so it can be cached in the execution context.</summary>
    private sealed class ValueBox
    {
        /// <summary>
        /// The context stores cached results as object references, so the value is wrapped in this
        /// class.
        /// </summary>
        public ValueBox(DravonixValue value) => Value = value;

        public DravonixValue Value { get; }
    }

    /// <summary>
    /// The buffered result of an uncorrelated <c>IN</c>: its keys and whether it held
    /// a <c>NULL</c>, since that decides between false and NULL for the non-match.
    /// </summary>
    private sealed class InSet
    {
        public bool HasNull { get; set; }
        /// <summary>
        /// Keys are encoded byte arrays, so the comparer is needed for lookups to match by content
        /// rather than by reference.
        /// </summary>
        public HashSet<byte[]> Values { get; } = new(ByteArrayComparer.Instance);
    }
}
