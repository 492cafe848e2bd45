/*
 * Two validators for the fluorescence bounds, each accepting 0 to 65535 (UInt16.MaxValue)
 * inclusive; precision 0 selects the whole-number error message.
 */
using WelviTix.Resources.GlobalizationResources;
using System;

namespace WelviTix.ViewModels
{
    public class Fluorescence_t : PropertyValidator_t<double>
    {
        private Fluorescence_t(string name) : base(0, UInt16.MaxValue, 0, name) { }

        public static Fluorescence_t MinValidator = new Fluorescence_t(GlobalizationResources.MinFluor);
        public static Fluorescence_t MaxValidator = new Fluorescence_t(GlobalizationResources.MaxFluor);
    }
}
