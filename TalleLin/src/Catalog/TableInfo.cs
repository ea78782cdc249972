/*
 * Describes one table's schema, mapping column names case-insensitively to their positions and
 * recording which column aliases the row id. With and WithRootPage build copies that keep every
 * init-set constraint list and flag but change the root page or system flag.
 */
using TalleLin.Engine;
using TalleLin.Resources;

namespace TalleLin.Catalog;

internal sealed class TableInfo
{
	public TableInfo(string name, uint rootPage, IReadOnlyList<ColumnInfo> columns, string sql)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(name);
		ArgumentNullException.ThrowIfNull(columns);
		Name = name;
		RootPage = rootPage;
		Columns = columns;
		Sql = sql;
		// The comparer is case-insensitive, so names such as "Id" and "ID" collide and are
		// rejected as duplicates.
		_ordinals = new Dictionary<string, int>(columns.Count, StringComparer.OrdinalIgnoreCase);
		// Stays -1 when no column is a row-id alias; if several are, the last one wins.
		RowIdOrdinal = -1;
		for (var i = 0; i < columns.Count; i++)
		{
			if (!_ordinals.TryAdd(columns[i].Name, i))
				throw EngineException.General(EngineMessages.DuplicateColumn, columns[i].Name, name);
			if (columns[i].IsRowIdAlias)
				RowIdOrdinal = i;
		}
	}

	public IReadOnlyList<UniqueConstraintInfo> Uniques { get; init; } = [];
	public IReadOnlyList<CheckConstraintInfo> Checks { get; init; } = [];
	public IReadOnlyList<ForeignKeyInfo> ForeignKeys { get; init; } = [];

	private readonly Dictionary<string, int> _ordinals;

	public string Name { get; }
	public uint RootPage { get; }
	public IReadOnlyList<ColumnInfo> Columns { get; }
	public string Sql { get; }
	public int RowIdOrdinal { get; }
	public string? PrimaryKeyName { get; init; }
	public bool IsSystem { get; init; }

	/// <summary>
	/// The RowIdOrdinal check keeps a table with no row-id alias from indexing Columns with -1.
	/// </summary>
	public bool IsAutoincrement => RowIdOrdinal >= 0 && Columns[RowIdOrdinal].IsAutoincrement;

	public bool HasGeneratedColumns
	{
		get
		{
			foreach (var column in Columns)
				if (column.IsGenerated)
					return true;
			return false;
		}
	}

	/// <summary>
	/// Returns -1 for an unknown name instead of throwing.
	/// </summary>
	public int GetOrdinal(string columnName) => _ordinals.TryGetValue(columnName, out var ord) ? ord : -1;

	public TableInfo WithRootPage(uint rootPage) => With(rootPage, isSystem: IsSystem);

	public TableInfo With(uint rootPage, bool isSystem) => new(Name, rootPage, Columns, Sql)
	{
		Uniques = Uniques,
		Checks = Checks,
		ForeignKeys = ForeignKeys,
		PrimaryKeyName = PrimaryKeyName,
		IsSystem = isSystem,
	};

	public override string ToString() => Name;
}
