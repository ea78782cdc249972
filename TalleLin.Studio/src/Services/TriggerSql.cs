/*
 * Produces trigger SQL for the trigger window: a starter template for a table, a drop-and-recreate
 * script for an existing trigger, and the timing and event keywords read back from stored SQL. The
 * three methods are independent and share no state.
 */
using System.Globalization;
using System.Text;
using TalleLin.Studio.Resources;
using TalleLin.Tools;

namespace TalleLin.Studio.Services;

/// <summary>SQL skeletons for the trigger window.</summary>
internal static class TriggerSql
{
    /// <summary>
    /// Reads the timing and event keywords from a stored trigger definition: the first BEFORE or
    /// AFTER, then the first INSERT, UPDATE or DELETE after it. Returns empty strings for what it
    /// cannot read, leaving those controls on their default.
    /// </summary>
    public static (string Timing, string Event) Header(string sql)
    {
        // Words are split on whitespace only, so a keyword with punctuation attached, such as
        // "AFTER(", is not recognised. An event word that appears before any timing word is
        // ignored. For example, "CREATE TRIGGER t AFTER UPDATE OF x ON y" gives ("AFTER",
        // "UPDATE").
        string[] words = sql.Split([' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries);
        string timing = string.Empty;
        string eventName = string.Empty;
        foreach (string word in words)
        {
            string token = word.ToUpperInvariant();
            if (timing.Length == 0 && (token == "BEFORE" || token == "AFTER")) timing = token;
            else if (timing.Length > 0 && (token == "INSERT" || token == "UPDATE" || token == "DELETE"))
            {
                eventName = token;
                break;
            }
        }
        return (timing, eventName);
    }

    public static string Template(SchemaTable table)
    {
        // The trigger name is "tr_" plus the lower-cased table name plus "_ai". The WHEN clause
        // and the example line use the first column, or "id" when the table has no columns.
        string name = "tr_" + table.Name.ToLowerInvariant() + "_ai";
        string column = table.Columns.Count > 0 ? ValueText.Identifier(table.Columns[0].Name) : "id";
        var template = new StringBuilder();
        template.AppendLine(Strings.TriggerTemplateHelp0);
        template.AppendLine(Strings.TriggerTemplateHelp1);
        template.AppendLine(Strings.TriggerTemplateHelp2);
        template.Append("CREATE TRIGGER ").Append(ValueText.Identifier(name)).Append(" AFTER INSERT ON ")
            .Append(table.QualifiedName).AppendLine(" FOR EACH ROW");
        template.Append("WHEN NEW.").Append(column).AppendLine(" IS NOT NULL");
        template.AppendLine("BEGIN");
        // The localized example line is formatted with the invariant culture, using the column
        // identifier as its argument.
        template.AppendLine(string.Format(CultureInfo.InvariantCulture, Strings.TriggerTemplateExample, column));
        template.AppendLine("  SELECT 1;");
        template.AppendLine("END;");
        return template.ToString();
    }

    /// <summary>
    /// Replaces a trigger in one transaction by dropping it and running its definition again.
    /// </summary>
    public static string Alter(SchemaTrigger trigger) =>
        "BEGIN;\nDROP TRIGGER " + trigger.QualifiedName + ";\n" + trigger.Sql.TrimEnd().TrimEnd(';') + ";\nCOMMIT;\n";
}
