using PdfSharpCore.Drawing;
using PdfSharpCore.Drawing.Layout;

namespace WelviTix.Models
{
    /// <summary>
    /// PdfSharpCore's text formatter takes no string format; it lays text out from the top left,
    /// which is the only format the report uses.
    /// </summary>
    public static class TextFormatterExtensions
    {
        public static void DrawString(this XTextFormatter formatter, string text, XFont font, XBrush brush, XRect layoutRectangle, XStringFormat format)
        {
            formatter.DrawString(text, font, brush, layoutRectangle);
        }
    }
}
