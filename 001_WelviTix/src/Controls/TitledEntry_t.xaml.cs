using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelviTix.Controls
{
    /// <summary>
    /// An entry with a small title above it. EntryText binds two-way by default, so a page binds it
    /// to its view model without naming the mode.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TitledEntry_t : ContentView
    {
        public static readonly BindableProperty TitleTextProperty = BindableProperty.Create(nameof(TitleText), typeof(string), typeof(TitledEntry_t), string.Empty);
        public static readonly BindableProperty EntryTextProperty = BindableProperty.Create(nameof(EntryText), typeof(string), typeof(TitledEntry_t), string.Empty, BindingMode.TwoWay);
        public static readonly BindableProperty EntryHeightProperty = BindableProperty.Create(nameof(EntryHeight), typeof(double), typeof(TitledEntry_t), -1.0);
        public static readonly BindableProperty IsReadOnlyProperty = BindableProperty.Create(nameof(IsReadOnly), typeof(bool), typeof(TitledEntry_t), false);
        // The frame's border, BorderColorB4B4B4 unless the page binds it (the document information page shows invalid fields in red).
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(TitledEntry_t), Color.FromHex("#B4B4B4"));
        public string TitleText { get => (string)GetValue(TitleTextProperty); set => SetValue(TitleTextProperty, value); }
        public string EntryText { get => (string)GetValue(EntryTextProperty); set => SetValue(EntryTextProperty, value); }
        public double EntryHeight { get => (double)GetValue(EntryHeightProperty); set => SetValue(EntryHeightProperty, value); }
        public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
        public Color BorderColor { get => (Color)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }

        public TitledEntry_t()
        {
            InitializeComponent();
        }
    }
}
