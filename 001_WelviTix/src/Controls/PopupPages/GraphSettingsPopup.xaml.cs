/*
 * A popup for editing chart zoom bounds as four text fields, which it hands back to a graph view.
 * The constructor keeps the current and reset rectangles and starts a working rect from the
 * current one. It then pushes each bound through the string properties so that the entries show
 * them. Valid numbers typed into an entry update the working rect. Apply sends that rect to the
 * graph view's UpdateParentZoom and closes the popup, Close discards it, and Reset reloads the
 * fields from the reset rect.
 */
using Syncfusion.SfChart.XForms;
using Rect = Syncfusion.SfChart.XForms.Rect;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelviTix.Controls.PopupPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GraphSettingsPopup_t : Rg.Plugins.Popup.Pages.PopupPage
    {
        /// <summary>
        /// Graph view that receives the edited rect; it is set once in the constructor and used
        /// only by Apply.
        /// </summary>
        readonly Views.GraphView_t mainControl;

        /// <summary>
        /// resetZoomRect feeds Reset and newZoomRect is the working value sent on Apply;
        /// currentZoomRect is only read in the constructor.
        /// </summary>
        Rect currentZoomRect;
        Rect resetZoomRect;
        Rect newZoomRect;

        /// <summary>
        /// The four properties pair X min and max with Left and Right, and Y min and max with Top
        /// and Bottom.
        /// </summary>
        public string XAxisMin 
        { 
            get
            {
                return newZoomRect.Left.ToString();

            }
            set
            {
                // Unparseable text is ignored, so the rect keeps the last valid value while the
                // entry still shows what was typed. The text is written back as given, so a value
                // set from code is shown, and text being typed (e.g. "1." on the way to "1.5")
                // stays as it is.
                if (Double.TryParse(value, out double d))
                {
                    newZoomRect.Left = d;
                    XAxisMinEntry.Text = value;
                }
            }
        }
        public string XAxisMax
        {
            get
            {
                return newZoomRect.Right.ToString();
            }
            set
            {
                if (Double.TryParse(value, out double d))
                {
                    newZoomRect.Right = d;
                    XAxisMaxEntry.Text = value;
                }
            }
        }
        public string YAxisMin
        {
            get
            {
                return newZoomRect.Top.ToString();
            }
            set
            {
                if (Double.TryParse(value, out double d))
                {
                    newZoomRect.Top = d;
                    YAxisMinEntry.Text = value;
                }
            }
        }
        public string YAxisMax
        {
            get
            {
                return newZoomRect.Bottom.ToString();
            }
            set
            {
                if (Double.TryParse(value, out double d))
                {
                    newZoomRect.Bottom = d;
                    YAxisMaxEntry.Text = value;
                }
            }
        }


        public GraphSettingsPopup_t(Views.GraphView_t par, Rect currentZoomRectIn, Rect resetZoomRectIn)
        {
            currentZoomRect = currentZoomRectIn;
            resetZoomRect = resetZoomRectIn;
            newZoomRect = currentZoomRect;
            // The property setters write to the entry controls this call creates, so the setter
            // calls below must come after it.
            InitializeComponent();

            mainControl = par;

            // Makes these properties the binding source for controls inside GraphSettingsView.
            GraphSettingsView.BindingContext = this;
            // Going through the setters fills the entries' text as well as the rect.
            XAxisMin = newZoomRect.Left.ToString();
            XAxisMax = newZoomRect.Right.ToString();
            YAxisMin = newZoomRect.Top.ToString();
            YAxisMax = newZoomRect.Bottom.ToString();
        }

        void CloseButtonClicked(object sender, EventArgs e)
        {
            Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync();
        }

        void ApplyButtonClicked(object sender, EventArgs e)
        {
            mainControl.UpdateParentZoom(newZoomRect);
            Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync();
        }

        /// <summary>
        /// Only the working rect and the entries change, so the graph is unchanged until Apply is
        /// pressed.
        /// </summary>
        void ResetButtonClicked(object sender, EventArgs e)
        {
            XAxisMin = resetZoomRect.Left.ToString();
            XAxisMax = resetZoomRect.Right.ToString();
            YAxisMin = resetZoomRect.Top.ToString();
            YAxisMax = resetZoomRect.Bottom.ToString();
        }
    }
}
