using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelviTix.Controls
{
    /// <summary>
    /// One cell of the calendar popup's month grid. A blank cell (before day 1 or after the last
    /// day) keeps the defaults: no day text and not visible.
    /// </summary>
    public class DateModel_t : INotifyPropertyChanged
    {
        private DateTime date;
        private string day = string.Empty;
        private double borderSize;
        private bool visible;

        public event PropertyChangedEventHandler PropertyChanged;

        public DateTime Date { get => date; set => SetProperty(ref date, value); }
        public string Day { get => day; set => SetProperty(ref day, value); }
        public double BorderSize { get => borderSize; set => SetProperty(ref borderSize, value); }
        public bool Visible { get => visible; set => SetProperty(ref visible, value); }

        private void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
