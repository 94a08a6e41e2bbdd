/*
 * Brings the game folder up to date with a manifest from the first patch mirror that answers.
 * RunAsync fetches and parses the manifest, then replaces the launcher itself if it is out of date
 * and stops there. Otherwise it deletes listed files, checks every other file, and downloads the
 * ones that do not match, four at a time. Progress is reported through IProgress, and the shared
 * PatchResult counters are updated with Interlocked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SydeRel.Core
{
    public enum PatchPhase { Checking, Downloading }
    public enum PatchOutcome { OkNoChanges, Updated, RestartForLauncherUpdate, Offline, Failed }

    public sealed class PatchProgress
    {
        public PatchPhase Phase;
        public int Index, Count;
        public string FileName;
        public double Percent, BytesPerSecond;
    }

    public sealed class PatchResult
    {
        public PatchOutcome Outcome;
        public string Message;
        public int Downloaded, Deleted;
        public long BytesDownloaded;
    }

    // Gleicht den Spielordner mit manifest.txt des ersten erreichbaren Mirrors ab:
    // "<md5> <groesse> <pfad>" oder "delete <pfad>".
    public sealed class Patcher
    {
        /// <summary>
        /// A null Md5 marks a "delete" entry; Size is used only for file entries.
        /// </summary>
        private sealed class Entry { public string Md5, Path; public long Size; }

        /// <summary>
        /// One shared HttpClient serves every Patcher instance and every download.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private readonly LauncherConfig _config;
        private readonly string _baseDir, _exePath;
        private readonly bool _allowSelfUpdate;
        private readonly IProgress<PatchProgress> _progress;
        public Action<string> Log;

        public Patcher(LauncherConfig config, string baseDir, string exePath, bool allowSelfUpdate, IProgress<PatchProgress> progress)
        {
            _config = config; _baseDir = baseDir; _exePath = Path.GetFullPath(exePath);
            _allowSelfUpdate = allowSelfUpdate; _progress = progress;
        }

        /// <summary>
        /// Uses three version parts, for example 1.4.2.
        /// </summary>
        public static string CurrentVersion => typeof(Patcher).Assembly.GetName().Version.ToString(3);

        // Der alte Prozess kann noch enden; dann bleibt die Datei bis zum naechsten Start.
        public static void CleanupOldLauncher(string exePath)
        {
            // Errors are ignored because the file may still be held by the previous process.
            try { File.Delete(exePath + ".old"); } catch { }
        }

        public async Task<PatchResult> RunAsync(bool repair, CancellationToken ct)
        {
            string root = null;
            List<Entry> entries = null;
            // Mirrors are tried in order. An unreachable server, an HTTP error or a manifest line
            // that fails to parse all move on to the next mirror. Cancellation is not caught here.
            foreach (string mirror in _config.PatchMirrors)
            {
                string url = mirror.EndsWith("/") ? mirror : mirror + "/";
                try { entries = Parse(Encoding.UTF8.GetString(await GetAsync(url + "manifest.txt", ct))); root = url; break; }
                catch (Exception ex) when (!ct.IsCancellationRequested) { Log?.Invoke("Mirror " + mirror + " nicht erreichbar: " + ex.Message); }
            }
            // Offline is returned only when no mirror gave a usable manifest.
            if (root == null) return new PatchResult { Outcome = PatchOutcome.Offline, Message = "Kein Patch-Server erreichbar" };

            var res = new PatchResult();
            try
            {
                // Finds the manifest entry whose local path is the running exe, comparing full
                // paths case-insensitively.
                Entry self = entries.FirstOrDefault(e => e.Md5 != null && string.Equals(Local(e), _exePath, StringComparison.OrdinalIgnoreCase));
                // The launcher is always checked by MD5, even without repair. When self-update is
                // off, its entry is still left out of the normal downloads.
                if (self != null && _allowSelfUpdate && !Matches(self, true))
                {
                    // Downloads to a .new file, then renames the running exe to .old and moves the
                    // new file into place. A running exe can be renamed but not overwritten.
                    await DownloadAsync(root, self, _exePath + ".new", 1, 1, res, ct);
                    File.Delete(_exePath + ".old");
                    File.Move(_exePath, _exePath + ".old");
                    File.Move(_exePath + ".new", _exePath);
                    res.Outcome = PatchOutcome.RestartForLauncherUpdate;
                    res.Message = "neuer Launcher " + self.Path;
                    return res;
                }
                // Delete entries only count when the file actually existed.
                foreach (Entry e in entries.Where(e => e.Md5 == null && File.Exists(Local(e))))
                {
                    File.Delete(Local(e));
                    res.Deleted++;
                }
                var files = entries.Where(e => e.Md5 != null && e != self).ToList();
                var needed = new List<Entry>();
                // Checks files one by one. Without repair only the size is compared; with repair
                // the MD5 is also computed.
                for (int i = 0; i < files.Count; i++)
                {
                    _progress?.Report(new PatchProgress { Phase = PatchPhase.Checking, Index = i + 1, Count = files.Count, FileName = files[i].Path });
                    if (!Matches(files[i], repair)) needed.Add(files[i]);
                }
                // The semaphore lets at most four downloads run at once. Index i is the position
                // in needed, so progress shows, for example, 3 of 10 even when the downloads
                // finish out of order.
                using (var gate = new SemaphoreSlim(4))
                    await Task.WhenAll(needed.Select(async (e, i) =>
                    {
                        await gate.WaitAsync(ct);
                        try { await DownloadAsync(root, e, Local(e), i + 1, needed.Count, res, ct); }
                        finally { gate.Release(); }
                    }));
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                res.Outcome = PatchOutcome.Failed;
                res.Message = ex.Message;
                return res;
            }
            bool changed = res.Downloaded + res.Deleted > 0;
            res.Outcome = changed ? PatchOutcome.Updated : PatchOutcome.OkNoChanges;
            res.Message = changed ? res.Downloaded + " Dateien geladen, " + res.Deleted + " geloescht" : "Alles aktuell";
            return res;
        }

        private static List<Entry> Parse(string manifest)
        {
            var list = new List<Entry>();
            foreach (string raw in manifest.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                // "delete " is seven characters, so the rest of the line is the path.
                if (line.StartsWith("delete ")) { list.Add(new Entry { Path = line.Substring(7) }); continue; }
                // The split is limited to three parts, so a path may contain spaces. A line with
                // fewer than three fields or a non-numeric size throws, and RunAsync treats that
                // mirror as unusable.
                string[] p = line.Split(new[] { ' ' }, 3);
                list.Add(new Entry { Md5 = p[0], Size = long.Parse(p[1]), Path = p[2] });
            }
            return list;
        }

        /// <summary>
        /// Manifest paths use '/' and are resolved under the base folder.
        /// </summary>
        private string Local(Entry e) => Path.GetFullPath(Path.Combine(_baseDir, e.Path.Replace('/', Path.DirectorySeparatorChar)));

        private bool Matches(Entry e, bool checkMd5)
        {
            var info = new FileInfo(Local(e));
            // The size is checked first, so the costly MD5 runs only for files that exist with the
            // right length. The hashes are compared in lowercase hex.
            return info.Exists && info.Length == e.Size && (!checkMd5 || Md5(info.FullName) == e.Md5.ToLowerInvariant());
        }

        private static string Md5(string path)
        {
            using (var md5 = MD5.Create())
            using (var s = File.OpenRead(path))
                return string.Concat(md5.ComputeHash(s).Select(b => b.ToString("x2")));
        }

        private static async Task<byte[]> GetAsync(string url, CancellationToken ct)
        {
            using (var r = await Http.GetAsync(url, ct))
                return await r.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync();
        }

        private async Task DownloadAsync(string root, Entry e, string target, int index, int count, PatchResult res, CancellationToken ct)
        {
            // Data goes into a .part file first, so the target is replaced only after the hash
            // checks out.
            string part = target + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            var sw = Stopwatch.StartNew();
            long read = 0;
            using (var r = await Http.GetAsync(root + Uri.EscapeUriString(e.Path), HttpCompletionOption.ResponseHeadersRead, ct))
            using (var src = await r.EnsureSuccessStatusCode().Content.ReadAsStreamAsync())
            using (var dst = File.Create(part))
            {
                var buf = new byte[81920];
                int n;
                do
                {
                    n = await src.ReadAsync(buf, 0, buf.Length, ct);
                    await dst.WriteAsync(buf, 0, n, ct);
                    read += n;
                    // Percent is based on the manifest size: 40960 of 81920 bytes gives 50. An
                    // empty file reports 100. Speed divides by at least 1 ms.
                    _progress?.Report(new PatchProgress
                    {
                        Phase = PatchPhase.Downloading, Index = index, Count = count, FileName = e.Path,
                        Percent = e.Size > 0 ? read * 100.0 / e.Size : 100,
                        BytesPerSecond = read / Math.Max(sw.Elapsed.TotalSeconds, 0.001)
                    });
                } while (n > 0);
            }
            // A hash mismatch removes the partial file and throws, and RunAsync reports the whole
            // run as Failed.
            if (Md5(part) != e.Md5.ToLowerInvariant())
            {
                File.Delete(part);
                throw new InvalidDataException("MD5 stimmt nicht: " + e.Path);
            }
            // File.Move cannot overwrite, so any existing target is deleted first.
            if (File.Exists(target)) File.Delete(target);
            File.Move(part, target);
            Interlocked.Increment(ref res.Downloaded);
            Interlocked.Add(ref res.BytesDownloaded, read);
        }
    }
}
