/*
 * Fetches a one-time guard ticket for the client, either over a line-based TCP exchange with a
 * login server or by an HTTP GET to a URL. LoginServer.FetchAsync always returns a
 * GuardTicketResult and never throws; Website.FetchAsync returns the ticket text or null. Every
 * failure is logged and turned into an empty ticket, so the client is still started without one.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SydeRel.Core
{
    public sealed class GuardTicketResult
    {
        /// <summary>
        /// Ok is set only when the server answered with result 0. Failures carry Result (-1 for
        /// network or format errors) and Error.
        /// </summary>
        public bool Ok;
        public int Result;
        public int TtlSeconds;
        public string Ticket;
        public string Error;
        /// <summary>
        /// Gives an empty string for any failed fetch, so the caller can always assign it to the
        /// environment variable.
        /// </summary>
        public string EnvValue => Ok ? Ticket : "";
    }

    // Guard-Ticket fuer den Client (Umgebungsvariable VELTEDOR_GUARD_TICKET).
    public static class GuardTicket
    {
        public const int LauncherVersion = 1;
        public const string Variant = "4story";

        public static class LoginServer
        {
            // Zeile "GUARD <version> <variante>", Antwort "<result> <ttl> <ticket>".
            public static async Task<GuardTicketResult> FetchAsync(string host, int port, int launcherVersion, CancellationToken ct, Action<string> log)
            {
                string error;
                try
                {
                    using (var client = new TcpClient())
                    {
                        // Connecting and reading the reply line each get their own 5-second limit
                        // through Within.
                        await Within(client.ConnectAsync(host, port), ct);
                        NetworkStream stream = client.GetStream();
                        byte[] request = Encoding.ASCII.GetBytes("GUARD " + launcherVersion + " " + Variant + "\n");
                        await stream.WriteAsync(request, 0, request.Length, ct);
                        // Reads a single line; the server is expected to answer with one
                        // newline-terminated line.
                        Task<string> read = new StreamReader(stream, Encoding.ASCII).ReadLineAsync();
                        await Within(read, ct);
                        // A missing line becomes an empty string, so Split gives one field and the
                        // reply counts as invalid instead of throwing.
                        string[] p = (read.Result ?? "").Trim().Split(' ');
                        // Exactly three space-separated fields are needed, and the first two must
                        // be integers. The reply "0 300 abc" gives an ok ticket "abc" with a TTL
                        // of 300.
                        if (p.Length == 3 && int.TryParse(p[0], out int result) && int.TryParse(p[1], out int ttl))
                        {
                            if (result == 0) return new GuardTicketResult { Ok = true, TtlSeconds = ttl, Ticket = p[2] };
                            log?.Invoke("Guard-Ticket abgelehnt (result " + result + ")");
                            // A non-zero result is the server's refusal: its code and TTL are
                            // kept, and Ok stays false.
                            return new GuardTicketResult { Result = result, TtlSeconds = ttl, Error = "abgelehnt (result " + result + ")" };
                        }
                        error = "ungueltige Antwort: " + read.Result;
                    }
                }
                catch (Exception ex) { error = ex.Message; }
                log?.Invoke("Guard-Ticket nicht geholt: " + error);
                // Connection errors, timeouts and malformed replies all end here with Result -1.
                return new GuardTicketResult { Result = -1, Error = error };
            }

            private static async Task Within(Task task, CancellationToken ct)
            {
                // Races the task against a 5-second delay. Cancelling ct ends the delay early, and
                // that too is reported as a TimeoutException.
                if (await Task.WhenAny(task, Task.Delay(5000, ct)) != task) throw new TimeoutException("keine Antwort in 5 s");
                await task;
            }
        }

        public static class Website
        {
            public static async Task<string> FetchAsync(string url, Action<string> log, int timeoutMs)
            {
                // Without a configured URL nothing is requested, and null means no ticket.
                if (string.IsNullOrEmpty(url)) { log?.Invoke("Guard-Ticket: keine GuardTicketUrl"); return null; }
                try
                {
                    using (var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) })
                    using (HttpResponseMessage r = await http.GetAsync(url))
                    {
                        // Only a successful status with a non-empty body after trimming counts as
                        // a ticket. Errors, empty bodies and exceptions all give null.
                        string body = r.IsSuccessStatusCode ? (await r.Content.ReadAsStringAsync()).Trim() : "";
                        if (body.Length > 0) return body;
                        log?.Invoke("Guard-Ticket: HTTP " + (int)r.StatusCode + " ohne Ticket");
                    }
                }
                catch (Exception ex) { log?.Invoke("Guard-Ticket nicht geholt: " + ex.Message); }
                return null;
            }
        }
    }
}
