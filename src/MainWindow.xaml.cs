/*
 * Runs the launcher window for one game server. The constructor loads the local config and
 * settings, reads the stored client and game folders from the current user's registry, and paints
 * the play button. Network work waits for Loaded, where the status poll starts and news,
 * background, remote config and status load in parallel. The need field, recomputed by
 * UpdateState, decides what Play does. A missing client is downloaded and installed, a missing
 * game is asked for, and otherwise pool overrides are written, the client is started through its
 * URL protocol and the overrides are guarded for a configured time. The busy flag marks a running
 * install, and downloaded executables run only after a WinVerifyTrust signature check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace BrivoZa;

public partial class MainWindow : Window
{
    /// <summary>
    /// Registry key under the current user holding the rage_path and game_v_path values. The
    /// constructor reads them, and FindRage, SaveGta and InstallRage write them back.
    /// </summary>
    const string RageKey = @"Software\RAGE-MP";
    /// <summary>
    /// Shared client for the small status, news and config requests. The three-second timeout drops
    /// an unreachable server into the catch branches quickly, and pooled connections are recycled
    /// every five minutes.
    /// </summary>
    static readonly HttpClient Http = new(new SocketsHttpHandler { UseProxy = false, PooledConnectionLifetime = TimeSpan.FromMinutes(5) }) { Timeout = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Folder under local app data for the log and settings.json. It is created on demand before
    /// each write.
    /// </summary>
    static readonly string LogDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelberoRP");

    readonly Config cfg;
    /// <summary>
    /// Holds up to the last four status round-trip times in milliseconds. RefreshStatus shows their
    /// minimum.
    /// </summary>
    readonly Queue<long> pings = new();
    /// <summary>
    /// Status poll timer. It is started in the Loaded handler, so ticks only arrive once the window
    /// is shown.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer poll = new() { Interval = TimeSpan.FromSeconds(10) };
    Settings settings;
    static readonly string SettingsFile = Path.Combine(LogDir, "settings.json");
    /// <summary>
    /// Client and game folders. Both start from the registry and may be null, and FindRage and
    /// FindGta replace them when the stored folder no longer holds the executable.
    /// </summary>
    string? ragePath, gtaPath;
    /// <summary>
    /// With --fresh on the command line, FindRage and FindGta clear both paths and report nothing
    /// found, so the window shows its first-run state.
    /// </summary>
    static readonly bool Fresh = Environment.GetCommandLineArgs().Contains("--fresh");
    /// <summary>
    /// Tells Play what it must do next. Every UpdateState call recomputes it.
    /// </summary>
    Need need = Need.None;
    /// <summary>
    /// Set by FindGta when a candidate folder holds only GTA5_Enhanced.exe. It switches the
    /// missing-game texts.
    /// </summary>
    bool enhancedOnly;

    const string RageDefault = @"C:\RAGEMP";
    const string PlayGlyph = "M0,0 L13,8 L0,16 Z";
    const string DownloadGlyph = "M5,0 H9 V8 H13 L7,15 L1,8 H5 Z M0,17 H14 V19 H0 Z";
    /// <summary>
    /// True while InstallRage runs or the --progress preview is shown. UpdateState then leaves the
    /// button alone, and Play and CloseWindow return early.
    /// </summary>
    bool busy;

    enum Need { None, Rage, Gta }

    /// <summary>
    /// Order matters: InitializeComponent first so the named controls exist, then config, settings,
    /// links, registry paths and UpdateState. Requests wait for Loaded.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        ArtHost.Child = Art.Build();
        cfg = LoadConfig();
        ServerName.Text = cfg.ServerName;
        Version.Text = "Лаунчер v" + Installer.Version;
        settings = LoadSettings();
        MinimizeAfter.IsChecked = settings.MinimizeAfter;
        ShowLinks(cfg.Links);

        // The null-conditional reads leave both paths null when the key does not exist yet.
        using (var rk = Registry.CurrentUser.OpenSubKey(RageKey))
        {
            ragePath = rk?.GetValue("rage_path") as string;
            gtaPath = rk?.GetValue("game_v_path") as string;
        }
        UpdateState();

        // Each tick awaits a new status request. RefreshStatus catches its own errors, so nothing
        // escapes the async lambda.
        poll.Tick += async (_, _) => await RefreshStatus();
        Loaded += async (_, _) =>
        {
            poll.Start();
            // The four loaders run concurrently and each catches its own failures, so one slow or
            // failed request does not stop the others.
            await Task.WhenAll(RefreshStatus(), LoadNews(), LoadBackground(), LoadRemoteConfig());

            // отладка: --snapshot <png> сохраняет прорисовку окна в файл
            var args = Environment.GetCommandLineArgs();
            var ti = Array.IndexOf(args, "--snapshot");
            var tabI = Array.IndexOf(args, "--tab");
            // tabI > 0 excludes both -1 (flag absent) and index 0 (the executable). A value must
            // follow the flag.
            if (tabI > 0 && tabI + 1 < args.Length)
            {
                if (args[tabI + 1] == "settings") ToggleSettings(null!, null!);
                else foreach (var t in FindTabs()) if ((string)t.Tag == args[tabI + 1]) t.IsChecked = true;
            }
            var pi = Array.IndexOf(args, "--progress");
            // Example: --progress 0.5 fills the button to 0.45 of its width, shows ЗАГРУЗКА 50%
            // and the status "90 из 181 МБ", the same split InstallRage uses.
            if (pi > 0 && pi + 1 < args.Length && double.TryParse(args[pi + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var pv))
            {
                busy = true;
                PlayIcon.Visibility = Visibility.Collapsed;
                PlayButton.Background = (Brush)new BrushConverter().ConvertFrom("#2A2246")!;
                SetProgress(0.9 * pv);
                PlayLabel.Text = $"ЗАГРУЗКА {pv * 100:0}%";
                Status.Text = $"{(int)(181 * pv)} из 181 МБ";
            }
            // The 1.5 s wait lets the data loaded above lay out and render before the window is
            // captured and closed.
            if (ti > 0 && ti + 1 < args.Length) { await Task.Delay(1500); Snapshot(args[ti + 1]); Close(); }
        };
    }

    /// <summary>
    /// A missing file, unreadable JSON or a null result all give a default Config, so construction
    /// continues either way.
    /// </summary>
    static Config LoadConfig()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "launcher.json");
        try
        {
            return JsonSerializer.Deserialize<Config>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
        }
        catch { return new Config(); }
    }

    /// <summary>
    /// Appends one timestamped line. Any I/O failure is swallowed so logging cannot break a UI
    /// action.
    /// </summary>
    void Log(string text)
    {
        try
        {
            Directory.CreateDirectory(LogDir);
            File.AppendAllText(Path.Combine(LogDir, "launcher.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}\r\n");
        }
        catch { }
    }

    /// <summary>
    /// Empty text clears the status line without writing a log entry. A null color falls back to
    /// the Text3 resource.
    /// </summary>
    void Say(string text, Brush? color = null)
    {
        Status.Text = text;
        Status.Foreground = color ?? (Brush)FindResource("Text3");
        if (!string.IsNullOrEmpty(text)) Log(text);
    }

    /// <summary>
    /// Refreshes detection and returns true only when neither the client nor the game is missing.
    /// </summary>
    bool CheckFiles()
    {
        UpdateState();
        return need == Need.None;
    }

    /// <summary>
    /// Both detections run before painting and may rewrite ragePath, gtaPath and the registry, so
    /// the labels and tooltips show the paths just found.
    /// </summary>
    void UpdateState()
    {
        var rage = FindRage();
        var gta = FindGta();

        GtaDot.Fill = (Brush)FindResource(gta ? "Ok" : "Danger");
        GtaText.ToolTip = gtaPath;
        GtaText.Text = gta ? gtaPath
            : enhancedOnly ? "найдена только GTA V Enhanced — для RAGE:MP нужна версия Legacy"
            : "не найдена — купите игру или укажите папку";

        RageDot.Fill = (Brush)FindResource(rage ? "Ok" : "Danger");
        RageText.ToolTip = ragePath;
        RageText.Text = rage ? ragePath : "не установлен — лаунчер поставит его сам";

        // A missing client takes priority: with neither found, need is Rage and the button
        // installs first. Only a found client with no game asks for the game folder.
        need = !rage ? Need.Rage : !gta ? Need.Gta : Need.None;
        // During an install the label, icon and fill belong to InstallRage, so only the status
        // rows above are refreshed.
        if (busy) return;
        PlayLabel.Text = need == Need.Rage ? "УСТАНОВИТЬ" : need == Need.Gta ? "УКАЗАТЬ GTA V" : "ИГРАТЬ";
        PlayIcon.Data = Geometry.Parse(need == Need.Rage ? DownloadGlyph : PlayGlyph);
        PlayIcon.Visibility = need == Need.Gta ? Visibility.Collapsed : Visibility.Visible;
        Stores.Visibility = gta ? Visibility.Collapsed : Visibility.Visible;
        StoresTitle.Text = enhancedOnly ? "НУЖНА GTA V LEGACY" : "GTA V НЕ НАЙДЕНА";
    }

    /// <summary>
    /// Tries the stored path first, then the fixed default folder. A hit in the default folder is
    /// written to rage_path, and registry write errors are ignored.
    /// </summary>
    bool FindRage()
    {
        if (Fresh) { ragePath = null; return false; }
        if (ragePath != null && File.Exists(Path.Combine(ragePath, "ragemp_v.exe"))) return true;
        if (File.Exists(Path.Combine(RageDefault, "ragemp_v.exe")))
        {
            ragePath = RageDefault;
            try { using var rk = Registry.CurrentUser.CreateSubKey(RageKey); rk.SetValue("rage_path", ragePath); } catch { }
            return true;
        }
        return false;
    }

    /// <summary>
    /// A null or empty folder counts as not found, so Path.Combine never receives null.
    /// </summary>
    static bool IsGta(string? dir) => !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, "GTA5.exe"));

    /// <summary>
    /// Collects candidate folders from a store client's registry path and library file, another
    /// store's install manifests and install keys under HKLM. It then saves the first folder
    /// holding GTA5.exe.
    /// </summary>
    bool FindGta()
    {
        // Reset on every call so a flag from an earlier search does not outlive a later success.
        enhancedOnly = false;
        if (Fresh) { gtaPath = null; return false; }
        if (IsGta(gtaPath)) return true;

        var dirs = new List<string>();
        try
        {
            using var steamKey = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            var steam = steamKey?.GetValue("SteamPath") as string;
            if (steam != null)
            {
                // The registry path uses forward slashes; converting them lets it match entries
                // from the library file in Distinct.
                var libs = new List<string> { steam.Replace('/', '\\') };
                var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
                // Every "path" value in the library file adds a library. The file doubles its
                // backslashes, so a value written as D:\\Games becomes D:\Games.
                if (File.Exists(vdf))
                    foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                        libs.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
                // Each library yields three candidate folder names. Ones that do not exist simply
                // fail IsGta later.
                foreach (var lib in libs.Distinct())
                    foreach (var name in new[] { "Grand Theft Auto V", "Grand Theft Auto V Legacy", "Grand Theft Auto V Enhanced" })
                        dirs.Add(Path.Combine(lib, "steamapps", "common", name));
            }
        }
        catch { }
        // A manifest that fails to parse ends this loop through the catch. The registry keys below
        // are still tried.
        try
        {
            const string epic = @"C:\ProgramData\Epic\EpicGamesLauncher\Data\Manifests";
            if (Directory.Exists(epic))
                foreach (var f in Directory.GetFiles(epic, "*.item"))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(f));
                    if (doc.RootElement.TryGetProperty("DisplayName", out var n)
                        && (n.GetString() ?? "").Contains("Grand Theft Auto V")
                        && doc.RootElement.TryGetProperty("InstallLocation", out var d))
                        dirs.Add(d.GetString()!);
                }
        }
        catch { }
        // на 64-битной Windows значения из Rockstar Games\* лежат в WOW6432Node
        foreach (var rk in new[] { @"SOFTWARE\WOW6432Node\Rockstar Games\Grand Theft Auto V", @"SOFTWARE\WOW6432Node\Rockstar Games\GTAV", @"SOFTWARE\WOW6432Node\Rockstar Games\Grand Theft Auto V Enhanced" })
            try { using var k = Registry.LocalMachine.OpenSubKey(rk); if (k?.GetValue("InstallFolder") is string d) dirs.Add(d); }
            catch { }

        // Candidates are checked in collection order: library folders, then manifests, then
        // registry. The first with GTA5.exe wins and is saved, while Enhanced-only folders set the
        // flag and the search goes on.
        foreach (var d in dirs.Where(x => !string.IsNullOrEmpty(x)))
        {
            if (IsGta(d)) { SaveGta(d); return true; }
            if (File.Exists(Path.Combine(d, "GTA5_Enhanced.exe"))) enhancedOnly = true;
        }
        return false;
    }

    /// <summary>
    /// The field is set before the registry write, so this session uses the folder even if the
    /// write fails.
    /// </summary>
    void SaveGta(string dir)
    {
        gtaPath = dir;
        try
        {
            using var rk = Registry.CurrentUser.CreateSubKey(RageKey);
            rk.SetValue("game_v_path", dir);
        }
        catch { }
        Log("GTA V: " + dir);
    }

    /// <summary>
    /// The chosen folder is accepted only if it holds GTA5.exe. UpdateState then rechecks
    /// everything and relabels the button in every case, including a rejected folder.
    /// </summary>
    void PickGta(object s, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Папка GTA V (там, где GTA5.exe)" };
        if (dlg.ShowDialog(this) != true) return;
        if (IsGta(dlg.FolderName))
        {
            SaveGta(dlg.FolderName);
            Say("GTA V найдена.", (Brush)FindResource("Ok"));
        }
        else
        {
            Say(File.Exists(Path.Combine(dlg.FolderName, "GTA5_Enhanced.exe"))
                ? "Это GTA V Enhanced. Для RAGE:MP нужна GTA V Legacy (GTA5.exe)."
                : "В этой папке нет GTA5.exe.", (Brush)FindResource("Warn"));
        }
        UpdateState();
    }

    void OpenStore(object s, RoutedEventArgs e)
    {
        if (((FrameworkElement)s).Tag is string url && url.StartsWith("https://"))
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    // заливка кнопки по ширине = часть прогресса
    void SetProgress(double part) => PlayButton.Tag = Math.Max(0, PlayButton.ActualWidth * Math.Min(1, part));

    /// <summary>
    /// Downloads the installer to a temp folder, using 0–90% of the fill for the download, and
    /// checks its signature. It then runs it elevated into the default folder, waits for the client
    /// executable and checks that signature as well.
    /// </summary>
    async Task InstallRage()
    {
        busy = true;
        PlayButton.Cursor = Cursors.Arrow;
        PlayIcon.Visibility = Visibility.Collapsed;
        PlayLabel.Text = "ЗАГРУЗКА 0%";
        PlayButton.Background = (Brush)new BrushConverter().ConvertFrom("#2A2246")!;
        SetProgress(0);
        Say("");
        var dir = Path.Combine(Path.GetTempPath(), "VelberoRP");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "RAGEMultiplayer_Setup.exe");
        try
        {
            // Only an absolute https link is used. Anything else fails before any request is made.
            if (!Uri.TryCreate(cfg.RageSetup, UriKind.Absolute, out var u) || u.Scheme != "https") throw new Exception("неверная ссылка на установщик");
            // A separate client with a 60-minute timeout; the shared client's three seconds would
            // cancel a large download.
            using var http = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = TimeSpan.FromMinutes(60) };
            // ResponseHeadersRead lets the body stream through the loop below instead of being
            // buffered whole.
            using (var resp = await http.GetAsync(u, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                // Without Content-Length, total stays 0. The fill and percentage then stay at zero
                // and only the megabytes received are shown.
                var total = resp.Content.Headers.ContentLength ?? 0;
                var got = 0L;
                var last = DateTime.MinValue;
                await using var src = await resp.Content.ReadAsStreamAsync();
                await using var dst = File.Create(file);
                var buf = new byte[1 << 16];
                int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    got += n;
                    // The UI updates at most every 200 ms. last starts at MinValue so the first
                    // chunk updates at once.
                    if ((DateTime.Now - last).TotalMilliseconds > 200)
                    {
                        last = DateTime.Now;
                        if (total > 0)
                        {
                            // Example: 45 MB of 90 MB fills 0.45 of the button and shows 50%. The
                            // long division in the label rounds down.
                            SetProgress(0.9 * got / total);
                            PlayLabel.Text = $"ЗАГРУЗКА {100 * got / total}%";
                        }
                        // got >> 20 gives whole megabytes, e.g. 47185920 >> 20 = 45.
                        Status.Text = total > 0 ? $"{got >> 20} из {total >> 20} МБ" : $"{got >> 20} МБ";
                        Status.Foreground = (Brush)FindResource("Text3");
                    }
                }
                // Anything under 20 MB (20L << 20 bytes) counts as a broken download.
                if (got < 20L << 20) throw new Exception("файл установщика повреждён");
            }
            // подпись проверяется до запуска с правами администратора
            if (Signer(file) == null) throw new Exception("установщик RAGE:MP без подписи разработчика — запуск отменён");
            SetProgress(0.9);
            PlayLabel.Text = "УСТАНОВКА…";
            Say("Разрешите установку, если Windows спросит");
            // runas asks for elevation, and a refusal throws Win32Exception, which the first catch
            // reports as cancelled. /S and /D= pass silent mode and the default folder as the
            // target.
            var p = Process.Start(new ProcessStartInfo(file, "/S /D=" + RageDefault) { UseShellExecute = true, Verb = "runas" })!;
            // WaitForExit blocks, so it runs on a worker thread to keep the window responsive.
            await Task.Run(() => p.WaitForExit());
            var exe = Path.Combine(RageDefault, "ragemp_v.exe");
            // Polls up to 20 × 500 ms = 10 s for the executable after the installer exits.
            for (var i = 0; i < 20 && !File.Exists(exe); i++) await Task.Delay(500);
            if (!File.Exists(exe)) throw new Exception(@"установщик не создал C:\RAGEMP");
            var signer = Signer(exe);
            Log("ragemp_v.exe signer: " + signer);
            if (signer == null) throw new Exception("ragemp_v.exe без подписи разработчика — установка не принята");
            ragePath = RageDefault;
            // Writes gtaPath too when it is known, so both values are stored together.
            using (var rk = Registry.CurrentUser.CreateSubKey(RageKey))
            {
                rk.SetValue("rage_path", ragePath);
                if (gtaPath != null) rk.SetValue("game_v_path", gtaPath);
            }
            SetProgress(1);
            Say("");
        }
        catch (System.ComponentModel.Win32Exception) { Say("Установка отменена", (Brush)FindResource("Warn")); }
        catch (Exception ex) { Log("install failed: " + ex); Say(ex is HttpRequestException or TaskCanceledException ? "Нет связи с сервером загрузки, попробуйте ещё раз" : "Не удалось установить: " + ex.Message, (Brush)FindResource("Danger")); }
        finally
        {
            // Runs on success and failure alike: it restores the button look, deletes the
            // temporary installer and recomputes need so the label reflects the result.
            busy = false;
            PlayButton.Cursor = Cursors.Hand;
            PlayButton.ClearValue(Button.BackgroundProperty);
            // Zero width clears the progress fill set through SetProgress.
            PlayButton.Tag = 0d;
            try { File.Delete(file); } catch { }
            UpdateState();
        }
    }

    /// <summary>The subject of the file's Authenticode signer, or null when the file is unsigned or its signature does not verify.</summary>
    static string? Signer(string file)
    {
        // CreateFromSignedFile throws on a file without a signature, and the catch turns that into
        // null as well.
        try { return Trusted(file) ? System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(file).Subject : null; }
        catch { return null; }
    }

    // WinVerifyTrust: подпись цела и сертификат ведёт к доверенному корню
    static bool Trusted(string file)
    {
        // The file info goes into unmanaged memory because TrustData refers to it by pointer.
        // DestroyStructure frees the marshalled path string before the block itself is freed.
        var info = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
        Marshal.StructureToPtr(new TrustFile { Size = Marshal.SizeOf<TrustFile>(), Path = file }, info, false);
        try
        {
            // без окон (WTD_UI_NONE), проверяется файл (WTD_CHOICE_FILE), действие WINTRUST_ACTION_GENERIC_VERIFY_V2
            var data = new TrustData { Size = Marshal.SizeOf<TrustData>(), UiChoice = 2, UnionChoice = 1, File = info };
            // A zero result means the signature verified. Any other code counts as not verified.
            return WinVerifyTrust(IntPtr.Zero, new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), ref data) == 0;
        }
        finally { Marshal.DestroyStructure<TrustFile>(info); Marshal.FreeHGlobal(info); }
    }

    [DllImport("wintrust.dll")]
    static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref TrustData data);

    /// <summary>
    /// The field order and the Unicode path must match the native file-info layout, and Size
    /// carries the struct size for the API.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct TrustFile { public int Size; public string Path; public IntPtr Handle, KnownSubject; }

    /// <summary>
    /// The sequential fields mirror the native trust-data layout. Only Size, UiChoice, UnionChoice
    /// and File are set; the rest stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct TrustData
    {
        public int Size;
        public IntPtr Policy, Sip;
        public int UiChoice, Revocation, UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr State, Url;
        public int ProvFlags, UiContext;
        public IntPtr SignatureSettings;
    }

    /// <summary>
    /// Fetches the server's launcher config once at load. It can replace the installer link,
    /// rebuild the link buttons and offer an update, and any failure leaves the local config in
    /// effect.
    /// </summary>
    async Task LoadRemoteConfig()
    {
        try
        {
            using var doc = JsonDocument.Parse(await Http.GetStringAsync($"http://{cfg.Server}:{cfg.StatusPort}/launcher/config"));
            // ссылка с сервера меняет только путь: хост остаётся тот, что в launcher.json
            if (doc.RootElement.TryGetProperty("rageSetup", out var r) && r.GetString() is { } url && url.StartsWith("https://")
                && Uri.TryCreate(url, UriKind.Absolute, out var ru) && Uri.TryCreate(cfg.RageSetup, UriKind.Absolute, out var own) && ru.Host == own.Host)
                cfg.RageSetup = url;
            // Null link values become empty strings, which ShowLinks skips. This runs before
            // OfferUpdate, so clearing the links cannot remove the update button.
            if (doc.RootElement.TryGetProperty("links", out var lk) && lk.ValueKind == JsonValueKind.Object)
                ShowLinks(lk.EnumerateObject().ToDictionary(x => x.Name, x => x.Value.GetString() ?? ""));

            if (doc.RootElement.TryGetProperty("update", out var upd) && upd.ValueKind == JsonValueKind.Object
                && upd.TryGetProperty("version", out var verEl) && System.Version.TryParse(verEl.GetString(), out var newVer)
                && upd.TryGetProperty("url", out var setupEl) && setupEl.GetString() is { } setup && setup.StartsWith("https://"))
            {
                var cur = typeof(MainWindow).Assembly.GetName().Version ?? new System.Version(0, 0);
                if (newVer > cur && Installer.ExistingDir() != null) OfferUpdate(newVer.ToString(3), setup);
            }
        }
        catch { }
    }

    /// <summary>
    /// Inserts an update button at the front of the link row. A click downloads the setup to temp,
    /// accepts it only when its signer subject equals the running launcher's, starts it with the
    /// current install folder and shuts the app down.
    /// </summary>
    void OfferUpdate(string version, string url)
    {
        var btn = new Button { Content = "Обновить до v" + version, Style = (Style)FindResource("Pill"), Foreground = (Brush)FindResource("Ok") };
        btn.Click += async (_, _) =>
        {
            btn.IsEnabled = false;
            try
            {
                var tmp = Path.Combine(Path.GetTempPath(), "VelberoRP-Setup.exe");
                using var http = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = TimeSpan.FromMinutes(10) };
                using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();
                    var total = resp.Content.Headers.ContentLength ?? 0;
                    long got = 0;
                    using var src = await resp.Content.ReadAsStreamAsync();
                    using var dst = File.Create(tmp);
                    var buf = new byte[1 << 16];
                    int n;
                    while ((n = await src.ReadAsync(buf)) > 0)
                    {
                        await dst.WriteAsync(buf.AsMemory(0, n));
                        got += n;
                        // The label updates on every chunk, with no time throttle as in
                        // InstallRage.
                        btn.Content = total > 0 ? $"Загрузка {got * 100 / total}%" : $"Загрузка {got >> 20} МБ";
                    }
                }
                Log("update " + version + " downloaded");
                // запускается только обновление, подписанное тем же, кто подписал этот лаунчер
                if (Signer(tmp) is not { } signer || signer != Signer(Environment.ProcessPath!)) throw new Exception("файл не подписан разработчиком лаунчера");
                // TrimEnd removes the trailing separator so it does not sit right before the
                // closing quote, where a backslash would escape it in command-line parsing.
                Process.Start(new ProcessStartInfo(tmp, "--setup --silent --dir \"" + AppContext.BaseDirectory.TrimEnd('\\') + "\"") { UseShellExecute = false });
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Say("Не удалось скачать обновление: " + ex.Message, (Brush)FindResource("Danger"));
                btn.IsEnabled = true;
                btn.Content = "Обновить до v" + version;
            }
        };
        Links.Children.Insert(0, btn);
    }

    /// <summary>
    /// Null or empty input keeps the current buttons. Otherwise all buttons are cleared and
    /// rebuilt, and entries that are not absolute http or https URLs are skipped.
    /// </summary>
    void ShowLinks(Dictionary<string, string> links)
    {
        if (links == null || links.Count == 0) return;
        Links.Children.Clear();
        foreach (var (label, url) in links)
        {
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var u)
                || (u.Scheme != "https" && u.Scheme != "http")) continue;
            var b = new Button { Content = label, Style = (Style)FindResource("Pill") };
            // The lambda captures the parsed Uri, so the click opens its normalised AbsoluteUri.
            b.Click += (_, _) => Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
            Links.Children.Add(b);
        }
    }

    /// <summary>
    /// Times the status request's round trip. Any failure, including a missing online or max field,
    /// switches the panel to the unavailable state.
    /// </summary>
    async Task RefreshStatus()
    {
        try
        {
            var sw = Stopwatch.StartNew();
            var json = await Http.GetStringAsync($"http://{cfg.Server}:{cfg.StatusPort}/status");
            sw.Stop();
            using var doc = JsonDocument.Parse(json);
            var online = doc.RootElement.GetProperty("online").GetInt32();
            // max is at least 1, so the fill ratio below never divides by zero.
            var max = Math.Max(1, doc.RootElement.GetProperty("max").GetInt32());
            Online.Text = $"{online} / {max}";
            // пульс: сервер бывает первые секунды занят и ответ долетает с задержкой —
            // показывается самое быстрое из четырёх измерений
            pings.Enqueue(sw.ElapsedMilliseconds);
            while (pings.Count > 4) pings.Dequeue();
            Ping.Text = pings.Min() + " мс";
            // The queue never shrinks below one, so this fires only after the first success and
            // fetches a second sample 400 ms later. Dispatcher.Invoke returns the call to the UI
            // thread from the pool continuation.
            if (pings.Count == 1) _ = Task.Delay(400).ContinueWith(_ => Dispatcher.Invoke(async () => await RefreshStatus()));
            // The fill is online/max of the track width, at least 6 px while anyone is online. For
            // example, 30/120 on a 200 px track gives 50 px, and 1/1000 gives 6 px rather than
            // 0.2.
            OnlineFill.Width = Math.Max(online > 0 ? 6 : 0, OnlineTrack.ActualWidth * Math.Min(1, (double)online / max));
            Dot.Fill = (Brush)FindResource("Ok");
            ServerState.Text = "РАБОТАЕТ";
            ServerState.Foreground = (Brush)FindResource("Ok");
        }
        catch
        {
            Online.Text = "—";
            Ping.Text = "";
            OnlineFill.Width = 0;
            Dot.Fill = (Brush)FindResource("Danger");
            ServerState.Text = "НЕДОСТУПЕН";
            ServerState.Foreground = (Brush)FindResource("Danger");
        }
    }

    /// <summary>
    /// On failure a single placeholder item appears in the full list and the hero block, and the
    /// short cards stay empty because they skip the first item.
    /// </summary>
    async Task LoadNews()
    {
        List<NewsItem> items;
        try
        {
            var json = await Http.GetStringAsync($"http://{cfg.Server}:{cfg.StatusPort}/news");
            items = JsonSerializer.Deserialize<List<NewsItem>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
        }
        catch
        {
            items = [new NewsItem { Date = "", Title = "Новости недоступны", Text = "Сервер сейчас не отвечает. Новости появятся, когда он заработает." }];
        }
        // Dates are rewritten in place before binding, so both lists show the formatted text.
        foreach (var n in items) n.Date = PrettyDate(n.Date);
        NewsFull.ItemsSource = items;
        // карточки на главной — кроме первой, её показывает герой-блок
        NewsShort.ItemsSource = items.Skip(1).Take(3).ToList();
        // The hero block keeps its XAML text when there is no first item or its title is blank.
        var hero = items.FirstOrDefault();
        if (hero != null && !string.IsNullOrWhiteSpace(hero.Title))
        {
            HeroTitle.Text = hero.Title;
            HeroText.Text = hero.Text;
            HeroDate.Text = hero.Date;
        }
    }

    /// <summary>
    /// Parses with the current culture and formats with the ru-RU month name. Text that does not
    /// parse is returned unchanged.
    /// </summary>
    static string PrettyDate(string d) =>
        DateTime.TryParse(d, out var t) ? t.ToString("d MMMM yyyy", new System.Globalization.CultureInfo("ru-RU")) : d;

    // фон с сервера: если фотографии нет — остаётся тёмный градиент из XAML
    async Task LoadBackground()
    {
        try
        {
            // A separate client with a six-second timeout instead of the shared client's three
            // seconds.
            using var http = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(6) };
            var bytes = await http.GetByteArrayAsync($"http://{cfg.Server}:{cfg.StatusPort}/launcher/bg.jpg");
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad decodes during EndInit so the memory stream is not needed afterwards. Freeze
            // makes the bitmap read-only.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = new MemoryStream(bytes);
            img.EndInit();
            img.Freeze();
            Bg.ImageSource = img;
            BgPhoto.Visibility = Visibility.Visible;
        }
        catch { /* фона нет или недоступен — градиент на месте */ }
    }

    /// <summary>
    /// A missing or broken settings.json yields default settings.
    /// </summary>
    static Settings LoadSettings()
    {
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsFile)) ?? new(); }
        catch { return new(); }
    }

    /// <summary>
    /// Saves the whole settings object on every toggle. Write errors are ignored, and the in-memory
    /// value still changes.
    /// </summary>
    void SettingChanged(object s, RoutedEventArgs e)
    {
        settings.MinimizeAfter = MinimizeAfter.IsChecked == true;
        try
        {
            Directory.CreateDirectory(LogDir);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings));
        }
        catch { }
    }

    void TabChanged(object s, RoutedEventArgs e)
    {
        if (HomePanel == null) return; // XAML ещё грузится — Checked срабатывает до окончания инициализации
        var tag = (string)((RadioButton)s).Tag;
        if (((RadioButton)s).IsChecked != true) return; // пересчитается для той вкладки, что включилась
        // любая вкладка закрывает настройки
        SettingsPanel.Visibility = Visibility.Collapsed;
        // Clearing the Tag undoes the "on" mark that ToggleSettings sets.
        GearButton.Tag = null;
        HomePanel.Visibility = tag == "home" ? Visibility.Visible : Visibility.Collapsed;
        NewsPanel.Visibility = tag == "news" ? Visibility.Visible : Visibility.Collapsed;
    }

    // шестерёнка — самостоятельный экран (настройки + диагностика); вторым нажатием — назад на главную
    void ToggleSettings(object s, RoutedEventArgs e)
    {
        // A second press checks the home tab and calls TabChanged directly, which hides settings
        // even when the home tab raised no Checked event.
        if (SettingsPanel.Visibility == Visibility.Visible)
        {
            HomeTab.IsChecked = true;
            TabChanged(HomeTab, null!);
            return;
        }
        // Refreshes detection so the diagnostics show the current paths.
        UpdateState();
        // Unchecking both tabs lets a later click on either one raise Checked again.
        HomeTab.IsChecked = false;
        NewsTab.IsChecked = false;
        HomePanel.Visibility = Visibility.Collapsed;
        NewsPanel.Visibility = Visibility.Collapsed;
        SettingsPanel.Visibility = Visibility.Visible;
        GearButton.Tag = "on";
    }

    void ShowNews(object s, RoutedEventArgs e) => NewsTab.IsChecked = true;

    /// <summary>
    /// The tabs are the RadioButton siblings of the news tab in its parent panel.
    /// </summary>
    IEnumerable<RadioButton> FindTabs() => ((Panel)NewsTab.Parent).Children.OfType<RadioButton>();

    /// <summary>
    /// Falls back to the log folder when no log file exists. OpenFolder ignores a missing folder.
    /// </summary>
    void OpenLog(object s, RoutedEventArgs e)
    {
        var path = Path.Combine(LogDir, "launcher.log");
        if (File.Exists(path)) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        else OpenFolder(LogDir);
    }

    /// <summary>
    /// Async void because it is a click handler. Launch errors are caught inside and shown in the
    /// status line.
    /// </summary>
    async void Play(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        // Rechecks before acting, so the decision uses the files as they are now, not as last
        // painted.
        UpdateState();
        if (need == Need.Rage) { await InstallRage(); return; }
        if (need == Need.Gta) { PickGta(sender, e); return; }
        // Refuses to start while either the game or the client process is already running.
        if (Process.GetProcessesByName("GTA5").Any() || Process.GetProcessesByName("ragemp_v").Any())
        {
            Say("Игра уже запущена.", (Brush)FindResource("Warn"));
            return;
        }
        // The disabled button also marks the launch and guard period that CloseWindow asks about.
        PlayButton.IsEnabled = false;
        try
        {
            // пулы в файле правим принудительно: RAGE:MP читает при запуске и забирает на время сессии
            var pools = Path.Combine(ragePath!, "clientdata", "pool_overrides_v.default.xml");
            // Backs up the pool file only once. Later launches keep the first backup.
            if (File.Exists(pools) && !File.Exists(pools + ".velbero-original"))
                File.Copy(pools, pools + ".velbero-original");
            SetPools(pools);

            // подключаемся к серверу через протокол rage://
            var url = $"rage://v/connect?ip={cfg.Server}:{cfg.Port}";
            // Launches through the protocol first. If that throws, the client executable is
            // started directly from its folder without the connect URL.
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                Log("started " + url);
            }
            catch (Exception pex)
            {
                Log("protocol failed: " + pex.Message);
                Process.Start(new ProcessStartInfo(Path.Combine(ragePath!, "ragemp_v.exe")) { WorkingDirectory = ragePath, UseShellExecute = true });
            }
            PlayLabel.Text = "ЗАПУСК…";
            Say("Подключение к " + cfg.ServerName, (Brush)FindResource("Ok"));
            await Task.Delay(1500);
            PlayLabel.Text = "В ИГРЕ";
            if (settings.MinimizeAfter) WindowState = WindowState.Minimized;

            // The guard runs on a worker thread for cfg.PoolGuardSeconds, and the button stays
            // disabled until it returns.
            var fixes = await Task.Run(() => GuardPools(pools, cfg.PoolGuardSeconds));
            Log($"pool guard finished, fixes: {fixes}");
            Say("Удачной игры!");
        }
        catch (Exception ex)
        {
            Say("Ошибка запуска: " + ex.Message, (Brush)FindResource("Danger"));
        }
        finally
        {
            PlayButton.IsEnabled = true;
            // Also runs after the guard ends, restoring the button label from need.
            UpdateState();
        }
    }

    /// <summary>
    /// Every configured pool must appear with exactly its value. An empty Pools map passes, and a
    /// missing file fails.
    /// </summary>
    bool PoolsOk(string file)
    {
        if (!File.Exists(file)) return false;
        var txt = File.ReadAllText(file);
        return cfg.Pools.All(p => Regex.IsMatch(txt, $"<pool name=\"{Regex.Escape(p.Key)}\">{p.Value}</pool>"));
    }

    /// <summary>
    /// Replaces each configured pool's number, or inserts the pool before &lt;/overrides&gt; when
    /// it is absent. A missing file starts from an empty overrides element, e.g. name X, value 5
    /// turns &lt;pool name="X"&gt;2&lt;/pool&gt; into &lt;pool name="X"&gt;5&lt;/pool&gt;.
    /// </summary>
    bool SetPools(string file)
    {
        var txt = File.Exists(file) ? File.ReadAllText(file) : "<overrides>\r\n</overrides>";
        foreach (var (name, value) in cfg.Pools)
        {
            var pattern = "<pool name=\"" + Regex.Escape(name) + "\">\\d+</pool>";
            var repl = $"<pool name=\"{name}\">{value}</pool>";
            txt = Regex.IsMatch(txt, pattern) ? Regex.Replace(txt, pattern, repl) : txt.Replace("</overrides>", "  " + repl + "\r\n</overrides>");
        }
        // Up to 20 attempts 25 ms apart, about half a second, while the file is locked. Returns
        // false when all of them fail.
        for (int i = 0; i < 20; i++)
        {
            try { File.WriteAllText(file, txt); return true; }
            catch (IOException) { Thread.Sleep(25); } // игра держит файл — повторяем, пока отпустит
        }
        return false;
    }

    /// <summary>
    /// Checks every 20 ms until the deadline and rewrites the file whenever a value differs.
    /// Returns how many rewrites succeeded, and errors are ignored.
    /// </summary>
    int GuardPools(string file, int seconds)
    {
        int fixes = 0;
        var end = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < end)
        {
            try { if (!PoolsOk(file) && SetPools(file)) fixes++; }
            catch { }
            Thread.Sleep(20);
        }
        return fixes;
    }

    /// <summary>
    /// Renders the window's root element at 96 DPI, so the PNG's pixel size equals its layout size
    /// in device-independent units.
    /// </summary>
    void Snapshot(string file)
    {
        var el = (FrameworkElement)Content!;
        var bmp = new RenderTargetBitmap((int)el.ActualWidth, (int)el.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(el);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(file);
        enc.Save(fs);
    }

    /// <summary>
    /// Null or missing paths are ignored.
    /// </summary>
    void OpenFolder(string? path)
    {
        if (path != null && Directory.Exists(path))
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    void OpenGame(object s, RoutedEventArgs e) => OpenFolder(gtaPath);

    /// <summary>
    /// Creates the screenshots folder first so a new client install still opens a folder. With no
    /// client path nothing opens.
    /// </summary>
    void OpenShots(object s, RoutedEventArgs e)
    {
        var dir = ragePath == null ? null : Path.Combine(ragePath, "screenshots");
        if (dir != null) Directory.CreateDirectory(dir);
        OpenFolder(dir);
    }

    void Drag(object s, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    void Minimize(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    /// <summary>
    /// Does nothing during an install. While Play has the button disabled, which covers launch and
    /// the pool guard, it asks for confirmation first.
    /// </summary>
    void CloseWindow(object s, RoutedEventArgs e)
    {
        if (busy) return; // качается установщик — не обрываем
        // пока лаунчер держит пулы игры — спрашиваем перед закрытием
        if (!PlayButton.IsEnabled && MessageBox.Show("Лаунчер ещё держит настройки памяти игры (первые минуты после запуска). Закрыть всё равно?",
            "Velbero RP", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        Close();
    }
}
