/*
 * Reads the graphics card's name, memory, load and temperature, plus each process's graphics
 * memory. It runs the query command twice and parses the CSV output into static fields. Refresh
 * limits itself to one reading per 3 seconds. A failure sets Ok false and empties Procs, but
 * leaves the other fields at their last values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace RamGuard {

    // كرت الشاشة من nvidia-smi. Ok تبقى false ما دام الأمر غير موجود أو فشل.
    internal static class Gpu {
        public static bool Ok;
        public static string Name = "";
        public static long Total, Used, Free;    // bytes
        public static int Util, Temp;
        /// <summary>
        /// Maps pid to bytes. Each reading builds a new dictionary and swaps it in, so a holder of
        /// the old reference never sees it half filled.
        /// </summary>
        public static Dictionary<int, long> Procs = new Dictionary<int, long>();
        private static DateTime lastRead = DateTime.MinValue;

        /// <summary>
        /// Called on every state build and gate check; reads again only when the last reading is
        /// more than 3 seconds old.
        /// </summary>
        public static void Refresh() {
            DateTime now = DateTime.UtcNow;
            if ((now - lastRead).TotalSeconds < 3) return;
            // Stamped before the command runs, so a failing or slow reading is not retried for 3
            // seconds either.
            lastRead = now;
            try {
                string card = Smi("--query-gpu=name,memory.total,memory.used,memory.free,utilization.gpu,temperature.gpu --format=csv,noheader,nounits");
                // Only the first output line is used, so with several cards only the first is
                // reported.
                string[] f = card == null ? null : card.Split('\n')[0].Split(',');
                if (f == null || f.Length < 6) { Ok = false; Procs = new Dictionary<int, long>(); return; }
                Name = f[0].Trim();
                // Memory comes back in MiB with no unit, so "8192" becomes 8192 * 1048576 =
                // 8589934592 bytes.
                Total = Mib(f[1]); Used = Mib(f[2]); Free = Mib(f[3]);
                Util = (int)Num(f[4]); Temp = (int)Num(f[5]);
                var procs = new Dictionary<int, long>();
                // Null output counts as no processes while Ok still becomes true.
                string apps = Smi("--query-compute-apps=pid,used_memory --format=csv,noheader,nounits") ?? "";
                foreach (string line in apps.Split('\n')) {
                    string[] p = line.Split(',');
                    int pid;
                    if (p.Length < 2 || !int.TryParse(p[0].Trim(), out pid)) continue;
                    long b; procs.TryGetValue(pid, out b);
                    // A pid listed twice is summed: rows of 100 and 50 give 150 MiB.
                    procs[pid] = b + Mib(p[1]);
                }
                Procs = procs;
                Ok = true;
            } catch { Ok = false; Procs = new Dictionary<int, long>(); }
        }

        private static double Num(string s) {
            double d;
            return double.TryParse(s.Trim(), System.Globalization.NumberStyles.Float, Utilities.Inv, out d) ? d : 0;
        }

        private static long Mib(string s) { return (long)(Num(s) * 1048576); }

        // يعيد المخرجات، أو null إن فشل الأمر أو طال أكثر من 5 ثوانٍ.
        private static string Smi(string args) {
            var si = new ProcessStartInfo("nvidia-smi", args) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            using (Process p = Process.Start(si)) {
                // Output is read asynchronously before waiting, so a full pipe cannot stall the
                // child. A missing command makes Process.Start throw, and Refresh catches it.
                var o = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(5000)) { try { p.Kill(); } catch { } return null; }
                return p.ExitCode == 0 ? o.Result : null;
            }
        }
    }
}
