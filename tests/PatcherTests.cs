/*
 * Runs Patcher end to end. A bash mirror script serves a temp mirror folder, and the patcher
 * updates a temp game folder from it. Each test writes mirror files, starts the script (optionally
 * naming files to delete) and calls Run, which lists one mirror URL per port and blocks on
 * RunAsync. Progress reports and log lines are collected for the asserts. The tests cover fresh
 * patching, repair, checksum failure, dead mirrors and the launcher self-update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SydeRel.Core;
using Xunit;

namespace SydeRel.Tests
{
    public class PatcherTests
    {
        /// <summary>
        /// Report locks the list itself, so reports arriving from several threads cannot corrupt
        /// it.
        /// </summary>
        sealed class Reports : List<PatchProgress>, IProgress<PatchProgress>
        {
            public void Report(PatchProgress p) { lock (this) Add(p); }
        }

        readonly string _mirror = TempDir.Create(), _game = TempDir.Create();
        readonly List<string> _log = new List<string>();
        readonly Reports _reports = new Reports();

        /// <summary>
        /// Creates the parent folders of a relative path under dir, writes the text and returns the
        /// full path.
        /// </summary>
        static string Write(string dir, string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path = Path.Combine(dir, path)));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Names in deleted go to the script after the port; the first test removes old.dat this
        /// way.
        /// </summary>
        Stub Mirror(string deleted = "") => new Stub("patch-mirror.sh", "\"" + _mirror + "\" {0} " + deleted);

        PatchResult Run(bool repair, bool selfUpdate, params int[] ports)
        {
            var config = new LauncherConfig();
            config.PatchMirrors.AddRange(ports.Select(p => "http://127.0.0.1:" + p));
            // The launcher path lies inside the game folder, so a mirrored Launcher.exe counts as
            // the launcher itself; Log adds every message to _log.
            return new Patcher(config, _game, Path.Combine(_game, "Launcher.exe"), selfUpdate, _reports) { Log = _log.Add }
                .RunAsync(repair, CancellationToken.None).GetAwaiter().GetResult();
        }

        [Fact]
        public void PatchesFreshFolderThenHasNoChanges()
        {
            string big = Write(_mirror, "data/big.bin", new string('x', 300000));
            Write(_mirror, "mit leer.txt", "hallo");
            string old = Write(_game, "old.dat", "alt");
            using (Stub stub = Mirror("old.dat"))
            {
                PatchResult res = Run(false, true, stub.Port);
                Assert.Equal(PatchOutcome.Updated, res.Outcome);
                // Two files are downloaded and old.dat is deleted, with 300000 bytes for big.bin
                // plus 5 for hallo, giving 300005.
                Assert.Equal(new long[] { 2, 1, 300005 }, new long[] { res.Downloaded, res.Deleted, res.BytesDownloaded });
                Assert.Equal(File.ReadAllBytes(big), File.ReadAllBytes(Path.Combine(_game, "data/big.bin")));
                Assert.Equal("hallo", File.ReadAllText(Path.Combine(_game, "mit leer.txt")));
                Assert.False(File.Exists(old));
                // Progress must include a 100 percent report for big.bin with Count 2.
                Assert.Contains(_reports, p => p.Phase == PatchPhase.Downloading && p.FileName == "data/big.bin" && p.Percent == 100 && p.Count == 2);
                // A second run against the unchanged mirror finds nothing to do.
                Assert.Equal(PatchOutcome.OkNoChanges, Run(false, true, stub.Port).Outcome);
            }
        }

        [Fact]
        public void RepairFetchesSameSizeChangeAndBadChecksumFails()
        {
            string source = Write(_mirror, "a.txt", "original");
            using (Stub stub = Mirror())
            {
                Run(false, true, stub.Port);
                // Same length, different content: a normal run misses the change and only the
                // repair run restores it.
                string local = Write(_game, "a.txt", "ORIGINAL");
                Assert.Equal(PatchOutcome.OkNoChanges, Run(false, true, stub.Port).Outcome);
                Assert.Equal(PatchOutcome.Updated, Run(true, true, stub.Port).Outcome);
                Assert.Equal("original", File.ReadAllText(local));

                // The mirror file no longer matches the manifest checksum, so the run fails, names
                // a.txt in the message and leaves no file behind.
                File.WriteAllText(source, "verdreht"); // no longer what the manifest says
                File.Delete(local);
                PatchResult res = Run(false, true, stub.Port);
                Assert.Equal(PatchOutcome.Failed, res.Outcome);
                Assert.Contains("a.txt", res.Message);
                Assert.False(File.Exists(local));
            }
        }

        [Fact]
        public void SkipsDeadMirrorAndIsOfflineWithoutAny()
        {
            Write(_mirror, "a.txt", "x");
            int dead = Stub.FreePort();
            using (Stub stub = Mirror())
                Assert.Equal(PatchOutcome.Updated, Run(false, true, dead, stub.Port).Outcome);
            Assert.StartsWith("Mirror http://127.0.0.1:" + dead + " nicht erreichbar", _log[0]);
            // With only the dead mirror the outcome is Offline, not Failed.
            Assert.Equal(PatchOutcome.Offline, Run(false, true, dead).Outcome);
        }

        [Fact]
        public void SelfUpdateOnlyWhenAllowed()
        {
            Write(_mirror, "Launcher.exe", "neu");
            string exe = Write(_game, "Launcher.exe", "alt");
            using (Stub stub = Mirror())
            {
                // With self-update off, Launcher.exe is left alone and the run reports no changes.
                Assert.Equal(PatchOutcome.OkNoChanges, Run(false, false, stub.Port).Outcome);
                Assert.Equal("alt", File.ReadAllText(exe));
                // With self-update on, the new exe replaces the old one, the old copy is kept as
                // .old and the caller is told to restart.
                Assert.Equal(PatchOutcome.RestartForLauncherUpdate, Run(false, true, stub.Port).Outcome);
                Assert.Equal("neu", File.ReadAllText(exe));
                Assert.Equal("alt", File.ReadAllText(exe + ".old"));
            }
            // CleanupOldLauncher removes the .old copy left by the update.
            Patcher.CleanupOldLauncher(exe);
            Assert.False(File.Exists(exe + ".old"));
        }
    }
}
