/*
 * Serves as the process entry point for the launcher. It turns the command line into a
 * LaunchOptions record and loads the launcher configuration from the base directory. It then picks
 * exactly one path: a diagnostic test, a refusal or relocation based on where the exe sits, a
 * console action (uninstall, patch-only, settings, sound, language or compat), or the WPF window
 * guarded by a single-instance mutex. All these paths share the static Log writer, and most of
 * them report through process exit codes. A second autostart instance can wait for a client
 * process and then signal an already running launcher through AutoStart.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using SydeRel.Core;
using SydeRel.Views;

namespace SydeRel
{
    public partial class App : Application
    {
    }

    /// <summary>
    /// Carries the parsed command line and the loaded config from Main into MainWindow, or into a
    /// headless helper. Main fills in every field before the config is loaded, except Config and
    /// the normalised BaseDir.
    /// </summary>
    public sealed class LaunchOptions
    {
        /// <summary>
        /// Stays null after parsing unless --dir was given. Main then replaces it with an absolute
        /// path, falling back to the exe's AppDomain base directory.
        /// </summary>
        public string BaseDir;
        /// <summary>
        /// Location of the executing assembly. The placement check, relocation, cleanup and patcher
        /// all use it.
        /// </summary>
        public string ExePath;
        /// <summary>
        /// Loaded from BaseDir only after parsing, so every option that changes BaseDir must be
        /// handled before Load runs.
        /// </summary>
        public LauncherConfig Config;
        /// <summary>
        /// Set by --patch-only. The window is skipped, and RunPatchOnly returns an exit code.
        /// </summary>
        public bool PatchOnly;
        /// <summary>
        /// Forwarded to Patcher.RunAsync as its first argument in patch-only mode.
        /// </summary>
        public bool Repair;
        /// <summary>
        /// Marks a start after a launcher update. It lets this instance run even while another
        /// instance holds the mutex, and it turns off self-update in patch-only mode.
        /// </summary>
        public bool AfterUpdate;
        /// <summary>
        /// Set by --no-self-update. RunPatchOnly then builds the first Patcher with allowSelfUpdate
        /// false.
        /// </summary>
        public bool NoSelfUpdate;
        // Screenshot-Modus: Render-Fortschritt 0..1, PNG geht an diesen Pfad.
        public string ScreenshotPath;
        /// <summary>
        /// Used when --screenshot-progress is missing or does not parse as an invariant-culture
        /// float.
        /// </summary>
        public double ScreenshotProgress = 0.62;
        public bool ExplicitDir;          // --dir ist Teil einer echten Aktion
        public string RawArgs = "";       // Roh-CLI fuer den Selbst-Neustart
        public string RelocatedFrom;      // dieser Prozess ist die Umzugs-Kopie
        public bool DesktopShortcut;      // Launcher-AutoStart: Desktop-Link anlegen
        public bool AutoStart;            // Launcher-AutoStart-Instanz
        public int WaitPid;               // --autostart: auf diesen Client warten
    }

    /// <summary>
    /// Static entry class. It owns the shared log writer and the Win32 imports used by the console
    /// paths.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Opened lazily by the first Log call and never closed here. It is shared by all threads
        /// through _logLock.
        /// </summary>
        private static StreamWriter _log;
        /// <summary>
        /// Guards both the lazy creation of _log and each WriteLine, so lines from parallel
        /// download threads do not interleave.
        /// </summary>
        private static readonly object _logLock = new object();

        /// <summary>
        /// Win32 shell notification, used only by RefreshShellIcons.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, uint flags,
            IntPtr item1, IntPtr item2);

        /// <summary>
        /// Called with -1, the Win32 value that attaches to the parent process's console. This lets
        /// console actions print to the terminal that started this GUI-subsystem exe.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int pid);

        // Explorer-Cache der Symbole aufraeumen: nach einem Launcher-
        // Update zeigt die alte Verknuepfung sonst oft ein veraltetes Icon.
        private static void RefreshShellIcons()
        {
            // Any failure of the shell call is swallowed, because a stale icon is only cosmetic.
            try { SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, 0, IntPtr.Zero, IntPtr.Zero); }
            catch { }
        }

        [STAThread]
        public static int Main(string[] args)
        {
            // Only ExePath is known before parsing. All other fields are set by the switch below
            // or after it.
            var opt = new LaunchOptions { ExePath = Assembly.GetExecutingAssembly().Location };
            // Collects the flags that should survive a self-restart, which are later stored as
            // RawArgs. One-shot flags such as --after-update, --screenshot, --relocated-from,
            // --uninstall and the test or write actions are never added to it.
            var raw = new StringBuilder();
            string[] settingsArgs = null;
            string[] soundArgs = null;
            string gameLanguage = null;
            bool readSound = false;
            bool applyCompat = false;
            bool uninstall = false;
            bool confirmed = false;
            string[] guardTicketArgs = null;
            // Options are matched case-insensitively. A value-taking option advances i past its
            // value, so the value is not read again as an option.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "--patch-only": opt.PatchOnly = true; raw.Append(args[i]).Append(' '); break;
                    case "--repair": opt.Repair = true; raw.Append(args[i]).Append(' '); break;
                    // Refreshes the shell icon cache right away. This flag is not added to raw, so
                    // a later self-restart does not repeat it.
                    case "--after-update": opt.AfterUpdate = true; RefreshShellIcons(); break;
                    case "--no-self-update": opt.NoSelfUpdate = true; raw.Append(args[i]).Append(' '); break;
                    // A --dir given as the last argument leaves BaseDir unchanged. ExplicitDir is
                    // still set, which skips the placement check below.
                    case "--dir":
                        opt.ExplicitDir = true;
                        if (i + 1 < args.Length) opt.BaseDir = args[++i];
                        raw.Append("--dir \"").Append(opt.BaseDir).Append("\" "); break;
                    case "--screenshot":
                        // A missing value or an unparsable number just ends this case. The earlier
                        // value or default is kept, and no error is raised.
                        if (i + 1 >= args.Length) break;
                        opt.ScreenshotPath = Path.GetFullPath(args[++i]); break;
                    case "--screenshot-progress":
                        if (i + 1 >= args.Length) break;
                        if (!double.TryParse(args[++i], NumberStyles.Float,
                                CultureInfo.InvariantCulture, out double shot)) break;
                        opt.ScreenshotProgress = shot; break;
                    case "--relocated-from":
                        if (i + 1 >= args.Length) break;
                        opt.RelocatedFrom = args[++i]; break;
                    case "--desktop-shortcut":
                        opt.DesktopShortcut = true; break;
                    case "--autostart":
                        opt.AutoStart = true; raw.Append(args[i]).Append(' '); break;
                    case "--wait-pid":
                        // The pid is parsed from the next argument without consuming it. Both
                        // tokens are then copied into raw, so a restarted autostart instance waits
                        // for the same client.
                        if (i + 1 < args.Length && int.TryParse(args[i + 1], out int wait)) opt.WaitPid = wait;
                        if (i + 1 >= args.Length) break;
                        raw.Append(args[i]).Append(' ').Append(args[++i]).Append(' '); break;
                    case "--uninstall":
                        uninstall = true; break;
                    case "--yes":
                        confirmed = true; break;
                    case "--launch-token-test":
                        // Returns 1 unless a number and a hex key follow. The config is never
                        // loaded on this path, and the window is never shown.
                        if (i + 2 >= args.Length) return 1;
                        AttachConsole(-1);
                        string hex = args[i + 2];
                        // Reads each pair of hex digits as one byte, so "0aff" gives {0x0a, 0xff}.
                        // A trailing odd digit is ignored because Length / 2 rounds down.
                        var keyBytes = new byte[hex.Length / 2];
                        for (int n = 0; n < keyBytes.Length; n++)
                            keyBytes[n] = Convert.ToByte(hex.Substring(n * 2, 2), 16);
                        // The first value is parsed with the invariant culture. The token goes to
                        // the console and also to a file in the temp directory, for callers that
                        // cannot read a GUI process's console.
                        string token = LaunchToken.Create(long.Parse(args[i + 1], CultureInfo.InvariantCulture), keyBytes);
                        Console.WriteLine(token);
                        try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "veltedor_launch_token_test.txt"), token); }
                        catch { }
                        return 0;
                    case "--guard-ticket-test":
                        // Only the login-server transport takes a host and a port. Any other
                        // transport records an empty array, which still marks that the test was
                        // requested.
                        if (Brand.GuardTicketTransport == GuardTransport.LoginServer)
                        {
                            if (i + 2 >= args.Length) return 1;
                            guardTicketArgs = new[] { args[i + 1], args[i + 2] };
                            i += 2;
                            break;
                        }
                        guardTicketArgs = new string[0]; break;
                    case "--write-settings":
                        // The three values are kept only when all of them are present. i still
                        // moves past three slots either way.
                        if (i + 3 < args.Length) settingsArgs = new[] { args[i + 1], args[i + 2], args[i + 3] };
                        i += 3; break;
                    case "--write-sound":
                        if (i + 3 < args.Length) soundArgs = new[] { args[i + 1], args[i + 2], args[i + 3] };
                        i += 3; break;
                    case "--write-game-language":
                        if (i + 1 >= args.Length) break;
                        gameLanguage = args[++i]; break;
                    case "--read-sound":
                        readSound = true; break;
                    case "--apply-compat":
                        applyCompat = true; break;
                    default: raw.Append(args[i]).Append(' '); break;
                }
            }
            // Trimmed so that a restart command line has no trailing space.
            opt.RawArgs = raw.ToString().Trim();

            // GetFullPath makes a relative --dir absolute. Every later Path.Combine on BaseDir
            // relies on this.
            opt.BaseDir = Path.GetFullPath(opt.BaseDir ?? AppDomain.CurrentDomain.BaseDirectory);
            // Runs even for tool actions, because they read values from it such as ClientExe,
            // Language and GuardTicketUrl.
            opt.Config = LauncherConfig.Load(opt.BaseDir);

            // Runs before the placement check, so the ticket test also works from a temp or loose
            // folder.
            if (guardTicketArgs != null) return RunGuardTicketTest(opt, guardTicketArgs);

            // Start aus einem Temp- oder losen Ordner abfangen. Reine Konsolen-
            // Aktionen (--patch-only, --uninstall) melden sich dabei nur auf der
            // Konsole statt mit einem Fenster.
            if (!opt.ExplicitDir && opt.ScreenshotPath == null && settingsArgs == null && soundArgs == null
                && gameLanguage == null && !readSound && !applyCompat)
            {
                // Patch-only and uninstall are console actions. Temp refusal and relocation report
                // to the console for them instead of opening a window.
                bool silentAction = opt.PatchOnly || uninstall;
                // Passes ClientExe so Installer can decide whether the folder is a proper install.
                // Temp returns exit code 3, and Loose copies the exe and restarts.
                var place = Installer.Classify(opt.BaseDir, opt.ExePath, opt.Config.ClientExe);
                if (place == StartPlace.Temp) return RefuseTemp(opt, silentAction);
                if (place == StartPlace.Loose) return RelocateAndRestart(opt, args, silentAction);
            }

            // Runs on every remaining path, after any relocation has already returned.
            Patcher.CleanupOldLauncher(opt.ExePath);

            // Sprache vor dem ersten Fenster festlegen.
            GameSettings.LanguageFromLocale(opt, seedPatchPath: opt.ScreenshotPath == null && settingsArgs == null
                && soundArgs == null && gameLanguage == null && !readSound && !opt.PatchOnly && !uninstall);

            // Each branch below either sets rc or returns directly. The first matching branch
            // wins, so --uninstall takes priority over every other action.
            int rc;
            if (uninstall)
            {
                AttachConsole(-1);
                // Without --yes nothing is deleted, and the exit code is 1.
                if (!confirmed)
                {
                    Console.WriteLine("--uninstall braucht zusaetzlich --yes (loescht den kompletten Ordner " + opt.BaseDir + ")");
                    return 1;
                }
                try
                {
                    // Any exception from Installer is printed with its message only and gives exit
                    // code 1.
                    Installer.Uninstall(opt.BaseDir, opt.ExePath, opt.Config.ClientExe);
                    Console.WriteLine("Deinstallation gestartet: " + opt.BaseDir);
                    rc = 0;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("FEHLER: " + ex.Message);
                    rc = 1;
                }
            }
            else if (applyCompat)
            {
                // Compat preparation, language writes and the Load4Story settings format exist
                // only when Brand.Is4Story is set. Other brands log the refusal and exit with 1.
                if (!Brand.Is4Story)
                {
                    Log(opt.BaseDir, "--apply-compat gibt es nur im 4Story-Launcher");
                    return 1;
                }
                // The client path is BaseDir combined with ClientExe, and progress messages go to
                // the log file. No exception handler surrounds this call.
                FourStory.PrepareStart(opt.BaseDir, Path.Combine(opt.BaseDir, opt.Config.ClientExe), s => Log(opt.BaseDir, s));
                return 0;
            }
            else if (gameLanguage != null)
            {
                if (!Brand.Is4Story)
                {
                    Log(opt.BaseDir, "--write-game-language gibt es nur im 4Story-Launcher");
                    return 1;
                }
                try
                {
                    // Loads, changes one field and saves, so the other stored game settings are
                    // left as they were.
                    FourStorySettings settings = GameSettings.Load4Story(opt);
                    settings.GameLanguage = gameLanguage;
                    settings.Save();
                    rc = 0;
                }
                catch (Exception ex)
                {
                    Log(opt.BaseDir, "--write-game-language: " + ex);
                    rc = 1;
                }
            }
            else if (settingsArgs != null && Brand.Is4Story)
            {
                try
                {
                    // Expects WIDTHxHEIGHT, for example "1920x1080", which splits into 1920 and
                    // 1080. A value without an 'x' fails on size[1], and that failure is logged as
                    // exit code 1.
                    string[] size = settingsArgs[0].ToLowerInvariant().Split('x');
                    // The boolean is true unless the second value starts with "full" in any case.
                    // The third value is lower-cased before it is passed on.
                    GameSettings.Apply4Story(opt, GameSettings.Load4Story(opt), int.Parse(size[0]), int.Parse(size[1]),
                        !settingsArgs[1].StartsWith("full", StringComparison.OrdinalIgnoreCase),
                        settingsArgs[2].ToLowerInvariant(), null, null);
                    rc = 0;
                }
                catch (Exception ex)
                {
                    Log(opt.BaseDir, "--write-settings: " + ex);
                    rc = 1;
                }
            }
            else if ((soundArgs != null || readSound) && Brand.Is4Story)
            {
                try
                {
                    FourStorySettings settings = GameSettings.Load4Story(opt);
                    if (soundArgs != null)
                    {
                        // Only the exact word "on", in any case, sets Muted. The first two values
                        // must be invariant-culture integers, or the catch block returns 1.
                        GameSettings.ApplySound4Story(settings, new FourStorySound
                        {
                            MusicPercent = int.Parse(soundArgs[0], CultureInfo.InvariantCulture),
                            EffectsPercent = int.Parse(soundArgs[1], CultureInfo.InvariantCulture),
                            Muted = soundArgs[2].Equals("on", StringComparison.OrdinalIgnoreCase)
                        });
                        settings.Save();
                        // Reloads after saving, so the values logged below are the stored ones
                        // rather than the ones just set in memory.
                        settings = GameSettings.Load4Story(opt);
                    }
                    // The log line reports the registry key under HKCU, which helps check what the
                    // game will read.
                    FourStorySound sound = GameSettings.ReadSound4Story(settings);
                    Log(opt.BaseDir, "Sound: master=" + sound.MasterPercent + " music=" + sound.MusicPercent
                        + " effects=" + sound.EffectsPercent + " muted=" + (sound.Muted ? 1 : 0)
                        + " key=HKCU\\" + settings.KeyPath);
                    rc = 0;
                }
                catch (Exception ex)
                {
                    Log(opt.BaseDir, "--write-sound/--read-sound: " + ex);
                    rc = 1;
                }
            }
            else if (settingsArgs != null)
            {
                try
                {
                    // Non-Is4Story variant of the settings write. It parses the same way but goes
                    // through GameConfig and does not reload after applying.
                    string[] size = settingsArgs[0].ToLowerInvariant().Split('x');
                    GameSettings.Apply(opt, GameConfig.Load(opt.BaseDir), int.Parse(size[0]), int.Parse(size[1]),
                        !settingsArgs[1].StartsWith("full", StringComparison.OrdinalIgnoreCase),
                        settingsArgs[2].ToLowerInvariant(), null);
                    rc = 0;
                }
                catch (Exception ex)
                {
                    Log(opt.BaseDir, "--write-settings: " + ex);
                    rc = 1;
                }
            }
            else if (soundArgs != null || readSound)
            {
                try
                {
                    GameConfig config = GameConfig.Load(opt.BaseDir);
                    if (soundArgs != null)
                    {
                        // The second value becomes VoiceLevel here, whereas the Is4Story branch
                        // uses it for EffectsPercent.
                        GameSettings.ApplySound(opt, config, new SoundSettings
                        {
                            MusicPercent = int.Parse(soundArgs[0], CultureInfo.InvariantCulture),
                            VoiceLevel = int.Parse(soundArgs[1], CultureInfo.InvariantCulture),
                            Muted = soundArgs[2].Equals("on", StringComparison.OrdinalIgnoreCase)
                        });
                        // Saved before reading back from the same in-memory config object.
                        config.Save();
                    }
                    SoundSettings sound = GameSettings.ReadSound(opt, config);
                    Log(opt.BaseDir, "Sound: music=" + sound.MusicPercent + " voice=" + sound.VoiceLevel
                        + " muted=" + (sound.Muted ? 1 : 0));
                    rc = 0;
                }
                catch (Exception ex)
                {
                    Log(opt.BaseDir, "--write-sound/--read-sound: " + ex);
                    rc = 1;
                }
            }
            else
            {
                // Patch-only returns before the mutex is created, so it can run next to an open
                // launcher window.
                if (opt.PatchOnly) return RunPatchOnly(opt);

                // Einzelinstanz per Mutex: ein zweiter Start beendet sich wieder.
                // Ausgenommen sind die Screenshot-Session und der Start nach
                // einem Launcher-Update.
                bool createdNew;
                // The constructor requests initial ownership. createdNew is false when another
                // process already created this mutex name.
                using (var mutex = new Mutex(true, @"Veltedor-4Story.SingleInstance", out createdNew))
                {
                    // Autostart-Instanz bei schon offenem Launcher: auf den alten
                    // Client warten und an die laufende Instanz uebergeben.
                    if (!createdNew && opt.ScreenshotPath == null && !opt.AfterUpdate
                        && (!opt.AutoStart || HandOverAutoStart(opt, mutex)))
                        return 0;

                    // InitializeComponent must run before Loc.Apply and the window, so that the
                    // application resources exist when the language is applied.
                    var app = new App();
                    app.InitializeComponent();
                    Loc.Apply(opt.Config.Language);
                    // Application.Run blocks until shutdown and returns the application exit code.
                    // That code becomes this process's exit code.
                    rc = app.Run(new MainWindow(opt));
                }
            }
            return rc;
        }

        // Autostart bei schon laufendem Launcher: erst auf den alten Client
        // warten, dann die laufende Instanz per Event anstossen. Wird der
        // Mutex in der Zwischenzeit frei, startet diese Instanz selbst.
        private static bool HandOverAutoStart(LaunchOptions opt, Mutex mutex)
        {
            Log(opt.BaseDir, "--autostart: Launcher laeuft bereits, warte auf PID " + opt.WaitPid);
            // Returns true when the pid is 0 or less, when the process is gone, or when it is this
            // process or started after it. It returns false after AutoStart.MaxWait, which is five
            // minutes.
            bool exited = AutoStart.WaitForExit(opt.WaitPid, CancellationToken.None);
            Log(opt.BaseDir, exited ? "alter Client beendet"
                : "Wartezeit abgelaufen, alter Client laeuft noch");
            // Cleared after the wait, so anything that later reads opt, including a MainWindow
            // started by this instance, sees no client pending.
            opt.WaitPid = 0;

            // Each round lasts about 500 ms when the mutex stays held, so the 15-second window
            // allows about 30 signal attempts.
            DateTime until = DateTime.UtcNow.AddSeconds(15);
            while (DateTime.UtcNow < until)
            {
                // Succeeds only once the running launcher has created the named event with
                // AutoStart.CreateListener. Until then OpenExisting throws, and Signal returns
                // false.
                if (AutoStart.Signal())
                {
                    Log(opt.BaseDir, "--autostart an laufenden Launcher uebergeben");
                    return true;
                }
                bool acquired;
                // An abandoned mutex is still acquired by the waiting thread, so it counts as
                // free.
                try { acquired = mutex.WaitOne(500); }
                catch (AbandonedMutexException) { acquired = true; }
                // Returning false makes Main build its own window while it holds the mutex it just
                // acquired.
                if (acquired)
                {
                    Log(opt.BaseDir, "--autostart: kein Launcher mehr aktiv, starte selbst");
                    return false;
                }
            }
            // Returning true makes Main exit with 0 even though no handover happened.
            Log(opt.BaseDir, "--autostart: laufender Launcher antwortet nicht");
            return true;
        }

        /// <summary>
        /// Sends the diagnostic to the transport chosen by Brand. It prints to the parent console
        /// and returns 0 on success.
        /// </summary>
        private static int RunGuardTicketTest(LaunchOptions opt, string[] testArgs)
        {
            AttachConsole(-1);
            switch (Brand.GuardTicketTransport)
            {
                case GuardTransport.Website:
                    string ticket = GuardTicket.Website.FetchAsync(opt.Config.GuardTicketUrl,
                        s => Log(opt.BaseDir, s), 5000).GetAwaiter().GetResult();
                    Console.WriteLine(ticket ?? "");
                    try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "veltedor_guard_ticket_test.txt"), ticket ?? ""); }
                    catch { }
                    // A null ticket prints an empty line and gives exit code 4.
                    return ticket == null ? 4 : 0;
                case GuardTransport.LoginServer:
                    return RunLoginServerTicketTest(opt, testArgs[0], testArgs[1]);
                default:
                    Log(opt.BaseDir, "--guard-ticket-test: dieser Launcher holt kein Guard-Ticket");
                    return 1;
            }
        }

        private static int RunLoginServerTicketTest(LaunchOptions opt, string host, string portText)
        {
            void Out(string s) { Console.WriteLine(s); Log(opt.BaseDir, s); }

            // The port must be an invariant-culture integer, or the test ends with 1 before any
            // network call.
            if (!int.TryParse(portText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int port))
            {
                Out("--guard-ticket-test: ungueltiger Port " + portText);
                return 1;
            }
            Out("Guard-Ticket-Test: " + host + ":" + port + " Version " + GuardTicket.LauncherVersion
                + " Variante " + GuardTicket.Variant);
            // Blocks on the async fetch with GetAwaiter().GetResult() and passes no cancellation.
            // The env line below is printed whether or not the fetch succeeded.
            GuardTicketResult result = GuardTicket.LoginServer.FetchAsync(host, port, GuardTicket.LauncherVersion,
                CancellationToken.None, null).GetAwaiter().GetResult();
            if (result.Ok)
                Out("Guard-Ticket OK: result=" + result.Result + " ttl=" + result.TtlSeconds + " ticket=" + result.Ticket);
            else
                Out("Guard-Ticket FEHLER: result=" + result.Result + " error=" + result.Error);
            Out("VELTEDOR_GUARD_TICKET=" + result.EnvValue);
            // A failed fetch returns 2, which a script can tell apart from a bad port (1).
            return result.Ok ? 0 : 2;
        }

        /// <summary>
        /// Always returns 3. With headless true a console line is printed, and otherwise a modal
        /// notice is shown, which needs the App and language set up first.
        /// </summary>
        private static int RefuseTemp(LaunchOptions opt, bool headless)
        {
            if (headless)
            {
                AttachConsole(-1);
                Console.WriteLine("Bitte entpacke zuerst den Ordner Veltedor-4Story und starte den Launcher dort. "
                                  + "(Start aus einem Temp-Ordner: " + opt.BaseDir + ")");
                return 3;
            }
            var app = new App();
            app.InitializeComponent();
            Loc.Apply(opt.Config.Language);
            new NoticeWindow(Loc.Get("Str.Temp.Title"), Loc.Get("Str.Temp.Text"),
                    Loc.Get("Str.Notice.Ok"))
                { Hint = Loc.Get("Str.Temp.Hint") }.ShowDialog();
            return 3;
        }

        /// <summary>
        /// Copies the launcher into its own folder, starts the copy with the same arguments, and
        /// schedules the old folder for deletion.
        /// </summary>
        private static int RelocateAndRestart(LaunchOptions opt, string[] args, bool headless)
        {
            string newExe, oldDir;
            try
            {
                // Returns the path of the new exe and reports the folder it left through oldDir.
                newExe = Installer.Relocate(opt.ExePath, out oldDir);
            }
            catch (Exception ex)
            {
                if (headless)
                {
                    AttachConsole(-1);
                    Console.WriteLine("FEHLER: Ordner Veltedor-4Story konnte nicht angelegt werden: " + ex.Message);
                    return 1;
                }
                var app = new App();
                app.InitializeComponent();
                Loc.Apply(opt.Config.Language);
                new NoticeWindow(Loc.Get("Str.Relocate.ErrTitle"),
                    Loc.Format("Str.Relocate.ErrText", ex.Message),
                    Loc.Get("Str.Notice.Ok")).ShowDialog();
                return 1;
            }

            // Gleiche Argumente an die neue Kopie, plus Herkunft fuer die
            // Altordner-Aufraeumung. Im Headless-Modus wird auf die Kopie
            // gewartet und ihr Exit-Code zurueckgegeben.
            var sb = new StringBuilder();
            // Rebuilds a command line from the original args, not from RawArgs, so every flag
            // reaches the copy. Only arguments containing a space are wrapped in quotes.
            foreach (string arg in args)
                sb.Append(arg.IndexOf(' ') >= 0 ? "\"" + arg + "\"" : arg).Append(' ');
            // The trailing backslash is removed because a backslash right before the closing quote
            // would escape that quote when Windows parses the arguments.
            sb.Append("--relocated-from \"").Append(opt.BaseDir.TrimEnd('\\')).Append('"');

            var psi = new System.Diagnostics.ProcessStartInfo(newExe, sb.ToString())
            {
                WorkingDirectory = Path.GetDirectoryName(newExe),
                UseShellExecute = false
            };
            // Runs the copy directly from its own folder as the working directory.
            var child = System.Diagnostics.Process.Start(psi);
            int rc = 0;
            // In GUI mode rc stays 0 and this process returns at once. Headless callers instead
            // get the copy's exit code after it finishes.
            if (headless)
            {
                AttachConsole(-1);
                Console.WriteLine("Launcher in eigenen Ordner verschoben: " + Path.GetDirectoryName(newExe));
                child.WaitForExit();
                rc = child.ExitCode;
            }
            // Called only after the child has started, or has finished in headless mode, so the
            // old folder is not needed any more.
            Installer.DeleteAfterExit(oldDir);
            return rc;
        }

        /// <summary>
        /// Appends a timestamped line to launcher.log. Every error is swallowed, so a logging
        /// failure never breaks the caller.
        /// </summary>
        public static void Log(string baseDir, string msg)
        {
            lock (_logLock)
            {
                try
                {
                    // The folder comes from the first caller's baseDir. Later calls write to the
                    // same file whatever baseDir they pass.
                    if (_log == null)
                    {
                        string dir = Path.Combine(baseDir, ".dallatro");
                        Directory.CreateDirectory(dir);
                        // append is false, so each process run truncates the previous log.
                        // AutoFlush keeps lines on disk if the process ends abruptly.
                        _log = new StreamWriter(Path.Combine(dir, "launcher.log"), false, new UTF8Encoding(false)) { AutoFlush = true };
                    }
                    // Uses local time with milliseconds and no date, so lines from one run sort in
                    // order.
                    _log.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg);
                }
                catch { }
            }
        }

        // IProgress, dessen Report konkurrenzsicher ist: parallele Download-
        // Threads melden ueber denselben Kanal.
        private sealed class SyncProgress : IProgress<PatchProgress>
        {
            /// <summary>
            /// Callback supplied by RunPatchOnly. Only one thread at a time runs it.
            /// </summary>
            private readonly Action<PatchProgress> _report;
            public SyncProgress(Action<PatchProgress> report) { _report = report; }
            /// <summary>
            /// Locks on this instance, so parallel download threads never run the throttling code
            /// in RunPatchOnly at the same time.
            /// </summary>
            public void Report(PatchProgress value) { lock (this) _report(value); }
        }

        // Headless: --patch-only
        private static int RunPatchOnly(LaunchOptions opt)
        {
            // Output goes to both the parent console and the log through Out.
            AttachConsole(-1);
            void Out(string s) { Console.WriteLine(s); Log(opt.BaseDir, s); }

            Out("Veltedor-4Story " + Patcher.CurrentVersion + " --patch-only in " + opt.BaseDir);
            // With no mirrors configured, nothing is downloaded and the exit code is 2, the same
            // as the offline result.
            if (opt.Config.PatchMirrors.Count == 0)
            {
                Out("FEHLER: keine Patch-URL in launcher.ini");
                return 2;
            }

            // These counters are shared by all reporting threads, and SyncProgress's lock
            // serialises access to them.
            int lastPct = -1, lastIdx = -1;
            var progress = new SyncProgress(p =>
            {
                // Only the download phase is printed.
                if (p.Phase != PatchPhase.Downloading) return;
                int pct = (int)p.Percent;
                // Prints when the file index changes or the percentage enters a new tens bucket.
                // For index 3, 12% prints, 17% is skipped and 20% prints.
                if (p.Index == lastIdx && (pct / 10) == (lastPct / 10)) return;
                lastPct = pct; lastIdx = p.Index;
                // Bytes per second are divided by 1024*1024 to give the MB/s shown.
                Out($"  [{pct,3}%] {p.Index}/{p.Count} {p.FileName} ({p.BytesPerSecond / (1024.0 * 1024.0):0.00} MB/s)");
            });

            try
            {
                // A start right after an update, or --no-self-update, never self-updates again.
                bool selfUpdate = !opt.NoSelfUpdate && !opt.AfterUpdate;
                var patcher = new Patcher(opt.Config, opt.BaseDir, opt.ExePath, allowSelfUpdate: selfUpdate, progress) { Log = Out };
                var res = patcher.RunAsync(opt.Repair, CancellationToken.None).GetAwaiter().GetResult();
                // After a launcher self-update, patching continues in this process with a second
                // Patcher that cannot self-update, so the client is still brought up to date.
                if (res.Outcome == PatchOutcome.RestartForLauncherUpdate)
                {
                    Out("Launcher-Self-Update eingespielt (" + res.Message + "), patche Client weiter ...");
                    // Reuses the same progress object, so the throttling counters carry over into
                    // the second run.
                    patcher = new Patcher(opt.Config, opt.BaseDir, opt.ExePath, allowSelfUpdate: false, progress) { Log = Out };
                    res = patcher.RunAsync(opt.Repair, CancellationToken.None).GetAwaiter().GetResult();
                }
                // Nur im 4Story-Launcher: nach erfolgreichem Patch verbotene
                // Dateien aus dem Spielordner entfernen.
                if (Brand.Is4Story && (res.Outcome == PatchOutcome.OkNoChanges || res.Outcome == PatchOutcome.Updated))
                    FourStory.CleanupForbidden(opt.BaseDir, Out);
                // Printed after the forbidden-file cleanup, which runs only when Brand.Is4Story is
                // set and the patch succeeded.
                Out($"Ergebnis: {res.Outcome} - {res.Message} | geladen: {res.Downloaded} ({res.BytesDownloaded / 1024.0:0.0} KiB), geloescht: {res.Deleted}");

                // Autostart "beim Login: Patch-only" legt zusaetzlich nach einem
                // erfolgreichen Patch-Lauf die Desktop-Verknuepfung an.
                if (opt.DesktopShortcut && (res.Outcome == PatchOutcome.OkNoChanges || res.Outcome == PatchOutcome.Updated))
                {
                    // Runs only after a successful patch. The reported link path is built here and
                    // assumes the name Installer uses.
                    Installer.MarkInstalled(opt.BaseDir, opt.ExePath, createDesktopShortcut: true);
                    Out("Desktop-Verknuepfung angelegt: " + Path.Combine(Installer.DesktopDir, "Veltedor 4Story.lnk"));
                }
                // Exit codes: 0 for no changes or updated, 2 for offline, 1 for every other
                // outcome or exception.
                switch (res.Outcome)
                {
                    case PatchOutcome.OkNoChanges:
                    case PatchOutcome.Updated: return 0;
                    case PatchOutcome.Offline: return 2;
                    default: return 1;
                }
            }
            catch (Exception ex) { Out("FEHLER: " + ex); return 1; }
        }
    }
}
