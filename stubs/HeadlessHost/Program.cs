// Stand-in for the UWP head's start (002_WelviTixUWP/src/App.xaml.cs OnLaunched/OnFileActivated):
// `dotnet run --project stubs/HeadlessHost [-- <results file>]` starts WelviTix headless; the
// arguments stand for the file activation, and typed lines on the input stand for the mouse.

using System;

namespace HeadlessHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Host host = new Host();
            host.Start(args, Console.In, Console.Out);
            host.RunInteractive();
            return 0;
        }
    }
}
