using WelviTix.Models;
using WelviTix.Utilities;
using WelviTix.ViewModels;
using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelviTix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TemplateConfigView_t : ContentView
    {
        /// <summary>
        /// Sets no BindingContext; the main window assigns a TemplateConfigViewModel_t, whose six
        /// channel views are then shown in ChannelsLayout.
        /// </summary>
        public TemplateConfigView_t()
        {
            InitializeComponent();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // The channel views are made by the view model with their own binding contexts, so
            // they are added as they are rather than through a template.
            ChannelsLayout.Children.Clear();
            if (BindingContext is TemplateConfigViewModel_t viewModel)
            {
                foreach (ChannelView_t channelView in viewModel.ChannelViews)
                {
                    ChannelsLayout.Children.Add(channelView);
                }
            }
        }

        private void BackButtonClicked(System.Object sender, System.EventArgs e)
        {
            Navigator.Notify("GoToDocInfoView", null);
        }
    }

    /// <summary>
    /// Maps AnchorCornerOptions_t to the anchor picker's index; AnchorOptions lists the corners in
    /// the enum's order. A cleared picker (-1) is not passed back.
    /// </summary>
    public class AnchorCornerIndexConverter_t : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value is AnchorCornerOptions_t corner) ? (int)corner : -1;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // null cannot be stored in the enum property, so the binding leaves the source as it is.
            return (value is int index && index >= 0) ? (object)(AnchorCornerOptions_t)index : null;
        }
    }
}
