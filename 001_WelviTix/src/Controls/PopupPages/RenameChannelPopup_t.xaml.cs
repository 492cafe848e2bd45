using System;
using System.Windows.Input;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms.Xaml;

namespace WelviTix.Controls.PopupPages
{
    /// <summary>
    /// Asks for a custom channel name. OK runs RenameCommand, which reads EntryText and closes the
    /// popup; Cancel closes it without a change.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RenameChannelPopup_t : Rg.Plugins.Popup.Pages.PopupPage
    {
        private ICommand renameCommand;

        public ICommand RenameCommand { set => renameCommand = value; }

        public string EntryText => NameEntry.Text ?? string.Empty;

        public RenameChannelPopup_t()
        {
            InitializeComponent();
        }

        void CancelButtonClicked(object sender, EventArgs e)
        {
            PopupNavigation.Instance.PopAsync();
        }

        void RenameButtonClicked(object sender, EventArgs e)
        {
            renameCommand?.Execute(null);
        }
    }
}
