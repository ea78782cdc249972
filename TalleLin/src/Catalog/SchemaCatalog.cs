/*
 * Keeps an in-memory copy of the schema B-tree, in which each row records an object's type, name,
 * owning table, root page and SQL, and mirrors it in typed dictionaries for tables, indexes, views
 * and triggers. A catalog is obtained through Create for a fresh database, Load for an existing
 * one, Empty for one not yet initialized, or Rebind to move to another pager. Load reads every row
 * and, when a definition reader is supplied, resolves tables before the objects that depend on
 * them. Every create or drop goes through the shared name dictionary, so names are unique across
 * all object kinds, ignoring case.
 */
using System.Text;
using TalleLin.BTree;
using TalleLin.Collations;
using TalleLin.Engine;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Storage;

namespace TalleLin.Catalog;

/// <summary>
/// Catálogo de esquema: las tablas, índices, vistas y triggers de una base, en
/// el árbol <c>dravonix_schema</c>.
/// </summary>
internal sealed partial class SchemaCatalog
{
    /// <summary>Nombre del árbol del esquema.</summary>
    public const string SchemaTableName = "dravonix_schema";

    /// <summary>Prefijo reservado para los objetos internos del motor.</summary>
    public const string ReservedPrefix = "dravonix_";

    /// <summary>
    /// Matches the five columns that SchemaTable declares, in the same order.
    /// </summary>
    private const int SchemaColumns = 5; // type, name, tbl_name, root_page, sql
    private const int MaxSchemaColumns = 16;

    /// <summary>
    /// Supplies the header that holds the schema root page, schema version and collation settings,
    /// and allocates the B-tree pages for new objects.
    /// </summary>
    private readonly Pager _pager;
    private readonly BTree.BTree _tree;
    /// <summary>
    /// When null, loading fills only the raw entries and leaves the table, index, view and trigger
    /// dictionaries empty.
    /// </summary>
    private readonly ISchemaDefinitionReader? _reader;
    /// <summary>
    /// Keyed without regard to case, so "Users" and "USERS" clash no matter which kinds of object
    /// they name.
    /// </summary>
    private readonly Dictionary<string, SchemaEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TableInfo> _tables = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IndexInfo> _indexes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ViewInfo> _views = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TriggerInfo> _triggers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Highest RowId seen while reading the schema tree; Rebind carries it over to the copy.
    /// </summary>
    private long _lastRowId;
    private TableInfo? _schemaTable;
    /// <summary>
    /// Only changes SchemaTable, which then reports root page 0 instead of the header's schema
    /// root.
    /// </summary>
    private bool _uninitialized;

    /// <summary>
    /// With shared set, the new instance uses the other catalog's dictionaries, so later creates
    /// and drops on either one are seen by both.
    /// </summary>
    private SchemaCatalog(Pager pager, ISchemaDefinitionReader? reader,
                          SchemaCatalog? shared = null)
    {
        _pager = pager;
        _reader = reader;
        // Always opened on the schema root page named in this pager's header, so a rebound catalog
        // reads through its own pager.
        _tree = new BTree.BTree(pager, pager.Header.SchemaRootPage, BTreeKind.Table);
        if (shared is not null)
        {
            // Comparte los diccionarios de la otra versión, sin copiarlos.
            _entries = shared._entries;
            _tables = shared._tables;
            _indexes = shared._indexes;
            _views = shared._views;
            _triggers = shared._triggers;
        }
    }

    /// <summary>Revisiones del esquema actuales de la base.</summary>
    public uint SchemaVersion => _pager.Header.SchemaVersion;

    /// <summary>Colación por defecto de las columnas <c>TEXT</c> sin <c>COLLATE</c>.</summary>
    public CollationKind DefaultCollation => (CollationKind)_pager.Header.DefaultCollation;

    /// <summary>Árbol del esquema.</summary>
    internal BTree.BTree SchemaTree => _tree;

    /// <summary>Crea el catálogo de una base nueva (árbol <c>dravonix_schema</c> vacío).</summary>
    public static SchemaCatalog Create(Pager pager,
        CollationKind defaultCollation = CollationKind.Binary, ISchemaDefinitionReader? reader = null)
    {
        // La página de esquema tiene que estar vacía.
        var root = pager.GetPage(pager.Header.SchemaRootPage);
        // The try/finally releases the root page even when the page is not empty and the method
        // throws.
        try
        {
            var node = new Node(root);
            // Any page type other than Empty means a catalog already exists, so Create refuses to
            // overwrite it.
            if (node.Type != PageType.None)
                throw EngineException.General(EngineMessages.CatalogAlreadyExists);
            // The page is marked dirty before it is turned into an empty table leaf, so the pager
            // records the change.
            pager.MarkDirty(root);
            node.Initialize(PageType.TableLeaf);
        }
        finally
        {
            pager.Release(root);
        }

        // The default collation and collation version 1 are written to the header, and Load later
        // checks both values.
        pager.Header.DefaultCollation = (ushort)defaultCollation;
        pager.Header.CollationVersion = 1u;
        pager.MarkHeaderDirty();

        // The new catalog starts with empty dictionaries and _lastRowId at 0.
        return new SchemaCatalog(pager, reader);
    }

    /// <summary>True si la base ya tiene el catálogo de esquema inicializado.</summary>
    public static bool IsInitialized(Pager pager)
    {
        var root = pager.GetPage(pager.Header.SchemaRootPage);
        try { return new Node(root).Type != PageType.None; }
        finally { pager.Release(root); }
    }

    /// <summary>Catálogo sin inicializar: solo la tabla virtual del esquema.</summary>
    public static SchemaCatalog Empty(Pager pager, ISchemaDefinitionReader? reader = null) =>
        new(pager, reader) { _uninitialized = true };

    /// <summary>Carga el catálogo de una base existente.</summary>
    public static SchemaCatalog Load(Pager pager, ISchemaDefinitionReader? reader = null)
    {
        // Los campos en cero son válidos: el cero significa Binary.
        var header = pager.Header;
        // Versions 0 and 1 are accepted; for example, a header with version 2 is rejected before
        // any schema row is read.
        if (header.CollationVersion > 1u)
        {
            throw EngineException.General(EngineMessages.CollationVersionUnsupported,
                header.CollationVersion, 1u);
        }

        // Rejects a stored value outside the known collations as corruption rather than as an
        // unsupported feature.
        if (!Collation.IsDefined(header.DefaultCollation))
        {
            throw EngineException.Corrupt(EngineMessages.InvalidHeaderField,
                "collation por defecto", header.DefaultCollation);
        }

        var catalog = new SchemaCatalog(pager, reader);
        catalog.ReadEntries();
        return catalog;
    }

    /// <summary>
    /// Copia del catálogo ligada a otro pager.
    /// <para>Para escritura copia los diccionarios; para lectura comparte los de
    /// esta versión, sin copiarlos.</para></summary>
    public SchemaCatalog Rebind(Pager pager, bool forWrite)
    {
        // For writing, the copy keeps its own freshly built dictionaries (null is passed as
        // shared), which are filled below, so changes made to it stay out of this catalog.
        var copy = new SchemaCatalog(pager, _reader, forWrite ? null : this);
        if (forWrite)
        {
            // Copies entry by entry into the new case-insensitive dictionaries; the info objects
            // themselves are the same references in both catalogs.
            foreach (var (key, value) in _entries)
                copy._entries.Add(key, value);
            foreach (var (key, value) in _tables)
                copy._tables.Add(key, value);
            foreach (var (key, value) in _indexes)
                copy._indexes.Add(key, value);
            foreach (var (key, value) in _views)
                copy._views.Add(key, value);
            foreach (var (key, value) in _triggers)
                copy._triggers.Add(key, value);
        }

        copy._lastRowId = _lastRowId;
        return copy;
    }

    /// <summary>Definición virtual de la tabla del esquema.</summary>
    public TableInfo SchemaTable => _schemaTable ??= new TableInfo(
        SchemaTableName,
        _uninitialized ? 0u : _pager.Header.SchemaRootPage,
        [
            new ColumnInfo("type", ColumnType.Text),
            new ColumnInfo("name", ColumnType.Text),
            new ColumnInfo("tbl_name", ColumnType.Text),
            new ColumnInfo("root_page", ColumnType.Integer),
            new ColumnInfo("sql", ColumnType.Text),
        ],
        string.Empty)
    { IsSystem = true };

    /// <summary>Todas las tablas del esquema (sin contar la tabla del esquema).</summary>
    public IEnumerable<TableInfo> Tables => _tables.Values;

    /// <summary>Todas las entradas del esquema, en orden de RowId.</summary>
    public List<SchemaEntry> GetEntries()
    {
        // Sorts a new list by RowId, for example rows 7, 2, 5 come back as 2, 5, 7, so callers may
        // change the dictionaries while they loop over it.
        var result = new List<SchemaEntry>(_entries.Values);
        result.Sort((a, b) => a.RowId.CompareTo(b.RowId));
        return result;
    }

    /// <summary>Busca una entrada del esquema por nombre.</summary>
    public bool TryGetEntry(string name, out SchemaEntry entry) => _entries.TryGetValue(name, out entry!);

    /// <summary>Busca una tabla por nombre.</summary>
    public bool TryGetTable(string name, out TableInfo table) => _tables.TryGetValue(name, out table!);

    /// <summary>Busca un índice por nombre.</summary>
    public bool TryGetIndex(string name, out IndexInfo index) => _indexes.TryGetValue(name, out index!);

    /// <summary>Busca una vista por nombre.</summary>
    public bool TryGetView(string name, out ViewInfo view) => _views.TryGetValue(name, out view!);

    /// <summary>Busca un trigger por nombre.</summary>
    public bool TryGetTrigger(string name, out TriggerInfo trigger) => _triggers.TryGetValue(name, out trigger!);

    /// <summary>Todas las vistas del catálogo.</summary>
    public IEnumerable<ViewInfo> Views => _views.Values;

    /// <summary>Todos los triggers del catálogo.</summary>
    public IEnumerable<TriggerInfo> Triggers => _triggers.Values;

    /// <summary>True si hay al menos un trigger (gate barato en el DML).</summary>
    public bool HasTriggers => _triggers.Count > 0;

    /// <summary>Los triggers de una tabla, en orden del esquema.</summary>
    public List<TriggerInfo> GetTriggers(string tableName)
    {
        var result = new List<TriggerInfo>();
        // Returns early without sorting the entries when the catalog has no triggers at all.
        if (_triggers.Count == 0)
            return result;
        // Walks entries in RowId order, so a table's triggers come back in the order they were
        // created.
        foreach (var entry in GetEntries())
        {
            if (entry.Type == "trigger"
                && _triggers.TryGetValue(entry.Name, out var trigger)
                && trigger.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase))
            {
                result.Add(trigger);
            }
        }

        return result;
    }

    /// <summary>Crea una vista.</summary>
    public ViewInfo CreateView(ViewInfo view)
    {
        EnsureNameAvailable(view.Name);
        // A view has no B-tree of its own (root page 0) and stores its own name as tbl_name, so
        // dropping a table never removes a view.
        AddEntry("view", view.Name, view.Name, 0, view.Sql);
        _views.Add(view.Name, view);
        return view;
    }

    /// <summary>Crea un trigger.</summary>
    public TriggerInfo CreateTrigger(TriggerInfo trigger)
    {
        EnsureNameAvailable(trigger.Name);
        // The trigger's table must already exist; its name becomes tbl_name, which is what
        // GetTriggers and Drop match on.
        if (!_tables.ContainsKey(trigger.TableName))
            throw EngineException.General(EngineMessages.TableNotFound, trigger.TableName);
        AddEntry("trigger", trigger.Name, trigger.TableName, 0, trigger.Sql);
        _triggers.Add(trigger.Name, trigger);
        return trigger;
    }

    /// <summary>Todos los índices de una tabla.</summary>
    public List<IndexInfo> GetIndexes(string tableName)
    {
        var result = new List<IndexInfo>();
        // Matches table names ignoring case and returns the indexes in dictionary order without
        // sorting them.
        foreach (var index in _indexes.Values)
            if (string.Equals(index.TableName, tableName, StringComparison.OrdinalIgnoreCase))
                result.Add(index);
        return result;
    }

    /// <summary>Crea una tabla. Con <paramref name="system"/> los objetos internos
    /// (<see cref="ReservedPrefix"/>) omiten la validación de nombres.</summary>
    public TableInfo CreateTable(TableInfo definition, uint rootPage = 0,
        bool system = false)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // System objects skip the blank-name and reserved-prefix checks but must still have a name
        // that no other entry uses.
        if (system)
        {
            if (_entries.ContainsKey(definition.Name))
                throw EngineException.General(EngineMessages.ObjectAlreadyExists, definition.Name);
        }
        else
        {
            EnsureNameAvailable(definition.Name);
        }

        if (definition.Columns.Count == 0)
            throw EngineException.General(EngineMessages.TableWithoutColumns, definition.Name);
        // Every UNIQUE index name is checked before any page is allocated, so a clash fails
        // without leaving an orphan B-tree.
        foreach (var unique in definition.Uniques)
            if (_entries.ContainsKey(unique.IndexName))
                throw EngineException.General(EngineMessages.ObjectAlreadyExists, unique.IndexName);

        // A nonzero rootPage reuses that page as the table's tree; 0 allocates a new table B-tree.
        var root = rootPage != 0 ? rootPage : BTree.BTree.Create(_pager, BTreeKind.Table);
        var table = definition.With(root, system);
        AddEntry("table", table.Name, table.Name, root, table.Sql);
        _tables.Add(table.Name, table);

        // Cada UNIQUE tiene su índice único.
        foreach (var unique in table.Uniques)
            CreateIndexCore(unique.IndexName, table, isUnique: true, unique.Columns, sql: null, unique);

        return table;
    }

    /// <summary>Crea una tabla sin restricciones.</summary>
    public TableInfo CreateTable(string name, IReadOnlyList<ColumnInfo> columns, string sql)
    {
        EnsureNameAvailable(name);
        if (columns.Count == 0)
            throw EngineException.General(EngineMessages.TableWithoutColumns, name);
        // Builds a throwaway definition before a root page is allocated, so any exception from the
        // TableInfo constructor is raised before a page is used.
        _ = new TableInfo(name, 0, columns, sql);

        var root = BTree.BTree.Create(_pager, BTreeKind.Table);
        var table = new TableInfo(name, root, columns, sql);
        AddEntry("table", name, name, root, sql);
        _tables.Add(name, table);
        return table;
    }

    /// <summary>Crea un índice.</summary>
    public IndexInfo CreateIndex(string name, string tableName, bool isUnique,
                                 IReadOnlyList<IndexColumn> columns, string? sql,
                                 TalleLin.Sql.Ast.SqlExpression? where = null)
    {
        EnsureNameAvailable(name);
        if (!_tables.TryGetValue(tableName, out var table))
            throw EngineException.General(EngineMessages.TableNotFound, tableName);
        if (columns.Count == 0)
            throw EngineException.General(EngineMessages.IndexWithoutColumns, name);
        // Expression columns skip the lookup; a plain column whose ordinal is negative does not
        // exist in the table.
        foreach (var column in columns)
            if (column.Expression is null && table.GetOrdinal(column.Name) < 0)
                throw EngineException.General(EngineMessages.ColumnNotFound, column.Name, table.Name);

        // Called only after all checks pass, so a rejected index never allocates a B-tree.
        return CreateIndexCore(name, table, isUnique, columns, sql, constraint: null, where);
    }

    private IndexInfo CreateIndexCore(string name, TableInfo table, bool isUnique,
                                      IReadOnlyList<IndexColumn> columns, string? sql,
                                      UniqueConstraintInfo? constraint,
                                      TalleLin.Sql.Ast.SqlExpression? where = null)
    {
        // Every index gets a new index B-tree; IndexInfo stores an empty string when sql is null,
        // while AddEntry receives sql exactly as it was passed.
        var rootPage = BTree.BTree.Create(_pager, BTreeKind.Index);
        var index = new IndexInfo(name, table.Name, rootPage, isUnique, columns, sql ?? string.Empty)
        {
            Constraint = constraint,
            Where = where,
        };
        AddEntry("index", name, table.Name, rootPage, sql);
        _indexes.Add(name, index);
        return index;
    }

    /// <summary>Elimina una tabla (junto a sus índices) o un índice suelto.</summary>
    public void Drop(string name)
    {
        if (!_entries.TryGetValue(name, out var entry))
            throw EngineException.General(EngineMessages.ObjectNotFound, name);

        // Dropping a table first removes every non-table entry whose tbl_name is that table, such
        // as its indexes and triggers, and then the table itself.
        if (entry.Type == "table")
        {
            // Al borrar una tabla se borran también los objetos que dependen de ella.
            foreach (var other in GetEntries())
                if (other.Type != "table" && string.Equals(other.TableName, entry.Name, StringComparison.OrdinalIgnoreCase))
                    RemoveEntry(other);
        }

        RemoveEntry(entry);
    }

    /// <summary>
    /// Writes one schema row (type, name, tbl_name, root_page, sql) under the next RowId, records
    /// the entry and bumps the schema version; a null sql is stored as NULL.
    /// </summary>
    private void AddEntry(string type, string name, string tableName, uint rootPage, string? sql)
    {
        var entry = new SchemaEntry(++_lastRowId, type, name, tableName, rootPage, sql);
        DravonixValue[] row =
        [
            DravonixValue.FromText(type), DravonixValue.FromText(name), DravonixValue.FromText(tableName),
            DravonixValue.FromInt64(rootPage), sql is null ? DravonixValue.Null : DravonixValue.FromText(sql),
        ];
        Span<byte> key = stackalloc byte[KeyEncoder.RowIdLength];
        KeyEncoder.EncodeRowId(entry.RowId, key);
        _tree.Insert(key, RecordEncoder.Encode(row));
        _entries.Add(name, entry);
        BumpSchemaVersion();
    }

    /// <summary>
    /// Deletes an object's schema row, frees its B-tree when it has one, forgets it in every map
    /// (names are unique across kinds) and bumps the schema version.
    /// </summary>
    private void RemoveEntry(SchemaEntry entry)
    {
        Span<byte> key = stackalloc byte[KeyEncoder.RowIdLength];
        KeyEncoder.EncodeRowId(entry.RowId, key);
        _tree.Delete(key);
        if (entry.RootPage != 0)
            new BTree.BTree(_pager, entry.RootPage, entry.Type == "index" ? BTreeKind.Index : BTreeKind.Table).Drop();
        _entries.Remove(entry.Name);
        _tables.Remove(entry.Name);
        _indexes.Remove(entry.Name);
        _views.Remove(entry.Name);
        _triggers.Remove(entry.Name);
        BumpSchemaVersion();
    }

    /// <summary>
    /// Raises the header's schema version and marks the header dirty so the new value is written
    /// out.
    /// </summary>
    private void BumpSchemaVersion()
    {
        _pager.Header.SchemaVersion++;
        _pager.MarkHeaderDirty();
    }

    private void EnsureNameAvailable(string name)
    {
        // Checks in this order: blank name, reserved prefix ignoring case (so "DRAVONIX_x" is
        // rejected), then a name already used by any kind of object.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (name.StartsWith(ReservedPrefix, StringComparison.OrdinalIgnoreCase))
            throw EngineException.General(EngineMessages.ReservedName, name, ReservedPrefix);
        if (_entries.ContainsKey(name))
            throw EngineException.General(EngineMessages.ObjectAlreadyExists, name);
    }

    private void ReadEntries()
    {
        // Reads the schema tree in key order; each key decodes to the row's RowId.
        using var cursor = _tree.OpenCursor();
        bool valid = cursor.First();
        while (valid)
        {
            var rowId = KeyEncoder.DecodeRowId(cursor.Key);
            SchemaEntry entry;
            // Parses the value straight from the page when it is stored there whole; otherwise
            // GetValue builds the full value first.
            if (cursor.TryGetLocalValue(out var span))
            {
                entry = ParseEntry(rowId, span);
            }
            else
            {
                entry = ParseEntry(rowId, cursor.GetValue());
            }

            // Two rows whose names differ only in case count as a repeated name and mark the
            // schema as corrupt.
            if (!_entries.TryAdd(entry.Name, entry))
                throw Corrupt($"nombre repetido '{entry.Name}'");

            _lastRowId = Math.Max(_lastRowId, rowId);
            valid = cursor.Next();
        }

        // Without a reader, only the raw entries are loaded.
        if (_reader is null)
            return;

        // Se resuelven las tablas primero: los índices, vistas y triggers dependen de ellas.
        var entries = GetEntries();
        // First pass: every table is resolved before the second pass looks up the tables that
        // indexes and triggers depend on.
        foreach (var entry in entries)
        {
            if (entry.Type == "table")
                _tables.Add(entry.Name, _reader.ReadTable(entry));
        }

        foreach (var entry in entries)
        {
            if (entry.Type == "index")
            {
                // An index or trigger that names a missing table is reported as corruption; views
                // are not checked, and rows of any other type are ignored.
                if (!_tables.TryGetValue(entry.TableName, out var table))
                {
                    throw Corrupt(
                        EngineException.Detail(EngineMessages.DetailIndexOrphan, entry.Name, entry.TableName));
                }

                _indexes.Add(entry.Name, _reader.ReadIndex(entry, table));
            }
            else if (entry.Type == "view")
            {
                _views.Add(entry.Name, SqlSchemaReader.ReadView(entry));
            }
            else if (entry.Type == "trigger")
            {
                if (!_tables.ContainsKey(entry.TableName))
                    throw Corrupt(EngineException.Detail(EngineMessages.DetailTriggerOrphan, entry.Name, entry.TableName));
                _triggers.Add(entry.Name, SqlSchemaReader.ReadTrigger(entry));
            }
        }
    }

    /// <summary>
    /// Reads one schema row: at least the five schema columns (later versions may add up to
    /// MaxSchemaColumns), text, text, text, an integer root page within page numbers, and text or
    /// NULL sql.
    /// </summary>
    private static SchemaEntry ParseEntry(long rowId, ReadOnlySpan<byte> record)
    {
        var count = RecordReader.ReadColumnCount(record);
        if (count is < SchemaColumns or > MaxSchemaColumns)
            throw Corrupt(EngineMessages.DetailCatalogColumns);
        var reader = new RecordReader(record, stackalloc RecordColumn[MaxSchemaColumns]);
        if (reader.GetColumnType(0) != DravonixType.Text || reader.GetColumnType(1) != DravonixType.Text
            || reader.GetColumnType(2) != DravonixType.Text || reader.GetColumnType(3) != DravonixType.Integer
            || reader.GetColumnType(4) is not (DravonixType.Text or DravonixType.Null))
            throw Corrupt(EngineMessages.DetailCatalogTypes);
        var rootPage = reader.GetInt64(3);
        if (rootPage is < 0 or > uint.MaxValue)
            throw Corrupt(EngineMessages.DetailCatalogRoot);
        return new SchemaEntry(rowId, Utf8(reader.GetUtf8(0)), Utf8(reader.GetUtf8(1)), Utf8(reader.GetUtf8(2)),
            (uint)rootPage, reader.IsNull(4) ? null : Utf8(reader.GetUtf8(4)));
    }

    private static string Utf8(ReadOnlySpan<byte> bytes) => Encoding.UTF8.GetString(bytes);

    /// <summary>
    /// Wraps the detail text in the schema-corruption message, as used by ReadEntries for repeated
    /// names and orphaned entries.
    /// </summary>
    private static EngineException Corrupt(string detail) =>
        EngineException.Corrupt(EngineMessages.SchemaCorrupt, detail);
}
