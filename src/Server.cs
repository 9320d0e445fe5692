/*
 * Serves a local dashboard and API over HTTP/1.1 on the loopback address, opens that dashboard in
 * a browser app window, plays alert chimes built in memory, and shows a fading corner notice.
 * WebServer binds the first free port in a range and accepts clients on a background thread. Each
 * request is parsed on the thread pool and dispatched by Route. The page, icon, /show and the
 * /ready and /wait gate need no token; /api/ paths need the per-process token that is written into
 * the served page. AppWindow focuses an existing window or launches one at the server's URL;
 * Sounds caches players for generated WAV cues; Toast fades itself in and out on a 40 ms timer.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RamGuard
{
    public class WebServer
    {
        /// <summary>
        /// Engine that supplies the show callback, the gate check, the wait slot, state JSON and
        /// the config and action handlers used by Route.
        /// </summary>
        private readonly Engine eng;
        private TcpListener listener;
        /// <summary>
        /// The port actually bound, which can be up to 9 above the one requested. Route builds the
        /// allowed Host and Origin values from it, and Start sets it before the accept thread runs.
        /// </summary>
        public int Port;
        /// <summary>
        /// Per-process secret of 32 lowercase hex characters. Every /api/ request must send it in
        /// X-RG-Token, and the dashboard page receives it through the {{TOKEN}} placeholder.
        /// </summary>
        public readonly string Token;

        public WebServer(Engine e)
        {
            eng = e;
            byte[] rnd = new byte[16];
            using (var r = new System.Security.Cryptography.RNGCryptoServiceProvider()) r.GetBytes(rnd);
            // BitConverter gives dash-separated hex such as "AB-CD-…"; removing the dashes and
            // lowercasing turns 16 bytes into 32 characters.
            Token = BitConverter.ToString(rnd).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Tries port, port+1 … port+9 on loopback, and the first listener that starts wins. For
        /// example, if 8700 is busy and 8701 is free, Port becomes 8701. If all ten attempts fail,
        /// the last exception is rethrown and no accept thread is started.
        /// </summary>
        public void Start(int port)
        {
            Exception last = null;
            for (int i = 0; i < 10; i++)
            {
                try { listener = new TcpListener(IPAddress.Loopback, port + i); listener.Start(); Port = port + i; last = null; break; }
                catch (Exception ex) { last = ex; continue; }
            }
            if (last != null) throw last;
            // A background thread does not keep the process alive when the app exits.
            var th = new Thread(AcceptLoop); th.IsBackground = true; th.Name = "web"; th.Start();
        }

        /// <summary>
        /// Runs forever, handing each client to the thread pool so that one slow request never
        /// blocks further accepts. An accept failure pauses for 200 ms and retries instead of
        /// ending the thread.
        /// </summary>
        private void AcceptLoop()
        {
            while (true)
            {
                try
                {
                    var c = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(delegate (object o) { Handle((TcpClient)o); }, c);
                }
                catch { Thread.Sleep(200); }
            }
        }

        /// <summary>
        /// Looks for the bytes CR LF CR LF (13,10,13,10) and returns the index of the first CR,
        /// which is the length of the header text, or -1 if they are not present. For "GET /
        /// HTTP/1.1\r\n\r\n" it matches at i=17 and returns 14, so the body starts at 14+4=18.
        /// Starting at i=3 keeps i-3 from going below zero.
        /// </summary>
        private static int HeaderEnd(byte[] b, int len)
        {
            for (int i = 3; i < len; i++)
                if (b[i] == 10 && b[i - 1] == 13 && b[i - 2] == 10 && b[i - 3] == 13) return i - 3;
            return -1;
        }

        /// <summary>
        /// Reads up to the header terminator, parses the request line and headers, reads exactly
        /// Content-Length body bytes, then calls Route. Exceptions are swallowed and the client is
        /// always closed, so each connection carries one request.
        /// </summary>
        private void Handle(TcpClient c)
        {
            try
            {
                // With 4-second timeouts, a stalled client makes Read throw into the catch below
                // instead of holding a pool thread indefinitely.
                c.ReceiveTimeout = 4000; c.SendTimeout = 4000; c.NoDelay = true;
                var st = c.GetStream();
                var acc = new System.IO.MemoryStream();
                var buf = new byte[8192];
                int hend = -1, n;
                // The size cap is checked before each read, so the buffer can pass 32768 bytes by
                // at most one 8 KB read.
                while (hend < 0 && acc.Length < 32768)
                {
                    n = st.Read(buf, 0, buf.Length);
                    if (n <= 0) break;
                    acc.Write(buf, 0, n);
                    // GetBuffer returns the backing array, which can be longer than the data, so
                    // the real length is passed separately.
                    hend = HeaderEnd(acc.GetBuffer(), (int)acc.Length);
                }
                // The connection closed early or the header grew too large without a terminator,
                // so the request is dropped with no reply.
                if (hend < 0) return;
                byte[] raw = acc.GetBuffer(); int rawLen = (int)acc.Length;
                string head = Encoding.ASCII.GetString(raw, 0, hend);
                string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                // The request line splits into method, target and version; with fewer than two
                // parts the request is dropped.
                string[] req = lines[0].Split(' ');
                if (req.Length < 2) return;
                string method = req[0].ToUpperInvariant();
                string path = req[1], query = "";
                int qi = path.IndexOf('?');
                // Splits at the first '?'. For example, "/ready?need=8&fmt=text" gives path
                // "/ready" and query "need=8&fmt=text". Neither part is URL-decoded.
                if (qi >= 0) { query = path.Substring(qi + 1); path = path.Substring(0, qi); }
                // Header names match case-insensitively, and a repeated header keeps its last
                // value. Lines with no colon, or with the colon first, are ignored.
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 1; i < lines.Length; i++)
                {
                    int co = lines[i].IndexOf(':');
                    if (co > 0) headers[lines[i].Substring(0, co).Trim()] = lines[i].Substring(co + 1).Trim();
                }
                int clen = 0;
                string cls;
                // A missing or unparsable Content-Length leaves clen at 0, so the body is empty.
                if (headers.TryGetValue("Content-Length", out cls)) int.TryParse(cls, out clen);
                // Any length outside 0–262144 bytes is refused with 413 before a buffer is
                // allocated.
                if (clen < 0 || clen > 256 * 1024) { Send(st, 413, "text/plain", "too large"); return; }
                byte[] body = new byte[clen];
                // Bytes read past the header count toward the body. For example, with rawLen 120
                // and hend 100, 16 bytes are already present; if clen is 10, only 10 are copied
                // and the rest are ignored.
                int have = Math.Min(clen, rawLen - (hend + 4));
                if (have > 0) Buffer.BlockCopy(raw, hend + 4, body, 0, have);
                if (have < 0) have = 0;
                while (have < clen)
                {
                    int rd = st.Read(body, have, clen - have);
                    if (rd <= 0) break;
                    have += rd;
                }
                // The peer closed before the full body arrived, so the request is dropped without
                // a reply.
                if (have < clen) return;
                Route(st, method, path, query, headers, body);
            }
            catch { }
            finally { try { c.Close(); } catch { } }
        }

        /// <summary>
        /// Returns the first key=value pair whose key matches case-insensitively and whose value
        /// parses as a finite invariant-culture number. Pairs that fail to parse are skipped. For
        /// example, "need=abc&amp;need=4.5" gives 4.5, and a key that is absent gives def.
        /// </summary>
        private static double QNum(string query, string key, double def)
        {
            foreach (string part in query.Split('&'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && string.Equals(part.Substring(0, eq), key, StringComparison.OrdinalIgnoreCase))
                {
                    double d;
                    if (double.TryParse(part.Substring(eq + 1), System.Globalization.NumberStyles.Float, Utilities.Inv, out d) && !double.IsNaN(d) && !double.IsInfinity(d)) return d;
                }
            }
            return def;
        }

        /// <summary>
        /// Formats with at most one decimal place in the invariant culture. For example, 7.46 gives
        /// "7.5" and 8.0 gives "8". A null value is treated as 0.
        /// </summary>
        private static string Num(object o)
        {
            double d = o is double ? (double)o : Convert.ToDouble(o ?? 0, Utilities.Inv);
            return d.ToString("0.#", Utilities.Inv);
        }

        /// <summary>
        /// The order of checks matters. The Host check applies to every path. Then come the public
        /// page, icon, /show and gate. Anything else must start with /api/ and pass the token
        /// check, then the Origin check.
        /// </summary>
        private void Route(NetworkStream s, string method, string path, string query, Dictionary<string, string> h, byte[] body)
        {
            string host1 = "127.0.0.1:" + Port, host2 = "localhost:" + Port, host;
            h.TryGetValue("Host", out host);
            if (host != host1 && host != host2) { Send(s, 403, "text/plain", "forbidden host"); return; }

            if (method == "GET" && (path == "/" || path == "/index.html"))
            {
                string page;
                // The page is read from the app folder on every request, so changes to the file
                // show up without a restart.
                try { page = System.IO.File.ReadAllText(System.IO.Path.Combine(Utilities.AppDir, "dashboard.html"), Encoding.UTF8); }
                catch { Send(s, 500, "text/plain; charset=utf-8", Utilities.Translate("dashboard.html غير موجود بجانب RamGuard.exe")); return; }
                // Substitutes the token, so the page script can send it on API calls, and the
                // current UI language.
                Send(s, 200, "text/html; charset=utf-8", page.Replace("{{TOKEN}}", Token).Replace("{{LANG}}", Utilities.IsEnglish ? "en" : "ar"));
                return;
            }
            if (path == "/favicon.ico" || path == "/icon.png")
            {
                // The icon is served for either path and any method; if the file is missing, the
                // reply is 204 with an empty body.
                byte[] ib = null; try { ib = System.IO.File.ReadAllBytes(System.IO.Path.Combine(Utilities.AppDir, "icon.png")); } catch { }
                if (ib == null) { Send(s, 204, "image/png", ""); return; }
                SendBytes(s, 200, "image/png", ib); return;
            }

            // Show access: no token needed (only whoever reaches this port — i.e. this computer)
            if (method == "GET" && path == "/show")
            {
                // The delegate is copied to a local before the null check, so the one that was
                // checked is the one invoked. Its exceptions are swallowed and the reply is "ok"
                // regardless.
                var sgn = eng.ShowSignal; if (sgn != null) { try { sgn(); } catch { } }
                Send(s, 200, "text/plain", "ok"); return;
            }

            // Gate: tokenless; answers READY/WAIT as a single line of text (fmt=text) or as JSON.
            if (method == "GET" && (path == "/ready" || path == "/wait"))
            {
                // Without Pro, both gate endpoints reply WAIT with code=license and status 200,
                // and the engine is never queried.
                if (!License.Pro)
                {
                    // Text format is chosen by a substring search of the raw query.
                    if (query.IndexOf("fmt=text", StringComparison.OrdinalIgnoreCase) >= 0)
                        Send(s, 200, "text/plain; charset=utf-8", "WAIT code=license\n");
                    else
                        Send(s, 200, "application/json; charset=utf-8", "{\"ready\":false,\"code\":\"license\",\"reason\":\"" + Utilities.Translate("البوابة من مزايا برو") + "\"}");
                    return;
                }

                // Missing parameters default to 0, and any positive exclusive value turns
                // exclusive mode on.
                double need = QNum(query, "need", 0), vram = QNum(query, "vram", 0);
                bool excl = QNum(query, "exclusive", 0) > 0;
                // Gate returns a dictionary. This code reads its ready, code, reason, freeGb,
                // needGb, commitPct, vramFreeGb and heavy entries, and may add waitedSec.
                var r = eng.Gate(need, vram, excl);
                if (path == "/wait")
                {
                    // Long-poll: hold this request open until ready or timeout (capped at 1h).
                    // The machine must be ready for 2 checks in a row before the answer is READY.
                    double timeout = Math.Min(3600, Math.Max(0, QNum(query, "timeout", 600)));
                    var t0 = DateTime.UtcNow;
                    // Polling happens only when the first check is not ready and EnterWait grants
                    // a slot. A first check that is already ready answers READY at once without
                    // the two-check rule. A refused slot answers immediately with the first
                    // result.
                    if (!(bool)r["ready"] && eng.EnterWait())
                    {
                        try
                        {
                            int stable = 0;
                            while ((DateTime.UtcNow - t0).TotalSeconds < timeout)
                            {
                                // Polls every 3 s, and any not-ready result resets the streak, so
                                // READY after waiting takes at least 6 s. Elapsed time is checked
                                // before each sleep, so the wait can overrun the timeout by up to
                                // 3 s.
                                Thread.Sleep(3000);
                                r = eng.Gate(need, vram, excl);
                                stable = (bool)r["ready"] ? stable + 1 : 0;
                                if (stable >= 2) break;
                            }
                            // Time ran out with only one ready poll in the current streak, so the
                            // answer is turned into WAIT with code unstable.
                            if (stable < 2 && (bool)r["ready"])
                            { r["ready"] = false; r["code"] = "unstable"; r["reason"] = Utilities.Translate("انتظر: الجهاز لم يستقر بعد"); }
                        }
                        finally { eng.LeaveWait(); }
                    }
                    // Every /wait reply carries the elapsed time rounded to whole seconds.
                    r["waitedSec"] = Math.Round((DateTime.UtcNow - t0).TotalSeconds);
                }
                if (query.IndexOf("fmt=text", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Gives one line such as "READY code=<code> free=12.3 need=8 commit=41
                    // vram_free=0 heavy=2 waited=6". The waited field appears only for /wait.
                    string line = ((bool)r["ready"] ? "READY" : "WAIT") + " code=" + r["code"] + " free=" + Num(r["freeGb"]) + " need=" + Num(r["needGb"]) + " commit=" + Num(r["commitPct"]) + " vram_free=" + Num(r["vramFreeGb"]) + " heavy=" + ((System.Collections.ICollection)r["heavy"]).Count + (r.ContainsKey("waitedSec") ? " waited=" + Num(r["waitedSec"]) : "");
                    Send(s, 200, "text/plain; charset=utf-8", line + "\n");
                }
                else Send(s, 200, "application/json; charset=utf-8", Json.Write(r));
                return;
            }
            // Unknown paths outside /api/ get 404 before any token check.
            if (!path.StartsWith("/api/", StringComparison.Ordinal)) { Send(s, 404, "text/plain", "not found"); return; }

            string tok;
            h.TryGetValue("X-RG-Token", out tok);
            // The token must match exactly; a missing header leaves tok null and is refused.
            if (tok != Token) { Send(s, 403, "application/json; charset=utf-8", "{\"ok\":false,\"err\":\"token\"}"); return; }

            string origin;
            if (h.TryGetValue("Origin", out origin) && origin != "http://" + host1 && origin != "http://" + host2)
            { Send(s, 403, "application/json; charset=utf-8", "{\"ok\":false,\"err\":\"origin\"}"); return; }

            // GetState already returns serialized JSON, which is sent as is.
            if (method == "GET" && path == "/api/state")
                Send(s, 200, "application/json; charset=utf-8", eng.GetState());
            else if (method == "POST")
            {
                Dictionary<string, object> req = null;
                // The body must decode as UTF-8 JSON and be an object; arrays, scalars and parse
                // failures all get 400.
                try { req = Json.Parse(Encoding.UTF8.GetString(body)) as Dictionary<string, object>; } catch { }
                if (req == null) { Send(s, 400, "application/json; charset=utf-8", "{\"ok\":false,\"err\":\"json\"}"); return; }
                object result;
                if (path == "/api/config") result = eng.SetConfig(req);
                else if (path == "/api/action") result = eng.Action(req);
                else { Send(s, 404, "text/plain", "not found"); return; }
                Send(s, 200, "application/json; charset=utf-8", Json.Write(result));
            }
            else Send(s, 405, "text/plain", "method");
        }

        private static void Send(NetworkStream s, int code, string ctype, string text)
        {
            // A null text is sent as an empty body.
            SendBytes(s, code, ctype, Encoding.UTF8.GetBytes(text ?? ""));
        }
        private static void SendBytes(NetworkStream s, int code, string ctype, byte[] b)
        {
            // Only 200, 404, 403 and 204 get a specific reason phrase; other codes such as 400,
            // 405, 413 and 500 are sent with "Error".
            string reason = code == 200 ? "OK" : code == 404 ? "Not Found" : code == 403 ? "Forbidden" : code == 204 ? "No Content" : "Error";
            // Connection: close matches Handle closing the socket after each reply. The CSP limits
            // the page to inline script and style, fetches to this server, and images from here or
            // data: URIs.
            string head = "HTTP/1.1 " + code + " " + reason + "\r\n"
                + "Content-Type: " + ctype + "\r\n"
                + "Content-Length: " + b.Length + "\r\n"
                + "Connection: close\r\n"
                + "Cache-Control: no-store\r\n"
                + "X-Content-Type-Options: nosniff\r\n"
                + "X-Frame-Options: DENY\r\n"
                + "Referrer-Policy: no-referrer\r\n"
                + "Content-Security-Policy: default-src 'none'; style-src 'unsafe-inline'; script-src 'unsafe-inline'; connect-src 'self'; img-src 'self' data:; base-uri 'none'; form-action 'none'\r\n\r\n";
            byte[] hb = Encoding.ASCII.GetBytes(head);
            s.Write(hb, 0, hb.Length);
            // An empty body, as with 204, writes only the headers.
            if (b.Length > 0) s.Write(b, 0, b.Length);
            s.Flush();
        }
    }

    // ===== App window: single-instance, close the whole thing when it goes =====
    internal static class AppWindow
    {
        /// <summary>
        /// Matches either listed name alone, or the name followed by " — " and ending in " GB". For
        /// example, "RamGuard — 7.5 GB" matches, but "RamGuard - 7.5 GB" does not.
        /// </summary>
        private static bool IsOurTitle(string t)
        {
            foreach (string n in new[] { "حارس الرام", "RamGuard" })
                if (t == n || (t.StartsWith(n + " — ", StringComparison.Ordinal) && t.EndsWith(" GB", StringComparison.Ordinal))) return true;
            return false;
        }

        /// <summary>
        /// Returns the first executable that exists, checked in the listed order, or null if none
        /// exist.
        /// </summary>
        private static string Browser()
        {
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string p86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string[] c = { System.IO.Path.Combine(p86, @"Microsoft\Edge\Application\msedge.exe"),
                           System.IO.Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe"),
                           System.IO.Path.Combine(pf, @"Google\Chrome\Application\chrome.exe"),
                           System.IO.Path.Combine(p86, @"Google\Chrome\Application\chrome.exe"),
                           System.IO.Path.Combine(la, @"Google\Chrome\Application\chrome.exe") };
            foreach (string x in c) if (System.IO.File.Exists(x)) return x;
            return null;
        }

        // If the user already has Chrome/Edge running with a visible window, borrow that
        // browser's executable: its process is already warm, so the dashboard appears sooner.
        private static string RunningBrowser()
        {
            // For each process name, takes the first process that has a main window and a readable
            // module path. Every Process object is disposed, and any exception while reading a
            // process skips that process.
            foreach (string nm in new[] { "chrome", "msedge" })
            {
                System.Diagnostics.Process[] ps = null;
                try { ps = System.Diagnostics.Process.GetProcessesByName(nm); } catch { }
                if (ps == null) continue;
                string exe = null;
                foreach (System.Diagnostics.Process p in ps)
                {
                    try { if (exe == null && p.MainWindowHandle != IntPtr.Zero) exe = p.MainModule.FileName; } catch { }
                    p.Dispose();
                }
                if (exe != null) return exe;
            }
            return null;
        }

        // ===== Our window — identified by class Chrome_WidgetWin_1 + our title =====
        private static IntPtr Find()
        {
            // The callback returns false to stop enumeration at the first match. The title buffer
            // holds 159 characters, so a longer title is truncated and will not match.
            IntPtr found = IntPtr.Zero;
            var cb = new Native.EnumProc(delegate (IntPtr h, IntPtr l)
            {
                if (!Native.IsWindowVisible(h)) return true;
                var sb = new System.Text.StringBuilder(64);
                Native.GetClassName(h, sb, 64);
                if (sb.ToString() != "Chrome_WidgetWin_1") return true;
                var tb = new System.Text.StringBuilder(160);
                Native.GetWindowText(h, tb, 160);
                string t = tb.ToString();
                // other browser windows share the class — ignore any window without our title
                if (!IsOurTitle(t)) return true;
                found = h;
                return false;
            });
            // The cb local keeps the delegate alive for the whole native enumeration.
            Native.EnumWindows(cb, IntPtr.Zero);
            return found;
        }

        /// <summary>
        /// Tries four things in turn: focus the existing window; launch a running browser's
        /// executable in app mode; launch an installed one with a private profile; or open the URL
        /// in the default browser. Any exception falls back to opening the URL directly.
        /// </summary>
        public static void Open(int port)
        {
            string url = "http://127.0.0.1:" + port + "/";
            try
            {
                IntPtr w = Find();
                if (w != IntPtr.Zero)
                {
                    if (Native.IsIconic(w)) Native.ShowWindow(w, 9); // restore
                    Native.SetForegroundWindow(w); // click on an old window → bring the only one
                    return;
                }
                // borrow an already-running Chrome/Edge: its process is "warm", the window up faster.
                string borrow = RunningBrowser();
                if (borrow != null)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(borrow, "--app=" + url + " --window-size=1240,920") { UseShellExecute = false });
                else
                {
                    string bp = Browser();
                    if (bp == null) { System.Diagnostics.Process.Start(url); return; } // default browser
                    // our own profile inside the app folder — no first-run.
                    // Trim the browser's own overhead: start-up is *extra* seconds where the
                    // user has no window, so every background service we can cut is won time.
                    string prof = System.IO.Path.Combine(Utilities.BaseDir, "ui");
                    var si = new System.Diagnostics.ProcessStartInfo(bp,
                        "--app=" + url + " --user-data-dir=\"" + prof + "\" --window-size=1240,920"
                        + " --no-first-run --no-default-browser-check --disable-extensions --disable-background-networking"
                        + " --disable-component-update --disable-default-apps --disable-sync --disable-background-mode"
                        + " --no-pings --in-process-gpu"
                        + " --disable-features=Translate,msEdgeTranslate,OptimizationHints,MediaRouter,SpareRendererForSitePerProcess");
                    si.UseShellExecute = false;
                    System.Diagnostics.Process.Start(si);
                }
            }
            catch { try { System.Diagnostics.Process.Start(url); } catch { } }
        }
    }

    // ===== Alert sounds: gentle, warm, no beeping — WAV built in memory =====
    internal static class Sounds
    {
        /// <summary>
        /// Players keyed by "kind|level|vol". Once the cache holds more than 12 entries, all of
        /// them are disposed and cleared before a new one is added.
        /// </summary>
        private static readonly Dictionary<string, System.Media.SoundPlayer> cache = new Dictionary<string, System.Media.SoundPlayer>();

        /// <summary>
        /// A kind or vol of 0 or less plays nothing. For example, Play(3, 1, 80) uses the key
        /// "3|1|80" and builds its WAV only on first use. Any failure is silent.
        /// </summary>
        public static void Play(int kind, int level, int vol)
        {
            if (kind <= 0 || vol <= 0) return;
            try
            {
                string key = kind + "|" + level + "|" + vol;
                System.Media.SoundPlayer sp;
                if (!cache.TryGetValue(key, out sp))
                {
                    if (cache.Count > 12) { foreach (var x in cache.Values) x.Dispose(); cache.Clear(); }
                    sp = new System.Media.SoundPlayer(new System.IO.MemoryStream(Wav(kind, level, vol)));
                    sp.Load(); // synchronous load once, so later plays of the same cue are instant
                    cache[key] = sp;
                }
                sp.Play();
            }
            catch { }
        }

        // One rounded, bell-like tone: a fundamental plus small second and third partials, with a
        // short attack so it never clicks, and an exponential decay that resembles a struck chime.
        private static void Tone(float[] buf, int rate, double start, double freq, double dur, double amp, double tau, double h2, double h3)
        {
            // Adds into buf rather than overwriting, so overlapping tones mix, and samples past
            // the end of the buffer are dropped. The envelope is exponential decay with time
            // constant tau, a 6 ms linear attack, and a 12 ms linear release to zero at dur. For
            // example, 880 Hz for 0.12 s at 44100 Hz writes 5292 samples.
            int s0 = (int)(start * rate), n = (int)(dur * rate);
            for (int i = 0; i < n && s0 + i < buf.Length; i++)
            {
                double t = (double)i / rate;
                double env = Math.Exp(-t / tau) * Math.Min(1.0, t / 0.006) * Math.Min(1.0, (dur - t) / 0.012); // decay·attack·release
                double ph = 2 * Math.PI * freq * t;
                // The third partial sits at 3.01× the fundamental. Overlapping tones can sum past
                // ±1, which Wav clamps.
                buf[s0 + i] += (float)(amp * env * (Math.Sin(ph) + h2 * Math.Sin(2 * ph) + h3 * Math.Sin(3.01 * ph)));
            }
        }

        // Builds the cue for the given kind; level >= 2 makes it louder and longer.
        private static byte[] Wav(int kind, int level, int vol)
        {
            int rate = 44100;
            var buf = new float[(int)(1.6 * rate)]; // longest cue is 1.35 s; clipped to actual length below
            bool crit = level >= 2;
            // At vol 100 the amplitude is 0.5, and critical cues are ×1.2, so vol 50 critical
            // gives 0.30.
            double amp = 0.50 * vol / 100.0 * (crit ? 1.2 : 1.0);
            double td; // actual tone duration (ms) — computed as we build it
            if (kind == 1)
            { // warning / red: one chime, or a falling pair when critical.
                Tone(buf, rate, 0.00, 880, 0.12, amp, 0.035, 0.20, 0.0);
                td = 160;
                // The second tone starts at 0.16 s, after the first ends at 0.12 s, and ends at
                // 0.30 s; td of 340 ms leaves a short tail.
                if (crit) { Tone(buf, rate, 0.16, 660, 0.140, amp, 0.040, 0.20, 0.0); td = 340; }
            }
            else if (kind == 3)
            { // stable: long warm bell (C5); critical adds a lower second bell
                if (!crit) { Tone(buf, rate, 0.0, 523.25, 0.90, amp, 0.260, 0.35, 0.12); td = 950; }
                else { Tone(buf, rate, 0.0, 523.25, 0.60, amp, 0.220, 0.35, 0.12); Tone(buf, rate, 0.38, 392, 0.90, amp, 0.280, 0.35, 0.12); td = 1350; }
            }
            else
            { // unstable: two rising bells (D5 → G5); critical plays a falling pair (G5 → C5) twice
                if (!crit) { Tone(buf, rate, 0.00, 587.33, 0.220, amp, 0.080, 0.15, 0); Tone(buf, rate, 0.14, 783.99, 0.420, amp, 0.130, 0.15, 0); td = 600; }
                else { Tone(buf, rate, 0.00, 783.99, 0.220, amp, 0.080, 0.15, 0); Tone(buf, rate, 0.15, 523.25, 0.400, amp, 0.130, 0.15, 0); Tone(buf, rate, 0.55, 783.99, 0.220, amp, 0.080, 0.15, 0); Tone(buf, rate, 0.70, 523.25, 0.450, amp, 0.130, 0.15, 0); td = 1200; }
            }
            // For example, td 340 ms gives 14994 samples, capped at the 70560-sample buffer.
            int n = Math.Min(buf.Length, (int)(td / 1000.0 * rate));
            // A 44-byte header plus 2 bytes per mono 16-bit sample.
            var ms = new System.IO.MemoryStream(44 + n * 2);
            var w = new System.IO.BinaryWriter(ms);
            // The RIFF chunk size is 36 header bytes plus the data bytes.
            w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n * 2);
            w.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
            w.Write(System.Text.Encoding.ASCII.GetBytes("fmt ")); w.Write(16);
            // PCM format 1, one channel, 44100 Hz, byte rate rate×2, block align 2, 16 bits per
            // sample.
            w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(System.Text.Encoding.ASCII.GetBytes("data")); w.Write(n * 2);
            for (int i = 0; i < n; i++)
            {
                float v = buf[i];
                // Clamps to ±1 and scales by 32000, which keeps samples inside the short range.
                if (v > 1f) v = 1f; if (v < -1f) v = -1f;
                w.Write((short)(v * 32000));
            }
            w.Flush();
            // ToArray returns only the bytes written.
            return ms.ToArray();
        }
    }

    // ===== Small toast notification, bottom-right of the screen =====
    internal class Toast : System.Windows.Forms.Form
    {
        /// <summary>
        /// Ticks every 40 ms. age counts ticks since ShowNote, and hold is the tick at which
        /// fade-out begins.
        /// </summary>
        private readonly System.Windows.Forms.Timer life = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Label ttl = new System.Windows.Forms.Label();
        private readonly System.Windows.Forms.Label body = new System.Windows.Forms.Label();
        private readonly Action onClick;
        private System.Drawing.Color accent = System.Drawing.Color.FromArgb(255, 214, 10);
        private int age, hold;
        /// <summary>
        /// For example, at 144 dpi scale is 1.5, so the form is 585×162.
        /// </summary>
        private readonly float scale = 1f; // screen DPI scale factor (96 dpi-reference)
        /// <summary>
        /// Starts false, so the labels begin right-to-left until ShowNote switches them.
        /// </summary>
        private bool ltr; // mirrored to English layout?
        /// <summary>
        /// Together with the no-activate extended style, the toast appears without taking focus.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override System.Windows.Forms.CreateParams CreateParams
        {
            get { var cp = base.CreateParams; cp.ExStyle |= 0x00000080 | 0x00000008 | 0x08000000; return cp; } // toolwindow | topmost | noactivate
        }
        public Toast(Action click)
        {
            onClick = click;
            // A graphics object on a null window reads the screen's DPI.
            using (var g = System.Drawing.Graphics.FromHwnd(System.IntPtr.Zero))
                scale = g.DpiX / 96f;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            ShowInTaskbar = false; StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            BackColor = System.Drawing.Color.FromArgb(18, 22, 19); Opacity = 0;
            Size = new System.Drawing.Size((int)(390 * scale), (int)(108 * scale));
            string font = "Segoe UI";
            // A Font for a missing family falls back to another family, so comparing Name shows
            // whether Tajawal is installed.
            try { using (var f = new System.Drawing.Font("Tajawal", 10f)) { if (f.Name == "Tajawal") font = "Tajawal"; } } catch { }
            ttl.Font = new System.Drawing.Font(font, 11.5f, System.Drawing.FontStyle.Bold);
            ttl.ForeColor = System.Drawing.Color.FromArgb(240, 244, 238);
            body.Font = new System.Drawing.Font(font, 10f);
            body.ForeColor = System.Drawing.Color.FromArgb(172, 182, 172);
            int padX = (int)(16 * scale), accentW = (int)(6 * scale);
            // Both labels forward clicks, so clicking anywhere on the toast dismisses it.
            foreach (var lbl in new[] { ttl, body })
            {
                lbl.BackColor = System.Drawing.Color.Transparent;
                lbl.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
                lbl.AutoSize = false;
                lbl.UseMnemonic = false;
                lbl.TextAlign = System.Drawing.ContentAlignment.TopLeft;
                lbl.Click += delegate { Clicked(); };
                Controls.Add(lbl);
            }
            // Label widths leave room for the accent strip; the initial left offset suits the
            // right-to-left layout, which puts the strip on the right.
            ttl.SetBounds(padX, (int)(13 * scale), Width - padX * 2 - accentW, (int)(28 * scale));
            body.SetBounds(padX, (int)(44 * scale), Width - padX * 2 - accentW, Height - (int)(52 * scale));
            Click += delegate { Clicked(); };
            life.Interval = 40; life.Tick += delegate { Step(); };
            // Rounded corners with a 16-unit radius scaled by DPI; the GDI region handle is
            // deleted once the Region is built.
            System.IntPtr rgn = Native.CreateRoundRectRgn(0, 0, Width + 1, Height + 1, (int)(16 * scale), (int)(16 * scale));
            Region = System.Drawing.Region.FromHrgn(rgn);
            Native.DeleteObject(rgn);
        }
        /// <summary>
        /// Draws the accent strip on the left edge for English and on the right edge otherwise.
        /// </summary>
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            base.OnPaint(e);
            int accentW = (int)(6 * scale);
            using (var b = new System.Drawing.SolidBrush(accent))
                e.Graphics.FillRectangle(b, ltr ? 0 : Width - accentW, 0, accentW, Height);
        }
        // Renders in the dashboard's current language (the client passes localized title/text)
        public void ShowNote(string title, string text, int level)
        {
            accent = level >= 2 ? System.Drawing.Color.FromArgb(255, 93, 93) : System.Drawing.Color.FromArgb(255, 214, 10);
            // Relayouts only when the language has changed; in English the labels shift right past
            // the left-edge strip.
            if (ltr != Utilities.IsEnglish)
            {
                ltr = Utilities.IsEnglish;
                int padX = (int)(16 * scale), accentW = (int)(6 * scale);
                foreach (var lbl in new[] { ttl, body })
                {
                    lbl.RightToLeft = ltr ? System.Windows.Forms.RightToLeft.No : System.Windows.Forms.RightToLeft.Yes;
                    lbl.Left = ltr ? padX + accentW : padX;
                }
            }
            ttl.Text = title; body.Text = text;
            hold = (level >= 2 ? 12000 : 7000) / life.Interval;
            age = 0;
            System.Drawing.Rectangle wa = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
            int margin = (int)(18 * scale);
            // Bottom-right of the primary screen's work area, with an 18-unit scaled margin.
            Location = new System.Drawing.Point(wa.Right - Width - margin, wa.Bottom - Height - margin);
            Invalidate();
            // Opacity is set to 0 before Show so the first frame stays invisible until the fade
            // starts.
            if (!Visible) { Opacity = 0; Show(); }
            life.Start();
        }
        /// <summary>
        /// Ticks 1–4 fade in to 0.97, the toast holds until tick hold, fades out over the next 9
        /// ticks, and hides at hold+10. For example, at level 1 it fades from tick 176 and hides at
        /// tick 185, about 7.4 s.
        /// </summary>
        private void Step()
        {
            age++;
            if (age <= 4) Opacity = 0.97 * age / 4.0;
            else if (age >= hold + 10) { life.Stop(); Hide(); }
            else if (age > hold) Opacity = 0.97 * (1 - (age - hold) / 10.0);
        }
        /// <summary>
        /// Dismisses at once, then runs the click callback if one was given.
        /// </summary>
        private void Clicked() { life.Stop(); Hide(); if (onClick != null) onClick(); }
    }
}
