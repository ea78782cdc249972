/*
 * Describes one column's metadata; ProviderType carries an optional driver-specific type.
 */
namespace TalleLin.Studio.Interop;

public sealed record RemoteColumn(
    int Ordinal,
    string Name,
    string DataType,
    Type ClrType,
    int? Size,
    int? Precision,
    int? Scale,
    bool? AllowNull)
{
    public object? ProviderType { get; init; }
}
