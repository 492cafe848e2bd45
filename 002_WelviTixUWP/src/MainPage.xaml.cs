/*
 * Hosts the shared Xamarin.Forms app inside a UWP page. The constructor starts a fresh log, builds
 * the platform interface from the launch arguments and logs them. It then hooks the window's close
 * request and loads the app. A close request is held back while a dialog asks for confirmation,
 * and only the dialog's Exit command ends the app.
 */
using WelviTix.Interface;
using WelviTix.Models;
using WelviTix.Utilities;
using System;
using System.Text;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Resources;
using Windows.UI.Core;
using Windows.UI.Core.Preview;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

// The Blank Page item template is documented at https://go.microsoft.com/fwlink/?LinkId=402352&clcid=0x409

namespace WelviTix.UWP
{
    /// <summary>
    /// An empty page that can be used on its own or navigated to within a Frame.
    /// </summary>
    public sealed partial class MainPage : global::Xamarin.Forms.Platform.UWP.WindowsPage
    {
        private readonly UWPInterface_t platform;



        public MainPage()
        {
            this.InitializeComponent();
            // The log must exist before the first entry is added below.
            Logger.CreateNewLog();
            this.platform = new UWPInterface_t { Arguments = App.Arguments };
            Logger.AddLog(string.IsNullOrEmpty(this.platform.Arguments) ? "Ran without arguments" : $"Ran with arguments: {this.platform.Arguments}");
            SystemNavigationManagerPreview systemNavigationManager = SystemNavigationManagerPreview.GetForCurrentView();
            systemNavigationManager.CloseRequested += OnMainPageCloseRequest;
            this.LoadApplication(new WelviTix.App(this.platform));
        }

      
        private async void OnMainPageCloseRequest(
            object sender,
            SystemNavigationCloseRequestedPreviewEventArgs e)
        {
            // Marking the request handled keeps the window open, so closing now depends on the
            // dialog's Exit command.
            e.Handled = true;

            string messageText = "";

            ResourceLoader resourceLoader = ResourceLoader.GetForCurrentView();

           // For example, if only template changes are unsaved, the message is the warning, a
           // newline, then the exit question.
           if(ResultsManagerModel.UnsavedChanges || TemplateManagerModel.UnsavedChanges)
            {
                messageText += resourceLoader.GetString("YouHaveUnsavedChanges") + "\n";                            
            }

            messageText += resourceLoader.GetString("AreYouSureYouWantToExit");

            MessageDialog dialog = new MessageDialog(messageText);

            dialog.Commands.Add(new UICommand(resourceLoader.GetString("Exit"),
                        new UICommandInvokedHandler(this.ShutDownAppHandler)));

            // Cancel has no handler, so choosing it just dismisses the dialog and the app keeps
            // running.
            dialog.Commands.Add(new UICommand(resourceLoader.GetString("Cancel"))); 
           
            await dialog.ShowAsync();
        }
        
        private void ShutDownAppHandler(IUICommand command)
        {
            Application.Current.Exit();
        }      
    }
}
