/*
 * Strips password entries from connection strings before they are stored, and adds one back for
 * opening a connection. WithoutPassword runs the string through Split, which cuts on semicolons
 * outside quoted values. It then drops blank segments and any whose key is password or pwd in any
 * letter case. WithPassword strips first, then has DbConnectionStringBuilder add the password
 * under the dialect's own key, so the result never carries two passwords.
 */
using System.Data.Common;

namespace TalleLin.Studio.Interop;

/// <summary>
/// Connection strings with the password removed, for the profile files and the job file.
/// Composing them is the connector's business; <i>keeping</i> the secret out of them
/// is Studio's, and lives here.
/// </summary>
public static class ConnectionStrings
{
    /// <summary>The connection string with whatever key names a password goes by removed.</summary>
    /// <remarks>
    /// Only top-level segments are looked at, so a password-shaped value inside a quoted
    /// value is neither mistaken for a key nor discarded.
    /// </remarks>
    public static string WithoutPassword(string connectionString)
    {
        var kept = new List<string>();
        foreach (var segment in Split(connectionString))
        {
            // The key is the text before the first '='; a segment with no '=' is taken whole as
            // its key and kept, while a blank segment or one starting with '=' has an empty key
            // and is dropped. Example: 'Server=a; Pwd=x;' keeps only 'Server=a'.
            var name = (segment[..(segment.IndexOf('=', StringComparison.Ordinal) is var i and >= 0 ? i : ^0)]).Trim();
            if (name.Length > 0 && !IsPasswordKey(name))
            {
                kept.Add(segment.Trim());
            }
        }

        return string.Join(";", kept);
    }

    /// <summary>The connection string's segments, with a quoted value <i>after an <c>=</c></i> kept together.</summary>
    /// <remarks>
    /// A trailing semicolon yields a blank final segment, which the caller drops.
    /// A quote opens a value only when it directly follows an <c>=</c>.
    /// </remarks>
    private static List<string> Split(string connectionString)
    {
        var segments = new List<string>();
        var start = 0;
        var quote = '\0';
        var afterEquals = false;

        for (var i = 0; i < connectionString.Length; i++)
        {
            var c = connectionString[i];
            if (quote != '\0')
            {
                // Inside a quoted value a doubled quote is an escaped quote and is stepped over; a
                // single one closes the value, so a ';' between quotes never splits.
                if (c == quote)
                {
                    if (i + 1 < connectionString.Length && connectionString[i + 1] == quote)
                    {
                        i++;
                    }
                    else
                    {
                        quote = '\0';
                    }
                }
            }
            else if (c == '=')
            {
                afterEquals = true;
            }
            else if (afterEquals && c is '"' or '\'' && connectionString[start..i].TrimEnd().EndsWith('='))
            {
                // Opens a quote only when the segment text so far, trimmed, ends in '=', so a
                // quote in the middle of a value, as in O'Brien, is taken literally.
                quote = c;
            }
            else if (c == ';')
            {
                segments.Add(connectionString[start..i]);
                start = i + 1;
                afterEquals = false;
            }
        }

        // The tail after the last ';' is always added, even when it is empty.
        segments.Add(connectionString[start..]);
        return segments;
    }

    /// <summary>A connection string the engine can open, `password` spelt how it spells one.</summary>
    public static string WithPassword(IDatabaseDialect dialect, string connectionString, string? password)
    {
        if (string.IsNullOrEmpty(password))
        {
            return connectionString;
        }

        // Appending rather than matching keyword names, since the connector is what
        // knows the engine's own spelling.
        var builder = new DbConnectionStringBuilder { ConnectionString = WithoutPassword(connectionString) };
        builder[dialect.PasswordKey] = password;
        return builder.ConnectionString;
    }

    private static bool IsPasswordKey(string key) =>
        key.Equals("password", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("pwd", StringComparison.OrdinalIgnoreCase);
}
