/*
 * Runs GuardTicket against local helper servers. A login-server script grants or refuses a ticket
 * depending on its extra argument, a port with no listener gives an error result, and a file
 * mirror serves the website ticket.
 */
using System.IO;
using System.Threading;
using SydeRel.Core;
using Xunit;

namespace SydeRel.Tests
{
    public class GuardTicketTests
    {
        /// <summary>
        /// Blocks on the async fetch with the current LauncherVersion and no cancellation, so every
        /// test reads the result synchronously.
        /// </summary>
        static GuardTicketResult Fetch(int port) => GuardTicket.LoginServer.FetchAsync("127.0.0.1", port,
            GuardTicket.LauncherVersion, CancellationToken.None, null).GetAwaiter().GetResult();

        [Fact]
        public void LoginServerHandsOutTicket()
        {
            using (var stub = new Stub("login-server.py", "{0}"))
            {
                GuardTicketResult r = Fetch(stub.Port);
                Assert.True(r.Ok);
                Assert.Equal(0, r.Result);
                Assert.Equal(300, r.TtlSeconds);
                Assert.Matches("^[0-9a-f]{32}$", r.Ticket);
                Assert.Equal(r.Ticket, r.EnvValue);
            }
        }

        [Fact]
        public void RefusalAndMissingServerGiveNoTicket()
        {
            // Passing LauncherVersion + 1 as the script's second argument makes it answer result
            // 1; a refused ticket leaves EnvValue empty.
            using (var stub = new Stub("login-server.py", "{0} " + (GuardTicket.LauncherVersion + 1)))
            {
                GuardTicketResult refused = Fetch(stub.Port);
                Assert.False(refused.Ok);
                Assert.Equal(1, refused.Result);
                Assert.Equal("abgelehnt (result 1)", refused.Error);
                Assert.Equal("", refused.EnvValue);
            }
            // Nothing listens on a free port, so the fetch returns result -1 with an error message
            // instead of throwing.
            GuardTicketResult none = Fetch(Stub.FreePort());
            Assert.False(none.Ok);
            Assert.Equal(-1, none.Result);
            Assert.False(string.IsNullOrEmpty(none.Error));
        }

        [Fact]
        public void WebsiteGivesTrimmedBodyOrNull()
        {
            string dir = TempDir.Create();
            File.WriteAllText(Path.Combine(dir, "ticket.txt"), "  abc123\n");
            using (var stub = new Stub("patch-mirror.sh", "\"" + dir + "\" {0}"))
            {
                string url = "http://127.0.0.1:" + stub.Port + "/";
                // Leading spaces and the trailing newline are trimmed from the body, and a missing
                // file yields null rather than an exception.
                Assert.Equal("abc123", GuardTicket.Website.FetchAsync(url + "ticket.txt", null, 5000).GetAwaiter().GetResult());
                Assert.Null(GuardTicket.Website.FetchAsync(url + "fehlt.txt", null, 5000).GetAwaiter().GetResult());
            }
        }
    }
}
