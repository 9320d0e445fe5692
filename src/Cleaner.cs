/*
 * Scans and deletes old files in a fixed set of Windows temp and cache locations, one background
 * pass at a time. Each CleanTarget describes a category. ResolveRoots fills its root folders and
 * optional guard process names just before each pass. Run then visits the targets, skipping any
 * root SafeRoot rejects and, when deleting, any root whose guard process is running. Roots with
 * WholeTopDirs go through TempLike, which removes top-level folders only when their whole tree is
 * old; the others go through Walk, which removes individual old files. The busy flag, phase,
 * per-target figures and last scan and clean times are shared under one lock and read by State.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace RamGuard {
  /// <summary>
  /// Roots and Guards are parallel lists: Guards[n] holds the pipe-separated process names that
  /// protect Roots[n], or null for none, so they stay aligned only when filled through Add. Bytes
  /// starts at -1 until a scan sets it, and ExcludeTop lists name prefixes of top-level folders
  /// that TempLike leaves alone.
  /// </summary>
  public class CleanTarget {
    public string Id, Label, Note;
    public List<string> Roots = new List<string>();
    public List<string> Guards = new List<string>();
    public int MinAgeDays;
    public bool DefaultOn, WholeTopDirs, RecycleBin;
    public long Bytes = -1;
    public int Files;
    public string Status = "";
    public string[] ExcludeTop = new string[0];
    public void Add(string root, string guard) { Roots.Add(root); Guards.Add(guard); }
  }

  // تنظيف الملفات: بدون امتيازات admin، وكل شيء مفهرس ورقابته مثبّتة في الكود
  public class Cleaner {
    /// <summary>
    /// RunningGuard splits this on the pipe and looks up each part as a process name.
    /// </summary>
    const string AdobeGuard = "Adobe Premiere Pro|AfterFX|Adobe Media Encoder|aerender";

    /// <summary>
    /// Running sum of bytes reported by every delete pass on this instance; it is updated under lk.
    /// </summary>
    public long TotalFreed;
    private readonly Engine eng;
    public readonly List<CleanTarget> Targets = new List<CleanTarget>();
    private readonly object lk = new object();
    private bool busy;
    private string phase = "";
    private DateTime lastScan = DateTime.MinValue, lastClean = DateTime.MinValue;
    private long lastCleanBytes;

    /// <summary>
    /// Registers the categories in display order with metadata only, since roots are resolved again
    /// on each pass. MinAgeDays sets the age cutoff, so 0 lets any file not newer than the current
    /// moment qualify, and the recycle bin target does not use it.
    /// </summary>
    public Cleaner(Engine e) {
      eng = e;
      Targets.Add(new CleanTarget {
        Id = "temp", Label = "الملفات المؤقتة (Temp)", MinAgeDays = 3, DefaultOn = true, WholeTopDirs = true,
        Note = "الأقدم من 3 أيام فقط · أي مجلد مفتوح عند برنامج يُترك · مجلدات Claude لا تُلمس",
        ExcludeTop = new string[] { "claude" },
      });
      Targets.Add(new CleanTarget { Id = "crash", Label = "تقارير الأعطال (Crash dumps)", MinAgeDays = 7, DefaultOn = true, Note = "الأقدم من 7 أيام" });
      Targets.Add(new CleanTarget { Id = "inet", Label = "مؤقتات الإنترنت للويندوز", MinAgeDays = 7, DefaultOn = true, Note = "الأقدم من 7 أيام" });
      Targets.Add(new CleanTarget {
        Id = "browsers", Label = "كاش المتصفحات (Chrome / Edge / Brave)", MinAgeDays = 0, DefaultOn = false,
        Note = "الكاش فقط، لا كلمات سر ولا سجل · فقط والمتصفح مغلق",
      });
      Targets.Add(new CleanTarget {
        Id = "adobe", Label = "كاش ميديا أدوبي (Media Cache / Peak Files)", MinAgeDays = 30, DefaultOn = false,
        Note = "الأقدم من 30 يومًا · فقط وبرامج أدوبي مغلقة · Premiere يعيد بناءه لو احتاجه",
      });
      Targets.Add(new CleanTarget { Id = "dev", Label = "كاش pip و npm", MinAgeDays = 30, DefaultOn = false, Note = "الأقدم من 30 يومًا · يُعاد تنزيله عند الحاجة" });
      Targets.Add(new CleanTarget { Id = "recycle", Label = "سلة المحذوفات (كلها)", RecycleBin = true, DefaultOn = false, Note = "حذف نهائي لكل ما في السلة" });
    }

    /// <summary>
    /// Linear search by exact, case-sensitive Id.
    /// </summary>
    public bool Has(string id) { foreach (var t in Targets) if (t.Id == id) return true; return false; }

    /// <summary>
    /// Rebuilds the roots on every call, so folders that appeared or vanished since the last pass
    /// are picked up. An Id with no case here, such as the recycle bin, ends with no roots.
    /// Existence is not checked here; SafeRoot does that later.
    /// </summary>
    private void ResolveRoots(CleanTarget t) {
      var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
      t.Roots.Clear(); t.Guards.Clear();
      switch (t.Id) {
        case "temp": t.Add(Path.GetTempPath().TrimEnd('\\'), null); break;
        case "crash":
          t.Add(Path.Combine(local, "CrashDumps"), null);
          t.Add(Path.Combine(local, @"Microsoft\Windows\WER\ReportArchive"), null);
          t.Add(Path.Combine(local, @"Microsoft\Windows\WER\ReportQueue"), null);
          break;
        case "inet": t.Add(Path.Combine(local, @"Microsoft\Windows\INetCache"), null); break;
        case "browsers":
          AddBrowser(t, Path.Combine(local, @"Google\Chrome\User Data"), "chrome");
          AddBrowser(t, Path.Combine(local, @"Microsoft\Edge\User Data"), "msedge");
          AddBrowser(t, Path.Combine(local, @"BraveSoftware\Brave-Browser\User Data"), "brave");
          break;
        case "adobe":
          t.Add(Path.Combine(roaming, @"Adobe\Common\Media Cache Files"), AdobeGuard);
          t.Add(Path.Combine(roaming, @"Adobe\Common\Media Cache"), AdobeGuard);
          t.Add(Path.Combine(roaming, @"Adobe\Common\Peak Files"), AdobeGuard);
          break;
        case "dev":
          t.Add(Path.Combine(local, @"pip\Cache"), "pip");
          t.Add(Path.Combine(local, @"npm-cache\_cacache"), null);
          break;
      }
    }

    /// <summary>
    /// Adds three cache subfolders for each profile folder named Default or starting with "Profile
    /// " (ordinal, case-sensitive), plus shared shader caches at the user-data level, all guarded
    /// by the given process name. If the user-data folder is missing, nothing is added. If listing
    /// profiles throws, the shared caches are still added.
    /// </summary>
    private static void AddBrowser(CleanTarget t, string userData, string proc) {
      if (!Directory.Exists(userData)) return;
      try {
        foreach (var prof in Directory.GetDirectories(userData)) {
          var pn = Path.GetFileName(prof);
          if (pn != "Default" && !pn.StartsWith("Profile ", StringComparison.Ordinal)) continue;
          foreach (var sub in new string[] { "Cache", "Code Cache", "GPUCache" })
            t.Add(Path.Combine(prof, sub), proc);
        }
      } catch { }
      foreach (var sub in new string[] { "ShaderCache", "GrShaderCache", "GraphiteDawnCache" })
        t.Add(Path.Combine(userData, sub), proc);
    }

    // ---------- الحالة ----------
    public Dictionary<string, object> State() {
      // Everything is copied under lk, so a running pass cannot change values midway through the
      // snapshot. Times are Unix values, or 0.0 when never set. Bytes stays -1 for targets never
      // scanned, and enabled falls back to DefaultOn when the options hold no choice.
      var o = new Dictionary<string, object>();
      var list = new List<Dictionary<string, object>>();
      lock (lk) {
        o["busy"] = busy;
        o["phase"] = Utilities.Translate(phase);
        o["lastScan"] = lastScan == DateTime.MinValue ? 0.0 : Utilities.Unix(lastScan);
        o["lastClean"] = lastClean == DateTime.MinValue ? 0.0 : Utilities.Unix(lastClean);
        o["lastCleanBytes"] = lastCleanBytes;
        foreach (var t in Targets) {
          var d = new Dictionary<string, object>();
          d["id"] = t.Id; d["label"] = Utilities.Translate(t.Label); d["note"] = Utilities.Translate(t.Note);
          d["enabled"] = eng.Options.TargetOn(t.Id, t.DefaultOn);
          d["bytes"] = t.Bytes; d["files"] = t.Files;
          d["status"] = Utilities.Translate(t.Status);
          list.Add(d);
        }
      }
      o["targets"] = list;
      return o;
    }

    // ---------- بدء (خلفية) ----------
    public bool StartAsync(bool delete, bool auto) {
      // The check and set of busy share one lock, so two callers cannot both start a pass; the
      // second gets false.
      lock (lk) {
        if (busy) return false;
        busy = true;
        phase = delete ? "ينظّف…" : "يفحص…";
      }
      // A delete request deletes first and then runs a quiet scan, so the per-target sizes show
      // what remains. The finally block clears busy and phase even when Run throws. The thread is
      // a background thread, so it does not keep the process alive.
      new Thread(() => {
        try {
          if (delete) { Run(true, auto); Run(false, true); } else Run(false, auto);
        } catch (Exception ex) { eng.Log("warn", "خطأ في التنظيف: " + ex.Message); }
        finally { lock (lk) { busy = false; phase = ""; } }
      }) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "cleaner" }.Start();
      return true;
    }

    /// <summary>
    /// With delete true, only enabled targets are processed. With delete false, every target is
    /// measured and its figures stored, but only enabled ones count toward the total. Quiet
    /// suppresses the scan log line and marks a delete log as automatic.
    /// </summary>
    private void Run(bool delete, bool quiet) {
      long grand = 0; int grandFiles = 0;
      foreach (var t in Targets) {
        bool on = eng.Options.TargetOn(t.Id, t.DefaultOn);
        if (delete && !on) continue;
        lock (lk) phase = (delete ? "ينظّف: " : "يفحص: ") + t.Label;
        long bytes = 0; int files = 0; string status = "";
        // The recycle bin is sized per ready fixed drive, where a return of 0 means success. Each
        // drive's item count is capped at 1,000,000,000 before the int cast.
        if (t.RecycleBin) {
          foreach (var drv in DriveInfo.GetDrives()) {
            try {
              if (drv.DriveType != DriveType.Fixed || !drv.IsReady) continue;
              var info = new Native.SHQUERYRBINFO { cbSize = Marshal.SizeOf(typeof(Native.SHQUERYRBINFO)) };
              if (Native.SHQueryRecycleBin(drv.Name, ref info) == 0) {
                bytes += info.i64Size;
                files += (int)Math.Min(1000000000L, info.i64NumItems);
              }
            } catch { }
          }
          // إن فشل إفراغ السلة فلم يتحرّر شيء (بدون تأكيد ولا شريط تقدم ولا صوت)
          if (delete && files > 0 && Native.SHEmptyRecycleBin(IntPtr.Zero, null, 7u) != 0) {
            bytes = 0; files = 0;
          }
        } else {
          ResolveRoots(t);
          // A file qualifies only when both its write and creation times are at or before this
          // instant. For example, MinAgeDays 3 at noon UTC gives a cutoff of noon three days
          // earlier.
          DateTime cutoff = DateTime.UtcNow.AddDays(-t.MinAgeDays);
          for (int n = 0; n < t.Roots.Count; n++) {
            var root = t.Roots[n];
            if (!SafeRoot(root)) continue;
            // During a scan, a running guard only sets the status and the root is still measured.
            // The status keeps the last running guard found across the target's roots.
            string g = RunningGuard(t.Guards[n]);
            if (g != null) {
              status = "متخطّى الآن: " + g + " شغّال";
              if (delete) continue; // عند الحذف لا نلمس شيئًا وبرنامجه شغّال
            }
            if (t.WholeTopDirs) TempLike(t, root, cutoff, delete, ref bytes, ref files);
            else Walk(root, cutoff, delete, ref bytes, ref files);
          }
        }
        // Only scans store per-target figures; a delete pass leaves them for the follow-up scan.
        if (!delete) lock (lk) { t.Bytes = bytes; t.Files = files; t.Status = status; }
        if (delete || on) { grand += bytes; grandFiles += files; } // في وضع الفحص المحددات المتوقفة لا تُحسب
      }
      var now = DateTime.UtcNow;
      if (delete) {
        lock (lk) { lastClean = now; lastCleanBytes = grand; TotalFreed += grand; }
        // The delete time is also written to the options and persisted outside the lock.
        eng.Options.lastCleanTicks = now.Ticks;
        eng.SaveConfig();
        eng.Log("clean", (quiet ? "تنظيف تلقائي: " : "تنظيف: ") + "حُذف " + grandFiles.ToString(Utilities.Inv) + " ملف — تحرّر " + Utilities.Bytes(grand));
      } else {
        lock (lk) lastScan = now;
        if (!quiet) eng.Log("info", "فحص الملفات: المحدد للتنظيف " + Utilities.Bytes(grand) + " في " + grandFiles.ToString(Utilities.Inv) + " ملف");
      }
    }

    // أول برنامج من قائمة الرقابة (مفصولة بـ | ) شغّال الآن فعلًا
    private static string RunningGuard(string guard) {
      // A null or empty guard means unguarded. Each returned Process is disposed before deciding,
      // and a lookup that throws counts as that name not running.
      if (string.IsNullOrEmpty(guard)) return null;
      foreach (var g in guard.Split('|')) {
        Process[] ps = null;
        try { ps = Process.GetProcessesByName(g); } catch { }
        if (ps != null) {
          bool any = ps.Length > 0;
          foreach (var x in ps) x.Dispose();
          if (any) return g;
        }
      }
      return null;
    }

    // الجذر يجب أن يكون أعمق من مجلد نظامي أساسي
    public static bool SafeRoot(string p) {
      try {
        if (string.IsNullOrEmpty(p)) return false;
        string full = Path.GetFullPath(p).TrimEnd('\\');
        // The normalised path must have at least four backslash-separated parts. For example,
        // C:\Users\name splits into 3 and fails, while C:\Users\name\AppData\Local\Temp passes
        // this check.
        if (full.Split('\\').Length < 4) return false;
        string prof = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\');
        string[] forbidden = new string[] {
          prof, Path.Combine(prof, "Desktop"), Path.Combine(prof, "Documents"), Path.Combine(prof, "Downloads"),
          Path.Combine(prof, "Videos"), Path.Combine(prof, "Pictures"), Path.Combine(prof, "Music"),
          Path.Combine(prof, "AppData"), Path.Combine(prof, @"AppData\Local"), Path.Combine(prof, @"AppData\Roaming"),
          Path.Combine(prof, @"AppData\LocalLow"), Path.Combine(prof, ".cache"), Path.Combine(prof, ".claude"),
          Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\'),
          Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).TrimEnd('\\'),
          Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).TrimEnd('\\'),
          Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).TrimEnd('\\'),
        };
        // Exact matches only, ignoring case, so a folder below one of these can still pass.
        foreach (var f in forbidden) if (string.Equals(full, f, StringComparison.OrdinalIgnoreCase)) return false;
        foreach (var app in new string[] { Utilities.BaseDir, Utilities.AppDir }) {
          string b = app.TrimEnd('\\');
          // A root is rejected when an app folder equals it or lies under it, so the app's own
          // folders are never inside a cleaned tree.
          if (b.StartsWith(full + "\\", StringComparison.OrdinalIgnoreCase) || string.Equals(b, full, StringComparison.OrdinalIgnoreCase)) return false;
        }
        // This checks the root itself; Walk and TempLike skip reparse points below it. A missing
        // path or any exception gives false.
        if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) return false;
        return Directory.Exists(full);
      } catch { return false; }
    }

    /// <summary>
    /// Case-insensitive prefix match, so each entry also excludes every folder name that begins
    /// with it.
    /// </summary>
    private static bool Excluded(CleanTarget t, string name) {
      foreach (var x in t.ExcludeTop) if (name.StartsWith(x, StringComparison.OrdinalIgnoreCase)) return true;
      return false;
    }

    // كل الملفات الأقدم من الشرط داخل الجذر (مع مجلداته)، ما لا يُحذف يُترك فقط
    public static void Walk(string root, DateTime cutoff, bool delete, ref long bytes, ref int files) {
      // Depth-first traversal with an explicit stack rather than recursion. A folder that cannot
      // be listed is skipped with its whole subtree. A file that fails is left and not counted.
      // Only files are removed; folders stay.
      var stack = new Stack<string>();
      stack.Push(root);
      while (stack.Count > 0) {
        string d = stack.Pop();
        string[] fs, ds;
        try { fs = Directory.GetFiles(d); ds = Directory.GetDirectories(d); } catch { continue; }
        foreach (var f in fs) {
          try {
            var fi = new FileInfo(f);
            if ((fi.Attributes & FileAttributes.ReparsePoint) != 0) continue;
            // A file newer by either timestamp is kept, so a file with an old write time but a
            // recent creation time survives.
            if (fi.LastWriteTimeUtc > cutoff || fi.CreationTimeUtc > cutoff) continue;
            // The length is read before deletion so the freed size can still be counted.
            long len = fi.Length;
            if (delete) {
              // Read-only is cleared first because FileInfo.Delete refuses read-only files.
              if ((fi.Attributes & FileAttributes.ReadOnly) != 0) fi.Attributes = FileAttributes.Normal;
              fi.Delete();
            }
            bytes += len; files++;
          } catch { }
        }
        foreach (var dd in ds) {
          // Linked folders are neither entered nor counted, and folders whose attributes cannot be
          // read are skipped.
          try { if ((File.GetAttributes(dd) & FileAttributes.ReparsePoint) != 0) continue; } catch { continue; }
          stack.Push(dd);
        }
      }
    }

    // الجذر نفسه من النوع الفوضوي: كل شيء فيه أقدم من الشرط فقط، والمجلدات بشجرتها
    public static void TempLike(CleanTarget t, string root, DateTime cutoff, bool delete, ref long bytes, ref int files) {
      // Loose files directly in the root are handled as in Walk, but subfolders are
      // all-or-nothing. A subfolder is removed only when it is old by both timestamps and AllOld
      // approves its entire contents. A listing failure on the root leaves the totals untouched.
      string[] fs, ds;
      try { fs = Directory.GetFiles(root); ds = Directory.GetDirectories(root); } catch { return; }
      foreach (var f in fs) {
        try {
          var fi = new FileInfo(f);
          if ((fi.Attributes & FileAttributes.ReparsePoint) != 0) continue;
          if (fi.LastWriteTimeUtc > cutoff || fi.CreationTimeUtc > cutoff) continue;
          long len = fi.Length;
          if (delete) {
            if ((fi.Attributes & FileAttributes.ReadOnly) != 0) fi.Attributes = FileAttributes.Normal;
            fi.Delete();
          }
          bytes += len; files++;
        } catch { }
      }
      foreach (var d in ds) {
        string name = Path.GetFileName(d);
        if (Excluded(t, name)) continue;
        try {
          var di = new DirectoryInfo(d);
          if ((di.Attributes & FileAttributes.ReparsePoint) != 0) continue;
          if (di.CreationTimeUtc > cutoff || di.LastWriteTimeUtc > cutoff) continue;
          long b = 0; int c = 0;
          if (!AllOld(d, cutoff, ref b, ref c)) continue;
          // A scan adds the sizes AllOld gathered without touching anything.
          if (!delete) { bytes += b; files += c; continue; }
          string target = d;
          // The folder is renamed with a .rgdel suffix first; if the move throws, the folder is
          // skipped. A name already ending in .rgdel is deleted as it is, without another rename.
          if (!name.EndsWith(".rgdel", StringComparison.OrdinalIgnoreCase)) {
            target = d + ".rgdel";
            try { Directory.Move(d, target); } catch { continue; }
          }
          // Delete totals come from the files DeleteTree actually removed, not from AllOld's sums.
          DeleteTree(target, ref bytes, ref files);
        } catch { }
      }
    }

    // هل كل شيء في الشجرة أقدم من الشرط (وتجميع الحجم في نفس الوقت)
    private static bool AllOld(string dir, DateTime cutoff, ref long bytes, ref int files) {
      // Returns false at the first unlistable folder, the first unreadable file, the first file
      // newer by either timestamp, or the first subfolder created after the cutoff. The byte and
      // file sums may then be partial, and TempLike discards them. Reparse-point entries are
      // skipped and not counted, and subfolder write times are not checked.
      var stack = new Stack<string>();
      stack.Push(dir);
      while (stack.Count > 0) {
        string d = stack.Pop();
        string[] fs, ds;
        try { fs = Directory.GetFiles(d); ds = Directory.GetDirectories(d); } catch { return false; }
        foreach (var f in fs) {
          try {
            var fi = new FileInfo(f);
            if ((fi.Attributes & FileAttributes.ReparsePoint) != 0) continue;
            if (fi.LastWriteTimeUtc > cutoff || fi.CreationTimeUtc > cutoff) return false;
            bytes += fi.Length; files++;
          } catch { return false; }
        }
        foreach (var dd in ds) {
          try {
            var ddi = new DirectoryInfo(dd);
            if ((ddi.Attributes & FileAttributes.ReparsePoint) != 0) continue;
            if (ddi.CreationTimeUtc > cutoff) return false; // مجلد جديد داخلي
          } catch { return false; }
          stack.Push(dd);
        }
      }
      return true;
    }

    /// <summary>
    /// Deletes files while recording each listed folder in visit order. It then removes the folders
    /// in reverse, so children go before parents, using a non-recursive delete that succeeds only
    /// on an empty folder. Errors are ignored, so a file that cannot be deleted leaves its folder
    /// and ancestors under the .rgdel name.
    /// </summary>
    private static void DeleteTree(string dir, ref long bytes, ref int files) {
      var order = new List<string>();
      var stack = new Stack<string>();
      stack.Push(dir);
      while (stack.Count > 0) {
        string d = stack.Pop();
        string[] fs, ds;
        try { fs = Directory.GetFiles(d); ds = Directory.GetDirectories(d); } catch { continue; }
        order.Add(d);
        foreach (var f in fs) {
          try {
            var fi = new FileInfo(f);
            // Reparse-point files are deleted but counted as zero bytes.
            long len = (fi.Attributes & FileAttributes.ReparsePoint) != 0 ? 0 : fi.Length;
            if ((fi.Attributes & FileAttributes.ReadOnly) != 0) fi.Attributes = FileAttributes.Normal;
            fi.Delete();
            bytes += len; files++;
          } catch { }
        }
        foreach (var dd in ds) {
          try {
            // A linked subfolder is removed as a link without being entered, so the tree it points
            // to is untouched.
            if ((File.GetAttributes(dd) & FileAttributes.ReparsePoint) != 0) { Directory.Delete(dd, false); continue; }
          } catch { continue; }
          stack.Push(dd);
        }
      }
      for (int i = order.Count - 1; i >= 0; i--) {
        try {
          var di = new DirectoryInfo(order[i]);
          // Read-only is replaced with plain Directory attributes so the delete is not refused.
          if ((di.Attributes & FileAttributes.ReadOnly) != 0) di.Attributes = FileAttributes.Directory;
          Directory.Delete(order[i], false);
        } catch { }
      }
    }
  }
}
