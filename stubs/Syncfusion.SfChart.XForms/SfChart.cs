// Stand-in for Syncfusion's SfChart for Xamarin.Forms (the package cannot be had here). Written
// from WelviTix's uses only (CopyView.xaml, ExpandedGraphPopup.xaml, GraphViewModel_t and the
// graph popups): the axes, scatter series and zoom behaviour they set, the selection-zoom events
// they handle and the scatter series' points inside a rectangle. Nothing is drawn; the host reads
// the axes and each series' points to show the chart as text.
//
// Coordinates: WelviTix turns the zoom event's ZoomRect straight into the Rectangle it passes to
// FastScatterSeries.GetDataPoints, and keeps axis ranges in the same Rect (Left..Right the X
// range, Top..Bottom the Y range). So here every rectangle is in data values, not pixels.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Reflection;
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    /// <summary>
    /// A rectangle by its edges, in data values.
    /// </summary>
    public struct Rect
    {
        public double Left { get; set; }

        public double Right { get; set; }

        public double Top { get; set; }

        public double Bottom { get; set; }
    }

    public class ChartSelectionZoomEventArgs : EventArgs
    {
        internal ChartSelectionZoomEventArgs(Rect zoomRect)
        {
            ZoomRect = zoomRect;
        }

        /// <summary>
        /// The dragged box in data values: Left..Right on the X axis, Top..Bottom on the Y axis.
        /// </summary>
        public Rect ZoomRect { get; }
    }

    /// <summary>
    /// The chart. Its axes, series and behaviours share its BindingContext.
    /// </summary>
    public class SfChart : View
    {
        private ChartAxis primaryAxis;
        private ChartAxis secondaryAxis;

        public SfChart()
        {
            Series.CollectionChanged += ChildrenChanged;
            ChartBehaviors.CollectionChanged += ChildrenChanged;
        }

        public ChartAxis PrimaryAxis
        {
            get { return primaryAxis; }
            set { primaryAxis = value; InheritContext(value); }
        }

        public ChartAxis SecondaryAxis
        {
            get { return secondaryAxis; }
            set { secondaryAxis = value; InheritContext(value); }
        }

        public ObservableCollection<ChartSeries> Series { get; } = new ObservableCollection<ChartSeries>();

        public ObservableCollection<ChartBehavior> ChartBehaviors { get; } = new ObservableCollection<ChartBehavior>();

        public event EventHandler<ChartSelectionZoomEventArgs> SelectionZoomStart;

        public event EventHandler<ChartSelectionZoomEventArgs> SelectionZoomEnd;

        /// <summary>
        /// For the host, in place of a person dragging a selection box on the chart (no renderer
        /// exists to take the drag): raises SelectionZoomStart, then SelectionZoomEnd, with
        /// zoomRect in data values. As on the real chart, nothing happens unless a
        /// ChartZoomPanBehavior with EnableSelectionZooming is in ChartBehaviors.
        /// </summary>
        public void SendSelectionZoom(Rect zoomRect)
        {
            bool enabled = false;
            foreach (var behavior in ChartBehaviors)
            {
                if (behavior is ChartZoomPanBehavior zoomPan && zoomPan.EnableSelectionZooming)
                {
                    enabled = true;
                }
            }
            if (!enabled)
            {
                return;
            }
            SelectionZoomStart?.Invoke(this, new ChartSelectionZoomEventArgs(zoomRect));
            SelectionZoomEnd?.Invoke(this, new ChartSelectionZoomEventArgs(zoomRect));
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            InheritContext(primaryAxis);
            InheritContext(secondaryAxis);
            foreach (var series in Series)
            {
                InheritContext(series);
            }
            foreach (var behavior in ChartBehaviors)
            {
                InheritContext(behavior);
            }
        }

        private void ChildrenChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (BindableObject child in e.NewItems)
                {
                    InheritContext(child);
                }
            }
        }

        private void InheritContext(BindableObject child)
        {
            if (child != null)
            {
                SetInheritedBindingContext(child, BindingContext);
            }
        }
    }

    public enum NumericalPadding { Additional }

    /// <summary>
    /// An axis; its title and styles share its BindingContext.
    /// </summary>
    public abstract class ChartAxis : BindableObject
    {
        private ChartAxisTitle title;

        public ChartAxisTitle Title
        {
            get { return title; }
            set { title = value; if (value != null) SetInheritedBindingContext(value, BindingContext); }
        }

        public ChartAxisLabelStyle LabelStyle { get; set; }

        public ChartLineStyle MajorGridLineStyle { get; set; }

        public bool ShowMajorGridLines { get; set; } = true;

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (title != null)
            {
                SetInheritedBindingContext(title, BindingContext);
            }
        }
    }

    /// <summary>
    /// A number axis. Interval, Minimum and Maximum are NaN until set (the chart picks them).
    /// </summary>
    public class NumericalAxis : ChartAxis
    {
        public static readonly BindableProperty IntervalProperty = BindableProperty.Create(
            nameof(Interval), typeof(double), typeof(NumericalAxis), double.NaN);

        public static readonly BindableProperty MinimumProperty = BindableProperty.Create(
            nameof(Minimum), typeof(double), typeof(NumericalAxis), double.NaN);

        public static readonly BindableProperty MaximumProperty = BindableProperty.Create(
            nameof(Maximum), typeof(double), typeof(NumericalAxis), double.NaN);

        public double Interval
        {
            get { return (double)GetValue(IntervalProperty); }
            set { SetValue(IntervalProperty, value); }
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public NumericalPadding RangePadding { get; set; }

        public bool EnableAutoIntervalOnZooming { get; set; } = true;
    }

    public class ChartAxisTitle : BindableObject
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(
            nameof(Text), typeof(string), typeof(ChartAxisTitle), null);

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public double FontSize { get; set; }

        public Color TextColor { get; set; }
    }

    public class ChartAxisLabelStyle : BindableObject
    {
        public double FontSize { get; set; }

        public Color TextColor { get; set; }
    }

    public class ChartLineStyle : BindableObject
    {
        public double StrokeWidth { get; set; }

        public Color StrokeColor { get; set; }
    }

    /// <summary>
    /// A series of points, one for each item of ItemsSource.
    /// </summary>
    public abstract class ChartSeries : BindableObject
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
            nameof(ItemsSource), typeof(object), typeof(ChartSeries), null);

        public object ItemsSource
        {
            get { return GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public Color Color { get; set; }
    }

    /// <summary>
    /// A scatter series: each item's XBindingPath and YBindingPath values place its point. A path
    /// is a property name, optionally indexed and dotted, such as "Area[0]".
    /// </summary>
    public class FastScatterSeries : ChartSeries
    {
        public static readonly BindableProperty XBindingPathProperty = BindableProperty.Create(
            nameof(XBindingPath), typeof(string), typeof(FastScatterSeries), null);

        public static readonly BindableProperty YBindingPathProperty = BindableProperty.Create(
            nameof(YBindingPath), typeof(string), typeof(FastScatterSeries), null);

        public string XBindingPath
        {
            get { return (string)GetValue(XBindingPathProperty); }
            set { SetValue(XBindingPathProperty, value); }
        }

        public string YBindingPath
        {
            get { return (string)GetValue(YBindingPathProperty); }
            set { SetValue(YBindingPathProperty, value); }
        }

        public double ScatterHeight { get; set; }

        public double ScatterWidth { get; set; }

        /// <summary>
        /// The points as drawn: each item of ItemsSource with its X and Y values. Items whose
        /// values cannot be read have no point.
        /// </summary>
        public List<(object Item, double X, double Y)> GetPoints()
        {
            var points = new List<(object Item, double X, double Y)>();
            if (ItemsSource is IEnumerable items)
            {
                foreach (var item in items)
                {
                    if (TryGetValue(item, XBindingPath, out double x) && TryGetValue(item, YBindingPath, out double y))
                    {
                        points.Add((item, x, y));
                    }
                }
            }
            return points;
        }

        /// <summary>
        /// The items whose point lies inside r (edges included), r in data values: X from r.Left
        /// to r.Right, Y from r.Top to r.Bottom.
        /// </summary>
        public List<object> GetDataPoints(Rectangle r)
        {
            var points = new List<object>();
            foreach (var (item, x, y) in GetPoints())
            {
                if (x >= Math.Min(r.Left, r.Right) && x <= Math.Max(r.Left, r.Right)
                    && y >= Math.Min(r.Top, r.Bottom) && y <= Math.Max(r.Top, r.Bottom))
                {
                    points.Add(item);
                }
            }
            return points;
        }

        // Follows a path such as "Area[0]" or "A.B[2]" from item by reflection.
        private static bool TryGetValue(object item, string path, out double value)
        {
            value = 0;
            if (item == null || string.IsNullOrEmpty(path))
            {
                return false;
            }
            object current = item;
            foreach (string part in path.Split('.'))
            {
                string name = part;
                int index = -1;
                int open = part.IndexOf('[');
                if (open >= 0)
                {
                    name = part.Substring(0, open);
                    if (!int.TryParse(part.Substring(open + 1, part.Length - open - 2), out index))
                    {
                        return false;
                    }
                }
                PropertyInfo property = current.GetType().GetProperty(name);
                if (property == null)
                {
                    return false;
                }
                current = property.GetValue(current);
                if (index >= 0)
                {
                    if (!(current is IList list) || index >= list.Count)
                    {
                        return false;
                    }
                    current = list[index];
                }
                if (current == null)
                {
                    return false;
                }
            }
            try
            {
                value = Convert.ToDouble(current);
                return true;
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException)
            {
                return false;
            }
        }
    }

    public abstract class ChartBehavior : BindableObject
    {
    }

    /// <summary>
    /// Zooming and panning by touch; with EnableSelectionZooming a dragged box raises the chart's
    /// selection-zoom events (SfChart.SendSelectionZoom here).
    /// </summary>
    public class ChartZoomPanBehavior : ChartBehavior
    {
        public bool EnableZooming { get; set; } = true;

        public bool EnablePanning { get; set; } = true;

        public bool EnableSelectionZooming { get; set; }

        public bool EnableDoubleTap { get; set; } = true;

        /// <summary>
        /// Returns the chart to its unzoomed view. The stand-in never zooms the view (nothing is
        /// drawn), so there is nothing to undo.
        /// </summary>
        public void Reset()
        {
        }
    }
}
