/*
 * Keeps one table's stored rows and secondary index trees consistent while rows are inserted,
 * updated and deleted within a write scope. The constructor opens every tree on the context's
 * pager and prepares a decoder, and Rebind moves the writer to another context. Callers run
 * Prepare before Insert, while Update runs it itself. Each write changes the table tree keyed by
 * the encoded rowid, then every index, then tells the observer. Foreign keys reach other tables'
 * writers through the scope, and those writers can call back into this one, so the shared key
 * buffer is filled only after such calls return.
 */
using TalleLin.BTree;
using TalleLin.Catalog;
using TalleLin.Collations;
using TalleLin.Engine;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Sql;
using TalleLin.Sql.Ast;
using TalleLin.Storage;

namespace TalleLin.Execution.Dml;

/// <summary>Maintains rows, indexes, sequences, constraints and foreign keys for one table.</summary>
internal sealed class TableWriter
{
  /// <summary>
  /// Supplies the table, its indexes, defaults, generated-column and check evaluators, and the
  /// foreign key links this writer enforces.
  /// </summary>
  private readonly WriteTarget _target;
  private readonly WriteScope _scope;
  /// <summary>
  /// Holds the opened index trees, parallel to _target.Indexes by position; IndexPosition and the
  /// loops over both arrays rely on that order.
  /// </summary>
  private readonly BTree.BTree[] _indexes;
  private readonly TableDecoder _decoder;
  /// <summary>
  /// Holds the column defaults already converted to each column's type; the array is filled in
  /// place, so the decoder sees the values refreshed by Rebind.
  /// </summary>
  private readonly DravonixValue[] _decoderDefaults;

  private ExecutionContext _context;
  private Pager _pager;
  private BTree.BTree _table;
  /// <summary>
  /// Holds the cached largest rowid, or null until NextRowId first reads it from the tree; Insert
  /// raises it and Rebind clears it.
  /// </summary>
  private long? _maxRowId;
  private DravonixValue[]? _encodeBuffer;
  /// <summary>
  /// Holds the rowids whose Delete is still running, so a cascade that reaches the same row again
  /// returns at once instead of recursing.
  /// </summary>
  private readonly HashSet<long> _deleting = new();
  /// <summary>
  /// Serves as a scratch buffer for the encoded rowid key, shared by Read, FindConflict,
  /// ContainsRowId and the writes; any nested call through this writer overwrites it.
  /// </summary>
  private readonly byte[] _key = new byte[KeyEncoder.RowIdLength];

  /// <summary>Opens the trees of the target and evaluates the defaults.</summary>
  /// <param name="target">What is written.</param>
  /// <param name="context">The execution context.</param>
  /// <param name="scope">The enclosing write scope.</param>
  public TableWriter(WriteTarget target, ExecutionContext context, WriteScope scope)
  {
    _target = target;
    _context = context;
    _scope = scope;
    _pager = context.GetPager(target.Database);
    _indexes = new BTree.BTree[target.Indexes.Length];
    // _indexes must already be allocated here, because OpenTrees fills it in place.
    _table = OpenTrees();
    _decoderDefaults = new DravonixValue[target.Table.Columns.Count];
    EvaluateDefaults();

    // Pairs each virtual column's ordinal with its evaluator, so the decoder can compute those
    // columns when rows are read back.
    var generated = new List<(int, Evaluator)>();
    for (var i = 0; i < target.Table.Columns.Count; i++)
      if (target.Table.Columns[i].IsVirtual)
        generated.Add((i, target.Generated[i]!));

    _decoder = new TableDecoder(target.Table, 0, target.StoredOrdinals, _decoderDefaults, generated.ToArray());
  }

  /// <summary>Re-anchors the writer on another execution context, reopening pager-bound state only when the pager changed.</summary>
  /// <param name="context">A context sharing the same write scope.</param>
  public void Rebind(ExecutionContext context)
  {
    _context = context;
    var pager = context.GetPager(_target.Database);
    // Reopens the trees only when the pager differs, since they are bound to the pager they were
    // opened on.
    if (!ReferenceEquals(pager, _pager))
    {
      _pager = pager;
      _table = OpenTrees();
    }

    // Defaults run against the context, so they are evaluated again for the new one. The cached
    // max rowid and the in-progress delete set are cleared so nothing from the previous context
    // carries over.
    EvaluateDefaults();
    _maxRowId = null;
    _deleting.Clear();
  }

  private BTree.BTree OpenTrees()
  {
    for (var i = 0; i < _indexes.Length; i++) _indexes[i] = new BTree.BTree(_pager, _target.Indexes[i].Index.RootPage, BTreeKind.Index);
    return new BTree.BTree(_pager, _target.Table.RootPage, BTreeKind.Table);
  }

  /// <summary>Evaluates every column default into the decoder's defaults.</summary>
  private void EvaluateDefaults()
  {
    for (var i = 0; i < _decoderDefaults.Length; i++)
    {
      // A column without a default gets null. Otherwise the default is evaluated with no row and
      // converted to the column's type.
      var source = _target.Defaults[i]?.Invoke(Array.Empty<DravonixValue>(), _context);
      _decoderDefaults[i] = source is null ? DravonixValue.Null : Assignment.Convert(source.Value, _target.Table.Columns[i]);
    }
  }

  /// <summary>Overrides the row size limit, in bytes, for tests; <see langword="null"/> restores the default.</summary>
  internal static int? RowSizeLimitForTests
  {
    // The value is AsyncLocal, so an override set by a test applies only to its own async flow.
    get => RowSizeOverride.Value;
    set => RowSizeOverride.Value = value;
  }

  /// <summary>The write target.</summary>
  public WriteTarget Target => _target;

  /// <summary>Builds a candidate row initialised with the defaults.</summary>
  public DravonixValue[] NewRow()
  {
    // The row is _target.Width wide, which leaves room for the hidden rowid slot beyond the
    // table's columns.
    var row = new DravonixValue[_target.Width];
    for (var i = 0; i < _target.Table.Columns.Count; i++)
    {
      // These defaults stay unconverted; Prepare converts every non-generated column later.
      var value = _target.Defaults[i]?.Invoke([], _context);
      row[i] = value ?? DravonixValue.Null;
    }

    // Clears the rowid slot, so Prepare picks a fresh rowid unless the caller sets one.
    row[_target.RowIdSlot] = DravonixValue.Null;
    return row;
  }

  /// <summary>Reads one row, decoding it straight into the full candidate shape.</summary>
  /// <param name="rowId">The rowid.</param>
  /// <returns>The row, or <see langword="null"/> when absent.</returns>
  public DravonixValue[]? Read(long rowId)
  {
    // Looks up the payload by rowid and decodes it into a full-width row with the rowid slot
    // filled; a missing key gives null.
    KeyEncoder.EncodeRowId(rowId, _key);
    var payload = _table.GetValue(_key);
    if (payload is null) return null;

    var row = new DravonixValue[_target.Width];
    _decoder.Decode(payload, rowId, row, _context);
    return row;
  }

  /// <summary>Reads every stored row that <paramref name="filter"/> accepts.</summary>
  /// <param name="filter">An optional filter evaluated on each decoded row.</param>
  /// <returns>The accepted rows.</returns>
  public List<DravonixValue[]> ReadAll(Func<DravonixValue[], bool>? filter = null)
  {
    var rows = new List<DravonixValue[]>();
    using var cursor = _table.OpenCursor();
    for (var more = cursor.First(); more; more = cursor.Next())
    {
      var row = new DravonixValue[_target.Width];
      var rowId = KeyEncoder.DecodeRowId(cursor.Key);
      // Decodes from TryGetLocalValue when it succeeds, otherwise from GetValue. The filter runs
      // only after a row has been fully decoded.
      if (cursor.TryGetLocalValue(out var local)) _decoder.Decode(local, rowId, row, _context);
      else _decoder.Decode(cursor.GetValue(), rowId, row, _context);

      if (filter is null || filter(row)) rows.Add(row);
    }

    return rows;
  }

  /// <summary>Assigns the rowid and applies defaults, generated columns and checks.</summary>
  /// <param name="row">The row being written.</param>
  /// <param name="isInsert"><see langword="true"/> for an insert; <see langword="false"/> for an update.</param>
  public void Prepare(DravonixValue[] row, bool isInsert)
  {
    var table = _target.Table;
    var idOrdinal = table.RowIdOrdinal;
    var slot = _target.RowIdSlot;

    long rowId;

    // Resolves the rowid in order: a non-null value in the rowid alias column; for an update, a
    // null alias is a not-null violation; then the hidden rowid slot; for an update, a null slot
    // is a violation; for an insert, NextRowId supplies one.
    if (idOrdinal >= 0 && !row[idOrdinal].IsNull)
    {
      rowId = Assignment.Convert(row[idOrdinal], table.Columns[idOrdinal]).AsInt64();
    }
    else if (idOrdinal >= 0 && !isInsert)
    {
      throw EngineException.Constraint(EngineMessages.NotNullViolation, [table.Columns[idOrdinal].Name]);
    }
    else if (!row[slot].IsNull)
    {
      // Converts the hidden-slot value through RowIdColumn, which has Integer type, so it can be
      // read as an Int64.
      rowId = Assignment.Convert(row[slot], RowIdColumn).AsInt64();
    }
    else
    {
      if (!isInsert) throw EngineException.Constraint(EngineMessages.NotNullViolation, ["rowid"]);
      rowId = NextRowId();
    }

    row[slot] = DravonixValue.FromInt64(rowId);
    // Copies the resolved rowid into the alias column, so both places hold the same value.
    if (idOrdinal >= 0) row[idOrdinal] = row[slot];

    var columns = table.Columns;

    // Converts the stored input columns first, because the generated columns and checks below read
    // these converted values.
    for (var i = 0; i < columns.Count; i++)
      if (i != idOrdinal && !columns[i].IsGenerated)
        row[i] = Assignment.Convert(row[i], columns[i]);

    for (var i = 0; i < columns.Count; i++)
      if (_target.Generated[i] is { } evaluator)
        row[i] = Assignment.Convert(evaluator(row, _context), columns[i]);

    // A check that evaluates to null passes; only a non-null false raises a violation naming the
    // check, or its SQL when it has no name.
    foreach (var (check, evaluator) in _target.Checks)
    {
      var result = evaluator(row, _context);
      if (!result.IsNull && !result.AsBoolean())
        throw EngineException.Constraint(EngineMessages.CheckViolation, [table.Name, check.Name ?? check.Sql]);
    }
  }

  private long NextRowId()
  {
    // Loads the cache once from the last key in the tree, or 0 when the table is empty. For
    // AUTOINCREMENT tables it takes the larger of that and the stored sequence, so rowids from
    // deleted rows are not handed out again. Example: last key 41, sequence 50, result 51.
    if (_maxRowId is null)
    {
      using var cursor = _table.OpenCursor();
      var max = cursor.Last() ? KeyEncoder.DecodeRowId(cursor.Key) : 0L;
      if (_target.Table.IsAutoincrement)
        max = Math.Max(max, _scope.Sequences.Get(_target.Database, _target.Table.Name));
      _maxRowId = max;
    }

    if (_maxRowId.Value == long.MaxValue)
      throw EngineException.Constraint(EngineMessages.RowIdExhausted, [_target.Table.Name]);

    // Returns max + 1 without storing it; Insert raises the cached value afterwards.
    return _maxRowId.Value + 1;
  }

  /// <summary>Finds the first unique constraint, or the primary key, that the candidate row would violate.</summary>
  /// <param name="row">The candidate row.</param>
  /// <param name="self">The rowid of the row being replaced, if any.</param>
  /// <param name="index">The conflicting index, or <see langword="null"/> for the primary key.</param>
  /// <param name="existing">The rowid already holding those values.</param>
  /// <returns>Whether a conflict was found.</returns>
  public bool FindConflict(DravonixValue[] row, long? self, out IndexTarget? index, out long existing)
  {
    index = null;
    var rowId = row[_target.RowIdSlot].AsInt64();
    KeyEncoder.EncodeRowId(rowId, _key);

    // Checks the primary key first. The row's own rowid is skipped during an update, so a row that
    // keeps its rowid does not conflict with itself.
    if (rowId != self && _table.ContainsKey(_key))
    {
      existing = rowId;
      return true;
    }

    for (var i = 0; i < _target.Indexes.Length; i++)
    {
      var target = _target.Indexes[i];
      // Skips non-unique indexes and any index whose Includes rejects the row.
      if (!target.Index.IsUnique || !target.Includes(row, _context)) continue;

      var values = target.Values(row, _context);
      // A key with any null never conflicts, so duplicate nulls are allowed in unique indexes.
      if (HasNull(values)) continue;

      var key = IndexKeys.Prefix(target.Index.Columns, values);
      using var cursor = _indexes[i].OpenCursor();

      // Index keys hold the column values followed by the rowid, so every entry under the value
      // prefix is a holder of those values. Example: updating row 7 with a unique email finds
      // entry 7 (itself, skipped) and then 9, and reports 9.
      for (var more = cursor.Seek(key); more && cursor.Key.StartsWith(key); more = cursor.Next())
      {
        var other = IndexKeys.RowIdOf(cursor.Key);
        if (other != self)
        {
          index = target;
          existing = other;
          return true;
        }
      }
    }

    existing = 0;
    return false;
  }

  private static bool HasNull(DravonixValue[] values)
  {
    foreach (var value in values)
      if (value.IsNull)
        return true;

    return false;
  }

  private static bool HasNull(DravonixValue[] row, int[] ordinals)
  {
    foreach (var ordinal in ordinals)
      if (row[ordinal].IsNull)
        return true;

    return false;
  }

  /// <summary>Builds the error for a detected conflict.</summary>
  public EngineException ConflictError(IndexTarget? index, DravonixValue[] row)
  {
    var table = _target.Table;
    if (index is null)
    {
      // A null index means a rowid clash, reported under the alias column name, or "rowid" when
      // the table has none.
      var name = table.RowIdOrdinal >= 0 ? table.Columns[table.RowIdOrdinal].Name : "rowid";
      return EngineException.Constraint(EngineMessages.PrimaryKeyViolation,
        [table.Name, name, ValueOps.ToText(row[_target.RowIdSlot])]);
    }

    var names = new string[index.Ordinals.Length];
    var values = new string[index.Ordinals.Length];
    var computed = index.Values(row, _context);
    for (var i = 0; i < names.Length; i++)
    {
      names[i] = index.ColumnName(table, i);
      values[i] = ValueOps.ToText(computed[i]);
    }

    // Reports a unique index that backs a primary key constraint as a primary key violation rather
    // than a unique violation.
    var message = index.Index.Constraint is { IsPrimaryKey: true }
      ? EngineMessages.PrimaryKeyViolation
      : EngineMessages.UniqueViolation;
    return EngineException.Constraint(message, [table.Name, string.Join(", ", names), string.Join(", ", values)]);
  }

  /// <summary>Inserts a fully prepared row.</summary>
  /// <param name="row">The row.</param>
  public void Insert(DravonixValue[] row)
  {
    // Expects a prepared row. Any unique or primary key clash is rejected before the table or its
    // indexes are touched.
    if (FindConflict(row, null, out var index, out _)) throw ConflictError(index, row);

    var rowId = row[_target.RowIdSlot].AsInt64();
    KeyEncoder.EncodeRowId(rowId, _key);
    _table.Insert(_key, Encode(row), overwrite: false);

    foreach (var target in _target.Indexes)
      if (target.Includes(row, _context))
        _indexes[IndexPosition(target.Index)].Insert(IndexKeys.ForRow(target, row, rowId, _context), [], overwrite: false);

    // With no cached max, the cache stays empty so NextRowId reads the true maximum from the tree.
    if (_maxRowId is not null) _maxRowId = Math.Max(_maxRowId.Value, rowId);
    if (_target.Table.IsAutoincrement) _scope.Sequences.Raise(_target.Database, _target.Table.Name, rowId);
    _scope.Observer?.Inserted(_target.Table, row);

    // The parent check runs after the row and its indexes are written and the observer is told, so
    // a missing parent raises after the change has already been applied.
    if (_context.ForeignKeys)
      foreach (var member in _target.Parents)
        CheckParent(member, row);
  }

  /// <summary>Replaces a row, maintaining every affected index.</summary>
  /// <param name="oldRow">The current version.</param>
  /// <param name="newRow">The new version.</param>
  public void Update(DravonixValue[] oldRow, DravonixValue[] newRow)
  {
    Prepare(newRow, isInsert: false);

    var oldId = oldRow[_target.RowIdSlot].AsInt64();
    var newId = newRow[_target.RowIdSlot].AsInt64();

    // Passes the old rowid as self, so the row's own current entries do not count as conflicts.
    if (FindConflict(newRow, oldId, out var index, out _)) throw ConflictError(index, newRow);

    var payload = Encode(newRow);
    KeyEncoder.EncodeRowId(oldId, _key);

    // A changed rowid moves the record to a new key. An unchanged one is overwritten in place.
    if (newId != oldId)
    {
      _table.Delete(_key);
      KeyEncoder.EncodeRowId(newId, _key);
      _table.Insert(_key, payload, overwrite: false);
      if (_maxRowId is not null) _maxRowId = Math.Max(_maxRowId.Value, newId);
    }
    else
    {
      _table.Insert(_key, payload, overwrite: true);
    }

    for (var i = 0; i < _indexes.Length; i++)
    {
      var target = _target.Indexes[i];
      byte[]? oldKey = target.Includes(oldRow, _context) ? IndexKeys.ForRow(target, oldRow, oldId, _context) : null;
      byte[]? newKey = target.Includes(newRow, _context) ? IndexKeys.ForRow(target, newRow, newId, _context) : null;

      // Skips an index whose entry is byte-identical before and after. Otherwise it removes the
      // old entry and adds the new one, with Includes deciding each side, so a row can enter or
      // leave a partial index.
      if (oldKey is not null && newKey is not null && oldKey.AsSpan().SequenceEqual(newKey)) continue;
      if (oldKey is not null) _indexes[i].Delete(oldKey);
      if (newKey is not null) _indexes[i].Insert(newKey, [], overwrite: false);
    }

    if (_target.Table.IsAutoincrement && newId != oldId) _scope.Sequences.Raise(_target.Database, _target.Table.Name, newId);

    // Child actions run once the row is rewritten, so a cascaded child finds its parent's new key;
    // FindChildren matches children by the old key values, which oldRow still holds.
    if (_context.ForeignKeys)
    {
      foreach (var member in _target.Children)
        if (KeyChanged(oldRow, newRow, member.ParentOrdinals))
          ApplyParentAction(member, member.ForeignKey.OnUpdate, oldRow, newRow);
    }

    _scope.Observer?.Updated(_target.Table, oldRow, newRow);

    // Parents are checked again only when this row's referencing columns changed.
    if (_context.ForeignKeys)
    {
      foreach (var member in _target.Parents)
        if (KeyChanged(oldRow, newRow, member.ChildOrdinals))
          CheckParent(member, newRow);
    }
  }

  /// <summary>Deletes a row.</summary>
  /// <param name="oldRow">The full row, so index keys match.</param>
  public void Delete(DravonixValue[] oldRow)
  {
    var rowId = oldRow[_target.RowIdSlot].AsInt64();
    // Add fails while the same rowid is already being deleted further up the stack, such as
    // through a self-referencing cascade, so that second call does nothing.
    if (!_deleting.Add(rowId)) return;

    try
    {
      // Child rows are handled first, so a cascade or restrict acts while this row is still
      // stored.
      if (_context.ForeignKeys)
        foreach (var member in _target.Children)
          ApplyParentAction(member, member.ForeignKey.OnDelete, oldRow, null);

      KeyEncoder.EncodeRowId(rowId, _key);
      // _key is encoded only after the child actions, which may reuse the buffer. If the row is
      // already gone, the indexes and the observer are left alone.
      if (!_table.Delete(_key)) return;

      foreach (var target in _target.Indexes)
        if (target.Includes(oldRow, _context))
          _indexes[IndexPosition(target.Index)].Delete(IndexKeys.ForRow(target, oldRow, rowId, _context));

      _scope.Observer?.Deleted(_target.Table, oldRow);
    }
    finally
    {
      // The rowid is released even when a child action throws, so a later delete of it is not
      // skipped.
      _deleting.Remove(rowId);
    }
  }

  private byte[] Encode(DravonixValue[] row)
  {
    var columns = _target.Table.Columns;
    // Reuses one buffer across calls, with one slot per table column; the hidden rowid slot is not
    // stored in the payload.
    var buffer = _encodeBuffer ??= new DravonixValue[columns.Count];

    for (var i = 0; i < buffer.Length; i++)
      buffer[i] = columns[i].IsStoredAsNull ? DravonixValue.Null : row[i];

    // Uses the test override when set, otherwise 1,073,741,824 bytes (2^30). The size is measured
    // before encoding, so an oversized row is rejected without building it.
    var limit = RowSizeLimitForTests ?? Engine.EngineLimits.MaxRowSize;
    var size = RecordEncoder.GetSize(buffer);
    if (size > limit) throw EngineException.Constraint(EngineMessages.RowTooLarge, [_target.Table.Name, size, limit]);

    return RecordEncoder.Encode(buffer);
  }

  private static bool KeyChanged(DravonixValue[] oldRow, DravonixValue[] newRow, int[] ordinals)
  {
    foreach (var ordinal in ordinals)
      if (!oldRow[ordinal].Equals(newRow[ordinal])) return true;

    return false;
  }

  /// <summary>Verifies, against the parents, that a finished row references nothing missing.</summary>
  /// <param name="row">The row to check.</param>
  public void VerifyParents(DravonixValue[] row)
  {
    foreach (var member in _target.Parents)
      CheckParent(member, row);
  }

  private void CheckParent(ParentLink link, DravonixValue[] row)
  {
    // A null in any referencing column exempts the row from the check.
    if (HasNull(row, link.ChildOrdinals)) return;
    if (!ParentExists(link, row)) throw EngineException.Constraint(EngineMessages.ForeignKeyViolation, [_target.Table.Name, link.Name, link.Parent.Name]);
  }

  /// <summary>Whether a candidate child row references an existing parent key, without enforcing it.</summary>
  public bool HasParent(ParentLink link, DravonixValue[] row)
  {
    return HasNull(row, link.ChildOrdinals) || ParentExists(link, row);
  }

  private bool ParentExists(ParentLink link, DravonixValue[] row)
  {
    var parent = _scope.Writer(_target.Database, link.Parent);
    var values = new DravonixValue[link.ChildOrdinals.Length];

    for (var i = 0; i < values.Length; i++)
    {
      var exact = true;
      // Converts each child value to the parent column's type for an equality seek. Any result
      // other than Exact means no parent key can equal it, so the check fails.
      if (IndexKeys.PrepareSeek(row[link.ChildOrdinals[i]], link.ParentTypes[i], SeekRole.Equal, out values[i], ref exact) != SeekValue.Exact)
        return false;
    }

    // With no parent index, the single referenced column is the parent's rowid.
    if (link.ParentIndex is null) return parent.ContainsRowId(values[0].AsInt64());

    var inIndexOrder = new DravonixValue[values.Length];
    // KeyOrder maps each position of the parent index to the matching foreign key value, so the
    // prefix follows the index's column order.
    for (var i = 0; i < inIndexOrder.Length; i++) inIndexOrder[i] = values[link.KeyOrder[i]];
    return parent.ContainsIndexPrefix(link.ParentIndex, IndexKeys.Prefix(link.ParentIndex.Index.Columns, inIndexOrder));
  }

  /// <summary>Locates an index among this table's own indexes.</summary>
  private int IndexPosition(IndexInfo index)
  {
    for (var i = 0; i < _target.Indexes.Length; i++)
      if (string.Equals(_target.Indexes[i].Index.Name, index.Name, StringComparison.OrdinalIgnoreCase)) return i;

    throw new InvalidOperationException(index.Name);
  }

  /// <summary>Whether the primary key currently holds this rowid.</summary>
  public bool ContainsRowId(long rowId)
  {
    KeyEncoder.EncodeRowId(rowId, _key);
    return _table.ContainsKey(_key);
  }

  /// <summary>Whether any entry starts with the given index prefix.</summary>
  public bool ContainsIndexPrefix(IndexTarget index, byte[] prefix)
  {
    using var cursor = _indexes[IndexPosition(index.Index)].OpenCursor();
    return cursor.Seek(prefix) && cursor.Key.StartsWith(prefix);
  }

  /// <summary>Applies a child table's reaction to its parent being changed or deleted.</summary>
  private void ApplyParentAction(ChildLink link, ReferentialAction action, DravonixValue[] oldRow, DravonixValue[]? newRow)
  {
    // A parent key with a null cannot be referenced, so there is nothing to act on.
    if (HasNull(oldRow, link.ParentOrdinals)) return;

    var child = _scope.Writer(_target.Database, link.Child);

    // The row being changed is never treated as its own child.
    var oldId = oldRow[_target.RowIdSlot].AsInt64();
    var children = child.FindChildren(link, oldRow);

    // For a self-referencing key the row being changed can match itself; it is removed so it is
    // neither cascaded into nor counted as a restricting child.
    if (ReferenceEquals(child, this)) children.RemoveAll(r => r[_target.RowIdSlot].AsInt64() == oldId);

    if (children.Count == 0) return;

    switch (action)
    {
      // Cascade with no new row is a delete, and it recurses through child.Delete, which handles
      // the child's own children.
      case ReferentialAction.Cascade when newRow is null:
        foreach (var row in children) child.Delete(row);
        break;

      case ReferentialAction.SetNull:
      case ReferentialAction.Cascade:
        foreach (var row in children)
        {
          // Each child is cloned and updated through child.Update, so its new values pass through
          // Prepare, the conflict and check rules, and any further cascades. Cascade copies the
          // parent's new key; set-null writes nulls.
          var replacement = (DravonixValue[])row.Clone();
          for (var i = 0; i < link.ChildOrdinals.Length; i++)
            replacement[link.ChildOrdinals[i]] = action == ReferentialAction.SetNull ? DravonixValue.Null : newRow![link.ParentOrdinals[i]];

          child.Update(row, replacement);
        }

        break;

      case ReferentialAction.Restrict:
        throw EngineException.Constraint(EngineMessages.ForeignKeyRestrict, [_target.Table.Name, link.Child.Name, link.Name]);

      default:
        // NO ACTION: the check is deferred to the write scope.
        var oldKey = new DravonixValue[link.ParentOrdinals.Length];
        // Records the old parent key values, so the write scope can look up referencing rows later
        // through FindByKey.
        for (var i = 0; i < oldKey.Length; i++) oldKey[i] = oldRow[link.ParentOrdinals[i]];
        _scope.Defer(this, link, oldKey);
        break;
    }
  }

  /// <summary>Finds the child rows referencing the given parent row.</summary>
  public List<DravonixValue[]> FindChildren(ChildLink link, DravonixValue[] parentRow)
  {
    var key = new DravonixValue[link.ParentOrdinals.Length];
    for (var i = 0; i < key.Length; i++) key[i] = parentRow[link.ParentOrdinals[i]];
    return FindByKey(link, key);
  }

  /// <summary>Finds the child rows whose referencing columns currently match a key.</summary>
  public List<DravonixValue[]> FindByKey(ChildLink link, DravonixValue[] key)
  {
    var rows = new List<DravonixValue[]>();

    var columns = _target.Table.Columns;
    if (link.ChildIndex is not null)
    {
      var seek = new DravonixValue[key.Length];
      var usable = true;

      // Builds the seek values in the child index's column order. NoMatch means no stored row can
      // equal the key, so the result is empty. Any inexact conversion stops the index path and
      // falls back to a full scan.
      for (var i = 0; i < key.Length && usable; i++)
      {
        var exact = true;
        var outcome = IndexKeys.PrepareSeek(key[link.IndexOrder[i]], link.ChildTypes[link.IndexOrder[i]], SeekRole.Equal, out seek[i], ref exact);
        if (outcome == SeekValue.NoMatch) return rows;

        usable = outcome == SeekValue.Exact;
      }

      if (usable)
      {
        var prefixBytes = IndexKeys.Prefix(link.ChildIndex.Index.Columns, seek);
        var position = IndexPosition(link.ChildIndex.Index);
        var rowIds = new List<long>();

        // Rowids are collected first, and each row is read only after the index cursor is
        // disposed.
        using (var cursor = _indexes[position].OpenCursor())
          for (var more = cursor.Seek(prefixBytes); more && cursor.Key.StartsWith(prefixBytes); more = cursor.Next())
            rowIds.Add(IndexKeys.RowIdOf(cursor.Key));

        foreach (var rowId in rowIds)
        {
          var row = Read(rowId);
          // Skips rowids whose row cannot be read.
          if (row is not null) rows.Add(row);
        }

        return rows;
      }
    }

    return ReadAll(row =>
    {
      for (var i = 0; i < key.Length; i++)
      {
        var value = row[link.ChildOrdinals[i]];
        // Text columns compare under their own collation, other types compare as binary. Nulls and
        // values of incomparable types never match.
        var collation = columns[link.ChildOrdinals[i]].Type.Type == DravonixType.Text ? columns[link.ChildOrdinals[i]].Collation : CollationKind.Binary;
        if (value.IsNull || !ValueOps.Comparable(value.Type, key[i].Type) || !ValueOps.AreEqual(value, key[i], collation, SourcePosition.Start)) return false;
      }

      return true;
    });
  }

  /// <summary>Whether some row of this table has these values at those columns.</summary>
  public bool HasKey(int[] ordinals, DravonixValue[] key)
  {
    // A single column that is the rowid slot or its alias is answered by a direct key lookup, and
    // only a non-null Integer key can match.
    if (ordinals.Length == 1 && (ordinals[0] == _target.RowIdSlot || ordinals[0] == _target.Table.RowIdOrdinal))
      return !key[0].IsNull && key[0].Type == DravonixType.Integer && ContainsRowId(key[0].AsInt64());

    var columns = _target.Table.Columns;

    // Any other set of columns is answered by decoding and filtering the whole table.
    return ReadAll(row =>
    {
      for (var i = 0; i < key.Length; i++)
      {
        var collation = columns[ordinals[i]].Type.Type == DravonixType.Text ? columns[ordinals[i]].Collation : CollationKind.Binary;
        if (row[ordinals[i]].IsNull || !ValueOps.AreEqual(row[ordinals[i]], key[i], collation, SourcePosition.Start)) return false;
      }

      return true;
    }).Count > 0;
  }

  /// <summary>
  /// Holds the per-async-flow row size override behind RowSizeLimitForTests.
  /// </summary>
  private static readonly AsyncLocal<int?> RowSizeOverride = new();
  /// <summary>
  /// Describes an Integer column named rowid, used by Prepare to convert values found in the hidden
  /// rowid slot.
  /// </summary>
  private static readonly ColumnInfo RowIdColumn = new("rowid", ColumnType.Integer, true, CollationKind.Binary, false);
}
