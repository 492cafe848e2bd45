using WelviTix.Models;
using WelviTix.Resources.GlobalizationResources;
using System;

namespace WelviTix.ViewModels
{
    public class CameraResolution_t : PropertyValidator_t<double>
    {
        //Loosen precision requirement for massive images since sometimes two microscopes are 
        //hard to validate to microns per pixel
        private CameraResolution_t(string name) : base(0.02, 2, (String.IsNullOrEmpty(Algorithm_t.Settings.CompareFile) ? 3 : 4), name) { }

        public static CameraResolution_t Validator = new CameraResolution_t(GlobalizationResources.MicronsPerPixelResolution);
    }
}
