/*
 * One validator for sample volume, accepting 0.1 to 99 inclusive, with a rounding precision of 3.
 */
using WelviTix.Resources.GlobalizationResources;

namespace WelviTix.ViewModels
{
    public class SampleVolume_t : PropertyValidator_t<double>
    {
        private SampleVolume_t(string name) : base(0.1, 99, 3, name) { }

        public static SampleVolume_t Validator = new SampleVolume_t(GlobalizationResources.SampleVolume);
    }
}
