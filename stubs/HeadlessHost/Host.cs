// Stand-in for the UWP head (002_WelviTixUWP: App.xaml.cs and MainPage.xaml.cs) and for the part of
// Xamarin.Forms' UWP platform that shows pages and alerts: it does the head's steps (start the log,
// make the IPlatform, log the arguments, make WelviTix.App) on its own main thread, prints what is
// shown, answers alerts and pickers from its input, and runs typed lines. Tests use it in process.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using WelviTix.Utilities;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace HeadlessHost
{
    public class Host
    {
        /// <summary>
        /// The running host (Xamarin.Forms' statics allow one at a time).
        /// </summary>
        public static Host Current { get; private set; }

        /// <summary>
        /// How long the main loop must have had no work to count as idle.
        /// </summary>
        public int QuietMilliseconds = 150;

        /// <summary>
        /// How long Run and the command reader wait for the UI to become idle.
        /// </summary>
        public TimeSpan IdleTimeout = TimeSpan.FromSeconds(60);

        public MainLoop Loop { get; private set; }
        public HostInterface_t Platform { get; private set; }
        public WelviTix.App App { get; private set; }
        public Screen ScreenView { get; private set; }

        /// <summary>
        /// Exceptions that escaped work on the main thread (each is also printed).
        /// </summary>
        public List<Exception> Errors { get; } = new List<Exception>();

        public bool HasExited { get; private set; }

        private TextReader input;
        private TextWriter output;
        private readonly object outputGate = new object();
        private readonly Queue<TaskCompletionSource<string>> questions = new Queue<TaskCompletionSource<string>>();
        private volatile bool interactive;
        private volatile bool inputEnded;
        private string shownScreen;
        private long shownWorkCount = -1;
        private Page shownMainPage;
        private readonly ManualResetEventSlim exited = new ManualResetEventSlim();
        // When the reader began waiting for a line (0 while it is not waiting).
        private long readingSince;

        /// <summary>
        /// Starts the main loop on its own thread, does the head's steps there, and returns once
        /// WelviTix.App exists. The arguments stand for the UWP launch (a results file's path).
        /// Lines of input answer alerts and pickers in order.
        /// </summary>
        public void Start(string[] args, TextReader inputIn, TextWriter outputIn)
        {
            input = inputIn;
            output = outputIn;
            Current = this;
            Loop = new MainLoop();
            Loop.UnhandledException = OnUnhandledException;
            // As the UWP head does: faulted tasks that nobody awaited are reported too.
            TaskScheduler.UnobservedTaskException += OnUnobservedException;
            MainLoop.Active = Loop;
            Loop.Start();
            ScreenView = new Screen(this);

            Invoke(() =>
            {
                FormsPlatform.Init();
                // As in a new process: no message subscribers (an earlier App's radio buttons
                // would answer this App's radio button groups), no listeners of MainModel_t's
                // static events, no navigation subscriptions or last token (an earlier App's
                // view models, never unsubscribed, would be told of this App's navigation too).
                const System.Reflection.BindingFlags hidden = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
                typeof(MessagingCenter).GetMethod("ClearSubscribers", hidden).Invoke(null, null);
                foreach (System.Reflection.FieldInfo field in typeof(WelviTix.Models.MainModel_t).GetFields(hidden).Where(f => typeof(Delegate).IsAssignableFrom(f.FieldType)))
                {
                    field.SetValue(null, null);
                }
                ((System.Collections.IDictionary)typeof(Navigator).GetField("navDict", hidden).GetValue(null)).Clear();
                typeof(Navigator).GetField("lastToken", hidden).SetValue(null, "");
                // Nor the results and template an earlier App left: the two models' statics start over.
                // (A type initializer that has run does not run again when invoked, so they are set.)
                // On a first start nothing is touched, so the models first run once App has its
                // platform, as in the head.
                if (Application.Current != null)
                {
                    WelviTix.Models.ResultsManagerModel.results = new WelviTix.Models.Results_t();
                    WelviTix.Models.TemplateManagerModel.templateSettings = new WelviTix.Models.Template_t();
                }
                MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, OnAlert);

                // A fresh window: no popup left from an earlier host in this process.
                PopupNavigation.Instance.PopAllAsync(false);

                // The head's steps, in MainPage's order.
                Logger.CreateNewLog();
                Platform = new HostInterface_t(this) { Arguments = string.Join(" ", args ?? new string[0]) };
                // An empty or null argument string is logged as a launch without arguments.
                Logger.AddLog(string.IsNullOrEmpty(Platform.Arguments) ? "Ran without arguments" : $"Ran with arguments: {Platform.Arguments}");
                App = new WelviTix.App(Platform);

                // The platform's part: show the main page, start the app, follow main page changes.
                App.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(Application.MainPage))
                    {
                        ShowMainPage();
                    }
                };
                ShowMainPage();
                App.SendStart();
                return true;
            });

            new Thread(ReadInput) { Name = "HeadlessHost input", IsBackground = true }.Start();
        }

        private void ShowMainPage()
        {
            Page page = App.MainPage;
            if (page == shownMainPage)
            {
                return;
            }
            shownMainPage?.SendDisappearing();
            shownMainPage = page;
            if (page != null)
            {
                // Alerts are sent only from a page the platform has shown.
                ((IVisualElementController)page).IsPlatformEnabled = true;
                page.SendAppearing();
            }
        }

        private void OnUnhandledException(Exception ex)
        {
            ReportError("UNHANDLED EXCEPTION: ", ex);
        }

        private void ReportError(string what, Exception ex)
        {
            lock (Errors)
            {
                Errors.Add(ex);
            }
            Print(what + ex);
        }

        private void OnUnobservedException(object sender, UnobservedTaskExceptionEventArgs args)
        {
            if (Current != this)
            {
                return;
            }
            args.SetObserved();
            ReportError("UNOBSERVED TASK EXCEPTION: ", args.Exception);
        }

        // ---- output and input ----

        public void Print(string text)
        {
            lock (outputGate)
            {
                output.WriteLine(text);
                output.Flush();
            }
        }

        private int PendingQuestions
        {
            get { lock (questions) { return questions.Count; } }
        }

        /// <summary>
        /// Prints a question (alert or picker) and returns the next line of input; an empty line
        /// once the input has ended.
        /// </summary>
        public Task<string> AskAsync(string prompt)
        {
            FlushScreen();
            Print(prompt);
            TaskCompletionSource<string> answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (inputEnded)
            {
                Print("> (end of input)");
                answer.SetResult("");
                return answer.Task;
            }
            lock (questions)
            {
                questions.Enqueue(answer);
            }
            return answer.Task;
        }

        // Page.DisplayAlert: the alert's buttons, answered by the accept or cancel text (or y/n).
        private async void OnAlert(Page sender, AlertArguments args)
        {
            string buttons = args.Accept == null ? $"[{args.Cancel}]" : $"[{args.Accept}] [{args.Cancel}]";
            string line = await AskAsync($"ALERT: {args.Title}\n  {args.Message?.Replace("\n", "\n  ")}\n  buttons: {buttons}" +
                (args.Accept == null ? " (any line closes it)" : " (type the button's text, or y/n)"));
            string answer = line.Trim();
            bool accepted = args.Accept != null && (string.Equals(answer, args.Accept, StringComparison.OrdinalIgnoreCase)
                || string.Equals(answer, "y", StringComparison.OrdinalIgnoreCase) || string.Equals(answer, "yes", StringComparison.OrdinalIgnoreCase));
            args.SetResult(accepted);
        }

        // The one reader of the input: it answers pending questions and, when the host runs
        // interactively, takes the lines between them as commands once the UI is idle.
        private void ReadInput()
        {
            bool first = true;
            while (!HasExited)
            {
                if (PendingQuestions == 0)
                {
                    if (!interactive)
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    Settle(first ? Math.Max(QuietMilliseconds, 1500) : QuietMilliseconds);
                    first = false;
                }
                if (HasExited)
                {
                    break;
                }
                Interlocked.Exchange(ref readingSince, DateTime.UtcNow.Ticks);
                string line = input.ReadLine();
                Interlocked.Exchange(ref readingSince, 0);
                TaskCompletionSource<string> answer = null;
                lock (questions)
                {
                    if (line == null)
                    {
                        inputEnded = true;
                    }
                    if (questions.Count > 0)
                    {
                        answer = questions.Dequeue();
                    }
                }
                if (line == null)
                {
                    // Every pending question is cancelled; an interactive host quits.
                    while (answer != null)
                    {
                        Print("> (end of input)");
                        answer.SetResult("");
                        lock (questions)
                        {
                            answer = questions.Count > 0 ? questions.Dequeue() : null;
                        }
                    }
                    if (interactive)
                    {
                        Quit();
                    }
                    break;
                }
                Print("> " + line);
                if (answer != null)
                {
                    answer.SetResult(line);
                }
                else if (interactive)
                {
                    Post(line);
                }
            }
        }

        private void Post(string command)
        {
            Loop.Enqueue(() =>
            {
                string reply = ScreenView.Execute(command);
                if (reply != null)
                {
                    Print(reply);
                }
            });
        }

        /// <summary>
        /// Waits until the UI is idle or waits on a question that the input has no line for yet
        /// (interactively: on any question), printing the screen whenever it has come to rest
        /// changed. False on timeout.
        /// </summary>
        private bool Settle(int quietMilliseconds)
        {
            DateTime end = DateTime.UtcNow + IdleTimeout;
            bool ready = false;
            while (!HasExited)
            {
                if (Loop.IsIdle(QuietMilliseconds) && Loop.WorkCount != shownWorkCount)
                {
                    // Faulted tasks that nobody awaited are reported once collected, so collect now.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    try
                    {
                        Invoke(FlushScreen);
                    }
                    catch (InvalidOperationException)
                    {
                        // The loop stopped meanwhile.
                    }
                }
                ready = PendingQuestions > 0 ? interactive || (WaitingForInput(quietMilliseconds) && Loop.IsIdle(quietMilliseconds))
                                             : Loop.IsIdle(quietMilliseconds);
                if (ready || DateTime.UtcNow >= end)
                {
                    break;
                }
                Thread.Sleep(10);
            }
            return ready || HasExited;
        }

        // The reader has waited for a line for the quiet time: the UI waits on the person.
        private bool WaitingForInput(int quietMilliseconds)
        {
            long since = Interlocked.Read(ref readingSince);
            return since != 0 && DateTime.UtcNow.Ticks - since >= TimeSpan.FromMilliseconds(quietMilliseconds).Ticks;
        }

        /// <summary>
        /// Prints the screen (on the main thread) when it differs from the one printed last.
        /// </summary>
        private void FlushScreen()
        {
            if (HasExited)
            {
                return;
            }
            string screen = ScreenView.Render();
            // This work item itself counts once the loop has run it.
            shownWorkCount = Loop.WorkCount + 1;
            if (screen != shownScreen)
            {
                shownScreen = screen;
                Print(screen);
            }
        }

        /// <summary>
        /// Prints the screen again (the show command).
        /// </summary>
        public void ShowScreen()
        {
            shownScreen = ScreenView.Render();
            Print(shownScreen);
        }

        // ---- for Program ----

        /// <summary>
        /// Takes commands from the input until quit or end of input.
        /// </summary>
        public void RunInteractive()
        {
            interactive = true;
            exited.Wait();
        }

        public void Quit()
        {
            if (HasExited)
            {
                return;
            }
            HasExited = true;
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            TaskScheduler.UnobservedTaskException -= OnUnobservedException;
            Loop.Stop();
            exited.Set();
        }

        // ---- for tests ----

        /// <summary>
        /// Runs a typed line (show, tap, set, select, drag, quit) and waits until the UI is idle,
        /// or waits on an alert or picker that the input has no line for yet. False when neither
        /// happened within IdleTimeout.
        /// </summary>
        public bool Run(string command)
        {
            Print("> " + command);
            Post(command);
            return WaitIdle();
        }

        public bool WaitIdle()
        {
            return Settle(QuietMilliseconds);
        }

        /// <summary>
        /// Polls the condition on the main thread until it holds; false on timeout.
        /// </summary>
        public bool WaitUntil(Func<bool> condition, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (!HasExited)
            {
                if (Invoke(condition))
                {
                    return true;
                }
                if (DateTime.UtcNow >= end)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return false;
        }

        /// <summary>
        /// Runs the function on the main thread and returns its result.
        /// </summary>
        public T Invoke<T>(Func<T> function)
        {
            if (Loop.IsMainThread)
            {
                return function();
            }
            T result = default(T);
            Loop.Send(_ => result = function(), null);
            return result;
        }

        public void Invoke(Action action)
        {
            Invoke(() => { action(); return true; });
        }

        /// <summary>
        /// The shown element with this x:Name or text (popups first, the top one first).
        /// </summary>
        public T Find<T>(string nameOrText) where T : Element
        {
            return Invoke(() => ScreenView.Find(nameOrText) as T);
        }

        public Page MainPage => Invoke(() => Application.Current?.MainPage);

        public Page TopPopup => Invoke(() => (Page)PopupNavigation.Instance.PopupStack.LastOrDefault());

        /// <summary>
        /// The screen as text: the main page, then each popup over it.
        /// </summary>
        public string Screen => Invoke(() => ScreenView.Render());

        public void Stop()
        {
            Quit();
        }
    }
}
