/*
 * Prepares the game client's start and removes files that would inject code into it. PrepareStart
 * writes a per-user Windows compatibility layer entry for the client exe. CleanupForbidden deletes
 * .asi files and known proxy DLL names from the base folder. Both report only through the optional
 * log callback.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace SydeRel.Core
{
    // Vor- und Nacharbeiten nur fuer den 4Story-Client.
    public static class FourStory
    {
        private const string LayersKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
        private static readonly string[] ProxyDlls = { "d3d9.dll", "dinput8.dll", "version.dll", "winmm.dll" };

        public static void PrepareStart(string baseDir, string clientExePath, Action<string> log)
        {
            string exe = Path.GetFullPath(clientExePath);
            if (!File.Exists(exe)) { log?.Invoke("Client nicht gefunden: " + exe); return; }
            // The entry is keyed by the full exe path, so it applies only to that exact client
            // location. CreateSubKey opens the Layers key under HKCU, or creates it if absent.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(LayersKey))
                key.SetValue(exe, "~ HIGHDPIAWARE");
            log?.Invoke("Kompatibilitaet gesetzt: " + exe + " = ~ HIGHDPIAWARE");
        }

        // .asi-Dateien und Proxy-DLLs schleusen Code in den Client ein.
        public static void CleanupForbidden(string baseDir, Action<string> log)
        {
            foreach (string file in Directory.GetFiles(baseDir))
            {
                string name = Path.GetFileName(file);
                // Only the top level of baseDir is scanned, and names match case-insensitively:
                // D3D9.DLL is lowercased to d3d9.dll and found in ProxyDlls.
                if (!name.EndsWith(".asi", StringComparison.OrdinalIgnoreCase) && !ProxyDlls.Contains(name.ToLowerInvariant())) continue;
                File.Delete(file);
                log?.Invoke("Verbotene Datei entfernt: " + name);
            }
        }
    }
}
