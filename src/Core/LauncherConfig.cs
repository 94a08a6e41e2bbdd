/*
 * Loads launcher.ini from the base folder into a LauncherConfig with defaults. Keys are matched
 * case-insensitively, unknown keys are ignored, and a missing file gives the defaults.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SydeRel.Core
{
    // launcher.ini im Basisordner: Key=Value, Kommentare mit ; oder #.
    public sealed class LauncherConfig
    {
        public string ClientExe = "4Story.exe";
        public string Language = "";
        public List<string> PatchMirrors = new List<string>();
        public string GuardTicketUrl;
        public string LoginServer;

        public static LauncherConfig Load(string baseDir)
        {
            var c = new LauncherConfig();
            string path = Path.Combine(baseDir, "launcher.ini");
            if (!File.Exists(path)) return c;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                // Blank lines, ; and # comments, and lines without '=' are skipped. The key is the
                // trimmed text before the first '=', so "PatchUrl = x" sets a value.
                if (line.Length == 0 || line[0] == ';' || line[0] == '#' || eq < 0) continue;
                string value = line.Substring(eq + 1).Trim();
                switch (line.Substring(0, eq).Trim().ToLowerInvariant())
                {
                    case "clientexe": c.ClientExe = value; break;
                    case "language": c.Language = value; break;
                    // PatchUrl may appear several times; each one adds a mirror, and mirrors are
                    // tried in file order.
                    case "patchurl": c.PatchMirrors.Add(value); break;
                    case "guardticketurl": c.GuardTicketUrl = value; break;
                    case "loginserver": c.LoginServer = value; break;
                }
            }
            return c;
        }
    }
}
