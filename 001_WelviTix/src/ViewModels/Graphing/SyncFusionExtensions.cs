/*
 * Compares two chart rectangles by exact equality of all four edges, with no tolerance, so tiny
 * floating-point differences make them unequal.
 */
using Syncfusion.SfChart.XForms;

namespace WelviTix.ViewModels.Graphing
{
    public static class SyncFusionExtensions
    {
        // compares two chart rectangles edge by edge
        public static bool EqualsTo(this Rect left, Rect right)
        {
            return left.Bottom == right.Bottom
                && left.Top == right.Top
                && left.Left == right.Left
                && left.Right == right.Right;
        }
    }
}
