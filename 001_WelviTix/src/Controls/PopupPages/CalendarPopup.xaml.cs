/*
 * Shows a month-grid popup anchored under a given view and hands the chosen date back to the
 * owning CalendarControl_t. Whenever SelectedDate changes, its property callback resets the month
 * offset, and DateInitializer rebuilds a 42-cell DateList for that date's month. The arrow buttons
 * instead shift a month offset counted from SelectedDate and rebuild the grid without changing the
 * selection. OK passes SelectedDate to the owner's SetResult and closes the popup, while the close
 * button pops it without a result.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using WelviTix.Resources.GlobalizationResources;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using WelviTix.Utilities;
using System.ComponentModel;

namespace WelviTix.Controls.PopupPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CalendarPopup_t : PopupPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Six rows of seven days: a 31-day month that starts on Saturday (offset 6) ends at cell
        /// 36, so every month fits.
        /// </summary>
        private const int MONTH_MAX_CELLS = 42;
        private readonly CalendarControl_t mainControl;
        public static readonly BindableProperty SelectedDateProperty = BindableProperty.Create(nameof(SelectedDate), typeof(DateTime), typeof(CalendarPopup_t), null, propertyChanged: OnSelectedDateChanged);
        public static readonly BindableProperty MonthAndYearProperty = BindableProperty.Create(nameof(SelectedMonthAndYear), typeof(DateTime), typeof(CalendarPopup_t), null);
        public static readonly BindableProperty DateListProperty = BindableProperty.Create(nameof(DateList), typeof(DateModel_t[]), typeof(CalendarPopup_t), null);
        public DateTime SelectedDate { get => (DateTime)GetValue(SelectedDateProperty); set => SetValue(SelectedDateProperty,value);}
        public DateTime SelectedMonthAndYear { get => (DateTime)GetValue(MonthAndYearProperty); set => SetValue(MonthAndYearProperty,value);}
        public DateModel_t[] DateList { get => (DateModel_t[])GetValue(DateListProperty); set => SetValue(DateListProperty,value);}
        // Only changes if user changes month by using Month Arrow
        private int distanceMonth = 0;
        public CalendarPopup_t(CalendarControl_t par, View view, DateTime sel)
        {
            InitializeComponent();
            mainControl = par;
            SelectedDate = sel;
            // Called directly as well, so the grid is built for sel even if assigning SelectedDate
            // above raised no change callback.
            DateInitializer(sel);
            Point pt = WelviTix.Utilities.ScreenCoords.GetScreenCoords(view);
            // Adding the view's height to its screen Y places the frame just below the view, with
            // its left edge aligned to the view.
            MainFrame.Margin = new Thickness(pt.X, pt.Y + view.Bounds.Height, 0, 0);
        }
        static void OnSelectedDateChanged(BindableObject bindable, object oldValue, object newValue)
        {
            CalendarPopup_t thisObj = bindable as CalendarPopup_t;
            if (thisObj != null)
            {
                if (newValue is DateTime newDate)
                {
                    thisObj.SelectedDate = newDate;
                }
                else if (oldValue is DateTime oldDate)
                {
                    thisObj.SelectedDate = oldDate;
                }
                // Resetting the offset makes later arrow clicks count from the newly selected
                // month rather than the previously browsed one.
                thisObj.distanceMonth = 0;
                thisObj.DateInitializer(thisObj.SelectedDate);
            }
        }
        /// <summary>
        /// Gets the dates in a month
        /// </summary>
        /// <param name="year"></param>
        /// <param name="month"></param>
        /// <returns>Returns an array of dates in a month</returns>
        private static DateTime[] GetDates(int year, int month)
        {
            var dates = new DateTime[DateTime.DaysInMonth(year, month)];
            for (int i = 0; i < dates.Length; i++)
            {
                dates[i] = new DateTime(year, month, i + 1);
            }
            return dates;
        }
        private void DateInitializer(DateTime currentMonthAndYear)
        {
            SelectedMonthAndYear = currentMonthAndYear;
            int ibeg, iend;
            DateTime[] dateLst = GetDates(currentMonthAndYear.Year, currentMonthAndYear.Month);
            // DayOfWeek counts Sunday as 0, so column 0 is Sunday; a 31-day month starting on
            // Wednesday fills cells 3 through 33.
            ibeg = (int)dateLst[0].DayOfWeek;
            iend = ibeg + dateLst.Length;
            // Cells before ibeg and from iend onward stay as default DateModel_t instances, which
            // are the blank padding cells.
            DateModel_t[] localDateLst = new DateModel_t[MONTH_MAX_CELLS];
            for (int i = 0; i < MONTH_MAX_CELLS; i++)
            {
                localDateLst[i] = new DateModel_t();
            }
            for (int i = ibeg; i < iend; i++)
            {
                localDateLst[i] = new DateModel_t()
                {
                    Date = dateLst[i - ibeg],
                    Day = dateLst[i - ibeg].ToString("dd"),
                    BorderSize = (dateLst[i - ibeg].Date == SelectedDate.Date) ? 1 : 0,
                    Visible = true
                };
            }
            // Old cells are marked invisible before the list is replaced, so views still holding
            // them stop showing stale days.
            if (DateList != null)
            {
                foreach (DateModel_t d in DateList)
                {
                    d.Visible = false;
                }
            }
            DateList = localDateLst;
        }
        // Close calendar popup
        void CloseButtonClicked(object sender, EventArgs e)
        {
            Navigation.PopPopupAsync();
        }
        // Return selected
        void OkButtonClicked(object sender, EventArgs e)
        {
            // The result is handed to the owner before the popup is popped.
            mainControl.SetResult(SelectedDate);
            Navigation.PopPopupAsync();
        }
        void DateButtonClicked(object sender, EventArgs e)
        {
            Button but = sender as Button;
            if (but != null)
            {
                DateModel_t dat = but.CommandParameter as DateModel_t;
                if (dat != null)
                {
                    dat.BorderSize = 1;
                    // Assigning SelectedDate triggers OnSelectedDateChanged, which rebuilds the
                    // grid with the border on this day.
                    SelectedDate = dat.Date;
                }
            }
        }
        // Previous month button is clicked
        void PreviousMonthButtonClicked(object sender, EventArgs e)
        {
            // The offset is applied to SelectedDate, not to the shown month; AddMonths clamps the
            // day, so Jan 31 plus one month gives Feb 28 or 29 and still shows the right month.
            distanceMonth--;
            var newDate = SelectedDate;
            newDate = newDate.AddMonths(distanceMonth);
            DateInitializer(newDate.Date);
        }
        // Next month button is clicked
        void NextMonthButtonClicked(object sender, EventArgs e)
        {
            // Mirrors the previous-month handler; the selection itself stays unchanged.
            distanceMonth++;
            var newDate = SelectedDate;
            newDate = newDate.AddMonths(distanceMonth);
            DateInitializer(newDate.Date);
        }
    }
}
