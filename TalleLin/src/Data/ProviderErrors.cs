/*
 * Builds the provider's exceptions from EngineMessages texts and turns engine failures into provider
 * exceptions. Messages are formatted with the current culture; with no arguments the text is used
 * as written.
 */
using System.Globalization;
using TalleLin.Engine;

namespace TalleLin.Data;

internal static class ProviderErrors
{
    public static InvalidOperationException InvalidOperation(string message) => new(message);

    public static ArgumentException Argument(string parameter, string format, params ReadOnlySpan<object?> args)
        => new(Format(format, args), parameter);

    public static TalleLinException Create(string format, params ReadOnlySpan<object?> args)
        => new(Format(format, args));

    /// <summary>
    /// An engine failure becomes its provider exception; any other exception, including
    /// TalleLinException and OperationCanceledException, is returned as it is.
    /// </summary>
    public static Exception Translate(Exception exception)
        => exception is EngineException engine ? ExceptionTranslator.Translate(engine) : exception;

    private static string Format(string format, ReadOnlySpan<object?> args)
        => args.IsEmpty ? format : string.Format(CultureInfo.CurrentCulture, format, args);
}
