// Stand-in for Syncfusion's SfListView for Xamarin.Forms (the package cannot be had here). Written
// from WelviTix's uses only (CalendarPopup.xaml's day grid, the confirmation page's thumbnails):
// the properties they set or bind. The confirmation page sets Grid's padding and spacing on it, so
// it is a Grid. Nothing is drawn, but each item's view is made from ItemTemplate and kept as a
// child, so the host sees and taps what the items show (the calendar's day buttons).
using System.Collections;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace Syncfusion.ListView.XForms
{
    public enum SelectionMode { None, Multiple }

    /// <summary>
    /// How the items are arranged.
    /// </summary>
    public abstract class LayoutBase : BindableObject
    {
    }

    /// <summary>
    /// Items in rows of SpanCount columns.
    /// </summary>
    public class GridLayout : LayoutBase
    {
        public static readonly BindableProperty SpanCountProperty = BindableProperty.Create(
            nameof(SpanCount), typeof(int), typeof(GridLayout), 2);

        public int SpanCount
        {
            get { return (int)GetValue(SpanCountProperty); }
            set { SetValue(SpanCountProperty, value); }
        }
    }

    /// <summary>
    /// A list of ItemsSource's items, each shown with ItemTemplate (a ViewCell or a View) and
    /// bound to its item. Its one child is a StackLayout of those views, remade when ItemsSource,
    /// ItemTemplate or the source collection changes. LayoutManager shares its BindingContext.
    /// </summary>
    public class SfListView : Grid
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
            nameof(ItemsSource), typeof(object), typeof(SfListView), null, propertyChanged: OnItemsSourceChanged);

        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(
            nameof(ItemTemplate), typeof(DataTemplate), typeof(SfListView), null, propertyChanged: (b, o, n) => ((SfListView)b).MakeItems());

        private LayoutBase layoutManager;

        public object ItemsSource
        {
            get { return GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        public LayoutBase LayoutManager
        {
            get { return layoutManager; }
            set { layoutManager = value; if (value != null) SetInheritedBindingContext(value, BindingContext); }
        }

        public SelectionMode SelectionMode { get; set; }

        public bool IsScrollBarVisible { get; set; } = true;

        public double ItemSize { get; set; }

        public Thickness ItemSpacing { get; set; }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (layoutManager != null)
            {
                SetInheritedBindingContext(layoutManager, BindingContext);
            }
        }

        private static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfListView list = (SfListView)bindable;
            if (oldValue is INotifyCollectionChanged oldCollection)
            {
                oldCollection.CollectionChanged -= list.SourceCollectionChanged;
            }
            if (newValue is INotifyCollectionChanged newCollection)
            {
                newCollection.CollectionChanged += list.SourceCollectionChanged;
            }
            list.MakeItems();
        }

        private void SourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            MakeItems();
        }

        private void MakeItems()
        {
            var panel = new StackLayout();
            if (ItemsSource is IEnumerable items && ItemTemplate != null)
            {
                foreach (var item in items)
                {
                    object content = ItemTemplate.CreateContent();
                    View view = content is ViewCell cell ? cell.View : content as View;
                    if (view == null)
                    {
                        continue;
                    }
                    view.BindingContext = item;
                    panel.Children.Add(view);
                }
            }
            Children.Clear();
            Children.Add(panel);
        }
    }
}
