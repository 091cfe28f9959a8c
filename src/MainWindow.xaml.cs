/*
 * Runs the launcher window. On load it enables the settings button only when config.exe is
 * present, then awaits VerifyAsync, unless --preview was passed. A non-null activeCheck marks a
 * running check, so the check button and a close request cancel it instead of starting another or
 * closing. Starting Play-Now.exe sets gameLaunched before Close, so the close goes through.
 * VerifyAsync and OpenWebsite read launcher.json through ReadOptions; the manifest is checked
 * against the PublicKey constant, whose private half only the update server holds.
 * WritePatchLog appends lines to patcher.log and rotates it past 2 MiB. OrionSky draws the
 * background from a fixed random seed, so every render is identical.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace Orion2Launcher;

public partial class App : Application
{
}

public partial class MainWindow : Window
{
    private readonly string root = AppContext.BaseDirectory;
    /// <summary>
    /// Set by the --preview command-line argument; OnLoaded then shows placeholder text and skips
    /// both the config.exe check and verification.
    /// </summary>
    private readonly bool preview = Environment.GetCommandLineArgs().Contains("--preview");
    private CancellationTokenSource? activeCheck;
    private bool closing, gameLaunched;
    /// <summary>
    /// One static client shared by every window instance.
    /// </summary>
    private static readonly HttpClient Http = new();
    private const string PublicKey = "<RSAKeyValue><Modulus>xLGOOwRlAtCNLjasF9w6rtGe+y3yp3mvdQg23tcZU53gELnSXgZGpfgZdHd2h1+9mEC75VjKBO1+GOcyH+Q/knXfBwpIz6xOIw0aWOR78GjNGW2BUFCX2lB0/cQyM/rY0F8qK3ugIU97/LTVXUHMZnl0XyV0wiVmiPmeFowMaBcFUm9mfkPjvlpYPImqSnLDEWCWyZOosCqIDy4aj/XcMHoprDsu5jw96HVOIiAJucHYWIVLy76wT3nH24OSp5mq7GiwHE0E6rUN/ETCEiYRzZO8WAkOCe0oXX8Yv1Q3YxaETuNbkBjvfRUeQTrXGI9DNdD1iOwrX7YLJjaG6sIHMQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    public MainWindow() => InitializeComponent();

    private void SiteClick(object sender, RoutedEventArgs args) => OpenWebsite("");

    private void AtlasClick(object sender, RoutedEventArgs args) => OpenWebsite("#atlas");

    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        if (preview)
        {
            Status.Text = "Previzualizare launcher";
            Detail.Text = "Orion2 · Eridanus";
            return;
        }
        Settings.IsEnabled = File.Exists(Path.Combine(root, "config.exe"));
        await VerifyAsync();
    }

    private async void CheckClick(object sender, RoutedEventArgs args)
    {
        // With no check running, the button starts one. Otherwise it turns into a stop button: it
        // disables itself so cancel is not requested twice, then signals the token.
        if (activeCheck is null) { await VerifyAsync(); return; }
        Retry.IsEnabled = false;
        Status.Text = "Se oprește verificarea…";
        activeCheck.Cancel();
    }

    private async Task VerifyAsync()
    {
        // activeCheck is cleared in finally, before a requested close is repeated, so OnClosing
        // lets that close through.
        using var check = activeCheck = new CancellationTokenSource();
        Retry.Content = "Oprește";
        Play.IsEnabled = false;
        Status.Text = "Se verifică clientul…";
        Detail.Text = "";
        ShowProgress(0, true);
        try
        {
            var progress = new Progress<PatchProgress>(report =>
            {
                Status.Text = report.Status;
                Detail.Text = report.Detail;
                ShowProgress(report.Fraction, true);
            });
            await new PatchService(Http, PublicKey).UpdateAsync(root, new Uri(ReadOptions().ManifestUrl), progress, check.Token);
            Play.IsEnabled = true;
            ShowProgress(1, false);
        }
        catch (OperationCanceledException) when (check.IsCancellationRequested)
        {
            Status.Text = "Verificarea a fost oprită";
            Detail.Text = "";
            ShowProgress(0, false);
        }
        catch (Exception error)
        {
            // Every other failure ends here, so none escapes the async void handlers.
            WritePatchLog(error.ToString());
            Status.Text = "Verificarea clientului a eșuat";
            Detail.Text = error.Message;
            ShowProgress(0, false);
        }
        finally
        {
            activeCheck = null;
            Retry.Content = "Verifică";
            Retry.IsEnabled = true;
        }
        if (closing) Close();
    }

    private LauncherOptions ReadOptions() =>
        JsonSerializer.Deserialize<LauncherOptions>(File.ReadAllText(Path.Combine(root, "launcher.json")))
            ?? throw new InvalidDataException("launcher.json este gol.");

    private void OpenWebsite(string fragment)
    {
        try
        {
            // The default browser is started through the shell, as OpenClientFile starts files.
            Process.Start(new ProcessStartInfo(ReadOptions().SiteUrl + fragment) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            // A missing launcher.json or browser is shown, never thrown out of the click handler.
            Status.Text = "Site-ul nu a putut fi deschis";
            Detail.Text = error.Message;
        }
    }

    private void ShowProgress(double fraction, bool working)
    {
        // The bar is indeterminate only while work is running and no fraction is known yet; a
        // fraction of 0 when idle shows an empty bar.
        Progress.IsIndeterminate = working && fraction == 0;
        Progress.Value = fraction;
        // P0 gives a whole percentage in the current culture, so 0.4 becomes 40 with the culture's
        // percent sign; zero leaves the text blank.
        ProgressAmount.Text = fraction > 0 ? fraction.ToString("P0") : "";
    }

    private void SettingsClick(object sender, RoutedEventArgs args) => OpenClientFile("config.exe");

    private void PlayClick(object sender, RoutedEventArgs args)
    {
        // gameLaunched is set only after the process has started, so OnClosing lets this Close
        // through even if a check is still active.
        if (!OpenClientFile("Play-Now.exe")) return;
        gameLaunched = true;
        Close();
    }

    private void WritePatchLog(string message)
    {
        try
        {
            var log = Path.Combine(root, "patcher.log");
            // Keep the log's disk use bounded on a player's PC.
            if (File.Exists(log) && new FileInfo(log).Length > 2 * 1024 * 1024)
                File.Move(log, log + ".old", true);
            // Runs after any rotation, so the file is created again if it was moved; overwriting
            // .old means only one older copy is ever kept.
            File.AppendAllText(log, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch (IOException) { }                    // The log must never replace the real update error.
        catch (UnauthorizedAccessException) { }
    }

    private bool OpenClientFile(string name)
    {
        try
        {
            // Shell execute starts the file through Windows. Setting the working directory to the
            // install folder makes the client resolve relative paths there.
            Process.Start(new ProcessStartInfo(Path.Combine(root, name))
            {
                WorkingDirectory = root,
                UseShellExecute = true
            });
            return true;
        }
        catch (System.ComponentModel.Win32Exception error)
        {
            // Windows reports item-specific reasons, including a removed client or missing launch helper.
            Status.Text = "Fișierul nu a putut fi deschis";
            Detail.Text = error.Message;
            return false;
        }
    }

    private void OnClosing(object sender, System.ComponentModel.CancelEventArgs args)
    {
        // While a check is running, cancel it instead of closing right away.
        if (activeCheck is not null && !gameLaunched)
        {
            // Keeps the window open and records that a close was asked for while the check is
            // cancelled.
            args.Cancel = true;
            closing = true;
            activeCheck.Cancel();
        }
    }

    private sealed record LauncherOptions(string ManifestUrl, string SiteUrl);
}

/// <summary>
/// A Fraction of 0 is shown by ShowProgress as an indeterminate bar while work is running. Detail
/// defaults to empty, so each report clears the detail of an earlier one.
/// </summary>
internal sealed record PatchProgress(double Fraction, string Status, string Detail = "");

public sealed class OrionSky : FrameworkElement
{
    private static SolidColorBrush Tint(string hex) =>
        new((Color)ColorConverter.ConvertFromString(hex));

    protected override void OnRender(DrawingContext dc)
    {
        // A fixed seed makes every render draw the same dust and glow positions.
        var random = new Random(279);
        var dustBrush = Tint("#88BCDCF6");
        for (int n = 0; n < 950; n++)
        {
            double radius = 0.15 + random.NextDouble() * 0.8;
            var point = new Point(random.NextDouble() * ActualWidth, random.NextDouble() * ActualHeight);
            dc.DrawEllipse(dustBrush, null, point, radius, radius);
        }

        var center = new Point(690, 215);
        dc.PushTransform(new TranslateTransform(center.X, center.Y));
        var origin = new Point(0, 0);
        var soft = Tint("#FFDD9C");
        var filament = new Pen(Tint("#ACEDCA89"), 1);
        var grid = new Pen(Tint("#48D0ECFF"), .8);
        var glow = new RadialGradientBrush(Color.FromArgb(29, 35, 185, 241), Colors.Transparent);
        for (int n = 0; n < 260; n++)
        {
            double x = random.NextDouble() * 580 - 290;
            // The points scatter along a falling diagonal with a sine ripple and ±57 of jitter.
            // For example, x=100 gives -55 + 23·sin(2.13) ≈ -35.5 before jitter.
            double y = -x * 0.55 + 23 * Math.Sin(x / 47) + (random.NextDouble() - .5) * 114;
            double size = 8 + random.NextDouble() * 61;
            dc.DrawEllipse(glow, null, new Point(x, y), size, size);
        }

        dc.DrawEllipse(null, grid, origin, 191, 191);
        dc.DrawEllipse(null, filament, origin, 184, 184);
        dc.DrawEllipse(null, grid, origin, 153, 153);
        for (int n = 0; n < 180; n++)
        {
            // This gives 180 ticks, 2° apart. Every fifth tick (n=5 is 10°) starts at 171 and uses
            // the filament pen; the others start at 178, and all end at 182.
            double a = n * Math.PI / 90, r = 171 + (n % 5 == 0 ? 0 : 7);
            var direction = new Vector(Math.Cos(a), Math.Sin(a));
            dc.DrawLine(n % 5 == 0 ? filament : grid, origin + direction * r, origin + direction * 182);
        }

        var halo = new RadialGradientBrush(Colors.Wheat, Colors.Transparent);
        dc.DrawEllipse(halo, null, origin, 124, 124);
        dc.DrawEllipse(Tint("#040E1D"), new Pen(soft, 1.6), origin, 88, 88);

        var stars = new[] { new Point(-135, -94), new Point(-64, -136), new Point(95, -125), new Point(117, -60), new Point(0, 0), new Point(-117, 60), new Point(-76, 139), new Point(126, 107) };
        (int, int)[] links = { (0,1), (1,2), (2,3), (3,4), (4,5), (5,0), (5,6), (6,7), (7,3) };
        foreach (var (i, j) in links) dc.DrawLine(filament, stars[i], stars[j]);
        for (int i = 0; i < stars.Length; i++)
        {
            var star = stars[i];
            // Stars 3 to 5 get a 15-unit glint and a 24-unit halo; the others get 5 and 8.
            double glint = i is >= 3 and <= 5 ? 15 : 5;
            dc.DrawEllipse(halo, null, star, glint * 1.6, glint * 1.6);
            dc.DrawEllipse(Brushes.White, null, star, 2.4, 2.4);
            dc.DrawLine(new Pen(Brushes.White, 1.4), star - new Vector(0, glint), star + new Vector(0, glint));
            dc.DrawLine(new Pen(soft, 1.3), star - new Vector(glint, 0), star + new Vector(glint, 0));
        }
        dc.Pop();
    }
}
