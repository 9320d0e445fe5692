using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Globalization;
using Microsoft.Win32;

namespace RamGuard {
    /// <summary>
    /// All licence state is static and shared by the process. Pro is on while a licence is active
    /// or trial days remain.
    /// </summary>
    static class License {
        // public half of the key that signs license keys
        const string PubKey = "RUNTMSAAAADSF8G7+m6upZPc6C9M+FhoKAtj36HVMkKLfqCiwd6v4ov5xqYMx5sTaxVGnsrVZg06CzHy+VG0P1QP/mF1olMe";
        public static bool Licensed;
        public static bool Expired;      // key loaded but its date has passed
        public static int Seats;
        public const int TrialDays = 14;
        public static string Email = "", Plan = "";
        /// <summary>
        /// MaxValue means the key has no end date. A stored expiry is a date with no time part.
        /// </summary>
        public static DateTime Expires = DateTime.MaxValue;  // date(s) come from the key, never from this PC's clock
        internal static DateTime NowOverride = DateTime.MinValue;  // tests only

        static string KeyPath { get { return Path.Combine(Utilities.BaseDir, "license.key"); } }

        /// <summary>
        /// The date is taken in UTC. NowOverride moves only this date; the trial count keeps using
        /// the real clock.
        /// </summary>
        static DateTime Today { get {
            return (NowOverride != DateTime.MinValue ? NowOverride : DateTime.UtcNow).Date;
        } }

        /// <summary>
        /// Calls Refresh first, so a licence that has passed its date stops counting right away.
        /// </summary>
        public static bool Pro { get { Refresh(); return Licensed || TrialLeft() > 0; } }

        // Recounted on every check, not only once at start: a guard that has run
        // since yesterday would otherwise stay unlimited until it was restarted.
        static void Refresh() {
            // A key stays valid through its expiry day and turns off on the next UTC day.
            if (Licensed && Expires != DateTime.MaxValue && Today > Expires) {
                Licensed = false;
                Expired = true;
                justExpired = true;
            }
        }

        // One answer saying our subscription ran out, and we fell back. Read by
        // the guard so it can tell the user instead of losing Pro in silence.
        static bool justExpired;
        /// <summary>
        /// Returns true only once for each expiry. Later calls return false until another licence
        /// expires.
        /// </summary>
        public static bool TakeExpiry() {
            Refresh();
            if (!justExpired) return false;
            justExpired = false;
            return true;
        }

        // Days until this subscription runs out; -1 for the unlimited ones.
        public static int DaysLeft() {
            Refresh();
            if (!Licensed || Expires == DateTime.MaxValue) return -1;
            // Whole days from today to the expiry date. An expiry three days away gives 3, and the
            // expiry day itself gives 0.
            return Math.Max(0, (int)(Expires - Today).TotalDays);
        }
        public static string ExpiresText {
            get { return Expires == DateTime.MaxValue ? "" : Expires.ToString("yyyy-MM-dd", Utilities.Inv); }
        }

        // 14 days from the first run on this user account, counted from the
        // start time kept in the registry.
        static int trialCache = -1;
        static DateTime trialAt = DateTime.MinValue;
        public static int TrialLeft() {
            // the answer is kept for a minute, so frequent callers don't open the registry each time
            if (trialCache >= 0 && (DateTime.UtcNow - trialAt).TotalSeconds < 60) return trialCache;
            int left = 0;
            try {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\RamGuard")) {
                    // the start time is stored as round-trip text: DWORD is too small for ticks
                    object v = k.GetValue("T0");
                    // A missing or unreadable T0 restarts the trial from now and writes that time
                    // back.
                    long t0; if (v == null || !long.TryParse(v.ToString(), NumberStyles.Integer, Utilities.Inv, out t0)) {
                        t0 = DateTime.UtcNow.Ticks; k.SetValue("T0", t0.ToString(Utilities.Inv));
                    }
                    double days = (DateTime.UtcNow.Ticks - t0) / (double)TimeSpan.TicksPerDay;
                    // If 2.5 days have passed, the floor is 2, so 12 days are left. A start time
                    // in the future, from a clock set back, gives 0.
                    left = days < 0 ? 0 : Math.Max(0, TrialDays - (int)Math.Floor(days));
                }
            } catch { left = 0; }
            trialCache = left; trialAt = DateTime.UtcNow;
            return left;
        }

        static byte[] UnB64(string s) {
            // Turns base64url into standard base64 and pads it to a multiple of four. For example,
            // 22 characters get two '='.
            s = s.Replace('-', '+').Replace('_', '/');
            while (s.Length % 4 != 0) s += "=";
            return Convert.FromBase64String(s);
        }

        // RG1.<payload>.<signature>   payload = "v1|email|plan|seats|issued|expires"
        // expires is yyyyMMdd, or 0 for a key that never ends.
        public static bool Check(string key, out string email, out string plan, out int seats, out DateTime expires, out string err) {
            email = plan = ""; seats = 0; expires = DateTime.MaxValue; err = null;
            // A null key is treated as empty, and the spaces and line breaks that come with a
            // pasted key are trimmed.
            string[] p = (key ?? "").Trim().Split('.');
            if (p.Length != 3 || p[0] != "RG1") { err = "صيغة المفتاح غير صحيحة"; return false; }
            byte[] data, sig;
            try { data = UnB64(p[1]); sig = UnB64(p[2]); }
            catch { err = "صيغة المفتاح غير صحيحة"; return false; }
            try {
                if (PubKey.Length == 0) {
                    err = "هذه النسخة بلا مفتاح تحقق"; return false;
                }
                byte[] blob = Convert.FromBase64String(PubKey);
                using (CngKey ck = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng ec = new ECDsaCng(ck)) {
                    // The signature is checked over the raw payload bytes with SHA-256. It is
                    // checked before any field is read.
                    ec.HashAlgorithm = CngAlgorithm.Sha256;
                    if (!ec.VerifyData(data, sig)) { err = "المفتاح غير صالح"; return false; }
                }
            } catch { err = "تعذّر التحقق من المفتاح"; return false; }
            string[] f = Encoding.UTF8.GetString(data).Split('|');
            // Fields after the sixth are accepted and ignored. The issued field, f[4], is not
            // read.
            if (f.Length < 6 || f[0] != "v1") { err = "مفتاح بصيغة غير معروفة"; return false; }
            // A seats value that does not parse leaves seats at 0 and does not reject the key.
            email = f[1]; plan = f[2]; int.TryParse(f[3], NumberStyles.Integer, Utilities.Inv, out seats);
            if (f[5] != "0") {
                DateTime exp;
                if (!DateTime.TryParseExact(f[5], "yyyyMMdd", Utilities.Inv, DateTimeStyles.None, out exp)) {
                    err = "مفتاح بصيغة غير معروفة"; return false;
                }
                expires = exp;
                // expires is set before this date test, so a caller still gets the date and email
                // of a key that has run out.
                if (Today > exp) { err = "انتهت صلاحية المفتاح"; return false; }
            }
            return true;
        }

        // Load() re-checks the key on every start, so a key that ran out
        // leads back to the free version.
        public static bool Apply(string key, bool save, out string err) {
            string e, pl; int sd; DateTime exp;
            if (!Check(key, out e, out pl, out sd, out exp, out err)) {
                // a real key that ran out: keep who it was for, show the date, stay on free
                if (!save && !Licensed && exp != DateTime.MaxValue && e.Length > 0) {
                    Expired = true; Email = e; Plan = pl; Seats = sd; Expires = exp;
                }
                return false;
            }
            Licensed = true; Expired = false; justExpired = false; Email = e; Plan = pl; Seats = sd; Expires = exp;
            // A failed save is ignored. The licence still stays active until the process exits.
            if (save) { try { File.WriteAllText(KeyPath, key.Trim(), new UTF8Encoding(false)); } catch { } }
            return true;
        }

        public static void Load() {
            // Any read or check failure leaves the program on the free version or the trial.
            try { if (File.Exists(KeyPath)) { string e; Apply(File.ReadAllText(KeyPath), false, out e); } } catch { }
        }
    }
}
