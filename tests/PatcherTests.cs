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
        sealed class Reports : List<PatchProgress>, IProgress<PatchProgress>
        {
            public void Report(PatchProgress p) { lock (this) Add(p); }
        }

        static string Write(string dir, string path, string text)
        {
            string full = Path.Combine(dir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
            return full;
        }

        static PatchResult Run(string game, bool repair, bool selfUpdate, IProgress<PatchProgress> progress, List<string> log, params int[] ports)
        {
            var config = new LauncherConfig();
            config.PatchMirrors.AddRange(ports.Select(p => "http://127.0.0.1:" + p));
            var patcher = new Patcher(config, game, Path.Combine(game, "Launcher.exe"), selfUpdate, progress) { Log = log == null ? (Action<string>)null : log.Add };
            return patcher.RunAsync(repair, CancellationToken.None).GetAwaiter().GetResult();
        }

        [Fact]
        public void PatchesFreshFolderThenHasNoChanges()
        {
            string mirror = TempDir.Create(), game = TempDir.Create();
            Write(mirror, "data/big.bin", new string('x', 300000));
            Write(mirror, "mit leer.txt", "hallo");
            Write(game, "old.dat", "alt");
            using (var stub = new Stub("patch-mirror.sh", "\"" + mirror + "\" {0} old.dat"))
            {
                var reports = new Reports();
                PatchResult res = Run(game, false, true, reports, null, stub.Port);
                Assert.Equal(PatchOutcome.Updated, res.Outcome);
                Assert.Equal(2, res.Downloaded);
                Assert.Equal(1, res.Deleted);
                Assert.Equal(300005, res.BytesDownloaded);
                Assert.Equal(File.ReadAllBytes(Path.Combine(mirror, "data/big.bin")), File.ReadAllBytes(Path.Combine(game, "data/big.bin")));
                Assert.Equal("hallo", File.ReadAllText(Path.Combine(game, "mit leer.txt")));
                Assert.False(File.Exists(Path.Combine(game, "old.dat")));
                Assert.Contains(reports, p => p.Phase == PatchPhase.Downloading && p.FileName == "data/big.bin" && p.Percent == 100 && p.Count == 2);
                Assert.Empty(Directory.GetFiles(game, "*.part", SearchOption.AllDirectories));

                Assert.Equal(PatchOutcome.OkNoChanges, Run(game, false, true, null, null, stub.Port).Outcome);
            }
        }

        [Fact]
        public void RepairFetchesSameSizeChangeAndBadChecksumFails()
        {
            string mirror = TempDir.Create(), game = TempDir.Create();
            string source = Write(mirror, "a.txt", "original");
            using (var stub = new Stub("patch-mirror.sh", "\"" + mirror + "\" {0}"))
            {
                Assert.Equal(PatchOutcome.Updated, Run(game, false, true, null, null, stub.Port).Outcome);
                string local = Write(game, "a.txt", "ORIGINAL");
                Assert.Equal(PatchOutcome.OkNoChanges, Run(game, false, true, null, null, stub.Port).Outcome);
                Assert.Equal(PatchOutcome.Updated, Run(game, true, true, null, null, stub.Port).Outcome);
                Assert.Equal("original", File.ReadAllText(local));

                // The mirror's file no longer matches its manifest.
                File.WriteAllText(source, "verdreht");
                File.Delete(local);
                PatchResult res = Run(game, false, true, null, null, stub.Port);
                Assert.Equal(PatchOutcome.Failed, res.Outcome);
                Assert.Contains("a.txt", res.Message);
                Assert.False(File.Exists(local));
            }
        }

        [Fact]
        public void SkipsDeadMirrorAndIsOfflineWithoutAny()
        {
            string mirror = TempDir.Create(), game = TempDir.Create();
            Write(mirror, "a.txt", "x");
            int dead = Stub.FreePort();
            var log = new List<string>();
            using (var stub = new Stub("patch-mirror.sh", "\"" + mirror + "\" {0}"))
                Assert.Equal(PatchOutcome.Updated, Run(game, false, true, null, log, dead, stub.Port).Outcome);
            Assert.Contains(log, l => l.StartsWith("Mirror http://127.0.0.1:" + dead + " nicht erreichbar"));
            Assert.Equal(PatchOutcome.Offline, Run(game, false, true, null, null, dead).Outcome);
        }

        [Fact]
        public void SelfUpdateOnlyWhenAllowed()
        {
            string mirror = TempDir.Create(), game = TempDir.Create();
            Write(mirror, "Launcher.exe", "neu");
            string exe = Write(game, "Launcher.exe", "alt");
            using (var stub = new Stub("patch-mirror.sh", "\"" + mirror + "\" {0}"))
            {
                Assert.Equal(PatchOutcome.OkNoChanges, Run(game, false, false, null, null, stub.Port).Outcome);
                Assert.Equal("alt", File.ReadAllText(exe));

                Assert.Equal(PatchOutcome.RestartForLauncherUpdate, Run(game, false, true, null, null, stub.Port).Outcome);
                Assert.Equal("neu", File.ReadAllText(exe));
                Assert.Equal("alt", File.ReadAllText(exe + ".old"));
                Patcher.CleanupOldLauncher(exe);
                Assert.False(File.Exists(exe + ".old"));
            }
        }
    }
}
