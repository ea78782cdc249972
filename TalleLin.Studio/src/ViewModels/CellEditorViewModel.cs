/*
 * One cell's value in the cell editor window: shown as text, formatted JSON, hexadecimal bytes or
 * an image, picked from the value when the window opens. Switching the mode carries the value
 * over: text turns into its UTF-8 bytes and back. Apply hands the edited value, or NULL after Set
 * NULL, to the owner's setter and closes the window when the setter reports no error; without a
 * setter the editor is read-only. Import and Export move the value to and from a file.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleLin.Studio.Resources;
using TalleLin.Tools;

namespace TalleLin.Studio.ViewModels;

public sealed partial class CellEditorViewModel : ObservableObject
{
    /// <summary>Positions in <see cref="Modes"/>.</summary>
    public const int TextMode = 0, JsonMode = 1, HexMode = 2, ImageMode = 3;

    private readonly IDialogService _dialogs;
    private readonly string _column;
    private readonly Func<object?, string?>? _apply;
    /// <summary>Set by Set NULL (or a NULL cell) and cleared by any new content.</summary>
    private bool _isNull;

    public CellEditorViewModel(IDialogService dialogs, string column, string type, object? value, Func<object?, string?>? apply)
    {
        _dialogs = dialogs;
        _column = column;
        _apply = apply;
        Title = string.Format(CultureInfo.CurrentCulture, Strings.CellEditorTitle, column);
        Modes = [Strings.CellModeText, Strings.CellModeJson, Strings.CellModeHex, Strings.CellModeImage];
        // A BLOB column, or any byte value, opens as bytes: an image when its header says so.
        var bytes = value as byte[];
        ModeIndex = bytes is not null ? (LooksLikeImage(bytes) ? ImageMode : HexMode)
            : type.StartsWith("BLOB", StringComparison.OrdinalIgnoreCase) ? HexMode
            : value is string text && Json(text, indented: true) is not null ? JsonMode : TextMode;
        Show(bytes ?? (object)(value is null ? string.Empty : ValueText.Plain(value) ?? string.Empty));
        _isNull = value is null;
        UpdateInfo();
    }

    public event EventHandler? CloseRequested;

    public string Title { get; }
    public IReadOnlyList<string> Modes { get; }
    public bool CanEdit => _apply is not null;
    public bool IsReadOnly => !CanEdit;
    public bool IsText => ModeIndex != ImageMode;
    public bool IsJson => ModeIndex == JsonMode;
    public bool IsImage => ModeIndex == ImageMode;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsText), nameof(IsJson), nameof(IsImage))]
    public partial int ModeIndex { get; set; }

    [ObservableProperty]
    public partial string Text { get; set; } = string.Empty;

    [ObservableProperty]
    public partial byte[]? ImageBytes { get; set; }

    [ObservableProperty]
    public partial string? Info { get; set; }

    [ObservableProperty]
    public partial string? Error { get; set; }

    partial void OnModeIndexChanged(int oldValue, int newValue)
    {
        if (ValueIn(oldValue) is { } value) Show(value);
    }

    partial void OnTextChanged(string value)
    {
        _isNull = false;
        UpdateInfo();
    }

    [RelayCommand]
    public void FormatJson() => Reformat(indented: true);

    [RelayCommand]
    public void CompactJson() => Reformat(indented: false);

    [RelayCommand(CanExecute = nameof(CanEdit))]
    public async Task ImportAsync()
    {
        var path = await _dialogs.OpenFileAsync(Strings.CellImportTitle, FileKind.Any);
        if (path is null) return;
        var bytes = await File.ReadAllBytesAsync(path);
        // An image file switches to the image view; anything else shows in the current mode.
        if (LooksLikeImage(bytes)) ModeIndex = ImageMode;
        Show(bytes);
        _isNull = false;
        UpdateInfo();
    }

    [RelayCommand]
    public async Task ExportAsync()
    {
        var value = _isNull ? null : ValueIn(ModeIndex);
        if (value is null) return;
        var path = await _dialogs.SaveFileAsync(Strings.CellExportTitle, FileKind.Any,
            _column + (value is byte[] ? ".bin" : ".txt"));
        if (path is null) return;
        if (value is byte[] bytes) await File.WriteAllBytesAsync(path, bytes);
        else await File.WriteAllTextAsync(path, (string)value);
        Info = string.Format(CultureInfo.CurrentCulture, Strings.CellExported, Path.GetFileName(path));
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    public void SetNull()
    {
        Text = string.Empty;
        ImageBytes = null;
        _isNull = true;
        Error = null;
        UpdateInfo();
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    public void Apply()
    {
        var value = _isNull ? null : ValueIn(ModeIndex);
        // Hex that does not parse has already set Error.
        if (!_isNull && value is null) return;
        Error = _apply!(value);
        if (Error is null) CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The value as the given mode holds it: text (JSON is text too) or bytes; null, with Error
    /// set, for hexadecimal that does not parse.
    /// </summary>
    private object? ValueIn(int mode)
    {
        switch (mode)
        {
            case HexMode:
                var digits = string.Concat(Text.Where(c => !char.IsWhiteSpace(c)));
                try { return Convert.FromHexString(digits); }
                catch (FormatException) { Error = Strings.CellInvalidHex; return null; }
            case ImageMode:
                return ImageBytes ?? [];
            default:
                return Text;
        }
    }

    /// <summary>Puts text or bytes into the current mode, converting between the two as UTF-8.</summary>
    private void Show(object value)
    {
        Error = null;
        var bytes = value as byte[] ?? Encoding.UTF8.GetBytes((string)value);
        var text = value as string ?? Encoding.UTF8.GetString(bytes);
        switch (ModeIndex)
        {
            case HexMode:
                // Sixteen bytes a line, two digits a byte: "48 65 6C 6C 6F".
                Text = string.Join('\n', bytes.Chunk(16).Select(line => string.Join(' ', line.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)))));
                break;
            case ImageMode:
                ImageBytes = bytes;
                break;
            case JsonMode:
                Text = text;
                Reformat(indented: true);
                break;
            default:
                Text = text;
                break;
        }
        UpdateInfo();
    }

    private void Reformat(bool indented)
    {
        var json = Json(Text, indented);
        if (json is null) Error = Strings.CellInvalidJson;
        else { Text = json; Error = null; }
    }

    private void UpdateInfo() => Info = _isNull ? "NULL"
        : ModeIndex == ImageMode ? string.Format(CultureInfo.CurrentCulture, Strings.CellInfoBytes, ImageBytes?.Length ?? 0)
        : ModeIndex == HexMode ? string.Format(CultureInfo.CurrentCulture, Strings.CellInfoBytes, Text.Count(char.IsAsciiHexDigit) / 2)
        : string.Format(CultureInfo.CurrentCulture, Strings.CellInfoChars, Text.Length);

    /// <summary>The text re-written as JSON, or null when it is not a JSON object or array.</summary>
    private static string? Json(string text, bool indented)
    {
        var trimmed = text.TrimStart();
        if (!trimmed.StartsWith('{') && !trimmed.StartsWith('[')) return null;
        try
        {
            using var document = JsonDocument.Parse(text);
            return JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions
            {
                WriteIndented = indented,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            });
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>PNG, JPEG, GIF and BMP, by their first bytes.</summary>
    private static bool LooksLikeImage(byte[] bytes) =>
        bytes.AsSpan().StartsWith((byte[])[0x89, 0x50, 0x4E, 0x47]) || bytes.AsSpan().StartsWith((byte[])[0xFF, 0xD8, 0xFF])
        || bytes.AsSpan().StartsWith("GIF8"u8) || bytes.AsSpan().StartsWith("BM"u8);
}
