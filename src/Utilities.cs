using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace RamGuard {

    // أدوات مشتركة: اللغة والمسارات وقراءة الطلبات وصياغة الأحجام.
    internal static class Utilities {
        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static volatile bool IsEnglish;

        /// <summary>
        /// The folder of RamGuard.exe. BaseDir, the data folder, is the same unless --home sets it.
        /// </summary>
        public static readonly string AppDir = Path.GetDirectoryName(typeof(Utilities).Assembly.Location);
        public static string BaseDir = AppDir;

        public static string AppName { get { return Translate("حارس الرام"); } }

        // "auto" follows the Windows display language: English unless it is Arabic.
        public static bool ResolveLang(string lang) {
            if (lang == "ar") return false;
            if (lang == "en") return true;
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "ar";
        }

        public static string Translate(string s) {
            return IsEnglish ? Translator.Translate(s) : s;
        }

        // JSON numbers arrive as double, so only a double counts as a number here.
        public static string Str(Dictionary<string, object> d, string key) {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v as string : null;
        }

        public static bool TryNum(Dictionary<string, object> d, string key, out double n) {
            object v; n = 0;
            if (d == null || !d.TryGetValue(key, out v) || !(v is double)) return false;
            n = (double)v;
            return true;
        }

        public static bool TryBool(Dictionary<string, object> d, string key, out bool b) {
            object v; b = false;
            if (d == null || !d.TryGetValue(key, out v) || !(v is bool)) return false;
            b = (bool)v;
            return true;
        }

        public static bool InList(List<string> list, string name) {
            if (list == null || name == null) return false;
            foreach (string s in list) if (string.Equals(s, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Adds the name once, or removes every spelling of it.
        public static void SetIn(List<string> list, string name, bool on) {
            list.RemoveAll(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase));
            if (on) list.Add(name);
        }

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public static double Unix(DateTime t) {
            return (t.ToUniversalTime() - Epoch).TotalSeconds;
        }

        public static string Bytes(long bytes) {
            return FormatMemory(bytes / 1048576.0);
        }

        // 850 MB, 1.6 GB
        public static string FormatMemory(double mb) {
            if (Math.Abs(mb) >= 1024) return (mb / 1024.0).ToString("0.0", Inv) + " GB";
            return mb.ToString("0", Inv) + " MB";
        }
    }
}
