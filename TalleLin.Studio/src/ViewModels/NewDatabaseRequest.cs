namespace TalleLin.Studio.ViewModels;

/// <summary>The result of the new-database dialog: where, and whether it is encrypted.</summary>
/// <param name="Path">The new database's path.</param>
/// <param name="Password">The password to encrypt it with (<c>null</c> for an unencrypted one).</param>
public sealed record NewDatabaseRequest(string Path, string? Password);
