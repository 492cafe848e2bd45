using System;
using System.Globalization;
using Rg.Plugins.Popup.Services;
using WelviTix.Controls.PopupPages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelviTix.Controls
{
    /// <summary>
    /// Shows a date as text and opens the calendar popup when tapped. SelectedDate is a string in
    /// the results' format ("MMM dd yyyy"), so it binds straight to the results' Date.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CalendarControl_t : ContentView
    {
        private const string DATE_FORMAT = "MMM dd yyyy";
        public static readonly BindableProperty SelectedDateProperty = BindableProperty.Create(nameof(SelectedDate), typeof(string), typeof(CalendarControl_t), string.Empty, BindingMode.TwoWay);
        public string SelectedDate { get => (string)GetValue(SelectedDateProperty); set => SetValue(SelectedDateProperty, value); }

        public CalendarControl_t()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Called by the calendar popup's OK button.
        /// </summary>
        public void SetResult(DateTime date)
        {
            SelectedDate = date.ToString(DATE_FORMAT);
        }

        private async void DateButtonClicked(object sender, EventArgs e)
        {
            // A date that does not parse (empty or another format) opens the calendar on today.
            if (!DateTime.TryParseExact(SelectedDate, DATE_FORMAT, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime date))
            {
                date = DateTime.Now;
            }
            await PopupNavigation.Instance.PushAsync(new CalendarPopup_t(this, this, date));
        }
    }
}
