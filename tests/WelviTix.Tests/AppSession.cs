using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HeadlessHost;
using WelviTix.Controls.PopupPages;
using WelviTix.Views;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelviTix.Tests
{
    /// <summary>
    /// The real App as the headless host joins it, with an input whose lines the test adds to
    /// answer alerts and pickers, and a folder of its own for the test's files.
    /// </summary>
    public sealed class AppSession : IDisposable
    {
        /// <summary>
        /// Where the program keeps its log and EULA acceptance: a folder of the test run's own.
        /// </summary>
        public static readonly string DataHome = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "welvitix-tests-" + Environment.ProcessId);

        [ModuleInitializer]
        internal static void SetDataHome()
        {
            Directory.CreateDirectory(DataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        }

        public Host Host { get; } = new Host();
        public StringWriter Output { get; } = new StringWriter();
        public string Folder { get; }
        private readonly AnswerReader answers = new AnswerReader();

        private AppSession(string[] args)
        {
            Folder = Directory.CreateTempSubdirectory("welvitix-").FullName;
            Host.IdleTimeout = TimeSpan.FromSeconds(20);
            Host.Start(args, answers, TextWriter.Synchronized(Output));
        }

        /// <summary>
        /// Starts the program and waits for its main window.
        /// </summary>
        public static AppSession Start(params string[] args)
        {
            var session = new AppSession(args);
            Assert.True(session.Host.WaitUntil(() => session.Host.MainPage is MainWindowView, TimeSpan.FromSeconds(20)), session.Output.ToString());
            session.Host.WaitIdle();
            return session;
        }

        /// <summary>
        /// Starts the program and accepts the EULA when it is shown, as a person must first.
        /// </summary>
        public static AppSession StartAccepted(params string[] args)
        {
            AppSession session = Start(args);
            if (session.Host.TopPopup is EulaPopup)
            {
                session.Run("tap Accept");
            }
            return session;
        }

        /// <summary>
        /// The next lines the host reads when it asks (alert buttons, picked paths; "" cancels).
        /// </summary>
        public void Answer(params string[] lines)
        {
            foreach (string line in lines)
                answers.Lines.Add(line);
        }

        public void Run(string command)
        {
            Assert.True(Host.Run(command), "not idle after: " + command + "\n" + Output);
        }

        public void WaitUntil(Func<bool> condition, int seconds = 20)
        {
            Assert.True(Host.WaitUntil(condition, TimeSpan.FromSeconds(seconds)), Output.ToString());
            Host.WaitIdle();
        }

        public T Find<T>(string nameOrText) where T : Xamarin.Forms.Element
        {
            T element = Host.Find<T>(nameOrText);
            Assert.True(element != null, nameOrText + " not shown:\n" + Host.Screen);
            return element;
        }

        /// <summary>
        /// The page shown inside the main window.
        /// </summary>
        public object CurrentPageView => Host.Invoke(() => ((MainWindowView)Host.MainPage).BindingContext is ViewModels.MainWindowViewModel_t vm ? vm.CurrentPageView : null);

        public string Path(string name) => System.IO.Path.Combine(Folder, name);

        public void Dispose()
        {
            Host.Stop();
            Assert.Empty(Host.Errors);
        }

        private sealed class AnswerReader : TextReader
        {
            public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();

            public override string ReadLine()
            {
                return Lines.Take();
            }
        }
    }
}
