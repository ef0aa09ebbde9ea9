/*
 * Tests Installer against the source tree and a throwaway temp folder. LicenseText must match
 * src/License.txt byte for byte. Install must copy the running process's exe and launcher.json
 * into the target folder and report progress fractions between 0 and 1.
 */
using System.Runtime.CompilerServices;
using BrivoZa;
using Xunit;

namespace VelberoRP.Tests;

public class InstallerTests
{
    /// <summary>
    /// CallerFilePath fills here with this source file's path at compile time, so src is found from
    /// the repository layout rather than from the build output folder.
    /// </summary>
    static string SrcDir([CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here)!, "..", "src");

    [Fact]
    public void LicenseText_IsTheShippedAgreement()
    {
        Assert.Equal(File.ReadAllText(Path.Combine(SrcDir(), "License.txt")), Installer.LicenseText());
    }

    [Fact]
    public void Install_PutsRunningExeUnderLauncherNameWithItsConfig()
    {
        // A GUID-named parent keeps runs apart, and the finally block deletes that parent along
        // with the Velbero RP folder inside it.
        var dir = Path.Combine(Path.GetTempPath(), "velbero-" + Guid.NewGuid().ToString("N"), "Velbero RP");
        var steps = new List<(double, string)>();
        try
        {
            // реестра на Linux нет, и регистрация здесь падает: проверяется то, что Install делает до неё
            Record.Exception(() => Installer.Install(dir, false, false, new Steps(steps)));

            Assert.Equal(File.ReadAllBytes(Environment.ProcessPath!), File.ReadAllBytes(Path.Combine(dir, "VelberoRP.exe")));
            Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "launcher.json")), File.ReadAllText(Path.Combine(dir, "launcher.json")));
            // The 0.1 and 0.5 reports come before the registry step, so steps is non-empty even
            // when that step throws.
            Assert.NotEmpty(steps);
            Assert.All(steps, s => Assert.InRange(s.Item1, 0, 1));
        }
        finally { Directory.Delete(Path.GetDirectoryName(dir)!, true); }
    }

    // Progress<T> шлёт отчёты через пул потоков; здесь они нужны сразу
    sealed class Steps(List<(double, string)> list) : IProgress<(double, string)>
    {
        /// <summary>
        /// Adds on the calling thread, so every report is in the list by the time Install returns.
        /// </summary>
        public void Report((double, string) value) => list.Add(value);
    }
}
