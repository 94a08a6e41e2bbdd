/*
 * Main window that patches the game folder and then starts the client. OnLoaded sets up an event
 * listener for later autostart requests, can wait for an earlier process to exit, and then runs a
 * first patch. PatchAsync is guarded by _busy, so overlapping requests are dropped. Play fetches a
 * guard ticket as the brand requires and starts the client with it in an environment variable. A
 * screenshot mode renders the window to a PNG instead and closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SydeRel.Core;

namespace SydeRel.Views
{
    // Hauptfenster: patchen, dann spielen; nimmt uebergebene Autostarts an.
    public partial class MainWindow : Window
    {
        private readonly LaunchOptions _opt;
        private EventWaitHandle _listener;
        private bool _busy;

        public MainWindow(LaunchOptions opt)
        {
            _opt = opt;
            InitializeComponent();
        }

        private void Log(string msg) => Program.Log(_opt.BaseDir, msg);

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Screenshot mode only renders the window and skips patching and the listener.
            if (_opt.ScreenshotPath != null) { SaveScreenshot(); return; }
            if (_opt.RelocatedFrom != null) Log("Launcher umgezogen aus " + _opt.RelocatedFrom);
            // Jede Autostart-Uebergabe (Event-Signal): patchen, dann spielen.
            _listener = AutoStart.CreateListener();
            // The wait has no timeout (-1) and is not one-shot, so every signal triggers a new
            // patch-and-play on the UI thread. Signals that come while a patch runs are dropped by
            // _busy.
            ThreadPool.RegisterWaitForSingleObject(_listener, (state, timedOut) =>
                Dispatcher.BeginInvoke(new Action(async () => { if (await PatchAsync()) Play(); })), null, -1, false);
            int pid = _opt.WaitPid;
            // The wait runs on a worker thread so the window stays responsive.
            if (pid > 0) await Task.Run(() => AutoStart.WaitForExit(pid, CancellationToken.None));
            if (await PatchAsync() && _opt.AutoStart) Play();
        }

        private async Task<bool> PatchAsync()
        {
            // _busy is only touched on the UI thread, so this check-and-set cannot race with the
            // listener callbacks.
            if (_busy) return false;
            _busy = true;
            PlayButton.IsEnabled = false;
            try
            {
                if (_opt.Config.PatchMirrors.Count == 0)
                {
                    Status.Text = Loc.Format("Str.Main.Failed", "keine Patch-URL in launcher.ini");
                    return false;
                }
                Status.Text = Loc.Get("Str.Main.Checking");
                var progress = new Progress<PatchProgress>(p =>
                {
                    bool loading = p.Phase == PatchPhase.Downloading;
                    // While checking, the bar shows file progress: the 3rd of 12 files gives 25.
                    Bar.Value = loading ? p.Percent : p.Index * 100.0 / p.Count;
                    Status.Text = loading ? Loc.Format("Str.Main.Downloading", p.FileName, (int)p.Percent) : Loc.Get("Str.Main.Checking");
                });
                // Self-update is turned off right after an update, so a freshly started launcher
                // does not try to replace itself again.
                var patcher = new Patcher(_opt.Config, _opt.BaseDir, _opt.ExePath, !_opt.NoSelfUpdate && !_opt.AfterUpdate, progress) { Log = Log };
                PatchResult res = await patcher.RunAsync(_opt.Repair, CancellationToken.None);
                Log("Ergebnis: " + res.Outcome + " - " + res.Message);
                if (res.Outcome == PatchOutcome.RestartForLauncherUpdate)
                {
                    // Restarts the new exe with the original arguments and "--after-update" in
                    // front, then closes this window.
                    Process.Start(_opt.ExePath, ("--after-update " + _opt.RawArgs).Trim());
                    Close();
                    return false;
                }
                if (res.Outcome != PatchOutcome.OkNoChanges && res.Outcome != PatchOutcome.Updated)
                {
                    Status.Text = Loc.Format("Str.Main.Failed", res.Message);
                    return false;
                }
                // Forbidden files are removed after every successful patch, before the folder is
                // marked as installed.
                if (Brand.Is4Story) FourStory.CleanupForbidden(_opt.BaseDir, Log);
                Installer.MarkInstalled(_opt.BaseDir, _opt.ExePath, _opt.DesktopShortcut);
                Bar.Value = 100;
                Status.Text = Loc.Get("Str.Main.Ready");
                PlayButton.IsEnabled = true;
                return true;
            }
            catch (Exception ex)
            {
                Log("Patchen: " + ex);
                Status.Text = Loc.Format("Str.Main.Failed", ex.Message);
                return false;
            }
            finally { _busy = false; }
        }

        private void OnPlay(object sender, RoutedEventArgs e) => Play();

        private async void Play()
        {
            PlayButton.IsEnabled = false;
            try
            {
                string client = Path.Combine(_opt.BaseDir, _opt.Config.ClientExe);
                if (Brand.Is4Story) FourStory.PrepareStart(_opt.BaseDir, client, Log);
                string ticket = "";
                if (Brand.GuardTicketTransport == GuardTransport.LoginServer)
                {
                    string server = _opt.Config.LoginServer ?? "";
                    int colon = server.LastIndexOf(':');
                    // The port is the text after the last ':'. Without a colon, colon is -1, the
                    // whole string is parsed, TryParse fails and the port stays 0, while the whole
                    // string is used as the host.
                    int.TryParse(server.Substring(colon + 1), out int port);
                    ticket = (await GuardTicket.LoginServer.FetchAsync(colon > 0 ? server.Substring(0, colon) : server, port,
                        GuardTicket.LauncherVersion, CancellationToken.None, Log)).EnvValue;
                }
                else if (Brand.GuardTicketTransport == GuardTransport.Website)
                    ticket = await GuardTicket.Website.FetchAsync(_opt.Config.GuardTicketUrl, Log, 5000) ?? "";
                // UseShellExecute must be false for the EnvironmentVariables set below to reach
                // the client.
                var psi = new ProcessStartInfo(client) { WorkingDirectory = _opt.BaseDir, UseShellExecute = false };
                // The variable is always set, and it is empty when no ticket was obtained.
                psi.EnvironmentVariables["VELTEDOR_GUARD_TICKET"] = ticket;
                Process.Start(psi);
                Log("Client gestartet: " + client);
            }
            catch (Exception ex)
            {
                Log("Spielstart: " + ex);
                Status.Text = Loc.Format("Str.Main.Failed", ex.Message);
            }
            finally { PlayButton.IsEnabled = true; }
        }

        // Screenshot-Modus: Fortschritt vorgeben, Fensterinhalt als PNG speichern, schliessen.
        private void SaveScreenshot()
        {
            // ScreenshotProgress is a fraction: 0.42 puts the bar at 42.
            Bar.Value = _opt.ScreenshotProgress * 100;
            Status.Text = Loc.Format("Str.Main.Downloading", _opt.Config.ClientExe, (int)Bar.Value);
            var root = (FrameworkElement)Content;
            root.UpdateLayout();
            // At 96 DPI one pixel equals one layout unit, so the bitmap matches the window's
            // content size.
            var bitmap = new RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(root);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream file = File.Create(_opt.ScreenshotPath)) png.Save(file);
            Close();
        }
    }
}
