using WelviTix.Models;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelviTix.Controls.PopupPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReportConfigurationPopup_t : PopupPage
    {
        private string reportLogoPath;
        private string reportOutputLocation;
        private int analysisChannel;
        private byte[] pickImageData;

        public string[] ChannelList => TemplateManagerModel.GetEnabledChannelNames();
        public ReportSettings_t ReportModel { get; set; } = new ReportSettings_t();

        public ReportConfigurationPopup_t()
        {
            // Store the initial report details
            reportLogoPath = TemplateManagerModel.templateSettings.ReportSettings.ReportLogoPath;
            reportOutputLocation = TemplateManagerModel.templateSettings.ReportSettings.ReportOutputLocation;
            // The output location goes to both the field, which Apply saves, and the model, which
            // the page binds to.
            ReportModel.ReportOutputLocation = TemplateManagerModel.templateSettings.ReportSettings.ReportOutputLocation;
            analysisChannel = TemplateManagerModel.templateSettings.ReportSettings.AnalysisChannel;
            ReportModel.CompanyName = TemplateManagerModel.templateSettings.ReportSettings.CompanyName;
            ReportModel.WebsiteOrAddress = TemplateManagerModel.templateSettings.ReportSettings.WebsiteOrAddress;
            ReportModel.ReportTitle = TemplateManagerModel.templateSettings.ReportSettings.ReportTitle;
            ReportModel.IncludePageNumber = TemplateManagerModel.templateSettings.ReportSettings.IncludePageNumber;
            ReportModel.IncludeLogo = TemplateManagerModel.templateSettings.ReportSettings.IncludeLogo;

            // The model is filled before InitializeComponent so the bindings set up there see the
            // saved values.
            InitializeComponent();

            // Set the Logo, if possible
            if (!string.IsNullOrEmpty(TemplateManagerModel.templateSettings.ReportSettings.ReportLogoPath))
            {
                // The stream is opened once and handed out by the factory on every call, so a
                // second reload of the image source would get the same, already-read stream.
                Stream stream = App.PlatformInterface.OpenFile(TemplateManagerModel.templateSettings.ReportSettings.ReportLogoPath, false);
                LogoImage.Source = ImageSource.FromStream(() => { return stream; });
            }

            // Set the combobox of channels, if possible
            if (analysisChannel >= 0 && analysisChannel < ChannelList.Length)
            {
                // The saved channel is an index into the enabled channel names, so it only maps to
                // the picker when it is within that list.
                ChannelListPicker.SelectedIndex = analysisChannel;
            }
            else
            {
                // An out-of-range saved channel is reset to -1, so Apply writes back "no channel"
                // instead of the stale index.
                analysisChannel = -1;
            }
        }

        private async void PickImageClicked(object sender, EventArgs e)
        {
            // Open a file dialog to select a logo image
            string[] fileChoice = await App.PlatformInterface.FileOpenPickerAsync("", FileType_t.ImageFile, false);
            if (fileChoice == null) return;
            if (fileChoice.Length != 1) return;

            // Save the current selection
            reportLogoPath = fileChoice[0];

            // Open a stream for the selected file
            using (var stream = App.PlatformInterface.OpenFile(fileChoice[0], false))
            {
                // Copy the byte array
                pickImageData = new byte[stream.Length];
                // A single Read call is assumed to fill the whole buffer; the length is cast to
                // int, so files over 2 GB cannot be held here.
                stream.Read(pickImageData, 0, (int)stream.Length);
            }

            // Set the image source from a byte stream
            LogoImage.Source = ImageSource.FromStream(() => { return new MemoryStream(pickImageData); });
        }

        private async void SelectReportPathClicked(object sender, EventArgs e)
        {
            // Open a file dialog to select the report output file
            reportOutputLocation = await App.PlatformInterface.FileSavePickerAsync("Report.pdf", FileType_t.PdfFile);
            LocationLabel.Text = reportOutputLocation;

            // Delete 0 byte files
            if (App.PlatformInterface.GetFileSize(reportOutputLocation) == 0)
            {
                App.PlatformInterface.DeleteFile(reportOutputLocation);
            }
        }

        private void ChannelListClicked(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when nothing is chosen, which matches the "no channel" value.
            analysisChannel = ChannelListPicker.SelectedIndex;
        }

        private async void CancelButtonClicked(object sender, EventArgs e)
        {
            // Cancel editing
            await PopupNavigation.Instance.PopAllAsync(true);
        }

        private async void ApplyButtonClicked(object sender, EventArgs e)
        {
            // Save the report settings to the work space
            TemplateManagerModel.templateSettings.ReportSettings.ReportLogoPath = reportLogoPath;
            TemplateManagerModel.templateSettings.ReportSettings.ReportOutputLocation = reportOutputLocation;
            TemplateManagerModel.templateSettings.ReportSettings.AnalysisChannel = analysisChannel;
            TemplateManagerModel.templateSettings.ReportSettings.CompanyName = ReportModel.CompanyName;
            TemplateManagerModel.templateSettings.ReportSettings.WebsiteOrAddress = ReportModel.WebsiteOrAddress;
            TemplateManagerModel.templateSettings.ReportSettings.ReportTitle = ReportModel.ReportTitle;
            TemplateManagerModel.templateSettings.ReportSettings.IncludePageNumber = ReportModel.IncludePageNumber;
            TemplateManagerModel.templateSettings.ReportSettings.IncludeLogo = ReportModel.IncludeLogo;

            // Raised only after every setting is written, so listeners see the complete new
            // configuration.
            MainModel_t.ThrowTemplateChanged();

            // Close the popup
            await PopupNavigation.Instance.PopAllAsync(true);
        }
    }
}
