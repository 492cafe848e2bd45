// Stand-in for Syncfusion's SfDataGrid for Xamarin.Forms (the package cannot be had here). Written
// from WelviTix's uses only (ChartsView.xaml, the target cell graph and confirmation views): the
// properties they set, the selection they bind and the events they handle. Nothing is drawn; the
// host reads ItemsSource, Columns and each cell's value to show the rows, sets SelectedItem for a
// person's tap and edits a cell as a person types into it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Syncfusion.SfDataGrid.XForms
{
    public enum SelectionUnit { Row }

    public enum SelectionMode { None, Single, SingleDeselect }

    public enum NavigationMode { Cell }

    public enum ColumnSizer { Star }

    public enum TapAction { OnTap }

    public enum EditorSelectionBehavior { Default }

    public enum LostFocusBehavior { Default }

    public enum GridLinesVisibility { Horizontal }

    public enum QueryColumnDraggingReason { DragStarted, DragOver, DropStart, Dropping }

    /// <summary>
    /// The rows that a selection change added and removed (never null entries).
    /// </summary>
    public class GridSelectionChangedEventArgs : EventArgs
    {
        public GridSelectionChangedEventArgs(IList<object> addedItems, IList<object> removedItems)
        {
            AddedItems = addedItems;
            RemovedItems = removedItems;
        }

        public IList<object> AddedItems { get; }

        public IList<object> RemovedItems { get; }
    }

    /// <summary>
    /// A column being dragged from index From to index To; setting Cancel refuses the step.
    /// </summary>
    public class QueryColumnDraggingEventArgs : EventArgs
    {
        public int From { get; set; }

        public int To { get; set; }

        public QueryColumnDraggingReason Reason { get; set; }

        public bool Cancel { get; set; }
    }

    public delegate void QueryColumnDraggingEventHandler(object sender, QueryColumnDraggingEventArgs e);

    /// <summary>
    /// The grid. Setting SelectedItem (by code, binding or the host) selects that row alone:
    /// SelectedItems then holds just it, and SelectionChanged tells what was added and removed.
    /// With SelectionMode None no row can be selected, so SelectedItem stays null. A ContentView
    /// (a layout, as ChartsView.xaml sets IsClippedToBounds) with no content.
    /// </summary>
    public class SfDataGrid : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
            nameof(ItemsSource), typeof(object), typeof(SfDataGrid), null);

        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(
            nameof(SelectedItem), typeof(object), typeof(SfDataGrid), null, BindingMode.TwoWay,
            propertyChanged: OnSelectedItemChanged, coerceValue: CoerceSelectedItem);

        public static readonly BindableProperty SelectedItemsProperty = BindableProperty.Create(
            nameof(SelectedItems), typeof(ObservableCollection<object>), typeof(SfDataGrid), null, BindingMode.TwoWay,
            defaultValueCreator: bindable => new ObservableCollection<object>());

        public object ItemsSource
        {
            get { return GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public ObservableCollection<object> SelectedItems
        {
            get { return (ObservableCollection<object>)GetValue(SelectedItemsProperty); }
            set { SetValue(SelectedItemsProperty, value); }
        }

        public ObservableCollection<GridColumn> Columns { get; } = new ObservableCollection<GridColumn>();

        public DataGridStyle GridStyle { get; set; }

        public int FrozenColumnsCount { get; set; }

        public SelectionUnit SelectionUnit { get; set; }

        public SelectionMode SelectionMode { get; set; }

        public NavigationMode NavigationMode { get; set; }

        public ColumnSizer ColumnSizer { get; set; }

        public bool AllowSorting { get; set; }

        public bool AllowTriStateSorting { get; set; }

        public bool AllowDraggingColumn { get; set; }

        public bool AutoGenerateColumns { get; set; } = true;

        public bool EnableDataVirtualization { get; set; }

        public bool AllowEditing { get; set; }

        public bool HorizontalScrollBarVisibility { get; set; } = true;

        public bool VerticalScrollBarVisibility { get; set; } = true;

        public TapAction EditTapAction { get; set; }

        public EditorSelectionBehavior EditorSelectionBehavior { get; set; }

        public LostFocusBehavior LostFocusBehavior { get; set; }

        public double HeaderRowHeight { get; set; }

        public double RowHeight { get; set; }

        public event EventHandler<GridSelectionChangedEventArgs> SelectionChanged;

        /// <summary>
        /// Asked at each step of a column drag; nothing here drags columns, so it is never raised.
        /// </summary>
#pragma warning disable CS0067
        public event QueryColumnDraggingEventHandler QueryColumnDragging;
#pragma warning restore CS0067

        /// <summary>
        /// The value that a row's cell in this column shows: the row item's value at the column's
        /// MappingName, read through a binding as the cell's own (a path such as "Area[0]").
        /// </summary>
        public object GetCellValue(object row, GridColumn column)
        {
            return new GridCellValue(row, column.MappingName).Value;
        }

        /// <summary>
        /// For the host, in place of a person editing a cell: commits value to the row item's
        /// property at the column's MappingName, converted to its type as the cell's binding does.
        /// False, and nothing is written, unless both the grid and the column allow editing.
        /// </summary>
        public bool SendCellEdit(object row, GridColumn column, object value)
        {
            if (!AllowEditing || !column.AllowEditing)
            {
                return false;
            }
            new GridCellValue(row, column.MappingName).Value = value;
            return true;
        }

        // A cell's value, bound both ways to its row item.
        private sealed class GridCellValue : BindableObject
        {
            private static readonly BindableProperty ValueProperty = BindableProperty.Create(
                nameof(Value), typeof(object), typeof(GridCellValue), null, BindingMode.TwoWay);

            public GridCellValue(object row, string path)
            {
                SetBinding(ValueProperty, new Binding(path, BindingMode.TwoWay));
                BindingContext = row;
            }

            public object Value
            {
                get { return GetValue(ValueProperty); }
                set { SetValue(ValueProperty, value); }
            }
        }

        private static object CoerceSelectedItem(BindableObject bindable, object value)
        {
            return ((SfDataGrid)bindable).SelectionMode == SelectionMode.None ? null : value;
        }

        private static void OnSelectedItemChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfDataGrid grid = (SfDataGrid)bindable;
            var added = new List<object>();
            var removed = new List<object>();

            // Everything selected before, the old item included, is removed unless it is the new item.
            if (grid.SelectedItems != null)
            {
                foreach (var item in grid.SelectedItems)
                {
                    if (item != null && !Equals(item, newValue))
                    {
                        removed.Add(item);
                    }
                }
                grid.SelectedItems.Clear();
                if (newValue != null)
                {
                    grid.SelectedItems.Add(newValue);
                }
            }
            if (oldValue != null && !Equals(oldValue, newValue) && !removed.Contains(oldValue))
            {
                removed.Add(oldValue);
            }
            if (newValue != null)
            {
                added.Add(newValue);
            }

            grid.SelectionChanged?.Invoke(grid, new GridSelectionChangedEventArgs(added, removed));
        }
    }

    /// <summary>
    /// The colours and widths the grid is drawn with (DefaultStyle is the one set in XAML).
    /// </summary>
    public class DataGridStyle
    {
        public Color HeaderBackgroundColor { get; set; }

        public Color HeaderForegroundColor { get; set; }

        public double HeaderCellBorderWidth { get; set; }

        public Color RowBackgroundColor { get; set; }

        public Color RowForegroundColor { get; set; }

        public Color SelectionBackgroundColor { get; set; }

        public Color SelectionForegroundColor { get; set; }

        public GridLinesVisibility GridLinesVisibility { get; set; }

        public Color SwitchOffColor { get; set; }

        public Color SwitchOnColor { get; set; }

        public Color CurrentCellBorderColor { get; set; }

        public double CurrentCellBorderWidth { get; set; }

        public Color GridBackgroundColor { get; set; }
    }

    public class DefaultStyle : DataGridStyle
    {
    }

    /// <summary>
    /// One shown cell; a column's CellStyle targets it (BackgroundColor and Foreground).
    /// </summary>
    public class GridCell : View
    {
        public static readonly BindableProperty ForegroundProperty = BindableProperty.Create(
            nameof(Foreground), typeof(Color), typeof(GridCell), Color.Default);

        public Color Foreground
        {
            get { return (Color)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }
    }

    /// <summary>
    /// A column: MappingName is the row item's property shown in it.
    /// </summary>
    public abstract class GridColumn : BindableObject
    {
        public string HeaderText { get; set; }

        public string MappingName { get; set; }

        public bool AllowEditing { get; set; } = true;

        public bool AllowFocus { get; set; } = true;

        public double Width { get; set; } = double.NaN;

        public Style CellStyle { get; set; }

        public Thickness Padding { get; set; }

        public TextAlignment TextAlignment { get; set; }
    }

    public class GridTextColumn : GridColumn
    {
    }

    public class GridNumericColumn : GridColumn
    {
    }

    public class GridSwitchColumn : GridColumn
    {
    }

    /// <summary>
    /// A column whose cells are made from CellTemplate, bound to the row item.
    /// </summary>
    public class GridTemplateColumn : GridColumn
    {
        public DataTemplate CellTemplate { get; set; }
    }
}
