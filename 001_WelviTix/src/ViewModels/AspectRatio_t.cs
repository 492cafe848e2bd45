/*
 * Two validators for the aspect ratio bounds, each accepting 1 to 20 inclusive, with a precision
 * of 1 for rounding and messages.
 */
using WelviTix.Resources.GlobalizationResources;

namespace WelviTix.ViewModels
{
    public class AspectRatio_t : PropertyValidator_t<double>
    {
        private AspectRatio_t(string name) : base(1, 20, 1, name) { }

        public static AspectRatio_t MinValidator = new AspectRatio_t(GlobalizationResources.MinAspectRatio);
        public static AspectRatio_t MaxValidator = new AspectRatio_t(GlobalizationResources.MaxAspectRatio);
    }
}
