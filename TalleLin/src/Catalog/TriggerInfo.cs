/*
 * Pairs a trigger's table and SQL with its parsed statement, which supplies the timing and event.
 */
using TalleLin.Sql.Ast;

namespace TalleLin.Catalog;

internal sealed record TriggerInfo(string Name, string TableName, string Sql, CreateTriggerStatement Statement)
{
	public TriggerTiming Timing => Statement.Timing;
	public TriggerEvent Event => Statement.Event;
}
