using System.Collections.Generic;
using TalleLin.Sql.Ast;

namespace TalleLin.Catalog;

/// <summary>
/// A table-level FOREIGN KEY constraint: the child columns, the parent table and its columns, and
/// the <c>ON DELETE</c> / <c>ON UPDATE</c> actions.
/// </summary>
internal sealed record ForeignKeyInfo(
    string Name,
    IReadOnlyList<string> Columns,
    string ParentTable,
    IReadOnlyList<string> ParentColumns,
    ReferentialAction OnDelete,
    ReferentialAction OnUpdate);
