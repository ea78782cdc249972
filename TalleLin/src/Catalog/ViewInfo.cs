/*
 * Holds a view's name, its defining SQL text and its parsed statement.
 */
using TalleLin.Sql.Ast;

namespace TalleLin.Catalog;

internal sealed record ViewInfo(string Name, string Sql, CreateViewStatement Statement);
