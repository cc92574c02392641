/*
 * Maps each Tool to what the toolbar and editor show and do: a localized title and hint, an icon
 * character, the markup Kind it creates, and which style controls (colour, line width, text size)
 * it offers. MarkupKind and ForMarkup translate between tools and markup kinds in both directions.
 * ActionName labels a markup kind and ColorName labels a colour. The Shapes and TextMarks arrays
 * back IsShape and IsTextMark, and HasLineWidth builds on IsShape.
 */
using ObreVia.Engine;
using Kind = ObreVia.Engine.Markup.Kind;
using ObreVia.Resources;

namespace ObreVia.MarkupTools;

public static class Tools
{
    /// <summary>
    /// Every Tool value in enum order; ForMarkup scans this array, so if two tools ever gave the
    /// same kind, the one earlier in the enum would be returned.
    /// </summary>
    public static readonly Tool[] All = System.Enum.GetValues<Tool>();
    public static readonly Tool[] Shapes = [Tool.Rectangle, Tool.Oval, Tool.Line, Tool.Arrow];
    public static readonly Tool[] TextMarks = [Tool.Highlight, Tool.Underline, Tool.Strikeout];

    public static bool IsShape(this Tool tool) => Shapes.Contains(tool);
    public static bool IsTextMark(this Tool tool) => TextMarks.Contains(tool);

    /// <summary>
    /// Note and any value not listed fall to the default arm and get the note title.
    /// </summary>
    public static string Title(this Tool tool) => tool switch
    {
        Tool.Select => Strings.Tool_Select,
        Tool.Highlight => Strings.Tool_Highlight,
        Tool.Underline => Strings.Tool_Underline,
        Tool.Strikeout => Strings.Tool_Strikeout,
        Tool.Pen => Strings.Tool_Pen,
        Tool.Rectangle => Strings.Tool_Rectangle,
        Tool.Oval => Strings.Tool_Oval,
        Tool.Line => Strings.Tool_Line,
        Tool.Arrow => Strings.Tool_Arrow,
        Tool.Text => Strings.Tool_Text,
        Tool.EditText => Strings.Tool_EditText,
        Tool.Redact => Strings.Tool_Redact,
        _ => Strings.Tool_Note,
    };

    public static string Glyph(this Tool tool) => tool switch
    {
        Tool.Select => "\uE444", //phosphor/eye
        Tool.Highlight => "\uF47D",   //phosphor-fill/marker-circle-fill
        Tool.Underline => "\uF80B",   //phosphor-light/text-underline-light
        Tool.Strikeout => "\uED60",   //phosphor/text-strikethrough
        Tool.Pen => "\uF4A8", //phosphor-fill/pen-fill
        Tool.Rectangle => "\uEB76",   //phosphor/rectangle
        Tool.Oval => "\uF2BC", //phosphor-fill/circle-fill
        Tool.Line => "\uE766",    //phosphor/line-segment
        Tool.Arrow => "\uF1A3",   //phosphor-fill/arrow-right-fill
        Tool.Text => "\uED64",    //phosphor/text-t
        Tool.EditText => "\uF7DA",    //phosphor-fill/textbox-fill
        Tool.Redact => "\uE5F6",      // the toolbar's redaction glyph
        _ => "\uF56C",            //phosphor-light/note-light
    };

    /// <summary>
    /// What a tool does with the page — the help line shown while that tool is active.
    /// </summary>
    public static string Hint(this Tool tool) => tool switch
    {
        Tool.Highlight or Tool.Underline or Tool.Strikeout => Strings.ToolHint_Text,
        Tool.Pen => Strings.ToolHint_Pen,
        Tool.Rectangle or Tool.Oval => Strings.ToolHint_Shape,
        Tool.Line or Tool.Arrow => Strings.ToolHint_Line,
        Tool.Text => Strings.ToolHint_TextBox,
        Tool.Note => Strings.ToolHint_Note,
        Tool.EditText => Strings.ToolHint_EditText,
        Tool.Redact => Strings.ToolHint_Redact,
        _ => "",
    };

    /// <summary>
    /// Select and EditText, and any tool not listed, make no markup and give null, which callers
    /// can use to tell drawing tools from the rest.
    /// </summary>
    public static Kind? MarkupKind(this Tool tool) => tool switch
    {
        Tool.Highlight => Kind.Highlight,
        Tool.Underline => Kind.Underline,
        Tool.Strikeout => Kind.Strikeout,
        Tool.Pen => Kind.Ink,
        Tool.Rectangle => Kind.Rectangle,
        Tool.Oval => Kind.Oval,
        Tool.Line => Kind.Line,
        Tool.Arrow => Kind.Arrow,
        Tool.Text => Kind.Text,
        Tool.Note => Kind.Note,
        Tool.Redact => Kind.Redact,
        _ => null,
    };

    /// <summary>
    /// Reverses MarkupKind by searching All, so Kind.Ink gives Tool.Pen; a kind no tool produces
    /// gives default(Tool), the enum's zero value, not an error.
    /// </summary>
    public static Tool ForMarkup(Kind kind) =>
        All.FirstOrDefault(tool => tool.MarkupKind() == kind);

    /// <summary>
    /// True for Pen, Rectangle, Oval, Line and Arrow, the tools that draw strokes.
    /// </summary>
    public static bool HasLineWidth(this Tool tool) => tool == Tool.Pen || tool.IsShape();
    public static bool HasFontSize(this Tool tool) => tool == Tool.Text;
    /// <summary>Redaction marks keep their one standard look, so that tool has no colour either.</summary>
    public static bool HasColor(this Tool tool) => tool is not (Tool.Select or Tool.EditText or Tool.Redact);

    /// <summary>
    /// Kinds not listed fall to the default arm and are labelled with Action_Sign.
    /// </summary>
    public static string ActionName(Kind kind) => kind switch
    {
        Kind.Highlight => Strings.Tool_Highlight,
        Kind.Underline => Strings.Tool_Underline,
        Kind.Strikeout => Strings.Tool_Strikeout,
        Kind.Ink => Strings.Tool_Pen,
        Kind.Rectangle => Strings.Tool_Rectangle,
        Kind.Oval => Strings.Tool_Oval,
        Kind.Line => Strings.Tool_Line,
        Kind.Arrow => Strings.Tool_Arrow,
        Kind.Text => Strings.Action_AddText,
        Kind.Note => Strings.Action_AddNote,
        _ => Strings.Action_Sign,
    };

    /// <summary>
    /// Checks run in this order and the first palette colour that Palette.Matches wins; a colour
    /// matching none of the six is named black.
    /// </summary>
    public static string ColorName(Rgba color)
    {
        if (Palette.Matches(color, Palette.Yellow)) return Strings.Color_Yellow;
        if (Palette.Matches(color, Palette.Green)) return Strings.Color_Green;
        if (Palette.Matches(color, Palette.Blue)) return Strings.Color_Blue;
        if (Palette.Matches(color, Palette.Pink)) return Strings.Color_Pink;
        if (Palette.Matches(color, Palette.Red)) return Strings.Color_Red;
        if (Palette.Matches(color, Palette.Ink)) return Strings.Color_DarkBlue;
        return Strings.Color_Black;
    }
}
