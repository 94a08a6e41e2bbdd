/*
 * Checks that AutoStart.WaitForExit returns at once for no process or a younger one but gives up
 * when cancelled, and that Signal fails when nothing listens.
 */
using System;
using System.Diagnostics;
using System.Threading;
using SydeRel.Core;
using Xunit;

namespace SydeRel.Tests
{
    public class AutoStartTests
    {
        [Fact]
        public void HandoverWaitsOnlyForOlderClientAndSignalNeedsListener()
        {
            // Pid 0 means there is nothing to wait for, so the wait succeeds immediately.
            Assert.True(AutoStart.WaitForExit(0, CancellationToken.None));
            using (Process younger = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            {
                var watch = Stopwatch.StartNew();
                // The sleep process started after this test, so it is not waited on: the call
                // returns well inside five seconds instead of thirty.
                Assert.True(AutoStart.WaitForExit(younger.Id, CancellationToken.None));
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
                younger.Kill();
            }
            // Process 1 started before this one and keeps running: a cancelled wait gives up.
            Assert.False(AutoStart.WaitForExit(1, new CancellationToken(true)));
            // No launcher instance is listening here, so Signal reports false.
            Assert.False(AutoStart.Signal());
        }
    }
}
