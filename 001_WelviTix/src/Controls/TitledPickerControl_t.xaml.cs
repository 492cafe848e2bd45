using System;
using System.Collections;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelviTix.Controls
{
    /// <summary>
    /// A picker with a title beside it. SelectedObject binds two-way by default; SelectedObjectChanged
    /// is raised after each pick in the picker, once the new value has reached a bound view model
    /// (not when the bound value is set from code). Without PickerData the picker only shows
    /// SelectedObject.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TitledPickerControl_t : ContentView
    {
        public static readonly BindableProperty PickerDataProperty = BindableProperty.Create(nameof(PickerData), typeof(IList), typeof(TitledPickerControl_t), null, propertyChanged: OnPickerChanged);
        public static readonly BindableProperty SelectedObjectProperty = BindableProperty.Create(nameof(SelectedObject), typeof(object), typeof(TitledPickerControl_t), null, BindingMode.TwoWay, propertyChanged: OnSelectedObjectChanged);
        public static readonly BindableProperty TitleTextProperty = BindableProperty.Create(nameof(TitleText), typeof(string), typeof(TitledPickerControl_t), string.Empty);
        public static readonly BindableProperty IsArrowVisibleProperty = BindableProperty.Create(nameof(IsArrowVisible), typeof(bool), typeof(TitledPickerControl_t), true);
        public IList PickerData { get => (IList)GetValue(PickerDataProperty); set => SetValue(PickerDataProperty, value); }
        public object SelectedObject { get => GetValue(SelectedObjectProperty); set => SetValue(SelectedObjectProperty, value); }
        public string TitleText { get => (string)GetValue(TitleTextProperty); set => SetValue(TitleTextProperty, value); }
        public bool IsArrowVisible { get => (bool)GetValue(IsArrowVisibleProperty); set => SetValue(IsArrowVisibleProperty, value); }

        public event EventHandler SelectedObjectChanged;

        // Set while the picker is being filled from the properties, so its own index changes are
        // not taken as a user's choice.
        private bool updatingPicker;

        public TitledPickerControl_t()
        {
            InitializeComponent();
        }

        static void OnPickerChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((TitledPickerControl_t)bindable).UpdatePicker();
        }

        static void OnSelectedObjectChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((TitledPickerControl_t)bindable).UpdatePicker();
        }

        private void UpdatePicker()
        {
            updatingPicker = true;
            IList items = PickerData;
            if (items == null && SelectedObject != null)
            {
                items = new List<object> { SelectedObject };
            }
            if (ItemPicker.ItemsSource != items)
            {
                ItemPicker.ItemsSource = items;
            }
            ItemPicker.SelectedIndex = (items == null) ? -1 : items.IndexOf(SelectedObject);
            updatingPicker = false;
        }

        private void ItemPickerSelectedIndexChanged(object sender, EventArgs e)
        {
            // A cleared picker (-1) leaves SelectedObject as it is.
            if (updatingPicker || ItemPicker.SelectedIndex < 0)
                return;
            SelectedObject = ItemPicker.SelectedItem;
            SelectedObjectChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
