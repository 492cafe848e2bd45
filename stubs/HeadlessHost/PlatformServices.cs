// Stand-in for Xamarin.Forms' UWP platform (what Forms.Init sets up there): the platform services,
// device information, animation ticker and system resources, without a renderer. It answers
// Device.RuntimePlatform as UWP.

using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace HeadlessHost
{
    public static class FormsPlatform
    {
        private static bool initialized;

        /// <summary>
        /// Forms.Init's part: platform services first (the netstandard build checks them on every
        /// use), then device information, idiom and the system resources provider.
        /// </summary>
        public static void Init()
        {
            if (initialized)
            {
                return;
            }
            initialized = true;
            Device.PlatformServices = new PlatformServices_t();
            Device.Info = new DeviceInfo_t();
            Device.SetIdiom(TargetIdiom.Desktop);
            Device.SetFlags(new string[0]);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider_t>();
            Registrar.RegisterAll(new Type[0]);
        }
    }

    public class PlatformServices_t : IPlatformServices
    {
        public bool IsInvokeRequired => !MainLoop.Active.IsMainThread;

        public string RuntimePlatform => Device.UWP;

        /// <summary>
        /// Fixed to Dark here, where the UWP platform reports the system's current theme.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Dark;

        public void BeginInvokeOnMainThread(Action action)
        {
            MainLoop.Active.Enqueue(action);
        }

        public Ticker CreateTicker()
        {
            return new Ticker_t();
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public string GetHash(string input)
        {
            return GetMD5Hash(input);
        }

        public string GetMD5Hash(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "").ToLowerInvariant();
            }
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 12;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 14;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 46;
                case NamedSize.Subtitle: return 20;
                case NamedSize.Title: return 24;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name)
        {
            return Color.Default;
        }

        /// <summary>
        /// A plain measure, so layout has sizes: text by its length, anything else by its requests.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            // Sizes are estimated from requests and text length instead of measured by a native
            // renderer as on UWP: a 5-character Label with no requests gives max(40, 5*8) = 40 by
            // 20.
            double width = view.WidthRequest >= 0 ? view.WidthRequest : 40;
            double height = view.HeightRequest >= 0 ? view.HeightRequest : 20;
            string text = (view as Label)?.Text ?? (view as Button)?.Text ?? (view as InputView)?.Placeholder;
            if (text != null && view.WidthRequest < 0)
            {
                width = Math.Max(width, text.Length * 8);
            }
            if (!double.IsInfinity(widthConstraint) && widthConstraint >= 0)
            {
                width = Math.Min(width, widthConstraint);
            }
            return new SizeRequest(new Size(width, height));
        }

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            return new HttpClient().GetStreamAsync(uri);
        }

        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            // Throws here, where the UWP platform returns the app's isolated storage.
            throw new NotSupportedException("No isolated storage in the headless host.");
        }

        public void OpenUriAction(Uri uri)
        {
            // Only prints the address, where UWP launches it with the system's default handler.
            Host.Current?.Print($"(cannot open {uri} here: no desktop)");
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            MainLoop.Active.StartTimer(interval, callback);
        }

        public void QuitApplication()
        {
            Host.Current?.Quit();
        }
    }

    /// <summary>
    /// Drives animations from the main loop; each tick moves them one second on, so FadeTo and
    /// TranslateTo complete at once.
    /// </summary>
    public class Ticker_t : Ticker
    {
        private readonly object gate = new object();
        private Timer timer;
        private bool enabled;
        private int tickQueued;

        protected override void EnableTimer()
        {
            lock (gate)
            {
                enabled = true;
                MainLoop.Active.TickerRunning = true;
                timer = new Timer(_ => Tick(), null, 1, 10);
            }
        }

        // One tick at a time is queued, so a busy main thread is not flooded; ticks go to the
        // running host's loop.
        private void Tick()
        {
            lock (gate)
            {
                if (!enabled)
                {
                    return;
                }
                MainLoop loop = MainLoop.Active;
                loop.TickerRunning = true;
                if (Interlocked.Exchange(ref tickQueued, 1) == 0 && !loop.Enqueue(() =>
                    {
                        tickQueued = 0;
                        SendSignals(1000);
                    }))
                {
                    tickQueued = 0;
                }
            }
        }

        protected override void DisableTimer()
        {
            lock (gate)
            {
                enabled = false;
                timer?.Dispose();
                timer = null;
                MainLoop.Active.TickerRunning = false;
            }
        }
    }

    public class DeviceInfo_t : DeviceInfo
    {
        /// <summary>
        /// A fixed 1920 by 1080 at scale 1, where UWP reads the current display.
        /// </summary>
        public override Size PixelScreenSize => new Size(1920, 1080);

        public override Size ScaledScreenSize => new Size(1920, 1080);

        public override double ScalingFactor => 1;
    }

    public class SystemResourcesProvider_t : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            return new ResourceDictionary();
        }
    }
}
