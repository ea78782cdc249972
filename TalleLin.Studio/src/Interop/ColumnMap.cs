/*
 * Holds one source column's mapping into the Dravonix table, starting from the source column plus a
 * proposed name, type and warning. The name, type and include flag can be edited, and each raises
 * a change notification through the shared setter. The source column and the warning stay fixed.
 * NOT NULL starts from the source's nullability and can be changed, but changing it raises no
 * notification.
 */
using System.ComponentModel;

namespace TalleLin.Studio.Interop;

/// <summary>How a source column lands in the Dravonix table: name, type, and whether it is copied.</summary>
public sealed class ColumnMap : INotifyPropertyChanged
{
    private string _targetName;
    private string _targetType;
    private bool _include = true;

    public ColumnMap(RemoteColumn source, string targetName, string targetType, string? warning)
    {
        Source = source;
        _targetName = targetName;
        _targetType = targetType;
        Warning = warning;
        // Only an explicit false sets NOT NULL; a source that reports null for AllowNull, meaning
        // unknown, stays nullable.
        NotNull = source.AllowNull == false;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The column as it is in the source database.</summary>
    public RemoteColumn Source { get; }

    /// <summary>The source type plus its declared length — <c>varchar(120)</c>.</summary>
    public string SourceType => Source.Size > 0 && Source.Size < 1073741823 && Source.ClrType == typeof(string)
        ? $"{Source.DataType}({Source.Size.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)})"
        : Source.DataType;

    /// <summary>Non-null when the type is a compromise rather than a match.</summary>
    public string? Warning { get; }

    public bool HasWarning => Warning != null;

    /// <summary>Carried over as <c>NOT NULL</c> when the source column never accepted a null.</summary>
    public bool NotNull { get; set; }

    public bool Include
    {
        get => _include;
        set => Set(ref _include, value);
    }

    public string TargetName
    {
        get => _targetName;
        set => Set(ref _targetName, value);
    }

    public string TargetType
    {
        get => _targetType;
        set => Set(ref _targetType, value);
    }

    /// <summary>
    /// Uses the default equality comparer, so assigning the value already held raises no event; the
    /// caller's member name becomes the property name in the notification.
    /// </summary>
    private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
