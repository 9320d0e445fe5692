/*
 * Turns the program's Arabic messages into English text. The static constructor fills three tables
 * once: whole-string matches, regex rules, and substring fragments, which are then sorted
 * longest-first. Translate returns text without Arabic letters as it is. Otherwise it looks in a
 * memo cache, then in the exact table, and failing that runs every regex rule and then fragment
 * replacements until no Arabic is left. All tables except the cache are only written during static
 * construction. The cache is shared and guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RamGuard {
    // English text for the program's Arabic messages; the English UI translates
    // them when it displays them.
    internal static class Translator {
        /// <summary>
        /// Whole-input lookups. A second X call with the same Arabic key overwrites the first
        /// instead of throwing.
        /// </summary>
        static readonly Dictionary<string, string> Exact = new Dictionary<string, string>();
        /// <summary>
        /// Fragment pairs, and duplicates are allowed. After the sort at the end of the
        /// constructor, list order decides which replacement is tried first.
        /// </summary>
        static readonly List<KeyValuePair<string, string>> Frags = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Regex rules are applied in the order they were added, always before any fragment, and to
        /// every input that missed the exact table.
        /// </summary>
        static readonly List<KeyValuePair<Regex, string>> Rules = new List<KeyValuePair<Regex, string>>();
        /// <summary>
        /// Keyed by the original input, holding the final result. It is read and written only
        /// inside the lock in Translate.
        /// </summary>
        static readonly Dictionary<string, string> cache = new Dictionary<string, string>();

        /// <summary>
        /// Uses the indexer rather than Add, so re-registering a key replaces its text.
        /// </summary>
        static void X(string ar, string en) { Exact[ar] = en; }
        static void F(string ar, string en) { Frags.Add(new KeyValuePair<string, string>(ar, en)); }
        /// <summary>
        /// Each pattern is compiled once here and reused for every later translation.
        /// </summary>
        static void R(string pattern, string en) {
            Rules.Add(new KeyValuePair<Regex, string>(
                new Regex(pattern, RegexOptions.CultureInvariant), en));
        }
        /// <summary>
        /// Runs once, before the first use of Translator. Exact entries and rules keep their source
        /// order. Fragment order in the source does not matter, because of the sort at the end.
        /// </summary>
        static Translator() {
            // number formats first
            R(@" و(\d+) غيره", " and $1 more");
            // A digit, a space, then that letter not followed by another Arabic letter. So "5 د"
            // becomes "5 min", but a longer Arabic word starting with the same letter after a
            // number is left for the fragments.
            R(@"(\d) د(?![\u0600-\u06FF])", "$1 min");

            // ---- exact strings ----
            X("تم", "Done"); X("جاهز", "Ready"); X("استئناف", "Resumed");
            X("إيقاف مؤقت", "Pause"); X("خروج", "Exit");
            X("حارس الرام", "RamGuard"); X("غير مسموح", "Not allowed");
            X("طلب ناقص", "Incomplete request"); X("أمر غير معروف", "Unknown command");
            X("إنذار مبكر", "Early warning"); X("الرام ينزل", "RAM is getting low");
            X("فُعّل ترخيص برو", "Pro license activated");
            X("فتح لوحة التحكم", "Open RamGuard"); X("خفّف الذاكرة الآن", "Trim memory now");
            X("ينظّف…", "Cleaning…"); X("يفحص…", "Scanning…");
            X("صيغة المفتاح غير صحيحة", "The key format is not valid");
            X("هذه النسخة بلا مفتاح تحقق", "This build has no verification key");
            X("المفتاح غير صالح", "The key is not valid");
            X("تعذّر التحقق من المفتاح", "Could not verify the key");
            X("مفتاح بصيغة غير معروفة", "Unknown key format");
            X("انتهت صلاحية المفتاح", "This key has expired");
            X("فُعّل اشتراك برو", "Pro subscription activated");
            X("انتهى اشتراك برو", "Pro subscription ended");
            // Exact entries must equal the whole input, punctuation included. Any extra character
            // sends the message through rules and fragments instead.
            X("انتهى اشتراك برو. عاد الحارس إلى النسخة المجانية",
              "Pro subscription ended. RamGuard is back on the free version");
            // Matched only when this exact sentence is the entire input. Text around it drops to
            // fragment handling.
            X("اشتراك برو يقارب الانتهاء", "Pro subscription is about to end");
            X("مزايا برو تبقى مفتوحة حتى نهاية التجربة.",
              "Pro features stay open until the trial ends.");
            X("عاد الحارس إلى النسخة المجانية: مراقبة وتنبيهات. جدّد الاشتراك وألصق المفتاح الجديد في اللوحة.",
              "RamGuard is back on the free version: monitoring and alerts. Renew the subscription and paste the new key in the dashboard.");
            X("ينتهي اليوم. ألصق المفتاح الجديد في اللوحة عند التجديد.",
              "It ends today. Paste the new key in the dashboard when you renew.");
            X("باقي يوم واحد. ألصق المفتاح الجديد في اللوحة عند التجديد.",
              "1 day left. Paste the new key in the dashboard when you renew.");
            // Registered among the exact strings but stored as a rule. The plural count is matched
            // by pattern: "باقي 3 أيام. …" becomes "3 days left. …". The one-day and today
            // versions are fixed strings handled by X.
            R(@"باقي (\d+) أيام\. ألصق المفتاح الجديد في اللوحة عند التجديد\.",
              "$1 days left. Paste the new key in the dashboard when you renew.");
            X("لا توجد تبويبات خلفية تُغلق الآن", "No background tabs to close right now");
            X("ويندوز رفض إغلاق التبويبات", "Windows refused to close the tabs");
            X("أُغلقت تبويبات خلفية لحماية الجهاز", "Background tabs were closed to protect the PC");
            X("الذاكرة الافتراضية ترتفع", "Virtual memory is rising");
            X("خطر: الذاكرة الافتراضية قاربت تمتلي", "Danger: virtual memory is almost full");
            X("خطر: الرام يكاد يمتلي", "Danger: RAM is almost full");
            X("ويندوز رفض الوصول", "Windows denied access");
            X("العملية تغيّرت أو انتهت", "The process changed or exited");
            X("تعذّر الإغلاق", "Could not close it");
            X("لا يوجد برنامج خامل يُخفَّف الآن", "No idle program to trim right now");
            X("ويندوز رفض التخفيف لهذه العمليات", "Windows refused to trim these processes");
            X("الوضع الآمن والقوي من مزايا برو", "Safe and Strong modes are Pro features");
            X("المحاكاة مفعّلة: الحارس يسجّل ما كان سيفعله ولا ينفّذ", "Simulation on: the guard logs what it would do and does not act");
            X("المحاكاة أُوقفت: الحارس ينفّذ فعلًا", "Simulation off: the guard now acts for real");
            X("الوضع القوي: إغلاق التبويبات الخلفية عند الخطر مفعّل",
              "Strong mode: closing background tabs in danger is on");
            X("الوضع القوي: إغلاق التبويبات الخلفية معطّل", "Strong mode: closing background tabs is off");
            X("العملية غير موجودة الآن", "That process is not running now");
            X("عملية نظام — لا تُغلق", "System process — cannot be closed");
            X("ليس متصفحًا معروفًا", "Not a known browser");
            X("سُجّل التطبيق في قائمة ابدأ وسطح المكتب والتطبيقات المثبّتة",
              "App registered in the Start menu, Desktop and Installed apps");
            X("تجربة: تنبيه الخطر", "Test: danger alert");
            X("تجربة: التنبيه العادي", "Test: normal alert");
            X("هكذا يظهر ويُسمع تنبيه الخطر. يبقى 12 ثانية",
              "This is how a danger alert looks and sounds. It stays for 12 seconds");
            X("هكذا يظهر ويُسمع تنبيه حارس الرام. يبقى 7 ثوانٍ",
              "This is how a RamGuard alert looks and sounds. It stays for 7 seconds");
            X("أُرسل التنبيه التجريبي", "Test alert sent");
            X("بدأ الفحص…", "Scan started…");
            X("بدأ التنظيف…", "Cleaning started…");
            X("عملية أخرى شغّالة", "Another operation is running");
            X("سيشتغل مع الويندوز", "Will start with Windows");
            X("أُلغي التشغيل مع الويندوز", "Start with Windows turned off");
            X("البوابة من مزايا برو", "The gate is a Pro feature");
            X("انتظر: الجهاز لم يستقر بعد", "Wait: the PC has not settled yet");
            X("أُزيل حارس الرام من جهازك.", "RamGuard was removed from your PC.");
            // Has Arabic in the middle and file names around it. An exact entry is used because no
            // fragment covers that wording.
            X("dashboard.html غير موجود بجانب RamGuard.exe", "dashboard.html is missing next to RamGuard.exe");

            // ---- cleanup category labels ----
            X("الأقدم من 7 أيام", "Older than 7 days");
            X("حذف نهائي لكل ما في السلة", "Permanently deletes everything in the bin");
            // The dot-separated labels are translated only as whole strings, with no fragments.
            // Changing one character of a label in the UI leaves it in Arabic.
            X("الأقدم من 3 أيام فقط · أي مجلد مفتوح عند برنامج يُترك · مجلدات Claude لا تُلمس",
              "Older than 3 days only · a folder any program has open is left alone · Claude folders are never touched");
            X("الكاش فقط، لا كلمات سر ولا سجل · فقط والمتصفح مغلق",
              "Cache only, no passwords or history · only while the browser is closed");
            X("الأقدم من 30 يومًا · فقط وبرامج أدوبي مغلقة · Premiere يعيد بناءه لو احتاجه",
              "Older than 30 days · only while Adobe apps are closed · Premiere rebuilds it when needed");
            X("الأقدم من 30 يومًا · يُعاد تنزيله عند الحاجة",
              "Older than 30 days · downloaded again when needed");
            // Although it sits among the exact labels, F puts it in the fragment list, so it works
            // inside a longer "Simulation: …" line.
            F("كنت سأنظّف أنواع الملفات المحددة الآن (الحجم يظهر في قسم الملفات)",
              "would clean the selected file types now (the size is shown in the Files section)");

            // ---- log line category names with their counters ----
            F("الملفات المؤقتة (Temp)", "Temporary files (Temp)");
            F("تقارير الأعطال (Crash dumps)", "Crash reports (Crash dumps)");
            F("مؤقتات الإنترنت للويندوز", "Windows internet temp files");
            F("كاش المتصفحات (Chrome / Edge / Brave)", "Browser cache (Chrome / Edge / Brave)");
            F("كاش ميديا أدوبي (Media Cache / Peak Files)", "Adobe media cache (Media Cache / Peak Files)");
            F("كاش pip و npm", "Developer caches (pip / npm)");
            F("سلة المحذوفات (كلها)", "Recycle Bin (everything)");

            // ---- sentence fragments: longest first, applied to matching text only ----
            F("محاكاة: ", "Simulation: ");
            F("خطأ في المراقبة: ", "Monitoring error: ");
            F("خطأ في التنظيف: ", "Cleaning error: ");
            F(" انتهى وهو يحجز ", " exited while reserving ");
            F(" والذاكرة تحت ضغط", ", memory under pressure");
            F("انتهى ", "Exited: ");
            F(" — كان يحجز ", " — was reserving ");
            F("كنت سأغلق ", "would close ");
            F("كنت سأخفّف ", "would trim ");
            F(" تبويب خلفي تحجز ", " background tabs reserving ");
            F(" تبويب خلفي من ", " background tabs from ");
            F(" تبويب خلفي", " background tabs");
            F(" — السبب: ", " — reason: ");
            F("إغلاق تلقائي: ", "Auto-closed: ");
            F("إغلاق يدوي: ", "Closed manually: ");
            F("إغلاق: ", "Closed: ");
            F(" — كانت حاجزة ", " — were reserving ");
            F("الذاكرة الافتراضية وصلت ", "virtual memory reached ");
            F("الذاكرة الافتراضية ممتلئة ", "virtual memory is at ");
            F(" GB) — البرامج قد تتجمد. أغلق برنامجًا كبيرًا الآن",
              " GB) — programs may freeze. Close a large program now");
            F("الرام الفاضي نزل إلى ", "free RAM dropped to ");
            F("الفاضي في كرت الشاشة ", "free VRAM ");
            F("ويندوز رفض الوصول", "Windows denied access");
            F("العملية تغيّرت أو انتهت", "the process changed or exited");
            F("تعذّر الإغلاق", "could not close it");
            F(" GB — أقل من حد الخطر ", " GB — below the danger level ");
            F(" GB — أقل من حدّك ", " GB — below your warning level ");
            F(" GB. أغلق برنامجًا كبيرًا", " GB. Close a large program");
            F(" يكبر ", " is growing ");
            F(" في الدقيقة — ", " per minute — ");
            F("بهذا المعدل تمتلي الذاكرة الافتراضية بعد نحو ", "at this rate virtual memory fills in about ");
            F(" (الآن ", " (now ");
            F("إنذار مبكر: ", "Early warning: ");
            F("حادثة: ", "Incident: ");
            F("انتظر: ", "Wait: ");
            F("% والحد ", "%, limit ");
            F(" GB والمطلوب ", " GB, needed ");
            F("شغل ثقيل جارٍ (", "a heavy job is running (");
            F("الذاكرة الافتراضية ", "virtual memory ");
            F("الفاضي ", "free ");
            F(" عملية خاملة", " idle processes");
            F(" (منها ", " (incl. ");
            F(" تبويب متصفح خلفي)", " background browser tabs)");
            F(" تمسك ", " holding ");
            F(" من الرام", " of RAM");
            F("تخفيف تلقائي: ", "Auto-trimmed: ");
            F("تخفيف: ", "Trimmed: ");
            F(" — رجع تقريبًا ", " — freed about ");
            F(" — يحجز ", " — reserving ");
            F(" — يتيم عالق منذ ", " — stuck orphan for ");
            F(" — من قائمة الإغلاق", " — from the auto-close list");
            F("الوضع الآن: ", "Mode is now: ");
            // The keys use Arabic-Indic digits. These fall inside the Arabic block, so HasArabic
            // treats them as Arabic still to be translated.
            F("١ مراقبة فقط", "1 Watch only"); F("٢ آمن", "2 Safe"); F("٣ قوي", "3 Strong");
            F("أُغلق ", "Closed ");
            F("لم يُغلق: ", "Not closed: ");
            F(" · تعذّر ", " · failed ");
            F(" عملية من ", " processes from ");
            F(" عملية", " processes");
            F(" صار محميًا", " is now protected");
            F("رُفعت الحماية عن ", "Protection removed from ");
            F(" محمي — ارفع الحماية أولًا", " is protected — remove protection first");
            F(" أُضيف لقائمة الإغلاق التلقائي", " added to the auto-close list");
            F(" خرج من قائمة الإغلاق", " removed from the auto-close list");
            F("فُعّل ترخيص برو لـ ", "Pro license activated for ");
            F("فُعّل اشتراك برو لـ ", "Pro subscription activated for ");
            F(" · ينتهي في ", " · ends on ");
            F("تعذّر التسجيل: ", "Registration failed: ");
            F("تعذّر: ", "Failed: ");
            F("ينظّف: ", "Cleaning: ");
            F("يفحص: ", "Scanning: ");
            F("متخطّى الآن: ", "Skipped for now: ");
            F(" شغّال", " is running");
            F("تنظيف تلقائي: ", "Auto-clean: ");
            F("تنظيف: ", "Clean: ");
            F("حُذف ", "deleted ");
            F(" ملف — تحرّر ", " files — freed ");
            F("فحص الملفات: المحدد للتنظيف ", "File scan: selected for cleaning ");
            // Shorter than " ملف — تحرّر " above. The sort makes the longer one run first, so
            // "files — freed" is not split into pieces.
            F(" ملف", " files");
            F("حارس الرام — الفاضي ", "RamGuard — free ");
            F(" (متوقف)", " (paused)");
            F("تعذّر فتح المنفذ المحلي: ", "Could not open the local port: ");
            F("بدأ حارس الرام — الوضع ", "RamGuard started — mode ");
            F(" — المنفذ ", " — port ");
            F("خطأ واجهة: ", "UI error: ");
            F("خطأ غير متوقع: ", "Unexpected error: ");
            F("اكتمل التثبيت — الإصدار ", "Setup complete — version ");
            F("تعذّر إكمال التسجيل: ", "Could not finish registration: ");
            // These connectors are the shortest keys and run last. Longer keys containing them,
            // such as " عملية من ", are already replaced by then, giving " processes from " rather
            // than a stray " of ".
            F(" في ", " in "); F(" من ", " of ");

            // longest fragment first, so "تخفيف تلقائي" never loses to "تخفيف"
            Frags.Sort((a, b) => b.Key.Length.CompareTo(a.Key.Length));
        }

        /// <summary>
        /// Counts only characters in U+0600–U+06FF, Arabic-Indic digits included. Arabic
        /// presentation forms outside that block are not detected.
        /// </summary>
        static bool HasArabic(string s) {
            foreach (char c in s) if (c >= '\u0600' && c <= '\u06FF') return true;
            return false;
        }

        /// <summary>
        /// Returns a result for any input. Arabic text with no matching entries comes back with
        /// whatever was replaced, plus possible capitalisation.
        /// </summary>
        public static string Translate(string s) {
            // Null, empty and all-non-Arabic strings are returned before the lock, so English text
            // never takes the lock or fills the cache.
            if (string.IsNullOrEmpty(s) || !HasArabic(s)) return s;
            // The whole lookup and computation happen under one lock. Concurrent callers wait but
            // never see a half-filled cache entry.
            lock (cache) {
                string got;
                if (cache.TryGetValue(s, out got)) return got;
                string v;
                // An exact hit skips rules, fragments and capitalisation. The table text is used
                // as written.
                if (!Exact.TryGetValue(s, out v)) {
                    v = s;
                    // Each rule works on the previous rule's output and replaces every match, not
                    // just the first.
                    foreach (var r in Rules) v = r.Key.Replace(v, r.Value);
                    foreach (var f in Frags) {
                        // Stops as soon as the text has no Arabic left. The remaining shorter
                        // fragments could not match anyway.
                        if (!HasArabic(v)) break;
                        // The ordinal check avoids building a new string when the key is absent.
                        // Replace then swaps every occurrence.
                        if (v.IndexOf(f.Key, StringComparison.Ordinal) >= 0)
                            v = v.Replace(f.Key, f.Value);
                    }
                    // If the source began with an Arabic character and the result begins with a
                    // lowercase ASCII letter, that letter is capitalised. For example, "كنت سأغلق
                    // chrome" gives "would close chrome", which becomes "Would close chrome". A
                    // source starting with a digit or space is left lowercase.
                    if (v.Length > 0 && s[0] >= '\u0600' && s[0] <= '\u06FF' && v[0] >= 'a' && v[0] <= 'z')
                        v = char.ToUpperInvariant(v[0]) + v.Substring(1);
                }
                // Clears the whole cache once it holds more than 800 entries, instead of evicting
                // single ones. The cache therefore never exceeds 801 entries, and then refills
                // from scratch.
                if (cache.Count > 800) cache.Clear();
                // Exact-table results are cached too, so a repeated message costs one dictionary
                // lookup.
                cache[s] = v;
                return v;
            }
        }
    }
}
