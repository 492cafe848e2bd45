/*
 * Two validators for the micron length bounds, each accepting 1 to 50 inclusive; precision 0
 * selects the whole-number error message.
 */
using WelviTix.Resources.GlobalizationResources;

namespace WelviTix.ViewModels
{
    public class SizeInMicrons_t : PropertyValidator_t<double>
    {
        private SizeInMicrons_t(string name) : base(1, 50, 0, name) { }

        public static SizeInMicrons_t MinValidator = new SizeInMicrons_t(GlobalizationResources.MinMicronLength);
        public static SizeInMicrons_t MaxValidator = new SizeInMicrons_t(GlobalizationResources.MaxMicronLength);
    }
}
