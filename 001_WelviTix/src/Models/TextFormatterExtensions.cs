using PdfSharpCore.Drawing;
using PdfSharpCore.Drawing.Layout;
using PdfSharpCore.Drawing.Layout.enums;

namespace WelviTix.Models
{
    /// <summary>
    /// PdfSharpCore's text formatter takes no string format; the report's only format is top left,
    /// given here as an alignment (the overload without one justifies, and throws on a line break).
    /// </summary>
    public static class TextFormatterExtensions
    {
        public static void DrawString(this XTextFormatter formatter, string text, XFont font, XBrush brush, XRect layoutRectangle, XStringFormat format)
        {
            formatter.DrawString(text, font, brush, layoutRectangle, new TextFormatAlignment { Horizontal = XParagraphAlignment.Left, Vertical = XVerticalAlignment.Top });
        }
    }
}
