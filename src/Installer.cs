using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace BrivoZa;

/// <summary>
/// The launcher's own setup: puts the running exe into the install folder, creates the shortcuts,
/// registers the app under «Параметры → Приложения» and takes all of that away again.
/// Per user: the folder, shortcuts and registration need no administrator rights.
/// </summary>
static class Installer
{
    // не «setup»: такое имя включает режим установки
    const string ExeName = "VelberoRP.exe";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VelberoRP";
    const string LinkName = "Velbero RP.lnk";

    static string DesktopLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), LinkName);
    static string StartLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), LinkName);

    public static string Version => typeof(Installer).Assembly.GetName().Version?.ToString(3) ?? "2.0.0";

    /// <summary>Proposed folder: %LocalAppData%\Programs\Velbero RP, writable without elevation.</summary>
    public static string DefaultDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Velbero RP");

    public static bool HasDesktop => File.Exists(DesktopLink);
    public static bool HasStart => File.Exists(StartLink);

    /// <summary>The agreement shown on the wizard's page 1, embedded from License.txt.</summary>
    public static string LicenseText()
    {
        using var s = typeof(Installer).Assembly.GetManifestResourceStream("License.txt")!;
        return new StreamReader(s).ReadToEnd();
    }

    /// <summary>The install folder that Install registered, or null when the launcher is not installed.</summary>
    public static string? ExistingDir()
    {
        using var k = Registry.CurrentUser.OpenSubKey(UninstallKey);
        return k?.GetValue("InstallLocation") as string;
    }

    /// <summary>
    /// Copies the running exe (and launcher.json beside it, if any) into dir, creates the asked-for
    /// shortcuts and registers the app. Runs on a worker thread; progress is null on the silent path.
    /// Returns the installed exe's path.
    /// </summary>
    public static string Install(string dir, bool desktop, bool start, IProgress<(double, string)>? progress)
    {
        progress?.Report((0.1, "Копирование файлов…"));
        Directory.CreateDirectory(dir);
        var exe = Path.Combine(dir, ExeName);
        var self = Environment.ProcessPath!;
        // запущен уже установленный exe — копировать нечего
        if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(self, exe, true);
            var json = Path.Combine(AppContext.BaseDirectory, "launcher.json");
            if (File.Exists(json)) File.Copy(json, Path.Combine(dir, "launcher.json"), true);
        }

        progress?.Report((0.5, "Создание ярлыков…"));
        if (desktop) Shortcut(DesktopLink, exe);
        if (start) Shortcut(StartLink, exe);

        progress?.Report((0.8, "Регистрация в «Параметры → Приложения»…"));
        using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            k.SetValue("DisplayName", "Velbero RP");
            k.SetValue("DisplayVersion", Version);
            k.SetValue("InstallLocation", dir);
            k.SetValue("UninstallString", $"\"{exe}\" --uninstall");
            k.SetValue("QuietUninstallString", $"\"{exe}\" --uninstall --silent");
        }

        progress?.Report((1.0, "Готово"));
        return exe;
    }

    static void Shortcut(string lnk, string exe)
    {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        var s = shell.CreateShortcut(lnk);
        s.TargetPath = exe;
        s.WorkingDirectory = Path.GetDirectoryName(exe);
        s.Save();
    }

    public static void Start(string exe) =>
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });

    /// <summary>
    /// Removes the shortcuts, the registration and the install folder. Unless silent, asks first
    /// and says when it is done.
    /// </summary>
    public static void Uninstall(bool silent)
    {
        if (!silent && MessageBox.Show("Удалить лаунчер Velbero RP с этого компьютера?", "Velbero RP",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        var dir = ExistingDir();
        File.Delete(DesktopLink);
        File.Delete(StartLink);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        if (!silent) MessageBox.Show("Лаунчер Velbero RP удалён.", "Velbero RP");
        // в папке лежит сам запущенный exe — её удаляет cmd, когда процесс завершится
        if (dir != null && Directory.Exists(dir))
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping -n 3 localhost > nul & rmdir /s /q \"{dir}\"")
                { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
    }
}
