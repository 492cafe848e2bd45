using System;
using System.Globalization;
using Xamarin.Forms;

namespace WelviTix.Views
{
    public class ColorConverter_t : IValueConverter
    {
        /// <summary>
        /// Read once when the type is first used, so the resource must already exist in the current
        /// application.
        /// </summary>
        public static Xamarin.Forms.Color HIDDEN_COLOR  = (Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["BackgroundColor1E1E1E"];
        public static Xamarin.Forms.Color NORMAL_COLOR  = Color.White;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed double matches; an int, float or decimal zero falls through and stays
            // white. Values with magnitude below 1e-7, such as 5e-8, are hidden; NaN compares
            // false and shows white.
            if (value is double valueAsDouble)
            {
                // Verifica che il valore sia 0 o molto vicino a 0 (per gestire l'imprecisione con i valori double)
                return Math.Abs(valueAsDouble) < 1e-7 ? HIDDEN_COLOR : NORMAL_COLOR;
            }

            return NORMAL_COLOR;  // Se il valore non è di tipo double, non nascondere
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
