/*
 * Represents a window frame as a syntax node. It holds a unit that says how offsets are measured,
 * plus a start bound and an end bound, each with a kind and an optional offset expression.
 */
namespace TalleLin.Sql.Ast;

// La banda de una función de ventana: `F(x) OVER (ORDER BY k ROWS BETWEEN … AND …)`.
// Acota qué filas de la partición lee la función: desde el borde de inicio hasta el de fin.
internal sealed class WindowFrame : SqlNode
{
    public WindowFrame(SourcePosition position, FrameUnit unit, FrameBound start, FrameBound end)
        : base(position)
    {
        Unit = unit;
        Start = start;
        End = end;
    }

    public FrameUnit Unit { get; }

    public FrameBound Start { get; }

    public FrameBound End { get; }
}

internal enum FrameUnit
{
    Rows,   // el desplazamiento cuenta filas, sea cual sea la clave de orden.
    Range,  // cuenta valores de la clave de orden.
}
