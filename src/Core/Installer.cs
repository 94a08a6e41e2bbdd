/*
 * Manages where the launcher lives on disk. Classify decides whether it runs from a temporary
 * extraction, an installed game folder or a loose location. Relocate copies the exe and
 * launcher.ini into a subfolder named FolderName. MarkInstalled writes a marker file and can
 * create a desktop shortcut. DeleteAfterExit and Uninstall hand deletions to a delayed cmd.exe
 * process, because files of the running process cannot be removed while it runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace SydeRel.Core
{
    public enum StartPlace { Installed, Temp, Loose }

    // Ablage des Launchers: eigener Ordner Veltedor-4Story, Marker, Desktop-Link, Deinstallation.
    public static class Installer
    {
        public const string FolderName = "Veltedor-4Story";
        private const string ShortcutName = "Veltedor 4Story.lnk";

        public static string DesktopDir => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        public static StartPlace Classify(string baseDir, string exePath, string clientExe)
        {
            // The trailing separator is removed and then added back once, so the prefix test
            // against the temp path gives the same result for "x\" and "x".
            string dir = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar);
            // Ein im Explorer geoeffnetes Zip startet aus dem Temp-Ordner.
            if ((dir + Path.DirectorySeparatorChar).StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase))
                return StartPlace.Temp;
            // Any one sign makes the folder count as installed: the folder name, the client exe,
            // or the marker written by MarkInstalled.
            if (string.Equals(Path.GetFileName(dir), FolderName, StringComparison.OrdinalIgnoreCase)
                || File.Exists(Path.Combine(dir, clientExe)) || File.Exists(Marker(dir)))
                return StartPlace.Installed;
            return StartPlace.Loose;
        }

        public static string Relocate(string exePath, out string oldDir)
        {
            // The new folder is created beside the current exe, and oldDir tells the caller what
            // DeleteAfterExit should clean up later.
            oldDir = Path.GetDirectoryName(Path.GetFullPath(exePath));
            string dir = Path.Combine(oldDir, FolderName);
            Directory.CreateDirectory(dir);
            string newExe = Path.Combine(dir, Path.GetFileName(exePath));
            // Both copies overwrite files already in the target folder.
            File.Copy(exePath, newExe, true);
            string ini = Path.Combine(oldDir, "launcher.ini");
            if (File.Exists(ini)) File.Copy(ini, Path.Combine(dir, "launcher.ini"), true);
            return newExe;
        }

        // Die laufende Exe kann sich nicht selbst loeschen: cmd.exe erledigt das nach ihrem Ende.
        public static void DeleteAfterExit(string oldDir)
        {
            // Uses the entry assembly's file name, so this is the exe that is running now, which
            // cmd deletes from oldDir after a delay.
            string exe = Path.GetFileName(Assembly.GetEntryAssembly().Location);
            Deferred("del /f /q \"" + Path.Combine(oldDir, exe) + "\" \"" + Path.Combine(oldDir, "launcher.ini") + "\"");
        }

        public static void Uninstall(string baseDir, string exePath, string clientExe)
        {
            string dir = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar);
            // Refuses to delete a folder that holds neither the client nor the launcher, because
            // the whole directory is later removed recursively.
            if (!File.Exists(Path.Combine(dir, clientExe)) && !File.Exists(Path.Combine(dir, Path.GetFileName(exePath))))
                throw new InvalidOperationException("Kein Spielordner, weder " + clientExe + " noch der Launcher liegen in " + dir);
            string link = Path.Combine(DesktopDir, ShortcutName);
            if (File.Exists(link)) File.Delete(link);
            // The whole folder is removed by a delayed cmd process after the launcher exits; only
            // the desktop link is deleted right away.
            Deferred("rmdir /s /q \"" + dir + "\"");
        }

        public static void MarkInstalled(string baseDir, string exePath, bool createDesktopShortcut)
        {
            Directory.CreateDirectory(Path.Combine(baseDir, ".dallatro"));
            // The marker file holds the launcher's exe path, and its existence is what Classify
            // checks.
            File.WriteAllText(Marker(baseDir), exePath);
            if (!createDesktopShortcut) return;
            // The shortcut is made through the WScript.Shell COM object, with the base folder as
            // its working directory.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic link = shell.CreateShortcut(Path.Combine(DesktopDir, ShortcutName));
            link.TargetPath = exePath;
            link.WorkingDirectory = baseDir;
            link.Save();
        }

        private static string Marker(string dir) => Path.Combine(dir, ".dallatro", "installed");

        private static void Deferred(string command)
        {
            // cmd waits 3 seconds so the launcher can exit first, then runs the command. It starts
            // in the temp folder so its own working directory does not lock a folder that is being
            // deleted.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 3 /nobreak >nul & " + command)
            {
                CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetTempPath()
            });
        }
    }
}
