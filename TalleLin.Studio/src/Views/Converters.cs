using Avalonia.Data.Converters;
using TalleLin.Studio.Services;

namespace TalleLin.Studio.Views;

/// <summary>
/// Shared value converters used across views.
/// </summary>
public static class Converters
{
    /// <summary>
    /// Converts a full path into its file name; a null path yields an
    /// empty string.
    /// </summary>
    public static readonly IValueConverter FileName =
        new FuncValueConverter<string, string>(path => (path == null) ? string.Empty : System.IO.Path.GetFileName(path));

    /// <summary>
    /// Converts a query message into its formatted line and column text
    /// when it carries a position; otherwise empty.
    /// </summary>
    public static readonly IValueConverter Position =
        new FuncValueConverter<QueryMessage, string>(message => (message != null && message.HasPosition) ? string.Format(global::System.Globalization.CultureInfo.CurrentCulture, global::TalleLin.Studio.Resources.Strings.MessagePosition, message.Line, message.Column) : string.Empty);

    /// <summary>
    /// Converts an icon name into its icon image; a null name yields null.
    /// </summary>
    public static readonly IValueConverter Icon =
        new FuncValueConverter<string, Avalonia.Media.IImage>(name => (name != null) ? Icons.Get(name) : null);

}
