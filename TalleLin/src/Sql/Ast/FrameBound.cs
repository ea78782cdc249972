namespace TalleLin.Sql.Ast;

// Un borde de la banda de una ventana: su clase y, si la lleva, la expresión del desplazamiento.
internal sealed record FrameBound(FrameBoundKind Kind, SqlExpression? Offset);
