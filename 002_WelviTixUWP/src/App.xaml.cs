using WelviTix.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Windows.ApplicationModel.Activation;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xamarin.Forms.Platform.UWP;
using Syncfusion.SfChart.XForms.UWP;
using Syncfusion.SfDataGrid.XForms.UWP;
using Rg.Plugins.Popup;

using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using System.Threading.Tasks;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.Foundation;

// The Blank App template is documented at https://go.microsoft.com/fwlink/?LinkId=402347&clcid=0x409

namespace WelviTix.UWP
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public sealed partial class App : Windows.UI.Xaml.Application
    {
        /// <summary>
        /// Holds the launch text or the opened file's path; MainPage receives the same value as its
        /// navigation parameter, and it is empty when a file activation carries no files.
        /// </summary>
        public static string Arguments = "";

        readonly double minWindowWidth;
        readonly double minWindowHeight;


        /// <summary>
        /// Initializes the singleton application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            // Minimum window size in view pixels, enforced by SetWindowMinSize on creation and on
            // every resize.
            minWindowWidth = 1200;
            minWindowHeight = 800;

            // Catch unhandled exceptions
            this.UnhandledException += OnUnhandledException;
            // Faulted tasks that are never awaited do not raise UnhandledException, so they need
            // this separate hook.
            TaskScheduler.UnobservedTaskException += OnUnobservedException;

            InitializeComponent();
            this.Suspending += OnSuspending;
            Application.Current.RequestedTheme = ApplicationTheme.Dark;
        }

        async static void OnUnhandledException(object sender, Windows.UI.Xaml.UnhandledExceptionEventArgs args)
        {
            // if we don't set this here, it will NEVER go away
            args.Handled = true;                    // Avoiding 2 dialogs showing

            // Log message.
            Logger.AddError("Application Fatal Error: Unhandled Exception.", LogCode.ErrUnknownOther, args.Message);

            // Final Dialog.
            MessageDialog msg = new MessageDialog("Error: Unhandled Exception.\n" + args.Message + "\n\nPlease see Program Log for more details.");
            msg.Commands.Add(new UICommand("Exit"));
            await msg.ShowAsync();
            // Exit runs only after the user dismisses the dialog, so the message is always seen
            // before the app closes.
            Application.Current.Exit();
        }

        async static void OnUnobservedException(object sender, UnobservedTaskExceptionEventArgs args)
        {
            // Marking the exception observed stops the runtime's default escalation, so this
            // handler's dialog is the only response before exit.
            args.SetObserved();

            // Log message.
            Logger.AddError("Application Fatal Error: Unobserved Exception.", LogCode.ErrUnknownOther, args.Exception.Message);

            // Final Dialog. This event is raised on the finalizer thread, so the dialog is shown
            // on the UI thread.
            await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                MessageDialog msg = new MessageDialog("Error: Unobserved Exception.\n" + args.Exception.Message + "\n\nPlease see Program Log for more details.");
                msg.Commands.Add(new UICommand("Terminate"));
                await msg.ShowAsync();
                Application.Current.Exit();
            });
        }

        /// <summary>
        /// Invoked when the application is launched normally by the end user.  Other entry points
        /// will be used when the application is launched to open a specific file, to display
        /// search results, and so forth.
        /// </summary>
        /// <param name="e">Details about the launch request and process.</param>
        protected override void OnLaunched(LaunchActivatedEventArgs e)
        {
            Frame rootFrame = Window.Current.Content as Frame;

            // Do not repeat app initialization when the Window already has content,
            // just ensure that the window is active.
            if (rootFrame == null)
            {

                List<Assembly> assembliesToInclude = new List<Assembly>();

                // Renderer assemblies have to be passed to Forms.Init explicitly, or the chart and
                // grid renderers may not be found at run time and those controls would not render.
                assembliesToInclude.Add(typeof(SfChartRenderer).GetTypeInfo().Assembly);
                assembliesToInclude.Add(typeof(SfDataGridRenderer).GetTypeInfo().Assembly);

                //Popup.Init must be called before LoadApplication so popup controls can be referenced in the Xaml/C#
                Popup.Init();
                // The popup plugin's own assemblies go into the same list so its renderers are
                // registered by the same Init call.
                foreach (Assembly ass in Popup.GetExtraAssemblies())
                {
                    assembliesToInclude.Add(ass);
                }

                // Create a Frame to act as the navigation context and navigate to the first page
                rootFrame = new Frame();

                // Subscribed before the first navigation so a failure on the first page is caught.
                rootFrame.NavigationFailed += OnNavigationFailed;

                // initialize the Xamarin.Forms Runtime.
                // add the custom renderers included with the Syncfusion.Xforms.Win package to the assembliesToInclude variable
                Xamarin.Forms.Forms.Init(e, assembliesToInclude);
                // Place the frame in the current Window
                Window.Current.Content = rootFrame;
            }
            // During prelaunch the app is only prepared and must not navigate or activate; that
            // happens on the next real launch.
            if (e.PrelaunchActivated == false)
            {
                // When the frame already shows a page, the new launch arguments are ignored and
                // the window is only reactivated.
                if (rootFrame.Content == null)
                {
                    // When the navigation stack isn't restored navigate to the first page,
                    // configuring the new page by passing required information as a navigation
                    // parameter
                    Arguments = e.Arguments;
                    rootFrame.Navigate(typeof(MainPage), Arguments);
                }
                // Ensure the current window is active
                Window.Current.Activate();
            }            
        }

        /// <summary>
        /// Invoked when Navigation to a certain page fails
        /// </summary>
        /// <param name="sender">The Frame which failed navigation</param>
        /// <param name="e">Details about the navigation failure</param>
        void OnNavigationFailed(Object sender, NavigationFailedEventArgs e)
        {
            LoggingException_t ex = new LoggingException_t("Failed to load Page " + e.SourcePageType.FullName, LogCode.GenericError);
            ex.AddExceptionToLog();
            // Rethrowing after logging lets the failure reach OnUnhandledException, which shows it
            // and exits.
            throw ex;
        }

        /// <summary>
        /// Invoked when application execution is being suspended.  Application state is saved
        /// without knowing whether the application will be terminated or resumed with the contents
        /// of memory still intact.
        /// </summary>
        /// <param name="sender">The source of the suspend request.</param>
        /// <param name="e">Details about the suspend request.</param>
        private void OnSuspending(object sender, Windows.ApplicationModel.SuspendingEventArgs e)
        {
            // Taking and completing the deferral at once means no suspension work is done; any
            // state to save would go between these two calls.
            var deferral = e.SuspendingOperation.GetDeferral();
            deferral.Complete();
        }

        protected override void OnWindowCreated(WindowCreatedEventArgs args)
        {
            // Enforces the minimum on the initial bounds too, since SizeChanged does not fire for
            // the window's starting size.
            SetWindowMinSize(new Size(args.Window.Bounds.Width, args.Window.Bounds.Height));
            args.Window.CoreWindow.SizeChanged += CoreWindow_SizeChanged;
            base.OnWindowCreated(args);
        }

        void CoreWindow_SizeChanged(CoreWindow sender, Windows.UI.Core.WindowSizeChangedEventArgs args)
        {
            if (SetWindowMinSize(args.Size))
            {
                // Releasing pointer capture after a programmatic resize keeps the window
                // redrawing; without it the window can stop repainting while the user drags the
                // edge.
                sender.ReleasePointerCapture();   // Otherwise window stops redrawing
            }
        }

        bool SetWindowMinSize(Size size)
        {
            // Only a size below the minimum in either dimension triggers a resize; the return
            // value tells the caller whether a resize was actually accepted.
            if ((size.Width < minWindowWidth) || (size.Height < minWindowHeight))
            {
                if (size.Width < minWindowWidth)
                {
                    // Width gets 10 beyond the minimum, so a 900 wide request becomes 1210, while
                    // height is clamped to exactly 800.
                    size.Width = minWindowWidth + 10;
                }
                if (size.Height < minWindowHeight)
                {
                    size.Height = minWindowHeight;
                }
                // TryResizeView may refuse, for example in some window modes, and then returns
                // false, so callers must not assume the size changed.
                return ApplicationView.GetForCurrentView().TryResizeView(size);
            }
            return false;
        }

        protected override void OnFileActivated(FileActivatedEventArgs args)
        {
            // Mirrors OnLaunched so that a file opened while the app is closed still initializes
            // Forms and the renderers exactly once.
            base.OnFileActivated(args);
            // initialize the Xamarin.Forms Runtime.
            Frame rootFrame = Window.Current.Content as Frame;
            // Do not repeat app initialization when the Window already has content,
            // just ensure that the window is active.
            if (rootFrame == null)
            {

                List<Assembly> assembliesToInclude = new List<Assembly>();


                assembliesToInclude.Add(typeof(SfChartRenderer).GetTypeInfo().Assembly);
                assembliesToInclude.Add(typeof(SfDataGridRenderer).GetTypeInfo().Assembly);

                //Popup.Init must be called before LoadApplication so popup controls can be referenced in the Xaml/C#
                Popup.Init();
                foreach (Assembly ass in Popup.GetExtraAssemblies())
                {
                    assembliesToInclude.Add(ass);
                }

                // Create a Frame to act as the navigation context and navigate to the first page
                rootFrame = new Frame();

                rootFrame.NavigationFailed += OnNavigationFailed;

                // initialize the Xamarin.Forms Runtime.
                // add the custom renderers included with the Syncfusion.Xforms.Win package to the assembliesToInclude variable
                Xamarin.Forms.Forms.Init(args, assembliesToInclude);
                // Place the frame in the current Window
                Window.Current.Content = rootFrame;
            }
            // If a page is already shown, the newly opened file's path is not passed on; only the
            // window is activated.
            if (rootFrame.Content == null)
            {
                // When the navigation stack isn't restored navigate to the first page,
                // configuring the new page by passing required information as a navigation
                // parameter
                Arguments = args.Files.Count > 0 ? args.Files[0].Path : "";
                rootFrame.Navigate(typeof(MainPage), Arguments);
            }
            // Ensure the current window is active
            Window.Current.Activate();
        }
    }
}
