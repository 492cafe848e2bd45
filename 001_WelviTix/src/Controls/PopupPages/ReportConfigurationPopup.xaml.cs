/*
 * Lets the user edit the report settings stored in
 * TemplateManagerModel.templateSettings.ReportSettings. The constructor copies the stored values
 * into private fields and into ReportModel, which the code-built view binds to. Tapping the logo
 * or the location row opens a platform picker, and the result changes only these local copies.
 * Apply writes everything back, raises MainModel_t.ThrowTemplateChanged and pops all popups.
 * Cancel pops them without writing anything.
 */
using WelviTix.Models;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using GlobalizationResources = WelviTix.Resources.GlobalizationResources.GlobalizationResources;

namespace WelviTix.Controls.PopupPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReportConfigurationPopup_t : PopupPage
    {
        /// <summary>
        /// Working copies kept outside ReportModel; they reach the stored settings only in
        /// ApplyButtonClicked.
        /// </summary>
        private string reportLogoPath;
        private string reportOutputLocation;
        private int analysisChannel;
        /// <summary>
        /// Holds the picked logo's bytes so the image source factory can wrap a fresh MemoryStream
        /// on every call.
        /// </summary>
        private byte[] pickImageData;

        /// <summary>
        /// Evaluated on every access, so each read calls GetEnabledChannelNames again; both the
        /// picker binding and the constructor's range check read it.
        /// </summary>
        public string[] ChannelList => TemplateManagerModel.GetEnabledChannelNames();
        public ReportSettings_t ReportModel { get; set; } = new ReportSettings_t();

        public ReportConfigurationPopup_t()
        {
            // Store the initial report details
            reportLogoPath = TemplateManagerModel.templateSettings.ReportSettings.ReportLogoPath;
            reportOutputLocation = TemplateManagerModel.templateSettings.ReportSettings.ReportOutputLocation;
            // Fills ReportModel so the LocationLabel binding shows the stored path, though Apply
            // saves reportOutputLocation, not this copy.
            ReportModel.ReportOutputLocation = TemplateManagerModel.templateSettings.ReportSettings.ReportOutputLocation;
            analysisChannel = TemplateManagerModel.templateSettings.ReportSettings.AnalysisChannel;
            ReportModel.CompanyName = TemplateManagerModel.templateSettings.ReportSettings.CompanyName;
            ReportModel.WebsiteOrAddress = TemplateManagerModel.templateSettings.ReportSettings.WebsiteOrAddress;
            ReportModel.ReportTitle = TemplateManagerModel.templateSettings.ReportSettings.ReportTitle;
            ReportModel.IncludePageNumber = TemplateManagerModel.templateSettings.ReportSettings.IncludePageNumber;
            ReportModel.IncludeLogo = TemplateManagerModel.templateSettings.ReportSettings.IncludeLogo;

            // Runs after ReportModel is filled, so the bindings read these values when the binding
            // context is set; LogoImage and ChannelListPicker exist only after this call.
            InitializeComponent();

            // Set the Logo, if possible
            if (!string.IsNullOrEmpty(TemplateManagerModel.templateSettings.ReportSettings.ReportLogoPath))
            {
                // The factory opens a new stream on every call, so a reload of the image source
                // reads the file again.
                string logoPath = TemplateManagerModel.templateSettings.ReportSettings.ReportLogoPath;
                LogoImage.Source = ImageSource.FromStream(() => { return App.PlatformInterface.OpenFile(logoPath, false); });
            }

            // Set the combobox of channels, if possible
            if (analysisChannel >= 0 && analysisChannel < ChannelList.Length)
            {
                // Setting SelectedIndex raises SelectedIndexChanged, which writes the same index
                // back through ChannelListClicked.
                ChannelListPicker.SelectedIndex = analysisChannel;
            }
            else
            {
                // Example: with 3 enabled channels and a stored index of 5, the picker shows no
                // selection and Apply stores -1 unless the user picks a channel.
                analysisChannel = -1;
            }
        }

        /// <summary>
        /// Wired to the tap on the logo container.
        /// </summary>
        private async void PickImageClicked(object sender, EventArgs e)
        {
            // Open a file dialog to select a logo image
            string[] fileChoice = await App.PlatformInterface.FileOpenPickerAsync("", FileType_t.ImageFile, false);
            // A null result or anything other than exactly one path keeps the previous logo and
            // bytes.
            if (fileChoice == null) return;
            if (fileChoice.Length != 1) return;

            // Save the current selection
            reportLogoPath = fileChoice[0];

            // Open a stream for the selected file
            using (var stream = App.PlatformInterface.OpenFile(fileChoice[0], false))
            {
                // Copy the byte array
                pickImageData = new byte[stream.Length];
                // Read is repeated until the whole buffer is filled or the stream ends; the length
                // is cast to int, so files over 2 GB cannot be held here.
                int total = 0;
                int count;
                while (total < pickImageData.Length && (count = stream.Read(pickImageData, total, pickImageData.Length - total)) > 0)
                {
                    total += count;
                }
            }

            // Set the image source from a byte stream
            LogoImage.Source = ImageSource.FromStream(() => { return new MemoryStream(pickImageData); });
        }

        /// <summary>
        /// Wired to the tap on the location row.
        /// </summary>
        private async void SelectReportPathClicked(object sender, EventArgs e)
        {
            // Open a file dialog to select the report output file
            string fileChoice = await App.PlatformInterface.FileSavePickerAsync("Report.pdf", FileType_t.PdfFile);
            // A cancelled picker (empty path) keeps the location, as the logo picker keeps the logo.
            if (string.IsNullOrEmpty(fileChoice)) return;
            // Kept only locally until Apply; the label text is set directly here.
            reportOutputLocation = fileChoice;
            LocationLabel.Text = reportOutputLocation;

            // Delete 0 byte files
            if (App.PlatformInterface.GetFileSize(reportOutputLocation) == 0)
            {
                // Only a zero-length file at the chosen path is removed; a file with content is
                // left in place, and the path is kept either way.
                App.PlatformInterface.DeleteFile(reportOutputLocation);
            }
        }

        private void ChannelListClicked(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, and that value is stored as it is.
            analysisChannel = ChannelListPicker.SelectedIndex;
        }

        /// <summary>
        /// Discards all edits, since only ApplyButtonClicked writes to the stored settings.
        /// </summary>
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

            // Raised after all eight values are written, so listeners see the complete new
            // settings.
            MainModel_t.ThrowTemplateChanged();

            // Close the popup
            await PopupNavigation.Instance.PopAllAsync(true);
        }
    }

    public partial class ReportConfigurationPopup_t : PopupPage
    {
        // Built by InitializeComponent below.
        private ReportConfigurationPopup_t ReportConfigurationView;
        private Image LogoImage;
        private Label LocationLabel;
        private Image FolderButton;
        private Picker ChannelListPicker;
        private Entry CompanyNameLabel;
        private Entry WebsiteOrAddressLabel;
        private Entry ReportTitleLabel;
        private CheckBox PageNumberCheckBox;
        private CheckBox IncludeLogoCheckbox;

        /// <summary>
        /// Throws if the key is missing from the application resources or its value is not a Color.
        /// </summary>
        private static Color ResourceColor(string key)
        {
            return (Color)Application.Current.Resources[key];
        }

        /// <summary>
        /// Builds the whole tree in code: a left column with logo, location and channel, a right
        /// column with header entries and two checkboxes, and a Cancel/Apply row. The root grid's
        /// binding context is the page, so paths such as "ReportModel.CompanyName" and
        /// "ChannelList" resolve against its properties. Background clicks are disabled, so only
        /// the buttons close the popup. The folder icon gets a source only on UWP and macOS.
        /// </summary>
        private void InitializeComponent()
        {
            ReportConfigurationView = this;
            CloseWhenBackgroundIsClicked = false;

            var titleLabel = new Label
            {
                Text = GlobalizationResources.ReportFileSettings,
                FontSize = 16,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Start,
                TextColor = ResourceColor("NormalTextColor")
            };

            // Report logo
            var logoTitleLabel = new Label
            {
                Text = GlobalizationResources.ReportLogo,
                FontSize = 14,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                TextColor = ResourceColor("NormalTextColor")
            };

            LogoImage = new Image
            {
                VerticalOptions = LayoutOptions.Center,
                Aspect = Aspect.AspectFit,
                Margin = new Thickness(10),
                HeightRequest = 70,
                HorizontalOptions = LayoutOptions.Center
            };

            var logoContainer = new StackLayout
            {
                BackgroundColor = Color.White,
                MinimumWidthRequest = 300,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = { LogoImage }
            };
            var logoTap = new TapGestureRecognizer();
            logoTap.Tapped += PickImageClicked;
            logoContainer.GestureRecognizers.Add(logoTap);

            var logoFrame = new Frame
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Start,
                Padding = new Thickness(10),
                HasShadow = false,
                CornerRadius = 2,
                BackgroundColor = ResourceColor("BackgroundColor1E1E1E"),
                Content = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Vertical,
                    Children = { logoTitleLabel, logoContainer }
                }
            };

            // Output location
            var locationTitleLabel = new Label
            {
                Text = GlobalizationResources.Location,
                FontSize = 14,
                MaxLines = 1,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                TextColor = ResourceColor("NormalTextColor")
            };

            LocationLabel = new Label
            {
                LineBreakMode = LineBreakMode.CharacterWrap,
                MaxLines = 1,
                WidthRequest = 125,
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.FillAndExpand,
                TextColor = ResourceColor("NormalTextColor"),
                BackgroundColor = ResourceColor("BackgroundColor121212"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontSize = 16
            };
            LocationLabel.SetBinding(Label.TextProperty, "ReportModel.ReportOutputLocation");

            FolderButton = new Image
            {
                HeightRequest = 25,
                WidthRequest = 25,
                Margin = new Thickness(0, 0, 5, 0),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                BackgroundColor = Color.Transparent
            };
            if (Device.RuntimePlatform == Device.UWP)
            {
                FolderButton.Source = "Resources/Assets/folder_icon_small.png";
            }
            else if (Device.RuntimePlatform == Device.macOS)
            {
                FolderButton.Source = "folder_icon_small";
            }

            var locationRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = { LocationLabel, FolderButton }
            };
            var locationTap = new TapGestureRecognizer();
            locationTap.Tapped += SelectReportPathClicked;
            locationRow.GestureRecognizers.Add(locationTap);

            var locationBorder = new Frame
            {
                CornerRadius = 4,
                IsClippedToBounds = true,
                BackgroundColor = Color.Transparent,
                HeightRequest = 40,
                BorderColor = ResourceColor("NormalTextColor"),
                Padding = new Thickness(0),
                Content = locationRow
            };

            var locationFrame = new Frame
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
                Padding = new Thickness(10),
                CornerRadius = 2,
                HasShadow = false,
                BackgroundColor = ResourceColor("BackgroundColor1E1E1E"),
                Content = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Children = { locationTitleLabel, locationBorder }
                }
            };

            // Channel
            var channelTitleLabel = new Label
            {
                Text = GlobalizationResources.Channel,
                FontSize = 14,
                MaxLines = 1,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                TextColor = ResourceColor("NormalTextColor")
            };

            ChannelListPicker = new Picker
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                FontSize = 12,
                BackgroundColor = ResourceColor("BackgroundColor2F2F2F"),
                TextColor = ResourceColor("NormalTextColor")
            };
            ChannelListPicker.SetBinding(Picker.ItemsSourceProperty, "ChannelList");
            ChannelListPicker.SelectedIndexChanged += ChannelListClicked;

            var channelFrame = new Frame
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
                Padding = new Thickness(10),
                CornerRadius = 2,
                HasShadow = false,
                BackgroundColor = ResourceColor("BackgroundColor1E1E1E"),
                Content = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Vertical,
                    Children = { channelTitleLabel, ChannelListPicker }
                }
            };

            var leftColumn = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.Start,
                Children = { logoFrame, locationFrame, channelFrame }
            };

            // Header configuration
            var headerTitleLabel = new Label
            {
                Text = GlobalizationResources.HeaderConfig,
                FontSize = 14,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Start,
                TextColor = ResourceColor("NormalTextColor")
            };

            var companyNameTitleLabel = new Label
            {
                Text = GlobalizationResources.CompanyName,
                FontSize = 12,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                TextColor = ResourceColor("NormalTextColor")
            };

            CompanyNameLabel = new Entry
            {
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.FillAndExpand,
                TextColor = ResourceColor("NormalTextColor"),
                BackgroundColor = ResourceColor("BackgroundColor121212"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontSize = 16
            };
            CompanyNameLabel.SetBinding(Entry.TextProperty, "ReportModel.CompanyName");

            var companyNameRow = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    companyNameTitleLabel,
                    new Frame
                    {
                        CornerRadius = 4,
                        IsClippedToBounds = true,
                        BackgroundColor = Color.Transparent,
                        HeightRequest = 40,
                        BorderColor = ResourceColor("NormalTextColor"),
                        Padding = new Thickness(0),
                        Content = CompanyNameLabel
                    }
                }
            };

            var webAddressTitleLabel = new Label
            {
                Text = GlobalizationResources.WebAddress,
                FontSize = 12,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                TextColor = ResourceColor("NormalTextColor")
            };

            WebsiteOrAddressLabel = new Entry
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                TextColor = ResourceColor("NormalTextColor"),
                BackgroundColor = ResourceColor("BackgroundColor121212"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontSize = 16
            };
            WebsiteOrAddressLabel.SetBinding(Entry.TextProperty, "ReportModel.WebsiteOrAddress");

            var webAddressRow = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    webAddressTitleLabel,
                    new Frame
                    {
                        CornerRadius = 4,
                        IsClippedToBounds = true,
                        BackgroundColor = Color.Transparent,
                        HeightRequest = 40,
                        BorderColor = ResourceColor("NormalTextColor"),
                        Padding = new Thickness(0),
                        Content = WebsiteOrAddressLabel
                    }
                }
            };

            var reportTitleTitleLabel = new Label
            {
                Text = GlobalizationResources.ReportTitle,
                FontSize = 12,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                TextColor = ResourceColor("NormalTextColor")
            };

            ReportTitleLabel = new Entry
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                TextColor = ResourceColor("NormalTextColor"),
                BackgroundColor = ResourceColor("BackgroundColor121212"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontSize = 16
            };
            ReportTitleLabel.SetBinding(Entry.TextProperty, "ReportModel.ReportTitle");

            var reportTitleRow = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    reportTitleTitleLabel,
                    new Frame
                    {
                        CornerRadius = 4,
                        IsClippedToBounds = true,
                        BackgroundColor = Color.Transparent,
                        HeightRequest = 40,
                        BorderColor = ResourceColor("NormalTextColor"),
                        Padding = new Thickness(0),
                        Content = ReportTitleLabel
                    }
                }
            };

            PageNumberCheckBox = new CheckBox
            {
                VerticalOptions = LayoutOptions.Center,
                Color = Color.Gray
            };
            PageNumberCheckBox.SetBinding(CheckBox.IsCheckedProperty, "ReportModel.IncludePageNumber");

            var pageNumberRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    PageNumberCheckBox,
                    new Label
                    {
                        Text = GlobalizationResources.PageNum,
                        FontSize = 14,
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = ResourceColor("NormalTextColor")
                    }
                }
            };

            IncludeLogoCheckbox = new CheckBox
            {
                VerticalOptions = LayoutOptions.Center,
                Color = Color.Gray
            };
            IncludeLogoCheckbox.SetBinding(CheckBox.IsCheckedProperty, "ReportModel.IncludeLogo");

            var includeLogoRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    IncludeLogoCheckbox,
                    new Label
                    {
                        Text = GlobalizationResources.IncludeLogo,
                        FontSize = 14,
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = ResourceColor("NormalTextColor")
                    }
                }
            };

            var rightColumn = new StackLayout
            {
                Padding = new Thickness(10),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = ResourceColor("BackgroundColor1E1E1E"),
                Children =
                {
                    new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Orientation = StackOrientation.Vertical,
                        Children = { headerTitleLabel, companyNameRow, webAddressRow, reportTitleRow, pageNumberRow, includeLogoRow }
                    }
                }
            };

            var columns = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = { leftColumn, rightColumn }
            };

            // Buttons
            var cancelButton = new Button
            {
                Text = GlobalizationResources.CANCEL,
                HeightRequest = 35,
                WidthRequest = 151,
                BackgroundColor = ResourceColor("BackgroundColor121212"),
                VerticalOptions = LayoutOptions.Center,
                MinimumWidthRequest = 139,
                TextColor = ResourceColor("NormalTextColor"),
                FontSize = 20,
                Padding = new Thickness(0),
                CornerRadius = 4,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            cancelButton.Clicked += CancelButtonClicked;

            var applyButton = new Button
            {
                Text = GlobalizationResources.ApplyLower,
                HeightRequest = 35,
                WidthRequest = 151,
                BackgroundColor = ResourceColor("GreenAccentColor"),
                VerticalOptions = LayoutOptions.Center,
                MinimumWidthRequest = 139,
                TextColor = ResourceColor("NormalTextColor"),
                FontSize = 20,
                Padding = new Thickness(0),
                CornerRadius = 4,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            applyButton.Clicked += ApplyButtonClicked;

            var buttonRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { cancelButton, applyButton }
            };

            var mainFrame = new Frame
            {
                BackgroundColor = ResourceColor("BackgroundColor232323"),
                CornerRadius = 4,
                Margin = new Thickness(0),
                Padding = new Thickness(10),
                Content = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HeightRequest = 380,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Spacing = 10,
                    Children = { titleLabel, columns, buttonRow }
                }
            };

            var rootGrid = new Grid
            {
                BindingContext = ReportConfigurationView
            };
            rootGrid.Children.Add(new StackLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HeightRequest = 400,
                WidthRequest = 500,
                Children = { mainFrame }
            });

            Content = rootGrid;
        }
    }
}
