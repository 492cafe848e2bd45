/*
 * Checks numeric settings against an inclusive range and builds a localized error message when a
 * check fails. Subclasses fix the bounds, precision and display name in their constructor.
 * FromUserInput parses text and then checks the range, while FromModel checks an existing value;
 * both return an empty string on success. Within this class, precision is used only by
 * RoundToPrecision and by the wording of the message.
 */
using WelviTix.Resources.GlobalizationResources;
using System;
using System.ComponentModel;

namespace WelviTix.ViewModels
{
    public abstract class PropertyValidator_t<TModelType> where TModelType : IComparable, IComparable<TModelType>
    {
        protected readonly string propertyName;
        protected readonly TModelType lower;
        protected readonly TModelType upper;
        protected readonly int precision;

        protected PropertyValidator_t(TModelType low, TModelType high, int prec, string name)
        {
            lower = low;
            upper = high;
            precision = prec;
            propertyName = name;
        }

        public double RoundToPrecision(double val)
        {
            // Math.Round with default rounding sends midpoints to the even digit, so 2.5 at
            // precision 0 gives 2.
            return Math.Round(val, precision);
        }

        // checks a value coming from the model, returns an empty string when it is valid
        public string FromModel(TModelType valTemp)
        {
            if (!ValidateRange(valTemp, lower, upper))
                return ComposeErrorMessage();

            if (!Convert<TModelType>(valTemp, out string text))
                return ComposeErrorMessage();

            return String.Empty;
        }

        // parses and checks text entered by the user, returns an empty string when it is valid
        public string FromUserInput(string strTemp, out TModelType val)
        {
            // Parsing uses the type's TypeConverter, and any exception becomes a failure with val
            // set to default. For example, "abc" for a double yields 0 along with the error text.
            if (!Convert<TModelType>(strTemp, out val))
                return ComposeErrorMessage();

            if (!ValidateRange(val, lower, upper))
                return ComposeErrorMessage();

            return String.Empty;
        }

        private string ComposeErrorMessage()
        {
            // A nonzero precision gives the wording that mentions decimal places; zero gives the
            // whole-number wording, which leaves the precision out.
            if (precision != 0) {
                return String.Format(GlobalizationResources.PleaseEnterAValid + " {0} " + GlobalizationResources.UpTo + " {1} " +
                                     GlobalizationResources.DecimalPlacesBetween + " {2} " + GlobalizationResources.@and + " {3} ",
                                     propertyName, precision, lower, upper);
            }

            return String.Format(GlobalizationResources.PleaseEnterAValidWholeNumber + " {0} " + GlobalizationResources.between + " {1} " +
                                 GlobalizationResources.@and + " {2} ",
                                 propertyName, lower, upper);
        }

        public static bool Convert<T>(string inVal, out T outVal)
        {
            try {
                outVal = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(inVal);
                return true;
            } catch {
                outVal = default(T);
                return false;
            }
        }

        public static bool Convert<T>(T inVal, out string outVal)
        {
            outVal = inVal.ToString();
            return true;
        }

        public static bool ValidateRange<T>(T val, T lower, T upper) where T : IComparable, IComparable<T>
        {
            // Both bounds are inclusive: for SampleVolume_t, 0.1 and 99 pass while 99.5 fails.
            return val.CompareTo(lower) >= 0 && val.CompareTo(upper) <= 0;
        }
    }
}
