/*
 * Starts the real executable the way a user would, through the stubs/run script with a fresh home
 * folder, and talks to it over raw HTTP. Start waits for the port the app writes to port.txt in
 * its home, then takes from the page the 32-hex token that API calls must send. Http and Api
 * therefore work only after Start has set Port and Token. The static helpers make homes, launch
 * the script, start throwaway processes and poll conditions; tests that run the engine in-process
 * use them as well.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RamGuard.Tests {
    /// <summary>
    /// RamGuard.exe started as a user starts it here (stubs/run --home DIR), and plain HTTP to it.
    /// </summary>
    public sealed class Running : IDisposable {
        /// <summary>
        /// Five levels up from the test assembly's folder is the root that holds stubs and src.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Running).Assembly.Location), "../../../../.."));
        public static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/RamGuard.exe");
        /// <summary>
        /// Homes and victim copies go under RAMGUARD_PROFILE when it is set, otherwise under the
        /// temp path.
        /// </summary>
        public static readonly string Profile = Environment.GetEnvironmentVariable("RAMGUARD_PROFILE") ?? Path.GetTempPath();
        public readonly string Home;
        public Process Proc;
        public int Port;
        public string Token;

        public Running() : this(NewHome()) { }
        internal Running(string home) { Home = home; Start(); }

        public static string NewHome() {
            // The first eight hex characters of a new Guid give each home a distinct name.
            string h = Path.Combine(Profile, "home-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(h);
            return h;
        }

        public static Process Launch(string args, string exe = null) {
            var si = new ProcessStartInfo("bash", "\"" + Root + "/stubs/run\" " + args) { UseShellExecute = false };
            // The script reads the executable's path from RAMGUARD_EXE, so a caller can pass
            // another build.
            si.EnvironmentVariables["RAMGUARD_EXE"] = exe ?? Exe;
            return Process.Start(si);
        }

        public void Start() {
            string pf = Path.Combine(Home, "port.txt");
            // Deleting the port file first means any port read later comes from this launch.
            File.Delete(pf);
            Proc = Launch("--home \"" + Home + "\"");
            // Polls every 100 ms for up to 300 tries, about 30 seconds. Any failure (file not yet
            // written, connection refused, page not matched) is swallowed and tried again.
            for (int i = 0; i < 300 && Token == null; i++) {
                Thread.Sleep(100);
                try {
                    Port = int.Parse(File.ReadAllText(pf).Trim());
                    Token = Regex.Match(Http("GET", "/").Body, "TOKEN = \"([0-9a-f]{32})\"").Groups[1].Value;
                } catch { }
            }
            // An unmatched pattern gives an empty value rather than null, which also ends the
            // loop, so an empty token is treated as a failed start.
            if (string.IsNullOrEmpty(Token)) throw new Exception("RamGuard did not start in " + Home);
        }

        public void Stop() {
            // Errors are ignored so that Dispose also works after the process has already exited.
            try { Proc.Kill(); Proc.WaitForExit(5000); } catch { }
            Token = null;
        }

        public void Dispose() { Stop(); }

        public struct Answer { public int Code; public string Body; }

        public Answer Http(string method, string path, string body = null, string host = null, string token = null, string origin = null) {
            using (var c = new TcpClient("127.0.0.1", Port)) {
                var s = c.GetStream();
                byte[] b = Encoding.UTF8.GetBytes(body ?? "");
                var h = new StringBuilder(method + " " + path + " HTTP/1.1\r\nHost: " + (host ?? "127.0.0.1:" + Port) + "\r\n");
                if (token != null) h.Append("X-RG-Token: " + token + "\r\n");
                if (origin != null) h.Append("Origin: " + origin + "\r\n");
                h.Append("Content-Length: " + b.Length + "\r\n\r\n");
                byte[] hb = Encoding.ASCII.GetBytes(h.ToString());
                s.Write(hb, 0, hb.Length);
                s.Write(b, 0, b.Length);
                var ms = new MemoryStream();
                s.CopyTo(ms);
                string all = Encoding.UTF8.GetString(ms.ToArray());
                // The code is the three characters after the first space, and the body is
                // everything after the blank line; "HTTP/1.1 403 Forbidden" gives 403.
                int sp = all.IndexOf(' '), end = all.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                return new Answer { Code = int.Parse(all.Substring(sp + 1, 3)), Body = all.Substring(end + 4) };
            }
        }

        public string Api(string path, string json = null) {
            // A JSON body makes the call a POST; without one it is a GET.
            return Http(json == null ? "GET" : "POST", "/api/" + path, json, token: Token).Body;
        }

        public System.Collections.Generic.Dictionary<string, object> State() {
            return (System.Collections.Generic.Dictionary<string, object>)Json.Parse(Api("state"));
        }

        /// <summary>A process of our own under a name of our own: a copy of sleep; an orphan's parent has exited.</summary>
        public static Process Victim(string name, bool orphan = false) {
            // A copy of sleep under the wanted name makes the process appear with that name; an
            // existing copy is reused.
            string exe = Path.Combine(Profile, name);
            if (!File.Exists(exe)) File.Copy("/bin/sleep", exe);
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            if (!orphan) return Process.Start(new ProcessStartInfo(exe, "600") { UseShellExecute = false });
            // For an orphan, bash starts the copy in the background, prints its pid and exits,
            // leaving the sleep without its parent.
            var sh = Process.Start(new ProcessStartInfo("bash", "-c '\"" + exe + "\" 600 & echo $!'") { UseShellExecute = false, RedirectStandardOutput = true });
            return Process.GetProcessById(int.Parse(sh.StandardOutput.ReadLine()));
        }

        public static bool WaitFor(Func<bool> cond, int seconds) {
            // Checks ten times a second, then once more when time is up, so a condition that
            // becomes true at the end still counts.
            for (int i = 0; i < seconds * 10; i++) { if (cond()) return true; Thread.Sleep(100); }
            return cond();
        }
    }
}
