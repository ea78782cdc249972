/*
 * Turns command names into cached vector icons drawn from layered path data. Get resolves a name
 * through Map to a base glyph and an optional badge glyph, builds a DrawingGroup on a fixed
 * 24-unit transparent frame, and has AddLayers paint each glyph's layers, with the badge inside a
 * scaled and shifted subgroup. AddLayers takes fill colours from Palette through Fill. The outline
 * and halo brushes are shared by every pen it creates, so UseDarkBackground changes the halo
 * colour seen by icons already in the cache. Create and Label wrap the cached image in ready-made
 * controls.
 */
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalleLin.Studio.Views;

/// <summary>
/// Íconos de la app como vectores (sin archivos de recursos ni licencias de paquetes de
/// iconos): cada nombre —el mismo que usan las definiciones de comando de los menús y la
/// barra de herramientas— se arma con capas de colores con contorno púrpura, en un espacio
/// de 24 unidades. El camino de generación es <see cref="AddLayers"/>.
/// </summary>
public static class Icons
{
    /// <summary>
    /// The glyph paths are written for this square. Get also draws a transparent frame of this
    /// size, so every icon has the same 24 by 24 bounds and scales evenly with its neighbours.
    /// </summary>
    private const double Box = 24;          // espacio de coordenadas de los dibujos
    /// <summary>
    /// Given in glyph units, not pixels: at Create's default size of 16 the image is drawn at 16/24
    /// scale, so 1.6 becomes about 1.07 pixels.
    /// </summary>
    private const double OutlineWidth = 1.6; // grosor del contorno (púrpura) del glifo

    /// <summary>Brushes usados por <see cref="AddLayers"/> para colorear el glifo.</summary>
    private static readonly SolidColorBrush OutlineBrush = new(Color.Parse("#2A2440"));
    /// <summary>
    /// Starts transparent, so halos are invisible until UseDarkBackground(true) runs. Every halo
    /// pen built in AddLayers references this one instance, which is why UseDarkBackground assigns
    /// its Color instead of replacing the brush.
    /// </summary>
    private static readonly SolidColorBrush HaloBrush = new(Colors.Transparent);

    // Badge en escala 0.6 trasladado al cuadrante inferior derecho.
    private const double BadgeScale = 0.6;
    /// <summary>
    /// Applied after the 0.6 scale, so a badge point x maps to 0.6·x + 9.8. For example, the
    /// badge's centre (12,12) lands at (17,17), and a badge edge at 22 lands at 23.
    /// </summary>
    private const double BadgeOffset = 9.8; // 9.6 + 0.2 de respiro

    /// <summary>
    /// Holds one DrawingImage per command name, filled only by Get. Ordinal comparison makes
    /// lookups case-sensitive: "execute" misses even though "Execute" is registered.
    /// </summary>
    private static readonly Dictionary<string, DrawingImage> Cache = new(System.StringComparer.Ordinal);

    /// <summary>
    /// Builds a closed circle as two half-circle arcs from the leftmost point to the rightmost and
    /// back. For example, Circle(12, 12, 9.5) starts at 2.5,12 and turns at 21.5,12. The invariant
    /// culture keeps a dot as the decimal separator, so a value like 9.5 cannot turn into "9,5" and
    /// clash with the commas that separate coordinates.
    /// </summary>
    private static string Circle(double cx, double cy, double r) =>
        string.Create(CultureInfo.InvariantCulture,
            $"M{cx - r},{cy} A{r},{r} 0 1 0 {cx + r},{cy} A{r},{r} 0 1 0 {cx - r},{cy} Z");

    /// <summary>
    /// Ajusta el halo de las capas en minúscula según el fondo del tema: oscuro → halo
    /// claro que contrasta; claro → halo transparente. El pincel del halo es compartido
    /// por todos los íconos.
    /// </summary>
    public static void UseDarkBackground(bool dark) =>
        HaloBrush.Color = dark ? Color.Parse("#D9E2F2") : Colors.Transparent;

    /// <summary>
    /// Glifos segmentados por capas (clave = color base):
    ///   o=naranja · y=amarillo · b=azul · t=teal · g=verde · r=rojo · k=rosa · p=lila
    ///   s=gris · w=blanco · d=púrpura (#2A2440 fijo) · -=solo contorno
    /// Una letra minúscula dibuja la capa con contorno y halo (el halo solo se ve con
    /// fondo oscuro, ver <see cref="UseDarkBackground"/>); una mayúscula usa el mismo
    /// relleno sin contorno ni halo.
    /// </summary>
    private static readonly Dictionary<string, (char Color, string Data)[]> Glyphs = new(System.StringComparer.Ordinal)
    {
        ["db"] = new[]
        {
            ('o', "M4,5 V18 A8,3 0 0 0 20,18 V5 Z"),
            ('b', "M4,9.5 A8,3 0 0 0 20,9.5 V13.5 A8,3 0 0 1 4,13.5 Z"),
            ('y', "M4,5 A8,3 0 1 0 20,5 A8,3 0 1 0 4,5 Z")
        },
        ["doc"] = new[]
        {
            ('w', "M5,2 H14 L19,7 V22 H5 Z"),
            ('-', "M14,2 V7 H19"),
            ('B', "M8,10.5 H16 V12.2 H8 Z"),
            ('B', "M8,14 H16 V15.7 H8 Z"),
            ('B', "M8,17.5 H13 V19.2 H8 Z")
        },
        ["folder"] = new[]
        {
            ('o', "M2,5 H9 L11,7 H20 V20 H2 Z"),
            ('y', "M4.5,10 H22.5 L20,20 H2 Z")
        },
        // Tabla de usuario: cuerpo blanco con encabezado azul.
        ["table"] = new[]
        {
            ('w', "M3,4 H21 V20 H3 Z"),
            ('b', "M3,4 H21 V8.5 H3 Z"),
            ('-', "M3,14.2 H21 M9,8.5 V20 M15,8.5 V20")
        },
        // Tabla de sistema (metadatos): misma tabla con encabezado gris.
        ["systable"] = new[]
        {
            ('w', "M3,4 H21 V20 H3 Z"),
            ('s', "M3,4 H21 V8.5 H3 Z"),
            ('-', "M3,14.2 H21 M9,8.5 V20 M15,8.5 V20")
        },
        // Columna: cuerpo angosto con la primera fila en menta.
        ["column"] = new[]
        {
            ('w', "M7.5,3 H16.5 V21 H7.5 Z"),
            ('t', "M7.5,3 H16.5 V7.5 H7.5 Z"),
            ('-', "M7.5,12 H16.5 M7.5,16.5 H16.5")
        },
        // Play/Stop de la toolbar: mismos glifos que los menús Ejecutar/Cancelar.
        ["play"] = new[]
        {
            ('g', "M7,3.5 L20,12 L7,20.5 Z")
        },
        ["stop"] = new[]
        {
            ('r', "M5,5 H19 V19 H5 Z")
        },
        ["check"] = new[]
        {
            ('g', "M3,12.5 L6,9.5 L9.5,13 L18,4.5 L21,7.5 L9.5,19 Z")
        },
        ["x"] = new[]
        {
            ('r', "M6,3.5 L12,9.5 L18,3.5 L20.5,6 L14.5,12 L20.5,18 L18,20.5 L12,14.5 L6,20.5 L3.5,18 L9.5,12 L3.5,6 Z")
        },
        ["plus"] = new[]
        {
            ('g', "M9.5,3 H14.5 V9.5 H21 V14.5 H14.5 V21 H9.5 V14.5 H3 V9.5 H9.5 Z")
        },
        ["minus"] = new[]
        {
            ('r', "M3,9.5 H21 V14.5 H3 Z")
        },
        ["up"] = new[] { ('b', "M12,2.5 L21,12 H15.5 V21.5 H8.5 V12 H3 Z") },
        ["down"] = new[] { ('b', "M12,21.5 L21,12 H15.5 V2.5 H8.5 V12 H3 Z") },
        ["right"] = new[] { ('g', "M2.5,8.5 H12 V3 L21.5,12 L12,21 V15.5 H2.5 Z") },
        ["panelhide"] = new[]
        {
            ('s', "M3,3 H21 V21 H3 Z"),
            ('b', "M3,3 H9 V21 H3 Z"),
            ('-', "M17.5,8 L13.5,12 L17.5,16")
        },
        ["panelshow"] = new[]
        {
            ('s', "M3,3 H21 V21 H3 Z"),
            ('b', "M3,3 H9 V21 H3 Z"),
            ('-', "M13.5,8 L17.5,12 L13.5,16")
        },
        ["chart"] = new[]
        {
            ('b', "M4.5,13 H8.5 V20 H4.5 Z"),
            ('g', "M10,8 H14 V20 H10 Z"),
            ('o', "M15.5,4 H19.5 V20 H15.5 Z"),
            ('-', "M2.5,3 V21 H21.5")
        },
        ["magnifier"] = new[]
        {
            ('o', "M13.5,15.5 L15.5,13.5 L21.5,19.5 L19.5,21.5 Z"),
            ('t', Circle(9.5, 9.5, 6.5)),
            ('W', "M6.5,8.5 A3.2,3.2 0 0 1 9,6 L9.4,7.4 A1.9,1.9 0 0 0 7.9,8.9 Z")
        },
        ["floppy"] = new[]
        {
            ('b', "M3,3 H17.5 L21,6.5 V21 H3 Z"),
            ('w', "M7,3 H16 V9 H7 Z"),
            ('w', "M6,13 H18 V21 H6 Z")
        },
        ["pencil"] = new[]
        {
            ('y', "M15.5,3 L21,8.5 L9,20.5 L3.5,15 Z"),
            ('k', "M15.5,3 L21,8.5 L18.6,10.9 L13.1,5.4 Z"),
            ('o', "M3.5,15 L9,20.5 L3,21 Z")
        },
        ["clock"] = new[]
        {
            ('b', Circle(12, 12, 9.5)),
            ('w', Circle(12, 12, 6.8)),
            ('-', "M12,8 V12 L15,14")
        },
        ["clipboard"] = new[]
        {
            ('o', "M4,4 H20 V22 H4 Z"),
            ('w', "M6.5,7 H17.5 V19.5 H6.5 Z"),
            ('s', "M8.5,2 H15.5 V6 H8.5 Z"),
            ('P', "M8.5,10 H15.5 V11.6 H8.5 Z"),
            ('P', "M8.5,13.4 H15.5 V15 H8.5 Z"),
            ('P', "M8.5,16.8 H13 V18.4 H8.5 Z")
        },
        ["import"] = new[]
        {
            ('b', "M2.5,13 H7 V17 H17 V13 H21.5 V21.5 H2.5 Z"),
            ('g', "M9.5,2 H14.5 V8.5 H18.5 L12,15.5 L5.5,8.5 H9.5 Z")
        },
        ["export"] = new[]
        {
            ('b', "M2.5,13 H7 V17 H17 V13 H21.5 V21.5 H2.5 Z"),
            ('o', "M12,1.5 L18.5,8.5 H14.5 V15 H9.5 V8.5 H5.5 Z")
        },
        ["transfer"] = new[]
        {
            ('g', "M2.5,5.5 H13 V2.5 L19.5,7.5 L13,12.5 V9.5 H2.5 Z"),
            ('b', "M21.5,14.5 H11 V11.5 L4.5,16.5 L11,21.5 V18.5 H21.5 Z")
        },
        ["refresh"] = new[]
        {
            ('g', "M12,3.5 A8.5,8.5 0 1 0 20.5,12 H16.5 A4.5,4.5 0 1 1 12,7.5 V10.5 L17.5,5.5 L12,0.8 Z")
        },
        ["info"] = new[]
        {
            ('b', Circle(12, 12, 9.5)),
            ('W', "M10.7,10 H13.3 V17.5 H10.7 Z"),
            ('W', Circle(12, 7, 1.5))
        },
        ["key"] = new[]
        {
            ('y', "M11,10.5 H21.5 V13.5 H19.5 V16.5 H17 V13.5 H11 Z"),
            ('o', Circle(7, 12, 5)),
            ('w', Circle(6, 12, 1.6))
        },
        // Clave foránea: la misma llave en teal y lila.
        ["fkey"] = new[]
        {
            ('t', "M11,10.5 H21.5 V13.5 H19.5 V16.5 H17 V13.5 H11 Z"),
            ('p', Circle(7, 12, 5)),
            ('w', Circle(6, 12, 1.6))
        },
        ["lock"] = new[]
        {
            ('s', "M7,11 V7.5 A5,5 0 0 1 17,7.5 V11 H14.5 V7.5 A2.5,2.5 0 0 0 9.5,7.5 V11 Z"),
            ('y', "M4.5,10.5 H19.5 V21.5 H4.5 Z"),
            ('D', "M11,14 H13 V18.2 H11 Z")
        },
        ["shield"] = new[]
        {
            ('b', "M12,2 L20.5,5 V11 C20.5,16 17,19.8 12,22 C7,19.8 3.5,16 3.5,11 V5 Z")
        },
        ["palette"] = new[]
        {
            ('y', "M12,2.5 C17.5,2.5 21.5,6.3 21.5,11 C21.5,14 19.5,15 17.5,15 H15.5 C14,15 13.4,16.6 14.3,17.6 C15.4,18.8 14.6,21.5 12,21.5 C6.8,21.5 2.5,17.3 2.5,12 C2.5,6.7 6.8,2.5 12,2.5 Z"),
            ('r', Circle(7.5, 10, 1.8)),
            ('b', Circle(11.5, 6.5, 1.8)),
            ('g', Circle(16.2, 8.5, 1.8)),
            ('p', Circle(7.5, 15.2, 1.8))
        },
        ["wrench"] = new[]
        {
            ('s', "M15,2.5 A5.5,5.5 0 0 0 10,10.3 L3,17.3 A2.3,2.3 0 0 0 6.7,21 L13.7,14 A5.5,5.5 0 0 0 21.5,9 L18,8 L16,6 Z")
        },
        ["broom"] = new[]
        {
            ('o', "M18.5,2 L21,3.5 L14,13 L11.8,11.5 Z"),
            ('y', "M10,10.5 L16,14.5 L12.5,21.5 C9,21 5,19 2.5,16 Z"),
            ('-', "M8,16 L11,13.5 M10.5,19 L13.5,16")
        },
        ["flag"] = new[]
        {
            ('s', "M4.5,2 H6.5 V22 H4.5 Z"),
            ('r', "M6.5,3 H20 L17,7.5 L20,12 H6.5 Z")
        },
        ["bars"] = new[]
        {
            ('b', "M3.5,13 H8 V21 H3.5 Z"),
            ('g', "M9.75,8 H14.25 V21 H9.75 Z"),
            ('o', "M16,3.5 H20.5 V21 H16 Z")
        },
        ["pie"] = new[]
        {
            ('b', Circle(12, 12, 9.5)),
            ('o', "M12,12 V2.5 A9.5,9.5 0 0 1 21.5,12 Z")
        },
        ["plug"] = new[]
        {
            ('s', "M8.5,2 H10.5 V8 H8.5 Z"),
            ('s', "M13.5,2 H15.5 V8 H13.5 Z"),
            ('s', "M10.8,17 H13.2 V22 H10.8 Z"),
            ('p', "M6,7.5 H18 V11.5 A6,6 0 0 1 6,11.5 Z")
        },
        ["chip"] = new[]
        {
            ('-', "M9,2.5 V6 M12,2.5 V6 M15,2.5 V6 M9,18 V21.5 M12,18 V21.5 M15,18 V21.5 M2.5,9 H6 M2.5,12 H6 M2.5,15 H6 M18,9 H21.5 M18,12 H21.5 M18,15 H21.5"),
            ('g', "M6,6 H18 V18 H6 Z"),
            ('w', "M9.5,9.5 H14.5 V14.5 H9.5 Z")
        },
        ["trash"] = new[]
        {
            ('s', "M9,2.5 H15 V5 H9 Z"),
            ('r', "M5.5,7.5 H18.5 L17.3,21.5 H6.7 Z"),
            ('k', "M3.5,5 H20.5 V8 H3.5 Z"),
            ('-', "M10,11 V18 M14,11 V18")
        },
        ["door"] = new[]
        {
            ('o', "M4,2.5 H16 V21.5 H4 Z"),
            ('y', "M6.5,5 H13.5 V21.5 H6.5 Z"),
            ('D', Circle(11.8, 13, 1.1))
        },
        // Copiar: dos hojas desplazadas (la trasera azul) con líneas de texto en la frontal.
        ["copy"] = new[]
        {
            ('b', "M8,2.5 H20 V16.5 H8 Z"),
            ('w', "M4,7.5 H16 V21.5 H4 Z"),
            ('B', "M6.5,11 H13.5 V12.6 H6.5 Z"),
            ('B', "M6.5,14.5 H13.5 V16.1 H6.5 Z")
        },
        // Índice: rayo amarillo.
        ["bolt"] = new[]
        {
            ('y', "M13.5,2 L5,13.5 H11 L9.5,22 L19,9.5 H13 Z")
        },
        ["eye"] = new[]
        {
            ('w', "M2,12 C5,6.5 8.5,5 12,5 C15.5,5 19,6.5 22,12 C19,17.5 15.5,19 12,19 C8.5,19 5,17.5 2,12 Z"),
            ('b', Circle(12, 12, 4.2)),
            ('D', Circle(12, 12, 1.7))
        },
        ["help"] = new[]
        {
            ('p', Circle(12, 12, 9.5)),
            ('W', "M8.6,9.4 A3.4,3.4 0 1 1 13.6,12.4 C12.8,12.9 12.7,13.3 12.7,14.2 V14.6 H10.9 V13.9 C10.9,12.6 11.4,11.7 12.6,11 A1.6,1.6 0 1 0 10.4,9.4 Z"),
            ('W', Circle(11.8, 17.2, 1.25))
        },
        // Vista: tabla con encabezado lila y un ojo teal encima.
        ["view"] = new[]
        {
            ('w', "M3,4 H21 V20 H3 Z"),
            ('p', "M3,4 H21 V8.5 H3 Z"),
            ('-', "M3,14.2 H21 M12,8.5 V20"),
            ('t', "M10.5,15.5 C12.5,12.2 14.8,11.2 16.8,11.2 C18.8,11.2 21.1,12.2 23,15.5 C21.1,18.8 18.8,19.8 16.8,19.8 C14.8,19.8 12.5,18.8 10.5,15.5 Z"),
            ('D', Circle(16.8, 15.5, 1.7))
        },
        // Trigger: círculo rosa con un rayo amarillo encima.
        ["trigger"] = new[]
        {
            ('k', Circle(12, 12, 9.5)),
            ('y', "M13.5,4 L7,13.5 H11.5 L10.2,20 L17,10.5 H12.5 Z")
        },
        ["globe"] = new[]
        {
            ('b', Circle(12, 12, 9.5)),
            ('-', "M2.5,12 H21.5 M12,2.5 V21.5 M4,7 H20 M4,17 H20"),
            ('-', "M12,2.5 C7.5,6.5 7.5,17.5 12,21.5 M12,2.5 C16.5,6.5 16.5,17.5 12,21.5")
        },
        ["join"] = new[]
        {
            ('b', "M2,5 H10 V12 H2 Z"),
            ('o', "M14,12 H22 V19 H14 Z"),
            ('-', "M10,8.5 H12 V15.5 H14")
        }
    };

    /// <summary>
    /// Nombres de comando → glifo y badge opcional (nombre del glifo que va en la
    /// esquina inferior derecha).
    /// </summary>
    private static readonly Dictionary<string, (string Shape, string Badge)> Map = new(System.StringComparer.Ordinal)
    {
        // Menús
        ["MenuFile"] = ("folder", null),
        ["MenuQuery"] = ("doc", null),
        ["MenuDatabase"] = ("db", null),
        ["MenuMaintenance"] = ("wrench", null),
        ["MenuSecurity"] = ("shield", null),
        ["MenuView"] = ("eye", null),
        ["MenuHelp"] = ("help", null),
        // Pestañas de resultado (grilla / mensajes / plan de ejecución / gráfico).
        ["QueryTab"] = ("doc", null),
        ["Results"] = ("table", null),
        ["Messages"] = ("clipboard", null),
        ["Plan"] = ("magnifier", null),
        ["Chart"] = ("chart", null),

        // Comandos de menú y barra de herramientas
        ["NewDatabase"] = ("db", "plus"),
        ["OpenDatabase"] = ("folder", "db"),
        ["OpenMemory"] = ("chip", null),
        ["CloseDatabase"] = ("db", "x"),
        ["NewQuery"] = ("doc", "plus"),
        ["OpenSql"] = ("folder", null),
        ["SaveSql"] = ("floppy", null),
        ["SaveSqlAs"] = ("floppy", "pencil"),
        ["CloseTab"] = ("doc", "x"),
        ["Exit"] = ("door", "right"),
        ["Execute"] = ("play", null),
        ["Explain"] = ("magnifier", null),
        ["Cancel"] = ("stop", null),
        ["SaveChanges"] = ("check", null),
        ["ExportResult"] = ("table", "right"),
        ["History"] = ("clock", null),
        ["Snippets"] = ("clipboard", null),
        ["NewTable"] = ("table", "plus"),
        ["Import"] = ("import", null),
        ["ServerTransfer"] = ("transfer", null),
        ["Dump"] = ("db", "right"),
        ["RunScript"] = ("doc", "play"),
        ["Attach"] = ("plug", "plus"),
        ["Detach"] = ("plug", "x"),
        ["Refresh"] = ("refresh", null),
        ["Info"] = ("db", "info"),
        ["Backup"] = ("db", "floppy"),
        ["Vacuum"] = ("broom", null),
        ["Integrity"] = ("shield", "check"),
        ["ForeignKeyCheck"] = ("fkey", "check"),
        ["FollowLink"] = ("fkey", "right"),
        ["SqlLog"] = ("doc", "clock"),
        ["Pragmas"] = ("db", "wrench"),
        ["DbServer"] = ("db", "right"),
        ["ShowScript"] = ("doc", null),
        ["OpenProject"] = ("folder", "doc"),
        ["SaveProject"] = ("floppy", "doc"),
        ["Pdf"] = ("doc", "export"),
        ["Print"] = ("doc", "right"),
        ["Checkpoint"] = ("flag", null),
        ["Analyze"] = ("bars", null),
        ["Statistics"] = ("pie", null),
        ["ChangePassword"] = ("key", null),
        ["EncryptedCopy"] = ("copy", "lock"),
        ["Theme"] = ("palette", null),
        ["Language"] = ("globe", null),
        ["ObjectExplorer"] = ("panelshow", null),
        ["HideExplorer"] = ("panelhide", null),
        ["ShowExplorer"] = ("panelshow", null),
        ["About"] = ("info", null),
        ["Encrypted"] = ("lock", null),

        // Árbol y acciones de objeto
        ["SelectTop"] = ("table", "magnifier"),
        ["EditRows"] = ("table", "pencil"),
        ["NewRow"] = ("table", "plus"),
        ["ScriptCreate"] = ("doc", "pencil"),
        ["Design"] = ("table", "pencil"),
        ["Export"] = ("export", null),
        ["CopyName"] = ("copy", null),
        ["Rename"] = ("doc", "pencil"),
        ["Drop"] = ("trash", null),
        ["Database"] = ("db", null),
        ["Folder"] = ("folder", null),
        ["Table"] = ("table", null),
        ["SystemTable"] = ("systable", null),
        ["Column"] = ("column", null),
        ["Index"] = ("bolt", null),
        ["ForeignKey"] = ("fkey", null),
        ["View"] = ("view", null),
        ["Trigger"] = ("trigger", null),
        ["NewView"] = ("view", "plus"),
        ["DesignView"] = ("view", "pencil"),
        ["NewTrigger"] = ("trigger", "plus"),
        ["AlterTrigger"] = ("trigger", "pencil"),
        ["NewIndex"] = ("bolt", "plus"),

        // Editor y diseñador visual
        ["ExecuteLine"] = ("play", "right"),
        ["Find"] = ("magnifier", null),
        ["Replace"] = ("magnifier", "pencil"),
        ["RebuildIndex"] = ("bolt", "refresh"),
        ["AddTable"] = ("table", "plus"),
        ["RemoveTable"] = ("table", "x"),
        ["Join"] = ("join", null),
        ["Preview"] = ("eye", null),
        ["ApplySql"] = ("doc", "right"),
        ["Arrange"] = ("join", "refresh"),

        // Genéricos
        ["Add"] = ("plus", null),
        ["Remove"] = ("minus", null),
        ["Up"] = ("up", null),
        ["Down"] = ("down", null),
        ["Ok"] = ("check", null),
        ["Close"] = ("x", null),
        ["Error"] = ("x", null),
        ["Save"] = ("floppy", null),
        ["Insert"] = ("clipboard", "right"),
        ["Open"] = ("folder", null),
        ["Clear"] = ("broom", null),
        ["Copy"] = ("copy", null),
        ["Download"] = ("import", null),
        ["ZoomIn"] = ("magnifier", "plus"),
        ["ZoomOut"] = ("magnifier", "minus"),
        ["PreviousPage"] = ("up", null),
        ["NextPage"] = ("down", null),
        ["Web"] = ("globe", null),
        ["Test"] = ("plug", "check"),
        ["LoadTables"] = ("table", "down"),
        ["Map"] = ("transfer", null),
        ["Run"] = ("play", null),
        ["Migrator"] = ("transfer", "db")
    };

    /// <summary>Nombres de ícono registrados.</summary>
    public static IEnumerable<string> Names => Map.Keys;

    /// <summary>
    /// Ícono compuesto: glifo base más un badge opcional reducido en la esquina inferior
    /// derecha. El resultado queda en caché por nombre.
    /// </summary>
    public static DrawingImage Get(string name)
    {
        // A cached icon is returned as the same instance, so every Image created for this name
        // shares one DrawingImage.
        if (Cache.TryGetValue(name, out var cached))
        {
            return cached;
        }

        // Only keys of Map are accepted, not glyph names from Glyphs: "Database" works, but "db"
        // throws. Nothing is cached for an unknown name, so a later call with the same bad name
        // throws again.
        if (!Map.TryGetValue(name, out var entry))
        {
            throw new System.ArgumentException("Ícono desconocido: " + name, nameof(name));
        }

        // The children are drawn in insertion order: first the frame, then the base glyph, then
        // the badge, so the badge always paints on top of the base glyph.
        var group = new DrawingGroup();
        // Cuadro transparente del tamaño completo: todos los íconos miden lo mismo,
        // sin importar la extensión de su glifo.
        group.Children.Add(new GeometryDrawing
        {
            Geometry = Geometry.Parse($"M0,0 H{Box} V{Box} H0 Z"),
            Brush = Brushes.Transparent
        });
        // Glyphs is indexed directly, so a Map entry that named a shape missing from Glyphs would
        // throw KeyNotFoundException here instead of the ArgumentException above.
        AddLayers(group, Glyphs[entry.Shape], OutlineWidth);
        // Badge a escala 0.6 en la esquina inferior derecha; el contorno se engruesa en
        // la misma proporción para que, ya escalado, mida lo mismo que el del glifo base.
        if (entry.Badge is { } badgeName)
        {
            // Avalonia multiplies matrices in row-vector order, so the scale is applied first and
            // the translation second. Translating before scaling would also shrink the 9.8 offset.
            var badge = new DrawingGroup
            {
                Transform = new MatrixTransform(
                    Matrix.CreateScale(BadgeScale, BadgeScale) * Matrix.CreateTranslation(BadgeOffset, BadgeOffset))
            };
            // 1.6 / 0.6 ≈ 2.67 units before scaling gives 1.6 after it. The halo width derived
            // from it inside AddLayers, 2.67 × 2.4 = 6.4, likewise shrinks back to 3.84, which
            // matches the base glyph's halo.
            AddLayers(badge, Glyphs[badgeName], OutlineWidth / BadgeScale);
            group.Children.Add(badge);
        }

        // The image is stored only after it is fully built, so a throw from any lookup above
        // leaves no half-finished entry in the cache.
        var icon = new DrawingImage(group);
        Cache[name] = icon;
        return icon;
    }

    /// <summary>Imagen de ícono cuadrada, lista para usar como <c>MenuItem.Icon</c>.</summary>
    public static Image Create(string name, double size = 16) =>
        new()
        {
            Source = Get(name),
            Width = size,
            Height = size,
            VerticalAlignment = VerticalAlignment.Center
        };

    /// <summary>
    /// Ícono + texto con el ícono ALINEADO AL CENTRO —patrón de todos los
    /// <c>MenuItem</c> de la barra: el <c>AccessText</c> recibe el mnemonic (_Archivo)
    /// sin romper la alineación.
    /// </summary>
    public static Control Label(string name, string text, double size = 16) =>
        new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                Create(name, size),
                new AccessText { Text = text, VerticalAlignment = VerticalAlignment.Center }
            }
        };

    // Dibuja las capas de un glifo: primero los halos de las capas en minúscula, luego
    // los rellenos y los contornos.
    private static void AddLayers(DrawingGroup group, (char Color, string Data)[] layers, double outlineWidth)
    {
        // New pens are created per call, because the outline width differs between the base glyph
        // and the badge. Both pens take their colours from the shared static brushes.
        var outline = new Pen(OutlineBrush, outlineWidth, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        // The pen is centred on the path, so with the base width of 1.6 the halo reaches 1.92
        // units outside each edge, while the outline reaches only 0.8. That leaves a light ring
        // about 1.1 units wide showing beyond the dark contour.
        var halo = new Pen(HaloBrush, outlineWidth * 2.4, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        // Todos los halos PRIMERO, bajo los rellenos: así los rellenos de las demás capas
        // los cubren.
        foreach (var (color, d) in layers)
        {
            // Only lowercase letters get a halo. '-' is not a lowercase letter, so outline-only
            // strokes never get one, and neither do uppercase fill-only layers.
            if (char.IsLower(color))
            {
                // El halo del glifo va antes que su propio outline para que este último
                // quede encima en los límites.
                group.Children.Add(new GeometryDrawing { Geometry = Geometry.Parse(d), Pen = halo });
            }
        }

        // The second pass keeps the array order: a later layer paints over an earlier one. For
        // example, in "key" the orange bow covers the left end of the yellow shaft, and the white
        // hole is drawn on top of both.
        foreach (var (color, d) in layers)
        {
            var geo = Geometry.Parse(d);
            // A '-' layer has no brush, so only its stroke is visible. This lets it carry open
            // subpaths such as the grid lines in "table", which would otherwise be filled.
            if (color == '-')
            {
                group.Children.Add(new GeometryDrawing { Geometry = geo, Pen = outline });
            }
            else
            {
                // Minúscula: relleno con contorno; mayúscula: solo relleno.
                var faint = char.IsLower(color);
                // The fill colour is looked up in lowercase, so 'B' and 'b' share the same blue
                // and differ only in whether a pen is attached. A letter with no entry in Palette
                // throws KeyNotFoundException from Fill.
                group.Children.Add(new GeometryDrawing
                {
                    Geometry = geo,
                    Brush = Fill(char.ToLowerInvariant(color)),
                    Pen = faint ? outline : null
                });
            }
        }
    }

    /// <summary>
    /// A new brush is built for every layer, so no two drawings share a fill instance. Only the
    /// halo and outline brushes are shared between icons.
    /// </summary>
    private static IBrush Fill(char color)
    {
        // Palette is declared after Glyphs and Map, but it is read only when Get runs, after the
        // type's static initializers have all finished.
        var (fromHex, toHex) = Palette[color];
        var from = Color.Parse(fromHex);
        var to = Color.Parse(toHex);
        // Relative points place the split at the middle of each layer's own bounding box, not at
        // the middle of the icon. For example, the yellow body of "pencil", which spans x 3.5 to
        // 21, changes colour at x 12.25.
        return new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
            // Corte horizontal nítido: mitad izquierda en el primer color, mitad derecha
            // en el segundo.
            GradientStops =
            {
                new GradientStop(from, 0),
                new GradientStop(from, 0.5),
                new GradientStop(to, 0.5),
                new GradientStop(to, 1)
            }
        };
    }

    // Paleta por letra: color de la mitad izquierda y de la mitad derecha del relleno.
    private static readonly Dictionary<char, (string From, string To)> Palette = new()
    {
        ['o'] = ("#FFB547", "#FF9230"), // naranja principal
        ['y'] = ("#FFDD5C", "#FFC52E"), // amarillo
        ['b'] = ("#5CC8FF", "#2E9BF0"), // azul
        ['t'] = ("#7DEBD9", "#38CDB8"), // teal / menta
        ['g'] = ("#8EE07C", "#4FC25E"), // verde
        ['r'] = ("#FF8A8A", "#F25C5C"), // rojo
        ['k'] = ("#FFA3CF", "#FF74B0"), // rosa
        ['p'] = ("#C7A6FF", "#9F78FF"), // lila
        ['s'] = ("#B8C4DA", "#8E9DBA"), // gris
        ['w'] = ("#FFFFFF", "#E6ECF5"), // blanco
        ['d'] = ("#2A2440", "#2A2440")  // púrpura outline (fijo)
    };
}
