/*
 * Records one logged statement with its time, origin and target database.
 */
namespace TalleLin.Studio.Services;

/// <summary>Who ran a logged statement: the user, or the Studio on the user's behalf.</summary>
public enum SqlLogSource { User, Studio }

/// <summary>One statement recorded by the SQL log — the daemon's or the user's.</summary>
public sealed record SqlLogEntry(DateTime When, SqlLogSource Source, string Database, string Sql)
{
    public bool IsUser => Source == SqlLogSource.User;
}
