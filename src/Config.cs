/*
 * Holds the settings as public fields with defaults and keeps them in a JSON file in the data
 * folder. Load parses the file and copies each key onto a fresh instance by reflection over the
 * public fields. Clamp then pulls values into range, and the language flag is set. Save writes
 * every public field back through Json.Write by way of a temporary file. Reads and writes of
 * targets lock on that dictionary itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace RamGuard {

    // الإعدادات: تُحفظ في config.json داخل مجلد البيانات، وما ينقص منها يأخذ قيمته الافتراضية.
    public class Config {
        public int port = 8800;
        public int mode = 1;                 // 1 مراقبة فقط، 2 آمن، 3 قوي
        /// <summary>
        /// Clamp keeps dangerGb between 0.25 and the already clamped thresholdGb.
        /// </summary>
        public double thresholdGb = 2.5, dangerGb = 1, gateNeedGb = 0;
        public bool autoLevels = true;
        /// <summary>
        /// Clamp keeps dangerCommitPct between warnCommitPct and 99, so it never ends up below the
        /// warning level.
        /// </summary>
        public int warnCommitPct = 80, dangerCommitPct = 90;
        public int sound = 3, soundVol = 60;  // 0 بلا صوت، 1 إلى 3 كما في Sounds.Wav
        public bool simulate, paused, notify = true;
        public string lang = "ar";           // ar أو en أو auto
        public bool autoClean;
        public int cleanEveryHours = 24;
        public bool sleepTabs = true;
        public int tabSleepMin = 30;
        /// <summary>
        /// Load adds entries to this existing instance instead of replacing it, so the object that
        /// Save and TargetOn lock on stays the same.
        /// </summary>
        public Dictionary<string, bool> targets = new Dictionary<string, bool>();
        public long lastCleanTicks;
        public string buyUrl = "";
        public List<string> protectedNames = new List<string>();
        public List<string> killList = new List<string>();
        /// <summary>
        /// When the file has the key, Load replaces the whole list, so an empty array in the file
        /// clears these defaults.
        /// </summary>
        public List<string> browserNames = new List<string> { "chrome", "msedge", "brave", "firefox" };
        // متصفحات كروميوم فقط: تبويباتها عمليات --type=renderer
        public List<string> tabBrowsers = new List<string> { "chrome", "msedge", "brave" };
        public List<string> orphanNames = new List<string> { "node", "python", "pythonw", "java" };
        public List<string> heavyNames = new List<string> { "python", "ffmpeg", "blender", "ollama", "Adobe Premiere Pro", "AfterFX" };
        public int bigExitMb = 1024, trimMinMb = 200, idleSecForTrim = 300;
        public int orphanDeadMin = 30, orphanKillMinMb = 100;
        public double growMinRate = 50;
        public int growMinMb = 500;

        private static string FilePath { get { return Path.Combine(Utilities.BaseDir, "config.json"); } }

        /// <summary>
        /// A missing or unreadable file, or a field of the wrong kind, keeps the default. Sets
        /// Utilities.IsEnglish from lang.
        /// </summary>
        public static Config Load() {
            Config c = new Config();
            Dictionary<string, object> d = null;
            // A missing file, a read or parse error, or a top-level value that is not an object
            // all leave d null, and every default stays.
            try { if (File.Exists(FilePath)) d = Json.Parse(File.ReadAllText(FilePath, Encoding.UTF8)) as Dictionary<string, object>; } catch { }
            if (d != null) {
                foreach (FieldInfo f in typeof(Config).GetFields()) {
                    object v;
                    // Keys must match field names exactly, because the parsed dictionary compares
                    // keys by case. A missing key or a JSON null keeps the default.
                    if (!d.TryGetValue(f.Name, out v) || v == null) continue;
                    try {
                        if (f.FieldType == typeof(List<string>) && v is List<object>) {
                            var l = new List<string>();
                            // Items that are not strings are dropped, so ["a",1,"b"] loads as a
                            // and b.
                            foreach (object x in (List<object>)v) if (x is string) l.Add((string)x);
                            f.SetValue(c, l);
                        } else if (f.FieldType == typeof(Dictionary<string, bool>) && v is Dictionary<string, object>) {
                            foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)v) if (kv.Value is bool) c.targets[kv.Key] = (bool)kv.Value;
                        } else if (v is double && f.FieldType != typeof(bool) && f.FieldType != typeof(string)) {
                            // Json gives every number as a double. ChangeType rounds for int
                            // fields, so 2.5 becomes 2 and 3.5 becomes 4. A value too big for int
                            // throws and keeps the default.
                            f.SetValue(c, Convert.ChangeType(v, f.FieldType, Utilities.Inv));
                        } else if (v.GetType() == f.FieldType) f.SetValue(c, v);
                    } catch { }
                }
            }
            c.Clamp();
            Utilities.IsEnglish = Utilities.ResolveLang(c.lang);
            return c;
        }

        // يُكتب ملف مؤقت أولًا ثم يحلّ محل القديم، فلا يبقى ملف نصف مكتوب.
        public void Save() {
            var d = new Dictionary<string, object>();
            // targets is copied under its lock, so Json.Write walks a snapshot and not the live
            // dictionary.
            lock (targets) foreach (FieldInfo f in typeof(Config).GetFields()) d[f.Name] = f.FieldType == typeof(Dictionary<string, bool>) ? new Dictionary<string, bool>(targets) : f.GetValue(this);
            string tmp = FilePath + ".tmp";
            try {
                File.WriteAllText(tmp, Json.Write(d), new UTF8Encoding(false));
                // File.Move will not overwrite, so the old file is deleted first. If the move then
                // fails, only the .tmp remains and the next Load falls back to defaults.
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(tmp, FilePath);
            } catch { }
        }

        private static int Clip(int v, int lo, int hi) { return v < lo ? lo : v > hi ? hi : v; }
        /// <summary>
        /// NaN counts as below the range, so Clip(NaN, 0.5, 256) gives 0.5.
        /// </summary>
        private static double Clip(double v, double lo, double hi) { return double.IsNaN(v) || v < lo ? lo : v > hi ? hi : v; }

        /// <summary>
        /// Order matters: dangerGb and dangerCommitPct are bounded by the already clamped
        /// thresholdGb and warnCommitPct. For example, thresholdGb 1.5 with dangerGb 3 ends with
        /// dangerGb 1.5. The lower limits (0.5 against 0.25, and at most 99 against 99) keep each
        /// range from inverting.
        /// </summary>
        public void Clamp() {
            port = Clip(port, 1024, 65000);
            mode = Clip(mode, 1, 3);
            thresholdGb = Clip(thresholdGb, 0.5, 256);
            dangerGb = Clip(dangerGb, 0.25, thresholdGb);
            gateNeedGb = Clip(gateNeedGb, 0, 1024);
            warnCommitPct = Clip(warnCommitPct, 50, 99);
            dangerCommitPct = Clip(dangerCommitPct, warnCommitPct, 99);
            sound = Clip(sound, 0, 3);
            soundVol = Clip(soundVol, 0, 100);
            cleanEveryHours = Clip(cleanEveryHours, 1, 24 * 30);
            tabSleepMin = Clip(tabSleepMin, 1, 24 * 60);
            // A null or unknown language falls back to ar.
            if (lang != "ar" && lang != "en" && lang != "auto") lang = "ar";
            if (buyUrl == null) buyUrl = "";
        }

        public bool TargetOn(string id, bool def) {
            bool on;
            // Returns def for an id that has never been stored.
            lock (targets) return targets.TryGetValue(id, out on) ? on : def;
        }
    }
}
