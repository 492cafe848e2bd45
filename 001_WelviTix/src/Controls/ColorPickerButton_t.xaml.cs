/*
 * Lets a bound colour be chosen from a fixed list of named colours. The bound colour and the
 * picker's index follow each other: a new SelectedColor is looked up by hex string to set the
 * index, and a pick writes its colour back, which runs that lookup again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelviTix.Controls
{
    /// <summary>
    /// A square showing SelectedColor; tapping it opens a picker of a few named colours. A colour
    /// that is not in the list (such as Transparent, the unset channel colour) shows with no
    /// choice selected.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ColorPickerButton_t : ContentView
    {
        /// <summary>
        /// The picker's index is an index into this array, so the names appear in this order;
        /// "Green" stands for Color.Lime.
        /// </summary>
        private static readonly KeyValuePair<string, Color>[] colorChoices = new KeyValuePair<string, Color>[]
        {
            new KeyValuePair<string, Color>("Red", Color.Red),
            new KeyValuePair<string, Color>("Green", Color.Lime),
            new KeyValuePair<string, Color>("Blue", Color.Blue),
            new KeyValuePair<string, Color>("Cyan", Color.Cyan),
            new KeyValuePair<string, Color>("Magenta", Color.Magenta),
            new KeyValuePair<string, Color>("Yellow", Color.Yellow),
            new KeyValuePair<string, Color>("White", Color.White),
        };
        public static readonly BindableProperty TitleTextProperty = BindableProperty.Create(nameof(TitleText), typeof(string), typeof(ColorPickerButton_t), string.Empty);
        public static readonly BindableProperty SelectedColorProperty = BindableProperty.Create(nameof(SelectedColor), typeof(Color), typeof(ColorPickerButton_t), Color.Transparent, BindingMode.TwoWay, propertyChanged: OnSelectedColorChanged);
        public string TitleText { get => (string)GetValue(TitleTextProperty); set => SetValue(TitleTextProperty, value); }
        public Color SelectedColor { get => (Color)GetValue(SelectedColorProperty); set => SetValue(SelectedColorProperty, value); }

        public ColorPickerButton_t()
        {
            InitializeComponent();
            // Only the names are listed, in array order, so picker index i is colorChoices[i].
            ColorPicker.ItemsSource = colorChoices.Select(c => c.Key).ToList();
            ShowSelectedColor();
        }

        static void OnSelectedColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((ColorPickerButton_t)bindable).ShowSelectedColor();
        }

        private void ShowSelectedColor()
        {
            // Matching by hex text lets an equal colour made another way still match; a colour
            // outside the list, such as the default Transparent, gives -1 and clears the
            // selection.
            ColorPicker.SelectedIndex = Array.FindIndex(colorChoices, c => c.Value.ToHex() == SelectedColor.ToHex());
        }

        private void ColorPickerSelectedIndexChanged(object sender, EventArgs e)
        {
            // A cleared picker (-1) leaves SelectedColor as it is.
            if (ColorPicker.SelectedIndex < 0)
                return;
            SelectedColor = colorChoices[ColorPicker.SelectedIndex].Value;
        }
    }
}
