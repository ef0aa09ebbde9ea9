/*
 * Runs a five-page install wizard in a borderless window. Show(p) is the only place that sets the
 * page field, and it also switches page visibility, step dots, the caption and the Back and Next
 * buttons. Next moves from page to page and, on the folder page, runs Installer.Install on a
 * worker thread while progress reports drive the bar. The resulting exe path is kept for the final
 * page, which can start it. With a --snapshot argument, the window instead renders the chosen page
 * to a PNG and shuts the application down.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace BrivoZa;

public partial class SetupWindow : Window
{
    // Приветствие → Соглашение → Папка и ярлыки → Установка → Готово (как отдельные страницы,
    // включая кнопку «Далее»).
    static readonly string[] StepNames = { "Приветствие", "Соглашение", "Папка и ярлыки", "Установка", "Готово" };
    /// <summary>
    /// Current page index from 0 to 4, matching StepNames and Page0 to Page4; only Show assigns it.
    /// </summary>
    int page;
    /// <summary>
    /// Exe path returned by a successful install; it stays null otherwise, so the final page starts
    /// nothing.
    /// </summary>
    string? installedExe;

    public SetupWindow()
    {
        InitializeComponent();
        ArtHost.Child = Art.Build();
        VersionText.Text = "Версия " + Installer.Version;
        LicenseText.Text = Installer.LicenseText();
        // A folder found from an earlier install takes priority over the default folder.
        Folder.Text = Installer.ExistingDir() ?? Installer.DefaultDir;

        // Шаги слева: точки-кружки как в макете (1 … 5), текущий — с подсветкой.
        for (int i = 0; i < StepNames.Length; i++)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
            var dot = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13), BorderThickness = new Thickness(1.5),
                Child = new TextBlock { Text = (i + 1).ToString(), FontSize = 12, FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            row.Children.Add(dot);
            row.Children.Add(new TextBlock { Text = StepNames[i], FontSize = 14, Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center });
            Steps.Children.Add(row);
        }

        // Must follow the loop, because Show casts each Steps child to the row shape built above.
        Show(0);

        // Скриншот-режим: --snapshot <файл.png> рендерит окно в нужной странице
        // (--page N) и закрывается. Так проверяют/делают вид установщика,
        // не выполняя реальную установку.
        Loaded += async (_, _) =>
        {
            var a = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, "--snapshot");
            int pi = Array.IndexOf(a, "--page");
            // Snapshot mode needs a value after --snapshot; if --page is missing or not an
            // integer, the window keeps page 0.
            if (i >= 0 && i + 1 < a.Length)
            {
                if (pi >= 0 && pi + 1 < a.Length && int.TryParse(a[pi + 1], out int p))
                {
                    if (p == 2 || p == 4) Accept.IsChecked = true; // соглашение принято, как при обычном проходе
                    Show(p);
                    if (p == 4)
                        DoneText.Text = $"Лаунчер установлен в {Installer.DefaultDir}.\nУдалить его можно в «Параметры → Приложения» (Velbero RP).";
                }
                await Task.Delay(2000);            // эмблема и фон уже нарисованы

                // Renders at 96 DPI at the window's own size, so a 900 by 600 window gives a 900
                // by 600 PNG.
                var bmp = new RenderTargetBitmap(
                    (int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(this);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using (var fout = File.Create(a[i + 1]))
                    enc.Save(fout);

                // Called only after the using block has closed the file, so the PNG is fully
                // written first.
                Application.Current.Shutdown();
            }
        };
    }

    void Show(int p)
    {
        page = p;
        // Array order must match page indices, since p selects the visible page by position.
        FrameworkElement[] pages = { Page0, Page1, Page2, Page3, Page4 };
        for (int i = 0; i < pages.Length; i++)
        {
            pages[i].Visibility = i == p ? Visibility.Visible : Visibility.Collapsed;
            if (i == p)
            {
                // Each visit starts from opacity 0 and 18 px to the right, then fades in over 320
                // ms and slides to 0 over 380 ms; a new transform keeps an earlier slide from
                // carrying over.
                pages[i].Opacity = 0;
                pages[i].RenderTransform = new TranslateTransform(18, 0);
                pages[i].BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(1, TimeSpan.FromMilliseconds(320))
                    { EasingFunction = new CubicEase() });
                (pages[i].RenderTransform as TranslateTransform)!.BeginAnimation(
                    TranslateTransform.XProperty,
                    new DoubleAnimation(0, TimeSpan.FromMilliseconds(380))
                    { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }
        }

        // шаги: пройденные — акцентные с галочкой, текущий — с полупрозрачной подсветкой, остальные — серые
        for (int i = 0; i < Steps.Children.Count; i++)
        {
            var row = (StackPanel)Steps.Children[i];
            var dot = (Border)row.Children[0];
            var label = (TextBlock)row.Children[1];
            var num = (TextBlock)dot.Child;
            // For p = 2, dots 1 and 2 are done and show a check mark, dot 3 is current, and dots 4
            // and 5 stay grey.
            bool done = i < p, cur = i == p;
            dot.Background = done ? (Brush)FindResource("Accent")
                : cur ? new SolidColorBrush(Color.FromArgb(48, 123, 97, 255))
                : Brushes.Transparent;
            dot.BorderBrush = done || cur ? (Brush)FindResource("Accent") : (Brush)FindResource("LineStrong");
            num.Text = done ? "✓" : (i + 1).ToString();
            num.Foreground = done || cur ? Brushes.White : (Brush)FindResource("Text3");
            label.Foreground = cur ? Brushes.White : done ? (Brush)FindResource("Text2") : (Brush)FindResource("Text3");
            label.FontWeight = cur ? FontWeights.SemiBold : FontWeights.Normal;
        }

        // Only pages before completion are counted: p = 0 gives step 1 of 4, p = 3 gives step 4 of
        // 4, and p = 4 shows the completion caption.
        Caption.Text = p < 4 ? $"ШАГ {p + 1} ИЗ 4" : "УСТАНОВКА ЗАВЕРШЕНА";
        ErrorText.Text = "";
        // Back is hidden on the welcome page, during installation and on the final page.
        BackBtn.Visibility = p == 1 || p == 2 ? Visibility.Visible : Visibility.Collapsed;
        // Hiding Next on page 3 keeps a second install from starting while one is running.
        NextBtn.Visibility = p == 3 ? Visibility.Collapsed : Visibility.Visible;
        NextBtn.Content = p == 0 ? "Далее" : p == 1 ? "Принимаю" : p == 2 ? "Установить" : (OptRun.IsChecked == true ? "Запустить" : "Закрыть");
        // On the agreement page, Next starts disabled until the box is checked; AcceptChanged
        // keeps it in step afterwards.
        NextBtn.IsEnabled = p != 1 || Accept.IsChecked == true;
        // Refreshes the free-space line whenever the folder page is entered.
        if (p == 2) FolderChanged(null, null);
    }

    void AcceptChanged(object s, RoutedEventArgs e)
    {
        if (page == 1) NextBtn.IsEnabled = Accept.IsChecked == true;
    }

    void FolderChanged(object? s, TextChangedEventArgs? e)
    {
        // GetFullPath resolves the text to its drive root, whose free space is shown in GB; for
        // example, 53,687,091,200 bytes shows as 50.0. Empty, malformed or unknown paths throw,
        // and the catch shows a hint instead.
        string f = Folder.Text.Trim();
        try
        {
            string root = Path.GetPathRoot(Path.GetFullPath(f))!;
            long free = new DriveInfo(root).AvailableFreeSpace;
            // TrimEnd turns a root such as C:\ into C: for display.
            SpaceText.Text = $"Нужно около 200 МБ · свободно на диске {root.TrimEnd('\\')}: {free / 1024.0 / 1024 / 1024:0.0} ГБ";
        }
        catch { SpaceText.Text = "Укажите полный путь к папке, например C:\\Games\\Velbero RP"; }
    }

    void Browse(object s, RoutedEventArgs e)
    {
        var d = new OpenFolderDialog { Title = "Папка для Velbero RP" };
        // Opens in the typed folder if it exists, otherwise in its parent; if the path cannot be
        // parsed, the dialog keeps its own start folder.
        try { d.InitialDirectory = Directory.Exists(Folder.Text.Trim()) ? Folder.Text.Trim() : Path.GetDirectoryName(Folder.Text.Trim()); } catch { }
        // Appends the "Velbero RP" subfolder unless the chosen folder already ends with it. This
        // avoids nesting it twice.
        if (d.ShowDialog(this) == true) Folder.Text = d.FolderName.TrimEnd('\\').EndsWith("Velbero RP", StringComparison.OrdinalIgnoreCase)
            ? d.FolderName : Path.Combine(d.FolderName, "Velbero RP");
    }

    /// <summary>
    /// Back works only from the agreement and folder pages.
    /// </summary>
    void Back(object s, RoutedEventArgs e) { if (page > 0 && page < 3) Show(page - 1); }

    async void Next(object s, RoutedEventArgs e)
    {
        if (page == 0) { Show(1); return; }
        if (page == 1) { if (Accept.IsChecked == true) Show(2); return; }

        if (page == 4)                                  // Готово
        {
            if (OptRun.IsChecked == true && installedExe != null) Installer.Start(installedExe);
            Close();
            return;
        }

        // страница 2 → установка
        string dir;
        // GetFullPath would quietly resolve a relative path against the current directory, so
        // IsPathRooted rejects relative input explicitly.
        try { dir = Path.GetFullPath(Folder.Text.Trim()); if (!Path.IsPathRooted(Folder.Text.Trim())) throw new Exception(); }
        catch { ErrorText.Text = "Неверный путь к папке."; return; }

        Show(3);
        // Created on the UI thread, so each (fraction, text) report runs there; a fraction of 0.5
        // animates the bar to half its parent's width over 260 ms.
        var prog = new Progress<(double, string)>(v =>
        {
            WorkText.Text = v.Item2;
            Bar.BeginAnimation(FrameworkElement.WidthProperty,
                new DoubleAnimation(((FrameworkElement)Bar.Parent).ActualWidth * v.Item1, TimeSpan.FromMilliseconds(260)));
        });
        // Checkbox values are read here, before Task.Run, because WPF controls cannot be touched
        // from the worker thread.
        bool desk = OptDesktop.IsChecked == true, start = OptStart.IsChecked == true;
        try
        {
            installedExe = await Task.Run(() => Installer.Install(dir, desk, start, prog));
            // A 350 ms pause outlasts the 260 ms bar animation, so the final progress is visible
            // before the page changes.
            await Task.Delay(350);
            DoneText.Text = $"Лаунчер установлен в {dir}.\nУдалить его можно в «Параметры → Приложения» (Velbero RP).";
            Show(4);
        }
        catch (Exception ex)
        {
            // Show clears ErrorText, so the message must be set after returning to the folder
            // page.
            Show(2);
            ErrorText.Text = ex is UnauthorizedAccessException
                ? "Нет доступа к этой папке. Выберите другую (например, в своей папке пользователя)." : ex.Message;
        }
    }

    void CloseClick(object s, RoutedEventArgs e)
    {
        if (page == 3) return;                                            // нельзя закрыть посреди установки
        // Pages 0 to 2 ask for confirmation before closing; the final page closes at once.
        if (page < 4 && MessageBox.Show(this, "Прервать установку Velbero RP?", "Установка",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        Close();
    }

    /// <summary>
    /// Lets the borderless window be moved by dragging while the button is held.
    /// </summary>
    void Drag(object s, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
}
