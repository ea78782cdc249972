/*
 * Lets a running statement get the Pager for a database by its alias.
 */
namespace TalleLin.Execution;

using TalleLin.Storage;

internal interface IStatementDatabases
{
    Pager GetPager(string alias);
}
