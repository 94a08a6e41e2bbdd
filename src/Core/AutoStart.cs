using System;
using System.Diagnostics;
using System.Threading;

namespace SydeRel.Core
{
    // Uebergabe beim Windows-Login: eine Autostart-Instanz stoesst einen schon
    // laufenden Launcher ueber ein benanntes Event an.
    public static class AutoStart
    {
        public const string EventName = "Veltedor-4Story.AutoStart";

        // Wartegrenze, falls ein gestarteter Client haengen bleibt.
        public static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(5);

        // PID-recycelsicher: als Client gilt nur ein Prozess, der vor uns
        // gestartet wurde; eine spaeter neu vergebene PID wird nicht abgewartet.
        public static bool WaitForExit(int pid, CancellationToken ct)
        {
            // No PID or an already vanished process counts as exited, so no wait happens.
            if (pid <= 0) return true;
            Process proc;
            try { proc = Process.GetProcessById(pid); }
            catch (Exception) { return true; }

            using (proc)
            {
                // Bei einem Direktstart IST die PID dieser Prozess (oder ein
                // frisch nachgeruecktes Recycling-Geschwister) -- der wartet
                // sich sonst selbst in den Tod.
                try
                {
                    using (var self = Process.GetCurrentProcess())
                        if (proc.Id == self.Id || proc.StartTime > self.StartTime) return true;
                }
                catch (Exception) { }

                var sw = Stopwatch.StartNew();
                try
                {
                    // Polls every 250 ms so cancellation and MaxWait are checked. Returns false
                    // after five minutes while the client still runs.
                    while (!proc.WaitForExit(250))
                    {
                        if (ct.IsCancellationRequested || sw.Elapsed >= MaxWait) return false;
                    }
                    return true;
                }
                catch (Exception) { return true; }
            }
        }

        public static bool Signal()
        {
            try
            {
                // Returns false when no launcher has created the event.
                using (var ev = EventWaitHandle.OpenExisting(EventName))
                    return ev.Set();
            }
            catch (Exception) { return false; }
        }

        public static EventWaitHandle CreateListener()
        {
            // AutoReset: each Set wakes a single waiting listener and then resets.
            return new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
        }
    }
}
