/*
 * Watches memory pressure on Windows and acts on it. A background thread runs Tick every 2 or 5
 * seconds. Each tick takes one native snapshot of all processes, updates per-process tracking (CPU
 * rate, idle and alive times, memory growth) and recomputes system commit and free-RAM trends.
 * AutomateLocked then raises notes and incidents and, depending on Mode, trims working sets,
 * closes listed or stale processes and background browser tabs, or starts a file clean. Mutable
 * state (snapshot, tracks, history, counters, options) is guarded by the sync lock; the UI reads
 * prebuilt JSON from GetState, sends changes through SetConfig and Action, and pulls notifications
 * with NextNote. Static helpers manage the per-user install entry, shortcuts and the autostart
 * value in the registry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RamGuard {

    public class Engine {
        /// <summary>
        /// Names that no trim, kill or tab close in this class ever touches; Protection reports
        /// them as level 2, and the manual trim, kill and killGroup actions refuse them. Matching
        /// is case-insensitive against names whose .exe suffix Snapshot has already stripped.
        /// </summary>
        private static readonly HashSet<string> Hard = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "System", "Idle", "Registry", "Secure System", "Memory Compression", "MemCompression",
            "smss", "csrss", "wininit", "winlogon", "services", "lsass", "LsaIso", "svchost", "dwm",
            "explorer", "fontdrvhost", "sihost", "ctfmon", "taskhostw", "RuntimeBroker",
            "ShellExperienceHost", "StartMenuExperienceHost", "SearchHost", "TextInputHost", "audiodg",
            "MsMpEng", "NisSrv", "MpDefenderCoreService", "SecurityHealthService", "spoolsv",
            "conhost", "dllhost", "WmiPrvSE", "LockApp", "ApplicationFrameHost", "SystemSettings",
            "WUDFHost", "vmmem", "vmmemWSL", "RamGuard"
        };

        /// <summary>
        /// Per-user Run key; ReadAutostart and WriteAutostart use a value named RamGuard under it.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Per-user uninstall entry created by Register; SyncVersion and RenameForLang edit it only
        /// when its InstallLocation matches the app directory.
        /// </summary>
        public  const string UninstKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RamGuard";
        /// <summary>
        /// Shortcut file names per UI language; MakeShortcut and RenameForLang keep only the one
        /// for the current language in each folder.
        /// </summary>
        public  const string ShortcutAr = "حارس الرام.lnk";
        public  const string ShortcutEn = "RamGuard.lnk";
        /// <summary>
        /// Names the UI marks with suggest=true in the group list; membership has no effect on any
        /// automatic action.
        /// </summary>
        private static readonly HashSet<string> Suggest = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Widgets", "WidgetService", "GameBar", "GameBarFTServer", "GameBarPresenceWriter",
            "PhoneExperienceHost", "YourPhone", "CrossDeviceService", "Cortana", "MicrosoftEdgeUpdate",
            "GoogleUpdate", "GoogleCrashHandler", "GoogleCrashHandler64", "AdobeNotificationClient",
            "CCXProcess", "AdobeARM", "Copilot", "M365Copilot"
        };

        public readonly Config Options;
        public readonly Cleaner Cleaner;
        public int Port;
        /// <summary>
        /// Written by the engine thread at the end of each Tick and after automation; volatile so
        /// other threads read a recent value without taking sync.
        /// </summary>
        public volatile float AvailGb, TotalGb;

        private readonly object sync = new object();
        /// <summary>
        /// Per-PID history kept across ticks; an entry is replaced when the PID shows a different
        /// creation time and dropped once the PID is missing from a snapshot.
        /// </summary>
        private readonly Dictionary<int, ProcTrack> tracks = new Dictionary<int, ProcTrack>();
        /// <summary>
        /// Processes from the latest snapshot; replaced wholesale each Tick, so the previous list
        /// is still there for exit detection before the swap.
        /// </summary>
        private List<ProcSample> snap = new List<ProcSample>();
        /// <summary>
        /// Pairs of [Unix time, free GB], added at most every 5 seconds and capped at 720 entries,
        /// about one hour.
        /// </summary>
        private readonly List<double[]> history = new List<double[]>();
        /// <summary>
        /// In-memory log, newest first, capped at 150 entries; guarded by its own lock rather than
        /// sync.
        /// </summary>
        private readonly List<Dictionary<string, object>> log = new List<Dictionary<string, object>>();
        /// <summary>
        /// Pending notifications as [title, message, level]; filled by Note and drained by NextNote
        /// under the queue's own lock.
        /// </summary>
        private readonly Queue<string[]> notes = new Queue<string[]>();
        /// <summary>
        /// Set by GetState and Action to end the loop's wait early so a fresh Tick runs at once.
        /// </summary>
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        /// <summary>
        /// Unmanaged snapshot buffer reused between ticks; Snapshot frees and reallocates it only
        /// when the native query fails, growing bufLen as needed.
        /// </summary>
        private IntPtr buf = IntPtr.Zero;
        private int bufLen = 1024 * 1024;
        /// <summary>
        /// Incremented each Tick; a track whose Seen differs from it after the update was absent
        /// from that snapshot.
        /// </summary>
        private int tickId;
        private readonly int mySession;
        private readonly int myPid;
        private readonly int cores;
        private string lastErr = "";
        private DateTime lastTick;
        private DateTime lastSelfTrim;
        /// <summary>
        /// Two-point windows for system commit and free RAM: index 0 is the older anchor and 1 the
        /// newer, rotated at most once a minute to derive per-minute rates.
        /// </summary>
        private double sysC0, sysC1;
        private double sysA0, sysA1;
        private DateTime sysT0, sysT1;
        private ulong totalBytes, availBytes, commitLimit, commitAvail;
        private DateTime lastAutoTrim;
        private DateTime lastAutoKill, lastEarlyNote;
        /// <summary>
        /// Minutes until commit runs out or free RAM reaches dangerGb at the current trend; -1 when
        /// the trend is too slow to project.
        /// </summary>
        private double etaCommitMin = -1, etaRamMin = -1;
        private DateTime lastLowNote;
        /// <summary>
        /// Latches that stop a note from repeating while its condition lasts; each clears only
        /// after the value moves back past a margin.
        /// </summary>
        private bool lowNoted, commitNoted, commitWarnNoted, ramDangerNoted;
        /// <summary>
        /// Newest-first incident records, capped at 20 and persisted to incidents.json.
        /// </summary>
        private readonly List<Dictionary<string, object>> incidents = new List<Dictionary<string, object>>();
        private DateTime lastHist;
        private DateTime lastCommitNote, lastCommitWarn;
        /// <summary>
        /// Number of callers waiting on the gate, changed only through Interlocked in EnterWait and
        /// LeaveWait and reported in Gate's reply.
        /// </summary>
        private int gateWaiters;
        private long statTrims, statKills;
        private double statTrimMb, statKillMb;
        private DateTime startedUtc;
        /// <summary>
        /// Incremented after each stateJson rebuild; GetState polls it to know that a refresh it
        /// asked for has happened.
        /// </summary>
        private volatile int stateSeq;
        /// <summary>
        /// UTC ticks of the last GetState call, read and written with Interlocked; it sets the loop
        /// speed, whether Tick builds state, and when the engine trims itself.
        /// </summary>
        private long lastWatchedTicks;
        /// <summary>
        /// Last serialized state handed to the UI; reset to "{}" when nobody has polled for a while
        /// so the large string can be collected.
        /// </summary>
        private volatile string stateJson = "{}";
        private DateTime lastErrLog, lastAutostartCheck;
        private bool autostart;
        private double commitGrowMbMin, availDropMbMin;
        /// <summary>
        /// UTC date of the last expiry reminder, so the reminder fires at most once per day.
        /// </summary>
        private DateTime licRemindDay = DateTime.MinValue;
        /// <summary>
        /// Host callbacks; NoteSignal and LangSignal are invoked inside try blocks, so a throwing
        /// handler cannot stop the engine.
        /// </summary>
        public Action ShowSignal;
        public Action LangSignal;
        public Action NoteSignal;

        /// <summary>
        /// Captures this process's session and PID, which later restrict actions to the user's own
        /// session and keep the engine from touching itself. It also reads total RAM so
        /// ApplyAutoLevels can set thresholds before the first Tick. Saved incidents are reloaded;
        /// a missing, unreadable or non-list file leaves the list empty, and entries that are not
        /// objects are skipped.
        /// </summary>
        public Engine(Config cfg) {
            Options = cfg;
            using (var me = Process.GetCurrentProcess()) {
                mySession = me.SessionId;
                myPid = me.Id;
            }
            // Turns per-core CPU percentages into whole-machine percentages; clamped to at least 1
            // so the division never hits zero.
            cores = Math.Max(1, Environment.ProcessorCount);
            startedUtc = DateTime.UtcNow;
            lastTick = startedUtc;
            Cleaner = new Cleaner(this);

            Native.MEMORYSTATUSEX m = new Native.MEMORYSTATUSEX();
            Native.GlobalMemoryStatusEx(m);
            totalBytes = m.ullTotalPhys;
            ApplyAutoLevels();
            try {
                string p = Path.Combine(Utilities.BaseDir, "incidents.json");
                if (File.Exists(p)) {
                    List<object> saved = Json.Parse(File.ReadAllText(p, Encoding.UTF8)) as List<object>;
                    if (saved != null) foreach (object o in saved) if (o is Dictionary<string, object>) incidents.Add((Dictionary<string, object>)o);
                }
            } catch {}
        }

        // حدود احترازية مبنية على نصيب الجهاز من الرام لا حجمه الإجمالي وحده.
        public static void AutoLevels(double totalGb, out double warn, out double danger) {
            // warn is 16% of RAM rounded to the nearest half GB and kept within 1.5–16 GB; danger
            // is half of warn's whole-GB part, at least 1. For 16 GB: 16×0.16×2 = 5.12 rounds to
            // 5, so warn is 2.5 and danger floor(2.5)/2 = 1. For 32 GB: warn 5, danger 2.5. For
            // 128 GB: 20.5 is capped to 16, danger 8.
            warn = Math.Round(totalGb * 0.16 * 2) / 2.0;
            if (warn < 1.5) warn = 1.5;
            if (warn > 16) warn = 16;
            danger = Math.Floor(warn) / 2.0;
            if (danger < 1) danger = 1;
        }

        /// <summary>
        /// Does nothing when the user chose manual levels or total RAM is still unknown. Otherwise
        /// it overwrites both thresholds from AutoLevels and sets gateNeedGb to 0, which makes Gate
        /// and the state fall back to thresholdGb.
        /// </summary>
        private void ApplyAutoLevels() {
            if (!Options.autoLevels || totalBytes == 0) return;
            double w, d;
            AutoLevels(totalBytes / 1073741824.0, out w, out d);
            Options.thresholdGb = w;
            Options.dangerGb = d;
            Options.gateNeedGb = 0;
        }

        private static string DisplayName {
            get { return Utilities.IsEnglish ? "RamGuard" : "حارس الرام (RamGuard)"; }
        }

        // يحدّث بيانات الحذف عند التحديث؛ وإلا تبقى البطاقة على النسخة الأولى
        // والتحديث يُعدّ تثبيتًا ثانيًا. لا يمسّ إلا نسخة مثبّتة في مكانها، لا النسخة
        // المحمولة من مجلد التنزيلات.
        public static void SyncVersion() {
            // Returns unless the running copy's directory is the app directory, and again unless
            // the registered InstallLocation matches it, so a copy run from anywhere else never
            // edits the entry; registry errors are swallowed.
            string baseDir = Utilities.BaseDir.TrimEnd('\\');
            if (!string.Equals(baseDir, Utilities.AppDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstKey, true)) {
                    string place = k == null ? null : k.GetValue("InstallLocation") as string;
                    if (place == null || !string.Equals(place.TrimEnd('\\'), Utilities.AppDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
                    // Writes only when the stored version differs, so normal starts make no
                    // registry write.
                    if (k.GetValue("DisplayVersion") as string != "1.1.0") k.SetValue("DisplayVersion", "1.1.0");
                }
            } catch {
            }
        }

        /// <summary>
        /// Runs after a language switch, behind the same install-location guard as SyncVersion,
        /// with the key opened read-only first. In the Start Menu programs folder and on the
        /// desktop it renames the other-language shortcut to the current name, unless a shortcut
        /// with the current name already exists, and then updates DisplayName. Each step fails
        /// silently on its own.
        /// </summary>
        private static void RenameForLang() {
            string baseDir = Utilities.BaseDir.TrimEnd('\\');
            if (!string.Equals(baseDir, Utilities.AppDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
            try {
                RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstKey);
                string place;
                try { place = k == null ? null : k.GetValue("InstallLocation") as string; } finally { if (k != null) k.Dispose(); }
                if (place == null || !string.Equals(place.TrimEnd('\\'), Utilities.AppDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
            } catch { return; }

            string want = Utilities.IsEnglish ? ShortcutEn : ShortcutAr, other = Utilities.IsEnglish ? ShortcutAr : ShortcutEn;
            foreach (Environment.SpecialFolder sf in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory }) {
                try {
                    string folder = Environment.GetFolderPath(sf);
                    string from = Path.Combine(folder, other), to = Path.Combine(folder, want);
                    // When both names already exist nothing is moved, and the other-language
                    // shortcut stays.
                    if (File.Exists(from) && !File.Exists(to)) File.Move(from, to);
                } catch {
                }
            }
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstKey, true)) if (k != null) k.SetValue("DisplayName", DisplayName);
            } catch {
            }
        }

        /// <summary>
        /// Creates the shortcut through the WScript.Shell COM object by late binding. It saves
        /// under a temporary name first and only then moves the file over the language-specific
        /// name, so an existing shortcut is replaced only after the new one has been saved. The
        /// shortcut runs the exe with --open, and the other-language shortcut is removed
        /// afterwards. COM and file errors before that last step propagate to the caller.
        /// </summary>
        private static void MakeShortcut(string folder, string exe) {
            string tmp = Path.Combine(folder, "RamGuard.tmp.lnk");
            string want = Path.Combine(folder, Utilities.IsEnglish ? ShortcutEn : ShortcutAr), other = Path.Combine(folder, Utilities.IsEnglish ? ShortcutAr : ShortcutEn);
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object sh = Activator.CreateInstance(t);
            try {
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { tmp });
                Type st = sc.GetType();
                st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { exe });
                st.InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { "--open" });
                st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(exe) });
                st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "RamGuard" });
                st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                // Releases the shortcut object here; the shell object is released in finally even
                // when a call throws.
                Marshal.ReleaseComObject(sc);
            } finally {
                Marshal.ReleaseComObject(sh);
            }
            // File.Move throws when the target exists, so the old shortcut is deleted first.
            if (File.Exists(want)) File.Delete(want);
            File.Move(tmp, want);
            try { if (File.Exists(other)) File.Delete(other); } catch { }
        }

        /// <summary>
        /// Creates or updates the per-user uninstall entry pointing at the running exe, with an
        /// uninstall string that passes --uninstall, then places shortcuts in Start Menu programs
        /// and on the desktop. Registry and shortcut errors propagate; the register action reports
        /// them.
        /// </summary>
        public static void Register() {
            string exe = Application.ExecutablePath;
            string baseDir = Path.GetDirectoryName(exe);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstKey)) {
                k.SetValue("DisplayName", DisplayName);
                k.SetValue("DisplayVersion", "1.1.0");
                k.SetValue("Publisher", "RamGuard");
                k.SetValue("DisplayIcon", exe);
                k.SetValue("InstallLocation", baseDir);
                k.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                long kb = 0;
                // EstimatedSize is in KB: each top-level file's size is truncated to whole KB and
                // summed, then clamped to int range for the DWORD; a listing error leaves 0.
                try { foreach (string f in Directory.GetFiles(baseDir)) kb += new FileInfo(f).Length / 1024; } catch {}
                k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, kb), RegistryValueKind.DWord);
            }
            MakeShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs), exe);
            MakeShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), exe);
        }

        /// <summary>
        /// True when the uninstall key exists at all; a registry error counts as not registered.
        /// </summary>
        public static bool IsRegistered() {
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstKey)) return k != null; }
            catch { return false; }
        }

        /// <summary>
        /// The stored mode applies only while Pro is active; otherwise the mode is 1, which turns
        /// off every automatic trim, kill, tab close and auto-clean in AutomateLocked, since those
        /// need Mode 2 or 3.
        /// </summary>
        public int Mode { get { return License.Pro ? Options.mode : 1; } }

        /// <summary>
        /// Queues a notification and signals the host. Level strings in use are "1" normal, "2"
        /// danger, and "t1"/"t2" for the test notes. The queue has its own lock because NextNote
        /// readers run on other threads.
        /// </summary>
        private void Note(string title, string msg, string level) {
            lock (notes) notes.Enqueue(new string[] { title, msg, level });
            Action a = NoteSignal;
            if (a != null) { try { a(); } catch {} }
        }

        private readonly Dictionary<string, DateTime> simSeen = new Dictionary<string, DateTime>();
        private long statSims;

        // سجل المحاكاة يسجّل ما كان سيفعله لا كل دورة
        private void SimLog(string key, string msg) {
            // Rate-limits simulation entries per key: the same key logs at most once every 10
            // minutes. Once more than 500 keys are remembered the map is cleared, after which any
            // key may log again. Each logged entry increments statSims.
            DateTime now = DateTime.UtcNow;
            DateTime last;
            if (simSeen.TryGetValue(key, out last) && (now - last).TotalMinutes < 10) return;
            if (simSeen.Count > 500) simSeen.Clear();
            simSeen[key] = now;
            statSims++;
            Log("sim", "محاكاة: " + msg);
        }

        public void Start() {
            // A background thread does not keep the process alive on exit, and below-normal
            // priority lets foreground work go first.
            new Thread(Loop) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "engine" }.Start();
        }

        /// <summary>
        /// Ticks forever. A failing tick is logged only when its message changes or five minutes
        /// have passed, so a persistent error does not flood the log. The wait between ticks is 2 s
        /// while the UI has polled in the last 10 s and 5 s otherwise; wake can end it early.
        /// </summary>
        private void Loop() {
            while (true) {
                try { Tick(); }
                catch (Exception e) {
                    if (e.Message != lastErr || (DateTime.UtcNow - lastErrLog).TotalMinutes > 5) { lastErr = e.Message; lastErrLog = DateTime.UtcNow; Log("warn", "خطأ في المراقبة: " + e.Message); }
                }
                DateTime n = DateTime.UtcNow;
                bool watched = n.Ticks - Interlocked.Read(ref lastWatchedTicks) < 10L * 10000000;
                // After more than 20 s without a GetState call, and at most once a minute, drops
                // the cached JSON, forces a collection and asks Windows to trim this process's
                // working set (-1 for both sizes), keeping the idle footprint small.
                if (n.Ticks - Interlocked.Read(ref lastWatchedTicks) > 20L * 10000000 && (n - lastSelfTrim).TotalSeconds >= 60) {
                    lastSelfTrim = n;
                    stateJson = "{}";
                    GC.Collect();
                    Native.SetProcessWorkingSetSize(Native.GetCurrentProcess(), new IntPtr(-1), new IntPtr(-1));
                }
                wake.WaitOne(watched ? 2000 : 5000);
            }
        }

        public void SaveConfig() {
            // Saves under sync so a concurrent SetConfig or Action cannot change options during
            // the write.
            lock (sync) Options.Save();
        }

        public string GetState() {
            // Marks the UI as watching. If the previous call was over 8 s ago, the loop may be in
            // its slow wait and Tick skips state building when unwatched. So it wakes the loop and
            // waits up to 60×25 ms = 1.5 s for stateSeq to change; on timeout it returns the older
            // JSON, possibly "{}".
            long now = DateTime.UtcNow.Ticks;
            long prev = Interlocked.Exchange(ref lastWatchedTicks, now);
            if (now - prev > 8L * 10000000) {
                int seen = stateSeq;
                wake.Set();
                for (int i = 0; i < 60 && stateSeq == seen; i++) Thread.Sleep(25);
            }
            return stateJson;
        }

        public string[] NextNote() {
            // Returns the oldest pending note, or null when none is queued.
            lock (notes) return notes.Count > 0 ? notes.Dequeue() : null;
        }

        public void Log(string kind, string msg) {
            // Prepends an entry stamped with local time and date, keeps 150 in memory, and appends
            // a translated line to log.txt; the stored entry keeps the untranslated text. Past 1
            // MB the file is renamed to log.txt.old, replacing any earlier .old, so disk use stays
            // near 2 MB. File errors are ignored while the in-memory entry is kept.
            DateTime now = DateTime.Now;
            Dictionary<string, object> e = new Dictionary<string, object>();
            e["t"] = now.ToString("HH:mm:ss", Utilities.Inv);
            e["d"] = now.ToString("MM-dd", Utilities.Inv);
            e["kind"] = kind;
            e["msg"] = msg;
            lock (log) {
                log.Insert(0, e);
                if (log.Count > 150) log.RemoveAt(log.Count - 1);
                try {
                    string p = Path.Combine(Utilities.BaseDir, "log.txt");
                    FileInfo fi = new FileInfo(p);
                    if (fi.Exists && fi.Length > 1048576) {
                        string bak = p + ".old";
                        if (File.Exists(bak)) File.Delete(bak);
                        File.Move(p, bak);
                    }
                    File.AppendAllText(p, now.ToString("yyyy-MM-dd HH:mm:ss", Utilities.Inv) + " [" + kind + "] " + Utilities.Translate(msg) + "\r\n", new UTF8Encoding(false));
                } catch {
                }
            }
        }

        // لقطة واحدة من كل العمليات عبر NtQuerySystemInformation. لا نفتح أي عملية للقراءة.
        private List<ProcSample> Snapshot() {
            // Loops until the query succeeds. On the status that reports a too-small buffer, the
            // buffer is freed and the size becomes the larger of the reported size plus 128 KB and
            // double the old size; for example, 1 MB with a reported 1.3 MB becomes 2 MB. Any
            // other status throws, and Loop logs it.
            int ret, st;
            for (; ; ) {
                if (buf == IntPtr.Zero) buf = Marshal.AllocHGlobal(bufLen);
                st = Native.NtQuerySystemInformation(5, buf, bufLen, out ret);
                if (st == 0) break;
                Marshal.FreeHGlobal(buf);
                buf = IntPtr.Zero;
                if (st == unchecked((int)0xC0000004)) bufLen = Math.Max(ret + 128 * 1024, bufLen * 2);
                else throw new Exception("NtQuerySystemInformation 0x" + st.ToString("X8"));
            }

            // Walks the variable-length records: each one starts with the byte offset to the next,
            // and 0 marks the last.
            List<ProcSample> list = new List<ProcSample>(512);
            long off = 0;
            for (; ; ) {
                IntPtr row = new IntPtr(buf.ToInt64() + off);
                int next = Marshal.ReadInt32(row, 0);
                ProcSample s = new ProcSample();
                s.Threads = Marshal.ReadInt32(row, 4);
                s.PrivateWs = Marshal.ReadInt64(row, 8);
                s.Cycles = (ulong)Marshal.ReadInt64(row, 24);
                s.CreateTime = Marshal.ReadInt64(row, 32);
                // Sums two time counters; Tick treats the result as 100-ns units when turning
                // differences into CPU percent.
                s.CpuTime = Marshal.ReadInt64(row, 40) + Marshal.ReadInt64(row, 48);
                int nameLen = Marshal.ReadInt16(row, 56) & 0xFFFF;
                IntPtr nameBuf = Marshal.ReadIntPtr(row, 64);
                s.BasePri = Marshal.ReadInt32(row, 72);
                s.Pid = (int)Marshal.ReadIntPtr(row, 80).ToInt64();
                s.ParentPid = (int)Marshal.ReadIntPtr(row, 88).ToInt64();
                s.Session = Marshal.ReadInt32(row, 100);
                s.WorkingSet = Marshal.ReadInt64(row, 144);
                s.PrivateBytes = Marshal.ReadInt64(row, 200);

                string nm = null;
                ProcTrack tr;
                // Reuses the name cached in tracks when both PID and creation time match, so known
                // processes skip string marshalling; a reused PID gets its own fresh name.
                if (tracks.TryGetValue(s.Pid, out tr) && tr.CreateTime == s.CreateTime) nm = tr.Name;
                if (nm == null) {
                    // Records without a name buffer get a fixed name: Idle for PID 0, System
                    // otherwise. The .exe suffix is dropped so names match Hard, Suggest and the
                    // option lists.
                    nm = nameBuf != IntPtr.Zero && nameLen > 0 ? Marshal.PtrToStringUni(nameBuf, nameLen / 2) : s.Pid == 0 ? "Idle" : "System";
                    if (nm.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) nm = nm.Substring(0, nm.Length - 4);
                }
                s.Name = nm;
                list.Add(s);
                if (next == 0) break;
                off += next;
            }
            return list;
        }

        /// <summary>
        /// Fresh free physical bytes, used wherever a value newer than the last Tick is needed.
        /// </summary>
        private static ulong Avail() {
            Native.MEMORYSTATUSEX m = new Native.MEMORYSTATUSEX();
            Native.GlobalMemoryStatusEx(m);
            return m.ullAvailPhys;
        }

        /// <summary>
        /// PID that owns the foreground window, or -1 when there is none; TrimLocked's all-process
        /// sweep skips it.
        /// </summary>
        private static int ForegroundPid() {
            int pid = -1;
            IntPtr h = Native.GetForegroundWindow();
            if (h == IntPtr.Zero) return -1;
            Native.GetWindowThreadProcessId(h, out pid);
            return pid;
        }

        /// <summary>
        /// One monitoring pass: license reminders, the memory reading, the snapshot and parent
        /// linking all run before sync is taken, so UI calls wait only for the bookkeeping. Under
        /// the lock it detects exits, updates tracks, rotates the system trend windows, adds
        /// history, runs automation and, when the UI is watching, rebuilds state.
        /// </summary>
        private void Tick() {
            DateTime now = DateTime.UtcNow;

            if (License.TakeExpiry()) {
                Log("warn", "انتهى اشتراك برو. عاد الحارس إلى النسخة المجانية");
                Note("انتهى اشتراك برو", License.TrialLeft() > 0 ? "مزايا برو تبقى مفتوحة حتى نهاية التجربة." : "عاد الحارس إلى النسخة المجانية: مراقبة وتنبيهات. جدّد الاشتراك وألصق المفتاح الجديد في اللوحة.", "1");
            } else {
                int daysLeft = License.DaysLeft();
                // Reminds at most once per UTC day while 0 to 3 days remain; a negative DaysLeft
                // is skipped.
                if (daysLeft >= 0 && daysLeft <= 3 && licRemindDay != now.Date) {
                    licRemindDay = now.Date;
                    Note("اشتراك برو يقارب الانتهاء", daysLeft == 1 ? "باقي يوم واحد. ألصق المفتاح الجديد في اللوحة عند التجديد." : daysLeft == 0 ? "ينتهي اليوم. ألصق المفتاح الجديد في اللوحة عند التجديد." : "باقي " + daysLeft.ToString(Utilities.Inv) + " أيام. ألصق المفتاح الجديد في اللوحة عند التجديد.", "1");
                }
            }

            Native.MEMORYSTATUSEX m = new Native.MEMORYSTATUSEX();
            Native.GlobalMemoryStatusEx(m);
            List<ProcSample> list = Snapshot();

            // Seconds since the previous tick, floored at 0.2 so a tick forced early by wake
            // cannot inflate rates; a tick 0.05 s after the last counts as 0.2 s.
            double dt = (now - lastTick).TotalSeconds;
            if (dt < 0.2) dt = 0.2;

            // PID lookup for parent linking and exit detection.
            var byPid = new Dictionary<int, ProcSample>(list.Count);
            foreach (ProcSample s in list) byPid[s.Pid] = s;
            // Links children to parents. A parent counts only if it was created no later than the
            // child, so a process that reused a dead parent's PID is not taken for the parent. PID
            // 0, parentless and self-parented entries are skipped. ParentAlive feeds orphan
            // detection, and Children keeps a process with live children from being stale.
            foreach (ProcSample s in list) {
                if (s.Pid == 0 || s.ParentPid == 0 || s.ParentPid == s.Pid) continue;
                ProcSample p;
                if (byPid.TryGetValue(s.ParentPid, out p) && p.CreateTime <= s.CreateTime) { s.ParentAlive = true; p.Children++; }
            }

            lock (sync) {
                tickId++;
                // عملية انتهت وفيها حجز كبير
                if (snap.Count > 0) {
                    // f0, u0 and l0 come from fields not yet updated this tick, so the pressure
                    // test reflects memory just before the process left; the exited processes come
                    // from the previous snap.
                    double f0 = availBytes / 1073741824.0;
                    double l0 = commitLimit / 1073741824.0, u0 = (commitLimit - commitAvail) / 1073741824.0;
                    foreach (ProcSample os in snap) {
                        // Only processes that held at least bigExitMb MB of private bytes are
                        // reported; the cast comes before the shift, so 2048 becomes 2 GiB in
                        // bytes.
                        if (os.PrivateBytes < (long)Options.bigExitMb << 20 || os.Pid == myPid) continue;
                        ProcSample ns;
                        // Still present with the same creation time means no exit; the same PID
                        // with a different creation time counts as the old process gone.
                        if (byPid.TryGetValue(os.Pid, out ns) && ns.CreateTime == os.CreateTime) continue;
                        // Memory counts as under pressure when commit use is at least 85% of the
                        // limit or free RAM is below the warn threshold; the exit then becomes an
                        // incident with the pre-exit process list, and otherwise it is only an
                        // info line.
                        bool press = l0 > 0 && u0 / l0 >= 0.85 || f0 < Options.thresholdGb;
                        string m2 = Utilities.FormatMemory(os.PrivateBytes / 1048576.0);
                        if (press) IncidentLocked(now, "exit", os.Name + " انتهى وهو يحجز " + m2 + " والذاكرة تحت ضغط", snap, f0, u0, l0);
                        else Log("info", "انتهى " + os.Name + " (PID " + os.Pid + ") — كان يحجز " + m2);
                    }
                }
                foreach (ProcSample s in list) {
                    ProcTrack t;
                    // For a new or reused PID, tracking starts fresh with every timestamp at now,
                    // so the idle, quiet and stale checks treat the process as just active. Both
                    // growth anchors start at the current private bytes.
                    if (!tracks.TryGetValue(s.Pid, out t) || t.CreateTime != s.CreateTime) {
                        t = new ProcTrack();
                        t.Name = s.Name;
                        t.CreateTime = s.CreateTime;
                        t.LastBusy = t.LastAlive = t.FirstSeen = now;
                        t.LastTrim = DateTime.MinValue;
                        t.LastActive = now;
                        t.BgSince = now;
                        t.G0 = t.G1 = s.PrivateBytes;
                        t.T0 = t.T1 = now;
                        tracks[s.Pid] = t;
                    } else {
                        // CPU as percent of one core: the CPU time delta in 100-ns units over the
                        // elapsed time in the same units. For example, 5,000,000 units over a 2 s
                        // tick give 5e6/2e7×100 = 25%. Negative deltas clamp to 0.
                        double usage = (s.CpuTime - t.LastCpu) / (dt * 10000000.0) * 100.0;
                        if (usage < 0) usage = 0;
                        t.CpuCore = usage;
                        // At least 1% marks the process busy, which trim idleness uses; at least
                        // 0.2% marks it active, which tab sleeping uses. Any change in the cycle
                        // count marks it alive, which stale-orphan detection relies on.
                        if (usage >= 1.0) t.LastBusy = now;
                        if (usage >= 0.2) t.LastActive = now;
                        if (s.Cycles != t.LastCycles) t.LastAlive = now;
                        // Exponential average with weight dt/30 capped at 1, about a 30-second
                        // time constant; at a 2 s tick each sample moves it one fifteenth of the
                        // way.
                        t.CpuAvg += (usage - t.CpuAvg) * Math.Min(1.0, dt / 30.0);
                        // Growth uses two anchors rotated once a minute. The rate runs from the
                        // older anchor G0 to now and stays 0 until that span reaches 45 seconds;
                        // for example, G0 500 MB and 800 MB now, 1.5 min later, give 200 MB/min.
                        if ((now - t.T1).TotalSeconds >= 60) { t.G0 = t.G1; t.T0 = t.T1; t.G1 = s.PrivateBytes; t.T1 = now; }
                        double mins = (now - t.T0).TotalMinutes;
                        t.GrowMbMin = mins >= 0.75 ? (s.PrivateBytes - t.G0) / 1048576.0 / mins : 0;
                    }
                    // BgSince resets whenever base priority is above 4, so it measures how long
                    // the process has stayed at 4 or below; IsSleepableTab compares that span with
                    // tabSleepMin.
                    if (s.BasePri > 4) t.BgSince = now;
                    t.LastCpu = s.CpuTime;
                    t.LastCycles = s.Cycles;
                    t.Seen = tickId;
                }
                // Every sampled PID now has an entry, so a larger count means some entries were
                // not refreshed this tick; only then is the dictionary scanned and those removed.
                if (tracks.Count > list.Count) {
                    var dead = new List<int>();
                    foreach (KeyValuePair<int, ProcTrack> k in tracks) if (k.Value.Seen != tickId) dead.Add(k.Key);
                    foreach (int pid in dead) tracks.Remove(pid);
                }

                // The snapshot and memory fields are swapped in only after exit detection has used
                // the old ones.
                snap = list;
                totalBytes = m.ullTotalPhys;
                availBytes = m.ullAvailPhys;
                // The page-file fields of MEMORYSTATUSEX give the commit limit and available
                // commit, which the rest of the class reports as virtual memory.
                commitLimit = m.ullTotalPageFile;
                commitAvail = m.ullAvailPageFile;
                TotalGb = (float)(totalBytes / 1073741824.0);
                AvailGb = (float)(availBytes / 1073741824.0);
                lastTick = now;

                double commit = commitLimit - commitAvail;
                double freePhys = availBytes;
                // On the first tick both anchors take the current values. Later the newer anchor
                // becomes the older one at most once a minute, so the measured span runs from 45 s
                // to about 2 min.
                if (sysT1 == DateTime.MinValue) {
                    sysC0 = sysC1 = commit;
                    sysA0 = sysA1 = freePhys;
                    sysT0 = sysT1 = now;
                } else if ((now - sysT1).TotalSeconds >= 60) {
                    sysC0 = sysC1;
                    sysA0 = sysA1;
                    sysT0 = sysT1;
                    sysC1 = commit;
                    sysA1 = freePhys;
                    sysT1 = now;
                }
                double gm = (now - sysT0).TotalMinutes;
                // Both rates are in MB per minute, measured from the older anchor and zero until
                // it spans 45 seconds; availDrop is positive while free RAM is falling.
                commitGrowMbMin = gm >= 0.75 ? (commit - sysC0) / 1048576.0 / gm : 0;
                availDropMbMin = gm >= 0.75 ? (sysA0 - freePhys) / 1048576.0 / gm : 0;
                // Projects only when commit grows faster than 50 MB/min; 2,048 MB of commit left
                // at 200 MB/min gives about 10 minutes.
                etaCommitMin = commitGrowMbMin > 50 ? commitAvail / 1048576.0 / commitGrowMbMin : -1;
                double dangerMb = Options.dangerGb * 1024.0;
                // Minutes until free RAM falls to dangerGb, projected only when it drops faster
                // than 50 MB/min and is still above that level. With 4,096 MB free, danger at 1 GB
                // and a drop of 100 MB/min: (4,096 − 1,024)/100 ≈ 31 minutes.
                etaRamMin = availDropMbMin > 50 && freePhys / 1048576.0 > dangerMb ? (freePhys / 1048576.0 - dangerMb) / availDropMbMin : -1;

                if ((now - lastHist).TotalSeconds >= 5) {
                    lastHist = now;
                    history.Add(new double[] { Utilities.Unix(now), Math.Round(freePhys / 1073741824.0, 2) });
                    if (history.Count > 720) history.RemoveAt(0);
                }

                AutomateLocked(now);

                // State JSON is rebuilt only if the UI polled within 12 seconds; when polling
                // resumes after a pause, GetState forces a refresh.
                if (now.Ticks - Interlocked.Read(ref lastWatchedTicks) < 12L * 10000000) BuildStateLocked(now);
            }
        }

        /// <summary>
        /// 2 for built-in names, 1 for the user's protected list, 0 otherwise; any non-zero level
        /// blocks automatic trimming, tab closing and adding the name to the kill list.
        /// </summary>
        private int Protection(string name) {
            if (Hard.Contains(name)) return 2;
            if (Utilities.InList(Options.protectedNames, name)) return 1;
            return 0;
        }

        /// <summary>
        /// A process from the browser list in the user's session with base priority at 4 or below;
        /// TrimLocked trims these from 20 MB, and the group view counts them.
        /// </summary>
        private bool IsBgTab(ProcSample s) {
            return s.BasePri <= 4 && s.Session == mySession && Utilities.InList(Options.browserNames, s.Name);
        }

        // أمر التشغيل من PEB — نفس ما تقرأه Task Manager.
        public static string CommandLine(int pid, long createTime) {
            // Returns null when the process cannot be opened, when its creation time differs
            // (createTime 0 skips that check), or when the query fails; returns an empty string
            // when the process has no command line.
            IntPtr h = Native.OpenProcess(0x1000, false, pid);   // LIMITED_QUERY
            if (h == IntPtr.Zero) return null;
            IntPtr buf = IntPtr.Zero;
            try {
                if (createTime != 0 && !SameProcess(h, createTime)) return null;
                // Tries a 32 KB buffer first. If that fails and the reported size is larger but
                // under 1 MB, it retries once with exactly that size; the buffer is freed in
                // finally on every path.
                int cap = 32 * 1024, len;
                buf = Marshal.AllocHGlobal(cap);
                int st = Native.NtQueryInformationProcess(h, 60, buf, cap, out len);
                if (st != 0 && len > cap && len < 1048576) {
                    Marshal.FreeHGlobal(buf); buf = IntPtr.Zero; cap = len;
                    buf = Marshal.AllocHGlobal(cap);
                    st = Native.NtQueryInformationProcess(h, 60, buf, cap, out len);
                }
                if (st != 0) return null;
                // The result begins with a length in bytes and a pointer to UTF-16 text; halving
                // the byte length gives the character count.
                int max = Marshal.ReadInt16(buf, 0) & 0xFFFF;
                IntPtr ptr = Marshal.ReadIntPtr(buf, 8);
                if (ptr == IntPtr.Zero || max <= 0) return "";
                return Marshal.PtrToStringUni(ptr, max / 2);
            } catch { return null; }
            finally {
                if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
                Native.CloseHandle(h);
            }
        }

        // 1 عامل عرض، 2 غيره، 0 لا نعرف بعد (النتيجة تُخزَّن مع التتبع)
        private int TabKind(ProcSample s) {
            // Known kinds are cached on the track, so each process is opened only until one read
            // succeeds. An unreadable command line returns 0 without caching and is tried again on
            // a later call. A renderer that is not an extension process is kind 1.
            ProcTrack t;
            if (!tracks.TryGetValue(s.Pid, out t)) return 0;
            if (t.Kind != 0) return t.Kind;
            string cl = CommandLine(s.Pid, s.CreateTime);
            if (cl == null) return 0;
            bool r = cl.IndexOf("--type=renderer", StringComparison.OrdinalIgnoreCase) >= 0
                && cl.IndexOf("--extension-process", StringComparison.OrdinalIgnoreCase) < 0;
            return t.Kind = r ? 1 : 2;
        }

        // تبويب قابل للإغلاق: عامل عرض، خامل، ذاكرته تستحق العناء، وما لمسناه منذ وقت كافٍ
        private bool IsSleepableTab(ProcSample s, DateTime now, bool manual) {
            // Cheap tests run first and the command-line read in TabKind runs last, so a process
            // is opened only after every other rule passes. Manual calls skip the two quiet-time
            // checks; automatic ones need tabSleepMin minutes both at low base priority and
            // without 0.2% CPU.
            if (s.Session != mySession || s.BasePri > 4) return false;
            if (!Utilities.InList(Options.tabBrowsers, s.Name) || Protection(s.Name) != 0) return false;
            if (s.PrivateBytes < 50L * 1048576) return false;
            ProcTrack t;
            if (!tracks.TryGetValue(s.Pid, out t)) return false;
            if (!manual) {
                if ((now - t.BgSince).TotalMinutes < Options.tabSleepMin) return false;
                if ((now - t.LastActive).TotalMinutes < Options.tabSleepMin) return false;
            }
            return TabKind(s) == 1;
        }

        /// <summary>
        /// Closes sleepable tabs, largest private bytes first. Automatic runs stop once freed bytes
        /// reach needBytes or 15 tabs are closed; manual runs close every candidate. In simulation
        /// the count and bytes are tallied without killing, and only a rate-limited sim entry is
        /// written. Manual calls always get a message back, while automatic ones get null when
        /// nothing closed.
        /// </summary>
        private string SleepTabsLocked(bool auto, string onlyName, long needBytes, string reason, bool sim = false) {
            DateTime now = DateTime.UtcNow;
            var cands = new List<ProcSample>();
            foreach (ProcSample s in snap) {
                if (onlyName != null && !string.Equals(s.Name, onlyName, StringComparison.OrdinalIgnoreCase)) continue;
                if (!IsSleepableTab(s, now, !auto)) continue;
                cands.Add(s);
            }
            if (cands.Count == 0) return auto ? null : "لا توجد تبويبات خلفية تُغلق الآن";
            cands.Sort(delegate (ProcSample x, ProcSample y) { return y.PrivateBytes.CompareTo(x.PrivateBytes); });
            int killed = 0; long freed = 0; string err;
            foreach (ProcSample c in cands) {
                // Example: with 1 GB needed and candidates of 600, 500 and 300 MB, freed is 1.1 GB
                // after two closes and the loop stops.
                if (auto && (freed >= needBytes || killed >= 15)) break;
                if (sim) { killed++; freed += c.PrivateBytes; continue; }
                if (KillPid(c.Pid, c.CreateTime, out err)) { killed++; freed += c.PrivateBytes; }
            }
            if (killed == 0) return auto ? null : "ويندوز رفض إغلاق التبويبات";
            if (sim) { SimLog("tabs", "كنت سأغلق " + killed + " تبويب خلفي تحجز " + Utilities.FormatMemory(freed / 1048576.0) + (reason != null ? " — السبب: " + reason : "")); return null; }
            // Freed size here is the private bytes of the closed tabs as sampled, not a measured
            // change in free RAM.
            statKills += killed; statKillMb += freed / 1048576.0;
            string msg = (auto ? "إغلاق تلقائي: " : "إغلاق: ") + killed + " تبويب خلفي" + (onlyName != null ? " من " + onlyName : "") + " — كانت حاجزة " + Utilities.FormatMemory(freed / 1048576.0) + (reason != null ? " — السبب: " + reason : "");
            Log("kill", msg);
            if (auto) Note("أُغلقت تبويبات خلفية لحماية الجهاز", msg, "1");
            return msg;
        }

        /// <summary>
        /// A user-session process from orphanNames whose parent is gone, or was replaced by a newer
        /// process with the same PID; this process itself is excluded.
        /// </summary>
        private bool IsOrphan(ProcSample s) {
            return s.Session == mySession && !s.ParentAlive && s.Pid != myPid && Utilities.InList(Options.orphanNames, s.Name);
        }

        /// <summary>
        /// An orphan with no live children whose cycle counter has not moved for orphanDeadMin
        /// minutes. deadMin reports that age and stays 0 when the process is not an orphan, has
        /// children or is untracked.
        /// </summary>
        private bool IsStale(ProcSample s, DateTime now, out double deadMin) {
            deadMin = 0;
            if (!IsOrphan(s) || s.Children > 0) return false;
            ProcTrack t;
            if (!tracks.TryGetValue(s.Pid, out t)) return false;
            deadMin = (now - t.LastAlive).TotalMinutes;
            return deadMin >= Options.orphanDeadMin;
        }

        /// <summary>
        /// Runs each tick under sync. Notes and incidents fire in every mode unless paused;
        /// trimming needs Mode 2, and killing and tab closing need Mode 3. Each alert is latched so
        /// it fires once per episode, and most are also spaced at least 10 minutes apart.
        /// </summary>
        private void AutomateLocked(DateTime now) {
            double availG = availBytes / 1073741824.0;
            bool low = availG < Options.thresholdGb;
            // Commit use in percent; 0 when the limit is unknown, so no commit alert fires.
            double commitUsedPct = commitLimit > 0 ? 100.0 * (commitLimit - commitAvail) / commitLimit : 0;
            bool commitFull = commitUsedPct >= Options.dangerCommitPct;
            bool lowDanger = availG < Options.dangerGb;
            // The latches re-arm below a margin: 4 points under danger and 3 points under warn.
            // With danger at 95, the danger note re-arms only after commit drops below 91%.
            if (commitUsedPct < Options.dangerCommitPct - 4) commitNoted = false;
            if (commitUsedPct < Options.warnCommitPct - 3) commitWarnNoted = false;

            // The warning applies only between the warn and danger levels; at danger the stronger
            // note below fires instead.
            if (!Options.paused && commitUsedPct >= Options.warnCommitPct && !commitFull && !commitWarnNoted) {
                if ((now - lastCommitWarn).TotalMinutes >= 10) {
                    commitWarnNoted = true; lastCommitWarn = now;
                    string cm = "الذاكرة الافتراضية وصلت " + commitUsedPct.ToString("0", Utilities.Inv) + "% (" + ((commitLimit - commitAvail) / 1073741824.0).ToString("0.0", Utilities.Inv) + " من " + (commitLimit / 1073741824.0).ToString("0.0", Utilities.Inv) + " GB)";
                    Log("warn", cm);
                    Note("الذاكرة الافتراضية ترتفع", cm, "1");
                }
            }

            if (!Options.paused && commitFull && !commitNoted) {
                if ((now - lastCommitNote).TotalMinutes >= 10) {
                    commitNoted = true; lastCommitNote = now;
                    string cm = "الذاكرة الافتراضية ممتلئة " + commitUsedPct.ToString("0", Utilities.Inv) + "% (" + ((commitLimit - commitAvail) / 1073741824.0).ToString("0.0", Utilities.Inv) + " من " + (commitLimit / 1073741824.0).ToString("0.0", Utilities.Inv) + " GB) — البرامج قد تتجمد. أغلق برنامجًا كبيرًا الآن";
                    Log("warn", cm);
                    Note("خطر: الذاكرة الافتراضية قاربت تمتلي", cm, "2");
                    // The danger note also records an incident with the current snapshot.
                    IncidentLocked(now, "commit", "الذاكرة الافتراضية وصلت " + commitUsedPct.ToString("0", Utilities.Inv) + "%", snap, availG, (commitLimit - commitAvail) / 1073741824.0, commitLimit / 1073741824.0);
                }
            }

            // The RAM danger note re-arms once free RAM climbs half a GB above dangerGb; unlike
            // the commit alerts, it has no 10-minute spacing.
            if (availG >= Options.dangerGb + 0.5) ramDangerNoted = false;
            if (!Options.paused && lowDanger && !ramDangerNoted) {
                ramDangerNoted = true;
                Note("خطر: الرام يكاد يمتلي", "الفاضي " + availG.ToString("0.0", Utilities.Inv) + " GB — أقل من حد الخطر " + Options.dangerGb.ToString("0.#", Utilities.Inv) + " GB. أغلق برنامجًا كبيرًا", "2");
                IncidentLocked(now, "ram", "الرام الفاضي نزل إلى " + availG.ToString("0.0", Utilities.Inv) + " GB", snap, availG, (commitLimit - commitAvail) / 1073741824.0, commitLimit / 1073741824.0);
            }

            // إنذار مبكر: بالمعدل الحالي تمتلي الذاكرة الافتراضية خلال نحو 20 دقيقة
            if (!Options.paused && etaCommitMin > 0 && etaCommitMin <= 20 && commitUsedPct >= 60 && (now - lastEarlyNote).TotalMinutes >= 10) {
                // Fires only when the projection is 20 minutes or less and commit is already at
                // 60% or more, and no more than once every 10 minutes.
                lastEarlyNote = now;
                ProcSample culprit = null;
                double best = 0;
                // Picks the process with the highest growth rate, and names it in the message only
                // when that rate is at least 100 MB/min.
                foreach (ProcSample c in snap) { ProcTrack tk; if (tracks.TryGetValue(c.Pid, out tk) && tk.GrowMbMin > best) { best = tk.GrowMbMin; culprit = c; } }
                string msg = (culprit != null && best >= 100 ? culprit.Name + " يكبر " + Utilities.FormatMemory(best) + " في الدقيقة — " : "") + "بهذا المعدل تمتلي الذاكرة الافتراضية بعد نحو " + etaCommitMin.ToString("0", Utilities.Inv) + " د (الآن " + commitUsedPct.ToString("0", Utilities.Inv) + "%)";
                Log("warn", "إنذار مبكر: " + msg);
                Note("إنذار مبكر", msg, "2");
            }

            // Mode 2 trims when free RAM is below the warn threshold, at most once a minute;
            // lastAutoTrim starts at MinValue, so the first trim runs at once.
            if (!Options.paused && Mode >= 2) {
                if (low) {
                    if ((now - lastAutoTrim).TotalSeconds >= 60) {
                        lastAutoTrim = now;
                        TrimLocked(true, null, Options.simulate);
                    }
                }
                if (lowDanger || commitFull) {
                    // Mode 3 acts every 30 s while RAM or commit is in danger. After real kills it
                    // waits 500 ms, so the freed memory shows in the fresh reading that decides on
                    // tab closing.
                    if (Mode >= 3 && (now - lastAutoKill).TotalSeconds >= 30) {
                        lastAutoKill = now;
                        if (AutoKillLocked(now, Options.simulate) > 0 && !Options.simulate) Thread.Sleep(500);
                        // قوة: تبويبات متصفح خلفية إضافية ما دامت الذاكرة حرجة
                        if (Options.sleepTabs) {
                            Native.MEMORYSTATUSEX m2 = new Native.MEMORYSTATUSEX();
                            Native.GlobalMemoryStatusEx(m2);
                            double f = m2.ullAvailPhys / 1073741824.0, cap = m2.ullTotalPageFile, used = m2.ullTotalPageFile - m2.ullAvailPageFile;
                            bool comRed = cap > 0 && used / cap >= Options.dangerCommitPct / 100.0;
                            bool phyRed = f < Options.dangerGb;
                            // Tabs are closed only if the system is still in danger after the
                            // kills. The target is the larger of how far free RAM is below the
                            // warn level and how far commit exceeds 80% of the limit; with a 32 GB
                            // limit and 30 GB used, that is 30 − 25.6 = 4.4 GB.
                            if (comRed || phyRed) {
                                double r = 0;
                                if (phyRed) r = Math.Max(r, (Options.thresholdGb - f) * 1073741824.0);
                                if (comRed) r = Math.Max(r, used - 0.8 * cap);
                                string why = comRed ? "الذاكرة الافتراضية " + (100 * used / cap).ToString("0", Utilities.Inv) + "%" : "الفاضي " + f.ToString("0.0", Utilities.Inv) + " GB";
                                SleepTabsLocked(true, null, (long)r, why, Options.simulate);
                            }
                        }
                    }
                }
                if (Options.autoClean) {
                    TimeSpan since = now - startedUtc;
                    // Auto-clean waits for 5 minutes of uptime. 36,000,000,000 ticks is one hour,
                    // so the interval is cleanEveryHours hours since lastCleanTicks. In simulation
                    // StartAsync gets the same first argument as the scan action.
                    if (since.TotalMinutes >= 5 && now.Ticks - Options.lastCleanTicks >= 36000000000L * Options.cleanEveryHours) {
                        Options.lastCleanTicks = now.Ticks;
                        if (Options.simulate) {
                            Cleaner.StartAsync(false, true);
                            SimLog("clean", "كنت سأنظّف أنواع الملفات المحددة الآن (الحجم يظهر في قسم الملفات)");
                        } else {
                            Cleaner.StartAsync(true, true);
                        }
                    }
                }
                // Re-reads free RAM after any actions, so the low-RAM note below uses the
                // post-action value.
                availBytes = Avail();
                availG = availBytes / 1073741824.0;
                AvailGb = (float)availG;
            }

            // The low note re-arms half a GB above the warn threshold and repeats no sooner than
            // every 10 minutes.
            if (availG >= Options.thresholdGb + 0.5) lowNoted = false;
            if (!Options.paused && availG < Options.thresholdGb && !lowNoted && (now - lastLowNote).TotalMinutes >= 10) {
                lowNoted = true;
                lastLowNote = now;
                string g = "الفاضي " + availG.ToString("0.0", Utilities.Inv) + " GB — أقل من حدّك " + Options.thresholdGb.ToString("0.#", Utilities.Inv) + " GB";
                Log("warn", g);
                Note("الرام ينزل", g, "1");
            }
        }

        /// <summary>
        /// Builds an incident with memory figures rounded to 0.1 GB and the eight names holding the
        /// most private bytes, each summed over the processes sharing that name. Growth is added
        /// only where the track's creation time matches, since an exited process's PID may already
        /// belong to a new one. Only the 20 newest are kept, and incidents.json is rewritten each
        /// time; write errors are ignored.
        /// </summary>
        private void IncidentLocked(DateTime now, string kind, string title, List<ProcSample> from, double availGb, double usedGb, double limitGb) {
            var inc = new Dictionary<string, object>();
            inc["t"] = Utilities.Unix(now);
            inc["time"] = now.ToLocalTime().ToString("MM-dd HH:mm:ss", Utilities.Inv);
            inc["kind"] = kind;
            inc["title"] = title;
            inc["availGb"] = Math.Round(availGb, 1);
            inc["commitUsedGb"] = Math.Round(usedGb, 1);
            inc["commitLimitGb"] = Math.Round(limitGb, 1);
            inc["commitPct"] = limitGb > 0 ? Math.Round(100.0 * usedGb / limitGb) : 0;
            var agg = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            foreach (ProcSample s in from) {
                if (s.Pid == 0) continue;
                double[] v;
                // v holds the count, private working set MB, private bytes MB and growth MB/min.
                if (!agg.TryGetValue(s.Name, out v)) { v = new double[4]; agg[s.Name] = v; }
                v[0]++;
                v[1] += s.PrivateWs / 1048576.0;
                v[2] += s.PrivateBytes / 1048576.0;
                ProcTrack tt;
                if (tracks.TryGetValue(s.Pid, out tt) && tt.CreateTime == s.CreateTime) v[3] += tt.GrowMbMin;
            }
            var keys = new List<string>(agg.Keys);
            keys.Sort(delegate (string a, string b) { return agg[b][2].CompareTo(agg[a][2]); });
            var top = new List<Dictionary<string, object>>();
            for (int i = 0; i < keys.Count && i < 8; i++) {
                double[] v = agg[keys[i]];
                var o = new Dictionary<string, object>();
                o["name"] = keys[i];
                o["count"] = (int)v[0];
                o["ramMb"] = Math.Round(v[1]);
                o["commitMb"] = Math.Round(v[2]);
                o["grow"] = Math.Round(v[3]);
                top.Add(o);
            }
            inc["top"] = top;
            incidents.Insert(0, inc);
            if (incidents.Count > 20) incidents.RemoveAt(incidents.Count - 1);
            try { File.WriteAllText(Path.Combine(Utilities.BaseDir, "incidents.json"), Json.Write(incidents), new UTF8Encoding(false)); } catch {}
            Log("warn", "حادثة: " + title);
        }

        /// <summary>
        /// Processes from heavyNames count as heavy work when their CPU average is at least 50% of
        /// one core or they use at least 1,500 MB of GPU memory; vb stays 0 when the GPU map has no
        /// entry. cores is the average expressed in cores, so 150 becomes 1.5.
        /// </summary>
        private List<Dictionary<string, object>> HeavyLocked() {
            var list = new List<Dictionary<string, object>>();
            foreach (ProcSample s in snap) {
                if (s.Pid == myPid || !Utilities.InList(Options.heavyNames, s.Name)) continue;
                ProcTrack t;
                if (!tracks.TryGetValue(s.Pid, out t)) continue;
                long vb; Gpu.Procs.TryGetValue(s.Pid, out vb);
                if (t.CpuAvg < 50 && vb < 1500L * 1048576) continue;
                var o = new Dictionary<string, object>();
                o["name"] = s.Name;
                o["pid"] = s.Pid;
                o["cores"] = Math.Round(t.CpuAvg / 100.0, 1);
                o["commitMb"] = Math.Round(s.PrivateBytes / 1048576.0);
                o["vramMb"] = Math.Round(vb / 1048576.0);
                list.Add(o);
            }
            return list;
        }

        /// <summary>
        /// Answers whether a new heavy job may start, from a fresh memory reading rather than the
        /// last tick's. Checks run in the order commit, RAM, VRAM, busy, and the first failing one
        /// sets code and reason; commit at 92% with warnCommitPct 90 gives "commit" even when RAM
        /// is plentiful. needGb of 0 or less falls back to gateNeedGb, then thresholdGb. VRAM is
        /// skipped without GPU data, and vramFreeGb is then -1.
        /// </summary>
        public Dictionary<string, object> Gate(double needGb, double vramGb, bool exclusive) {
            // BuildStateLocked calls this while already holding sync; Monitor locks are reentrant,
            // so the nested lock does not block.
            lock (sync) {
                Native.MEMORYSTATUSEX m = new Native.MEMORYSTATUSEX();
                Native.GlobalMemoryStatusEx(m);
                double freeG = m.ullAvailPhys / 1073741824.0;
                double commitPct = m.ullTotalPageFile > 0 ? 100.0 * (m.ullTotalPageFile - m.ullAvailPageFile) / m.ullTotalPageFile : 0;
                if (needGb <= 0) needGb = Options.gateNeedGb > 0 ? Options.gateNeedGb : Options.thresholdGb;
                Gpu.Refresh();
                double vFree = Gpu.Ok ? Gpu.Free / 1073741824.0 : -1;
                var heavy = HeavyLocked();
                string code = "ok", reason = "جاهز";
                if (commitPct >= Options.warnCommitPct) { code = "commit"; reason = "انتظر: الذاكرة الافتراضية " + commitPct.ToString("0", Utilities.Inv) + "% والحد " + Options.warnCommitPct + "%"; }
                else if (freeG < needGb) { code = "ram"; reason = "انتظر: الفاضي " + freeG.ToString("0.0", Utilities.Inv) + " GB والمطلوب " + needGb.ToString("0.#", Utilities.Inv) + " GB"; }
                else if (vramGb > 0 && Gpu.Ok && vFree < vramGb) { code = "vram"; reason = "انتظر: الفاضي في كرت الشاشة " + vFree.ToString("0.0", Utilities.Inv) + " GB والمطلوب " + vramGb.ToString("0.#", Utilities.Inv) + " GB"; }
                else if (exclusive && heavy.Count > 0) { code = "busy"; reason = "انتظر: شغل ثقيل جارٍ (" + heavy[0]["name"] + (heavy.Count > 1 ? " و" + (heavy.Count - 1) + " غيره" : "") + ")"; }
                var a = new Dictionary<string, object>();
                a["ready"] = code == "ok";
                a["code"] = code;
                a["reason"] = Utilities.Translate(reason);
                a["freeGb"] = Math.Round(freeG, 1);
                a["needGb"] = needGb;
                a["commitPct"] = Math.Round(commitPct, 1);
                a["commitMaxPct"] = Options.warnCommitPct;
                a["vramFreeGb"] = Math.Round(vFree, 1);
                a["vramNeedGb"] = vramGb;
                a["exclusive"] = exclusive;
                a["heavy"] = heavy;
                a["etaCommitMin"] = etaCommitMin > 0 ? Math.Round(etaCommitMin) : -1;
                a["waiters"] = gateWaiters;
                return a;
            }
        }

        /// <summary>
        /// Admits up to 16 concurrent waiters without a lock: the count is incremented first and
        /// undone when it exceeds 16. Each successful call must be paired with LeaveWait.
        /// </summary>
        public bool EnterWait() {
            if (Interlocked.Increment(ref gateWaiters) > 16) {
                Interlocked.Decrement(ref gateWaiters);
                return false;
            }
            return true;
        }

        public void LeaveWait() {
            Interlocked.Decrement(ref gateWaiters);
        }

        /// <summary>
        /// Confirms that a handle still refers to the sampled process by comparing creation times;
        /// fails when the times cannot be read.
        /// </summary>
        private static bool SameProcess(IntPtr h, long createTime) {
            long c, e, k, u;
            return Native.GetProcessTimes(h, out c, out e, out k, out u) && c == createTime;
        }

        /// <summary>
        /// Opens the PID, checks the creation time so a reused PID is left alone, then asks Windows
        /// to empty its working set; returns false on any failure and always closes the handle.
        /// </summary>
        private bool TrimPid(ProcSample s) {
            IntPtr h = Native.OpenProcess(0x1000 | 0x100, false, s.Pid);
            if (h == IntPtr.Zero) return false;
            try {
                if (!SameProcess(h, s.CreateTime)) return false;
                return Native.SetProcessWorkingSetSize(h, new IntPtr(-1), new IntPtr(-1));
            } finally { Native.CloseHandle(h); }
        }

        /// <summary>
        /// Terminates with exit code 1 only after the creation time matches, so a PID reused since
        /// the snapshot is not killed; err gets a user-facing reason for each failure.
        /// </summary>
        private bool KillPid(int pid, long createTime, out string err) {
            err = null;
            IntPtr h = Native.OpenProcess(0x1000 | 0x0001, false, pid);
            if (h == IntPtr.Zero) { err = "ويندوز رفض الوصول"; return false; }
            try {
                if (!SameProcess(h, createTime)) { err = "العملية تغيّرت أو انتهت"; return false; }
                if (!Native.TerminateProcess(h, 1)) { err = "تعذّر الإغلاق"; return false; }
                return true;
            } finally {
                Native.CloseHandle(h);
            }
        }

        /// <summary>
        /// With onlyName, trims every process of that name regardless of session, foreground,
        /// protection or idleness; built-in names and PIDs up to 4 are still excluded. Otherwise it
        /// trims user-session, non-foreground, unprotected processes that are either background
        /// tabs with 20 MB of private working set, or idle ones above trimMinMb with no busy CPU
        /// for idleSecForTrim seconds. Automatic runs also skip anything trimmed in the last 10
        /// minutes.
        /// </summary>
        private string TrimLocked(bool auto, string onlyName, bool sim = false) {
            DateTime now = DateTime.UtcNow;
            int fg = ForegroundPid();
            int tabs = 0;
            var cands = new List<ProcSample>();
            foreach (ProcSample s in snap) {
                if (s.Pid <= 4 || s.Pid == myPid || Hard.Contains(s.Name)) continue;
                if (onlyName != null) { if (!string.Equals(s.Name, onlyName, StringComparison.OrdinalIgnoreCase)) continue; }
                else {
                    if (s.Session != mySession || s.Pid == fg || Protection(s.Name) != 0) continue;
                    ProcTrack t;
                    if (!tracks.TryGetValue(s.Pid, out t)) continue;
                    if (auto && (now - t.LastTrim).TotalMinutes < 10) continue;
                    bool bgtab = IsBgTab(s) && s.PrivateWs >= 20 * 1048576;
                    bool idle = s.PrivateWs >= (long)Options.trimMinMb << 20 && (now - t.LastBusy).TotalSeconds >= Options.idleSecForTrim;
                    if (!bgtab && !idle) continue;
                    if (bgtab) tabs++;
                }
                cands.Add(s);
            }
            if (cands.Count == 0) return auto ? null : "لا يوجد برنامج خامل يُخفَّف الآن";
            // Simulation only sums the candidates' private working sets and logs them; no process
            // is opened.
            if (sim) {
                long heldWs = 0;
                foreach (ProcSample x in cands) heldWs += x.PrivateWs;
                SimLog("trim", "كنت سأخفّف " + cands.Count + " عملية خاملة" + (tabs > 0 ? " (منها " + tabs + " تبويب متصفح خلفي)" : "") + " تمسك " + Utilities.FormatMemory(heldWs / 1048576.0) + " من الرام");
                return null;
            }

            ulong availBefore = Avail();
            int n = 0;
            foreach (ProcSample s in cands) {
                if (TrimPid(s)) {
                    n++;
                    ProcTrack t;
                    if (tracks.TryGetValue(s.Pid, out t)) t.LastTrim = now;
                }
            }
            if (n == 0) return auto ? null : "ويندوز رفض التخفيف لهذه العمليات";

            // Freed memory is the change in system free RAM 1.2 s after trimming, clamped at 0, so
            // other activity during the pause is included; this is why the message says
            // approximately.
            Thread.Sleep(1200);
            ulong availAfter = Avail();
            double freed = ((double)availAfter - availBefore) / 1048576.0;
            if (freed < 0) freed = 0;
            statTrims++;
            statTrimMb += freed;
            string msg = (auto ? "تخفيف تلقائي: " : "تخفيف: ") + n + " عملية" + (onlyName != null ? " من " + onlyName : " خاملة") + (tabs > 0 ? " (منها " + tabs + " تبويب متصفح خلفي)" : "") + " — رجع تقريبًا " + Utilities.FormatMemory(freed);
            Log("trim", msg);
            return msg;
        }

        /// <summary>
        /// Kills user-session processes that are either stale orphans holding at least
        /// orphanKillMinMb of private bytes or on the kill list and not user-protected. Returns how
        /// many were killed, or in simulation how many would have been. The sim key includes the
        /// PID, so each process logs separately.
        /// </summary>
        private int AutoKillLocked(DateTime now, bool sim) {
            int n = 0;
            foreach (ProcSample s in snap) {
                if (s.Session != mySession || s.Pid == myPid || s.Pid <= 4 || Hard.Contains(s.Name)) continue;
                double dm;
                bool staleOrphan = IsStale(s, now, out dm) && s.PrivateBytes >= (long)Options.orphanKillMinMb << 20;
                bool listed = Utilities.InList(Options.killList, s.Name) && !Utilities.InList(Options.protectedNames, s.Name);
                if (!staleOrphan && !listed) continue;
                // The kill statistic and log use private working set, clamped at 0, while the sim
                // line reports private bytes.
                double memMb = Math.Max(s.PrivateWs, 0L) / 1048576.0;
                if (sim)
                {
                    SimLog("kill:" + s.Pid, "كنت سأغلق " + s.Name + " (PID " + s.Pid + ") — يحجز " + Utilities.FormatMemory(s.PrivateBytes / 1048576.0) + (staleOrphan ? " — يتيم عالق منذ " + dm.ToString("0", Utilities.Inv) + " د" : " — من قائمة الإغلاق"));
                    n++; continue;
                }
                string err;
                if (!KillPid(s.Pid, s.CreateTime, out err)) continue;
                statKills++;
                statKillMb += memMb;
                n++;
                Log("kill", "إغلاق تلقائي: " + s.Name + " (PID " + s.Pid + ") — " + Utilities.FormatMemory(memMb) + (staleOrphan ? " — يتيم عالق منذ " + dm.ToString("0", Utilities.Inv) + " د" : " — من قائمة الإغلاق"));
            }
            return n;
        }

        /// <summary>
        /// Applies only the keys present in the request, under sync, then clamps, saves and
        /// rebuilds state. Mode 2 or 3 without Pro is refused and the current mode kept, but the
        /// other keys still apply, and ok is false only for that refusal. Any manual level turns
        /// autoLevels off; an autoLevels value in the same request is applied afterwards and wins.
        /// </summary>
        public Dictionary<string, object> SetConfig(Dictionary<string, object> d) {
            string rejected = null;
            bool langChanged = false;
            lock (sync) {
                double dn;
                if (Utilities.TryNum(d, "mode", out dn)) {
                    int m = (int)dn;
                    if (m >= 2 && !License.Pro) { rejected = "الوضع الآمن والقوي من مزايا برو"; m = Options.mode; }
                    // Values outside 1–3 are ignored without a message.
                    if (m >= 1 && m <= 3 && m != Options.mode) {
                        Options.mode = m;
                        Log("info", "الوضع الآن: " + (m == 2 ? "٢ آمن" : m == 1 ? "١ مراقبة فقط" : "٣ قوي"));
                    }
                }
                bool manual = false;
                if (Utilities.TryNum(d, "thresholdGb", out dn)) { Options.thresholdGb = dn; manual = true; }
                if (Utilities.TryNum(d, "dangerGb", out dn)) { Options.dangerGb = dn; manual = true; }
                if (Utilities.TryNum(d, "gateNeedGb", out dn)) { Options.gateNeedGb = dn; manual = true; }
                if (manual) Options.autoLevels = false;
                bool bl;
                if (Utilities.TryBool(d, "autoLevels", out bl)) { Options.autoLevels = bl; ApplyAutoLevels(); }
                if (Utilities.TryNum(d, "warnCommitPct", out dn)) Options.warnCommitPct = (int)dn;
                if (Utilities.TryNum(d, "dangerCommitPct", out dn)) Options.dangerCommitPct = (int)dn;
                if (Utilities.TryNum(d, "sound", out dn)) Options.sound = (int)dn;
                if (Utilities.TryNum(d, "soundVol", out dn)) Options.soundVol = (int)dn;
                if (Utilities.TryBool(d, "simulate", out bl) && bl != Options.simulate) {
                    Options.simulate = bl;
                    Log("info", bl ? "المحاكاة مفعّلة: الحارس يسجّل ما كان سيفعله ولا ينفّذ" : "المحاكاة أُوقفت: الحارس ينفّذ فعلًا");
                }
                if (Utilities.TryNum(d, "cleanEveryHours", out dn)) Options.cleanEveryHours = (int)dn;
                if (Utilities.TryBool(d, "paused", out bl) && bl != Options.paused) { Options.paused = bl; Log("info", bl ? "إيقاف مؤقت" : "استئناف"); }
                if (Utilities.TryBool(d, "notify", out bl)) Options.notify = bl;
                string ls = Utilities.Str(d, "lang");
                // Only ar, en or auto are accepted; the UI language flips only if the resolved
                // language differs from the current one.
                if (ls == "ar" || ls == "en" || ls == "auto") {
                    if (ls != Options.lang) {
                        Options.lang = ls;
                        bool wantEn = Utilities.ResolveLang(ls);
                        if (wantEn != Utilities.IsEnglish) { Utilities.IsEnglish = wantEn; langChanged = true; }
                    }
                }
                if (Utilities.TryBool(d, "autoClean", out bl)) Options.autoClean = bl;
                if (Utilities.TryBool(d, "sleepTabs", out bl) && bl != Options.sleepTabs) { Options.sleepTabs = bl; Log("info", bl ? "الوضع القوي: إغلاق التبويبات الخلفية عند الخطر مفعّل" : "الوضع القوي: إغلاق التبويبات الخلفية معطّل"); }
                object tg;
                // Copies only known target names with boolean values, under the targets
                // dictionary's own lock.
                if (d.TryGetValue("targets", out tg) && tg is Dictionary<string, object>) {
                    lock (Options.targets) { foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)tg) if (kv.Value is bool && Cleaner.Has(kv.Key)) Options.targets[kv.Key] = (bool)kv.Value; }
                }
                Options.Clamp();
                Options.Save();
                BuildStateLocked(DateTime.UtcNow);
            }
            // Shortcut renaming and the host callback run after sync is released, so a slow file
            // move or UI handler does not hold up ticks.
            if (langChanged) {
                try { RenameForLang(); } catch {}
                Action a = LangSignal;
                if (a != null) { try { a(); } catch {} }
            }
            var res = new Dictionary<string, object>();
            res["ok"] = rejected == null;
            if (rejected != null) res["msg"] = Utilities.Translate(rejected);
            return res;
        }

        /// <summary>
        /// Dispatches a UI command under sync. Every branch sets ok and usually msg; afterwards
        /// state is rebuilt and the loop is woken so the next tick reflects the change. A null msg
        /// becomes a generic done message, and the reply text is translated.
        /// </summary>
        public Dictionary<string, object> Action(Dictionary<string, object> a) {
            string type = Utilities.Str(a, "type") ?? "";
            string name = Utilities.Str(a, "name");
            string msg = null;
            bool ok = true;
            lock (sync) {
                switch (type) {
                    case "trimAll":
                        msg = TrimLocked(false, null, false);
                        break;
                    case "trim": {
                        if (string.IsNullOrEmpty(name) || Hard.Contains(name)) { ok = false; msg = "غير مسموح"; break; }
                        msg = TrimLocked(false, name, false);
                        break;
                    }
                    case "kill": {
                        double pid; long ct;
                        // A kill needs both the PID and the creation time, sent as a string the
                        // way BuildStateLocked emits it. The pair must match the current snapshot,
                        // so a stale UI row cannot hit a new process that reused the PID.
                        if (!Utilities.TryNum(a, "pid", out pid) || !long.TryParse(Utilities.Str(a, "ct") ?? "", System.Globalization.NumberStyles.Integer, Utilities.Inv, out ct)) { ok = false; msg = "طلب ناقص"; break; }
                        ProcSample s = null;
                        foreach (ProcSample x in snap) if (x.Pid == (int)pid && x.CreateTime == ct) { s = x; break; }
                        if (s == null) { ok = false; msg = "العملية غير موجودة الآن"; break; }
                        if (Hard.Contains(s.Name) || s.Pid == myPid) { ok = false; msg = "عملية نظام — لا تُغلق"; break; }
                        string err;
                        if (KillPid(s.Pid, s.CreateTime, out err)) {
                            statKills++;
                            statKillMb += s.PrivateWs / 1048576.0;
                            msg = "أُغلق " + s.Name + " (PID " + s.Pid + ") — " + Utilities.FormatMemory(s.PrivateWs / 1048576.0);
                            Log("kill", "إغلاق يدوي: " + s.Name + " (PID " + s.Pid + ") — " + Utilities.FormatMemory(s.PrivateWs / 1048576.0));
                        } else {
                            ok = false;
                            msg = "لم يُغلق: " + err;
                        }
                        break;
                    }
                    case "killGroup": {
                        if (string.IsNullOrEmpty(name) || Hard.Contains(name)) { ok = false; msg = "غير مسموح"; break; }
                        int n = 0, fail = 0;
                        double freed = 0;
                        // Kills every snapshot process of that name except this one; ok is true if
                        // at least one closed, and failures are counted in the message.
                        foreach (ProcSample s in snap) {
                            if (!string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase) || s.Pid == myPid) continue;
                            string err;
                            if (KillPid(s.Pid, s.CreateTime, out err)) { n++; freed += s.PrivateWs / 1048576.0; }
                            else fail++;
                        }
                        statKills += n;
                        statKillMb += freed;
                        msg = "أُغلق " + n + " عملية من " + name + " — " + Utilities.FormatMemory(freed) + (fail > 0 ? " · تعذّر " + fail : "");
                        if (n > 0) Log("kill", "إغلاق يدوي: " + name + " ×" + n + " — " + Utilities.FormatMemory(freed));
                        ok = n > 0;
                        break;
                    }
                    case "protect": {
                        if (string.IsNullOrEmpty(name)) { ok = false; msg = "طلب ناقص"; break; }
                        bool on;
                        if (!Utilities.TryBool(a, "on", out on)) { ok = false; msg = "طلب ناقص"; break; }
                        // Protecting a name also removes it from the kill list, and the killlist
                        // case refuses protected names, so these actions never put a name on both
                        // lists.
                        Utilities.SetIn(Options.protectedNames, name, on);
                        if (on) Utilities.SetIn(Options.killList, name, false);
                        Options.Save();
                        msg = on ? name + " صار محميًا" : "رُفعت الحماية عن " + name;
                        Log("info", msg);
                        break;
                    }
                    case "killlist": {
                        if (string.IsNullOrEmpty(name)) { ok = false; msg = "طلب ناقص"; break; }
                        bool on;
                        if (!Utilities.TryBool(a, "on", out on)) { ok = false; msg = "طلب ناقص"; break; }
                        if (on && Protection(name) != 0) { ok = false; msg = name + " محمي — ارفع الحماية أولًا"; break; }
                        Utilities.SetIn(Options.killList, name, on);
                        Options.Save();
                        msg = on ? name + " أُضيف لقائمة الإغلاق التلقائي" : name + " خرج من قائمة الإغلاق";
                        Log("info", msg);
                        break;
                    }
                    case "sleepTabs": {
                        if (string.IsNullOrEmpty(name) || !Utilities.InList(Options.tabBrowsers, name)) { ok = false; msg = "ليس متصفحًا معروفًا"; break; }
                        if (Protection(name) != 0) { ok = false; msg = name + " محمي — ارفع الحماية أولًا"; break; }
                        // Passes long.MaxValue as the target; SleepTabsLocked applies that limit
                        // only to automatic runs anyway.
                        msg = SleepTabsLocked(false, name, long.MaxValue, null);
                        break;
                    }
                    case "license": {
                        string why;
                        if (!License.Apply(Utilities.Str(a, "key"), true, out why)) { ok = false; msg = why; break; }
                        if (License.ExpiresText.Length > 0) {
                            // U+200E is a left-to-right mark that keeps the date in order inside
                            // the right-to-left message.
                            msg = "فُعّل اشتراك برو لـ " + License.Email + " · ينتهي في " + '\u200E' + License.ExpiresText;
                            Log("info", "فُعّل اشتراك برو");
                        } else {
                            msg = "فُعّل ترخيص برو لـ " + License.Email;
                            Log("info", "فُعّل ترخيص برو");
                        }
                        break;
                    }
                    case "register":
                        try { Register(); msg = "سُجّل التطبيق في قائمة ابدأ وسطح المكتب والتطبيقات المثبّتة"; Log("info", msg); }
                        catch (Exception e) { ok = false; msg = "تعذّر التسجيل: " + e.Message; }
                        break;
                    case "testNote": {
                        double lv;
                        bool danger = Utilities.TryNum(a, "level", out lv) && lv >= 2;
                        Note(danger ? "تجربة: تنبيه الخطر" : "تجربة: التنبيه العادي", danger ? "هكذا يظهر ويُسمع تنبيه الخطر. يبقى 12 ثانية" : "هكذا يظهر ويُسمع تنبيه حارس الرام. يبقى 7 ثوانٍ", danger ? "t2" : "t1");
                        msg = "أُرسل التنبيه التجريبي";
                        break;
                    }
                    case "scan":
                        ok = Cleaner.StartAsync(false, false);
                        msg = ok ? "بدأ الفحص…" : "عملية أخرى شغّالة";
                        break;
                    case "clean":
                        ok = Cleaner.StartAsync(true, false);
                        // A manual clean that starts resets the auto-clean clock, so the next
                        // automatic clean waits a full interval.
                        if (ok) Options.lastCleanTicks = DateTime.UtcNow.Ticks;
                        msg = ok ? "بدأ التنظيف…" : "عملية أخرى شغّالة";
                        break;
                    case "autostart": {
                        bool on;
                        if (!Utilities.TryBool(a, "on", out on)) { ok = false; msg = "طلب ناقص"; break; }
                        // Resetting the check time makes the next state rebuild re-read the Run
                        // key instead of waiting up to 30 s.
                        try { WriteAutostart(on); lastAutostartCheck = DateTime.MinValue; msg = on ? "سيشتغل مع الويندوز" : "أُلغي التشغيل مع الويندوز"; Log("info", msg); }
                        catch (Exception e) { ok = false; msg = "تعذّر: " + e.Message; }
                        break;
                    }
                    default:
                        ok = false;
                        msg = "أمر غير معروف";
                        break;
                }
                BuildStateLocked(DateTime.UtcNow);
            }
            wake.Set();
            var r = new Dictionary<string, object>();
            r["ok"] = ok;
            r["msg"] = Utilities.Translate(msg ?? "تم");
            return r;
        }

        // مصدر واحد للسؤال عن حالة التشغيل مع الويندوز
        public static bool ReadAutostart() {
            // Autostart is on only when the Run value contains this exe's path, compared
            // case-insensitively; a value pointing at another copy, or a registry error, counts as
            // off.
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) {
                    object v = k == null ? null : k.GetValue("RamGuard");
                    return v != null && v.ToString().IndexOf(Application.ExecutablePath, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            } catch { return false; }
        }

        public static void WriteAutostart(bool on) {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) {
                // Writes the quoted exe path; removing a missing value does not throw, while other
                // registry errors propagate to the caller.
                if (on) k.SetValue("RamGuard", "\"" + Application.ExecutablePath + "\"");
                else k.DeleteValue("RamGuard", false);
            }
        }

        /// <summary>
        /// Serializes everything the UI shows into stateJson under sync, then bumps stateSeq for
        /// GetState. Groups aggregate processes by name, case-insensitively, sorted by private
        /// working set, and each lists at most its 40 largest processes. Stale orphans go to alerts
        /// and fast growers to growers. It also embeds Gate's readiness, up to 10 incidents and 60
        /// log entries, translated copies when the UI is in English.
        /// </summary>
        private void BuildStateLocked(DateTime now) {
            // The Run key is read at most every 30 s.
            if ((now - lastAutostartCheck).TotalSeconds > 30) { lastAutostartCheck = now; autostart = ReadAutostart(); }
            Gpu.Refresh();

            var growers = new List<Dictionary<string, object>>();
            var gpuList = new List<KeyValuePair<long, ProcSample>>();
            // Free RAM is read fresh here, while the commit figures still come from the last tick.
            ulong avail = Avail();

            var st = new Dictionary<string, object>();
            st["now"] = Utilities.Unix(now);
            st["mode"] = Mode;
            st["paused"] = Options.paused;
            st["thresholdGb"] = Options.thresholdGb;

            Dictionary<string, object> lic = new Dictionary<string, object>();
            lic["pro"] = License.Pro;
            lic["licensed"] = License.Licensed;
            lic["trialLeft"] = License.Licensed ? 0 : License.TrialLeft();
            lic["email"] = License.Email;
            lic["plan"] = License.Plan;
            lic["seats"] = License.Seats;
            lic["buyUrl"] = Options.buyUrl ?? "";
            lic["expires"] = License.ExpiresText;
            lic["daysLeft"] = License.DaysLeft();
            lic["expired"] = License.Expired;
            st["lic"] = lic;
            st["notify"] = Options.notify;
            st["autoClean"] = Options.autoClean;
            st["cleanEveryHours"] = Options.cleanEveryHours;
            st["autostart"] = autostart;
            st["exe"] = Application.ExecutablePath;
            st["version"] = "1.1.0";
            st["sleepTabs"] = Options.sleepTabs;
            st["tabSleepMin"] = Options.tabSleepMin;
            st["autoLevels"] = Options.autoLevels;
            st["dangerGb"] = Options.dangerGb;
            st["gateNeedGb"] = Options.gateNeedGb > 0 ? Options.gateNeedGb : Options.thresholdGb;
            st["warnCommitPct"] = Options.warnCommitPct;
            st["dangerCommitPct"] = Options.dangerCommitPct;
            st["simulate"] = Options.simulate;
            st["sound"] = Options.sound;
            st["soundVol"] = Options.soundVol;
            double autoWarn, autoDanger;
            AutoLevels(totalBytes / 1073741824.0, out autoWarn, out autoDanger);
            st["autoWarnGb"] = autoWarn;
            st["autoDangerGb"] = autoDanger;

            var mem = new Dictionary<string, object>();
            mem["totalGb"] = Math.Round(totalBytes / 1073741824.0, 2);
            mem["availGb"] = Math.Round(avail / 1073741824.0, 2);
            mem["usedPct"] = totalBytes > 0 ? Math.Round(100.0 * (totalBytes - avail) / totalBytes, 1) : 0;
            mem["commitUsedGb"] = Math.Round((commitLimit - commitAvail) / 1073741824.0, 1);
            mem["commitLimitGb"] = Math.Round(commitLimit / 1073741824.0, 1);
            mem["commitPct"] = commitLimit > 0 ? Math.Round(100.0 * (commitLimit - commitAvail) / commitLimit, 1) : 0;
            mem["commitGrow"] = Math.Round(commitGrowMbMin);
            mem["etaCommitMin"] = etaCommitMin > 0 ? Math.Round(etaCommitMin) : -1;
            mem["availDrop"] = Math.Round(availDropMbMin);
            mem["etaRamMin"] = etaRamMin > 0 ? Math.Round(etaRamMin) : -1;
            st["mem"] = mem;

            var halved = new List<double[]>(history.Count / 2 + 2);
            // Sends every second history point, starting at the index that keeps the newest one:
            // 720 points give indices 1, 3, … 719 (360 points), and 5 points give 0, 2, 4.
            for (int i = history.Count % 2 != 0 ? 0 : 1; i < history.Count; i += 2) halved.Add(history[i]);
            st["history"] = halved;

            var agg = new Dictionary<string, GroupAgg>(StringComparer.OrdinalIgnoreCase);
            var alerts = new List<Dictionary<string, object>>();
            double selfMb = 0;
            foreach (ProcSample s in snap) {
                if (s.Pid == 0) continue;
                if (s.Pid == myPid) selfMb = s.PrivateWs / 1048576.0;
                GroupAgg grp;
                if (!agg.TryGetValue(s.Name, out grp)) { grp = new GroupAgg(); grp.Name = s.Name; agg[s.Name] = grp; }
                grp.PrivWs += s.PrivateWs;
                grp.Commit += s.PrivateBytes;
                grp.Procs.Add(s);
                long vb;
                if (Gpu.Procs.TryGetValue(s.Pid, out vb)) {
                    grp.Vram += vb;
                    gpuList.Add(new KeyValuePair<long, ProcSample>(vb, s));
                }
                ProcTrack t;
                if (tracks.TryGetValue(s.Pid, out t)) {
                    grp.CpuCore += t.CpuCore;
                    double idle = (now - t.LastBusy).TotalSeconds;
                    // A group's idle time is that of its least idle member; MaxValue means no
                    // member is tracked and is sent as 0.
                    if (idle < grp.IdleSec) grp.IdleSec = idle;
                    // Per-process rates under 5 MB/min in either direction are left out of the
                    // group sum.
                    if (Math.Abs(t.GrowMbMin) >= 5) grp.Grow += t.GrowMbMin;
                    // A process is listed as a grower when its rate reaches growMinRate and it
                    // already holds growMinMb of private bytes.
                    if (t.GrowMbMin >= Options.growMinRate && s.PrivateBytes >= (long)Options.growMinMb << 20) {
                        var go = new Dictionary<string, object>();
                        go["name"] = s.Name;
                        go["pid"] = s.Pid;
                        go["commitMb"] = Math.Round(s.PrivateBytes / 1048576.0);
                        go["grow"] = Math.Round(t.GrowMbMin);
                        growers.Add(go);
                    }
                }
                double deadMin;
                if (IsStale(s, now, out deadMin)) {
                    grp.Stale = true;
                    var ao = new Dictionary<string, object>();
                    ao["pid"] = s.Pid;
                    ao["ct"] = s.CreateTime.ToString(Utilities.Inv);
                    ao["name"] = s.Name;
                    ao["ramMb"] = Math.Round(s.PrivateWs / 1048576.0);
                    ao["commitMb"] = Math.Round(s.PrivateBytes / 1048576.0);
                    ao["deadMin"] = Math.Round(deadMin);
                    alerts.Add(ao);
                }
            }
            st["selfMb"] = Math.Round(selfMb, 1);

            var sorted = new List<GroupAgg>(agg.Values);
            sorted.Sort(delegate (GroupAgg x, GroupAgg y) { return y.PrivWs.CompareTo(x.PrivWs); });
            var groups = new List<Dictionary<string, object>>();
            foreach (GroupAgg grp in sorted) {
                var o = new Dictionary<string, object>();
                o["name"] = grp.Name;
                o["count"] = grp.Procs.Count;
                o["ramMb"] = Math.Round(grp.PrivWs / 1048576.0, 1);
                o["commitMb"] = Math.Round(grp.Commit / 1048576.0);
                // Per-core percent divided by the core count, so 100 means the whole machine.
                o["cpu"] = Math.Round(grp.CpuCore / cores, 1);
                o["idleSec"] = grp.IdleSec == double.MaxValue ? 0 : Math.Round(grp.IdleSec);
                o["prot"] = Protection(grp.Name);
                o["kill"] = Utilities.InList(Options.killList, grp.Name);
                o["suggest"] = Suggest.Contains(grp.Name);
                o["stale"] = grp.Stale;
                o["grow"] = Math.Round(grp.Grow);
                o["vramMb"] = Math.Round(grp.Vram / 1048576.0);
                int bg = 0;
                long bgBytes = 0;
                foreach (ProcSample p in grp.Procs) if (IsBgTab(p)) { bg++; bgBytes += p.PrivateWs; }
                o["bg"] = bg;
                o["bgMb"] = Math.Round(bgBytes / 1048576.0);
                int tabN = 0, tabQuiet = 0;
                long tabBytes = 0;
                // Tab counts are computed only for tabBrowsers groups with at least one background
                // tab. tabN counts tabs closable by hand, and tabQuiet those that also pass the
                // automatic quiet-time rule; both may read command lines through TabKind.
                if (bg > 0 && Utilities.InList(Options.tabBrowsers, grp.Name)) {
                    foreach (ProcSample p in grp.Procs) {
                        if (!IsSleepableTab(p, now, true)) continue;
                        tabN++;
                        tabBytes += p.PrivateBytes;
                        if (IsSleepableTab(p, now, false)) tabQuiet++;
                    }
                }
                o["tabN"] = tabN;
                o["tabQuiet"] = tabQuiet;
                o["tabMb"] = Math.Round(tabBytes / 1048576.0);
                grp.Procs.Sort(delegate (ProcSample x, ProcSample y) { return y.PrivateWs.CompareTo(x.PrivateWs); });
                var procs = new List<Dictionary<string, object>>();
                for (int i = 0; i < grp.Procs.Count && i < 40; i++) {
                    ProcSample p = grp.Procs[i];
                    var po = new Dictionary<string, object>();
                    po["pid"] = p.Pid;
                    po["ct"] = p.CreateTime.ToString(Utilities.Inv);
                    po["ramMb"] = Math.Round(p.PrivateWs / 1048576.0, 1);
                    po["commitMb"] = Math.Round(p.PrivateBytes / 1048576.0);
                    double cpu = 0, idle = 0;
                    ProcTrack t;
                    if (tracks.TryGetValue(p.Pid, out t)) {
                        cpu = t.CpuCore / cores;
                        idle = (now - t.LastBusy).TotalSeconds;
                    }
                    po["cpu"] = Math.Round(cpu, 1);
                    po["idleSec"] = Math.Round(idle);
                    // t is null when the PID has no track, and growth is then 0.
                    po["grow"] = t != null ? Math.Round(t.GrowMbMin) : 0;
                    long vb;
                    Gpu.Procs.TryGetValue(p.Pid, out vb);
                    po["vramMb"] = Math.Round(vb / 1048576.0);
                    po["orphan"] = IsOrphan(p);
                    double dm;
                    po["stale"] = IsStale(p, now, out dm);
                    po["sys"] = p.Session != mySession;
                    procs.Add(po);
                }
                o["procs"] = procs;
                groups.Add(o);
            }
            st["groups"] = groups;
            st["procCount"] = snap.Count;
            st["alerts"] = alerts;
            st["growers"] = growers;

            var g = new Dictionary<string, object>();
            g["ok"] = Gpu.Ok;
            if (Gpu.Ok) {
                g["name"] = Gpu.Name;
                g["totalGb"] = Math.Round(Gpu.Total / 1073741824.0, 1);
                g["usedGb"] = Math.Round(Gpu.Used / 1073741824.0, 1);
                g["freeGb"] = Math.Round(Gpu.Free / 1073741824.0, 1);
                g["util"] = Gpu.Util;
                g["temp"] = Gpu.Temp;
            }
            // Sorted by VRAM in descending order, so stopping at the first entry under 50 MB
            // leaves at most six entries of 50 MB or more.
            gpuList.Sort(delegate (KeyValuePair<long, ProcSample> x, KeyValuePair<long, ProcSample> y) { return y.Key.CompareTo(x.Key); });
            var gp = new List<Dictionary<string, object>>();
            for (int i = 0; i < gpuList.Count && i < 6; i++) {
                if (gpuList[i].Key < 50 * 1048576) break;
                var o = new Dictionary<string, object>();
                o["name"] = gpuList[i].Value.Name;
                o["pid"] = gpuList[i].Value.Pid;
                o["mb"] = Math.Round(gpuList[i].Key / 1048576.0);
                gp.Add(o);
            }
            g["procs"] = gp;
            st["gpu"] = g;

            // Gate takes sync again; the lock is reentrant, so calling it here does not block.
            st["gate"] = Gate(0, 0, false);

            var incs = new List<Dictionary<string, object>>();
            for (int i = 0; i < incidents.Count && i < 10; i++) {
                // Stored titles stay as written; English mode sends translated copies, so the
                // saved records are not altered.
                if (!Utilities.IsEnglish) { incs.Add(incidents[i]); continue; }
                var io = new Dictionary<string, object>(incidents[i]);
                object t;
                if (io.TryGetValue("title", out t) && t is string) io["title"] = Utilities.Translate((string)t);
                incs.Add(io);
            }
            st["incidents"] = incs;
            st["lang"] = Utilities.IsEnglish ? "en" : "ar";
            st["langPref"] = Options.lang;
            st["killList"] = new List<string>(Options.killList);
            st["clean"] = Cleaner.State();

            var lg = new List<Dictionary<string, object>>();
            // Copied under the log lock, because Log also runs from the engine loop outside sync.
            lock (log)
                for (int i = 0; i < log.Count && i < 60; i++) {
                    if (!Utilities.IsEnglish) { lg.Add(log[i]); continue; }
                    var lo = new Dictionary<string, object>(log[i]);
                    lo["msg"] = Utilities.Translate(lo["msg"] as string);
                    lg.Add(lo);
                }
            st["log"] = lg;

            var stats = new Dictionary<string, object>();
            stats["trims"] = statTrims;
            stats["trimMb"] = Math.Round(statTrimMb);
            stats["kills"] = statKills;
            stats["killMb"] = Math.Round(statKillMb);
            stats["sims"] = statSims;
            stats["cleanBytes"] = Cleaner.TotalFreed;
            stats["upMin"] = Math.Round((now - startedUtc).TotalMinutes);
            st["stats"] = stats;

            // stateSeq is bumped after stateJson is assigned, so a GetState call waiting on the
            // counter returns the new JSON.
            stateJson = Json.Write(st);
            stateSeq++;
        }

        /// <summary>
        /// Per-name accumulator for BuildStateLocked; IdleSec starts at MaxValue so the first
        /// tracked member sets it.
        /// </summary>
        private class GroupAgg {
            public string Name;
            public long PrivWs;
            public long Commit;
            public long Vram;
            public double CpuCore;
            public double Grow;
            public bool Stale;
            public double IdleSec = double.MaxValue;
            public List<ProcSample> Procs = new List<ProcSample>();
        }
    }
}
