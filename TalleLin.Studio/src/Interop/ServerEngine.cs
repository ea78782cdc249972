/*
 * Names the server engines the dialects speak to; Dialects holds one dialect for each.
 */
namespace TalleLin.Studio.Interop;

/// <summary>The server engines a dialect speaks to.</summary>
public enum ServerEngine
{
    SqlServer,
    MySql,
    PostgreSql,
    Oracle,
    Db2,
}
