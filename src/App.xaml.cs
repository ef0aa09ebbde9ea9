/*
 * Routes startup by command-line flags and executable name: uninstall first, then a silent setup
 * that installs and optionally relaunches without any window, then an interactive setup window,
 * otherwise the main window. The two windowless paths switch to explicit shutdown and end the
 * process themselves.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace BrivoZa;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        string[] args = e.Args;

        // Returns the argument right after the first occurrence of the flag, or null when the flag
        // is absent or is the last argument.
        string? Arg(string name)
        {
            int i = Array.IndexOf(args, name);
            if (i < 0 || i + 1 >= args.Length) return null;
            return args[i + 1];
        }

        string exeName = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "").ToLowerInvariant();

        if (args.Contains("--uninstall"))
        {
            // With explicit shutdown the process ends only at the Shutdown call below.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Installer.Uninstall(args.Contains("--silent"));
            Shutdown();
            return;
        }

        bool setup = args.Contains("--setup") || exeName.Contains("setup");
        if (setup && args.Contains("--silent"))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Directory falls back from --dir to ExistingDir, then to DefaultDir.
            string dir = Arg("--dir") ?? Installer.ExistingDir() ?? Installer.DefaultDir;
            try
            {
                // give the previous launcher instance time to exit
                Thread.Sleep(1200);
                // The start-menu option is forced on whenever ExistingDir returns null. A failure
                // is reported in a message box, and the process still shuts down.
                string exe = Installer.Install(dir, Installer.HasDesktop, Installer.HasStart || Installer.ExistingDir() == null, null);
                if (!args.Contains("--no-run"))
                    Installer.Start(exe);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось обновить лаунчер: " + ex.Message, "Velbero RP");
            }
            Shutdown();
            return;
        }

        if (setup)
        {
            new SetupWindow().Show();
            return;
        }

        new MainWindow().Show();
    }
}
