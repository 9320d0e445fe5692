/*
 * Starts the tray program or runs one of its command-line modes: a self-test of the cleaner,
 * autostart on or off, or uninstall. A normal start takes a named mutex so that only one copy runs
 * per data folder. The first copy loads config and license, starts the engine and local web
 * server, and writes the real port to port.txt in the data folder. A later launch reads that
 * port.txt and calls /show on the running copy over loopback HTTP, then exits. The WinForms tray
 * loop then runs until the user exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RamGuard {

  internal static class Program {
    /// <summary>
    /// Flags may appear anywhere in args and match only whole arguments, ignoring case, so
    /// "--QUIET" counts but "--quiet=1" does not.
    /// </summary>
    private static bool Has(string[] args, string a) {
      foreach (string s in args) if (string.Equals(s, a, StringComparison.OrdinalIgnoreCase)) return true;
      return false;
    }

    /// <summary>
    /// Reads four values after --selftest: kind, root path, age in days (parsed with the invariant
    /// culture) and output file. Missing values throw. A dry pass (false) runs before a deleting
    /// pass (true), each with its own counters, so the file might read "ok scan=3/1200
    /// deleted=3/1200".
    /// </summary>
    private static void SelfTest(string[] args) {
      int i = Array.IndexOf(args, "--selftest");
      string kind = args[i + 1], path = args[i + 2];
      double days = double.Parse(args[i + 3], Utilities.Inv);
      string outp = args[i + 4];
      long found = 0, deleted = 0;
      int fc = 0, dc = 0;
      string result = "ok";
      // A rejected root skips both passes, so the report keeps zero counts with "unsafe-root".
      if (!Cleaner.SafeRoot(path)) result = "unsafe-root";
      else {
        DateTime cut = DateTime.UtcNow.AddDays(-days);
        // Any kind other than "temp" goes to Walk, which takes no target or exclusions.
        CleanTarget t = new CleanTarget(); t.Id = "test"; t.ExcludeTop = new string[]{"claude"};
        if (kind == "temp") {
          Cleaner.TempLike(t, path, cut, false, ref found, ref fc);
          Cleaner.TempLike(t, path, cut, true, ref deleted, ref dc);
        } else {
          Cleaner.Walk(path, cut, false, ref found, ref fc);
          Cleaner.Walk(path, cut, true, ref deleted, ref dc);
        }
      }
      File.WriteAllText(outp, result + " scan=" + fc + "/" + found + " deleted=" + dc + "/" + deleted);
    }

    private static void Uninstall(bool quiet) {
      string exe  = Application.ExecutablePath;
      string dir  = Path.GetDirectoryName(exe);
      int self;
      using (Process me = Process.GetCurrentProcess()) self = me.Id;
      // 1) اقرأ لغة الواجهة من إعدادات هذا المسار.
      try {
        // Any read or parse error falls back to "auto"; a missing "lang" value means Arabic.
        var c = Json.Parse(File.ReadAllText(Path.Combine(dir, "config.json"), Encoding.UTF8)) as Dictionary<string, object>;
        Utilities.IsEnglish = Utilities.ResolveLang(Utilities.Str(c, "lang") ?? "ar");
      } catch { Utilities.IsEnglish = Utilities.ResolveLang("auto"); }

      // 2) أغلق أي نسخة أخرى تعمل من هذا المسار.
      try {
        // Only copies whose main module path equals this exe are killed, so installs in other
        // folders survive; errors reading another process are ignored per process.
        foreach (Process op in Process.GetProcessesByName("RamGuard")) {
          try {
            if (op.Id != self) {
              string ep = op.MainModule.FileName;
              if (string.Equals(ep, exe, StringComparison.OrdinalIgnoreCase)) { op.Kill(); op.WaitForExit(3000); }
            }
          } catch {}
          op.Dispose();
        }
      } catch {}

      // 3) تحقق من أن هذا المسار هو المسجّل للإزالة في هذا الحساب.
      bool owns = false;
      // Ownership needs the registered InstallLocation to equal this folder, ignoring case and
      // trailing backslashes: "C:\Apps\RamGuard\" matches "c:\apps\ramguard". A copy elsewhere
      // leaves the registry and shortcuts alone.
      try { using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(Engine.UninstKey)) owns = rk != null && string.Equals((rk.GetValue("InstallLocation") as string)?.TrimEnd('\\'), dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); } catch {}

      // 4) أغلق العرض المرتبط مباشرةً بهذا المسار فقط.
      string ui = Path.Combine(dir, "ui");
      foreach (string nm in new string[] { "msedge", "chrome", "msedgewebview2" }) try {
        // A browser process is killed only when its command line contains this install's ui folder
        // path.
        foreach (Process op in Process.GetProcessesByName(nm)) { try { string line = Engine.CommandLine(op.Id, 0); if (line != null && line.IndexOf(ui, StringComparison.OrdinalIgnoreCase) >= 0) op.Kill(); } catch {} op.Dispose(); }
      } catch {}

      if (owns) {
        // 5) أزل التشغيل التلقائي وتسجيل الإزالة والاختصارات لهذا الحساب.
        try { if (Engine.ReadAutostart()) Engine.WriteAutostart(false); } catch {}
        try { Registry.CurrentUser.DeleteSubKeyTree(Engine.UninstKey, false); } catch {}
        foreach (Environment.SpecialFolder fld in new Environment.SpecialFolder[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory })
          foreach (string nm in new string[] { Engine.ShortcutAr, Engine.ShortcutEn }) try { string sc = Path.Combine(Environment.GetFolderPath(fld), nm); if (File.Exists(sc)) File.Delete(sc); } catch {}
      }

      // 6) احذف ملفات البرنامج ومجلد الواجهة، ثم الملف التنفيذي والمجلد بعد الخروج.
      Thread.Sleep(500);
      // Only these names are deleted, so any other file left in the folder makes the final plain
      // rmdir fail and keeps the folder.
      foreach (string f in new string[] { "dashboard.html", "icon.png", "RamGuard.ico", "ready.ps1", "config.json", "config.json.tmp", "license.key", "log.txt", "log.txt.old", "port.txt", "incidents.json", "EULA.txt", "PRIVACY.txt", "EULA.en.txt", "PRIVACY.en.txt", "install.ps1", "uninstall.ps1", "build.ps1", "make-icon.ps1", "RamGuard.cs", "PubKey.g.cs", "public.key", "licgen.cs", "RamGuardSetup.cs", "build-release.ps1", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" })
        try { string fp = Path.Combine(dir, f); if (File.Exists(fp)) File.Delete(fp); } catch {}
      try { if (Directory.Exists(ui)) Directory.Delete(ui, true); } catch {}
      if (!quiet) {
        MessageBox.Show(Utilities.Translate("أُزيل حارس الرام من جهازك."), Utilities.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, Utilities.IsEnglish ? 0 : MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
      }
      // The running exe cannot delete itself, so a hidden cmd waits about two seconds for this
      // process to exit, then removes the exe and the folder.
      var p = new ProcessStartInfo("cmd.exe", "/c timeout /t 2 /nobreak >nul & del /q \"" + exe + "\" & rmdir \"" + dir + "\"");
      p.WindowStyle = ProcessWindowStyle.Hidden; p.CreateNoWindow = true; p.UseShellExecute = false;
      try { Process.Start(p); } catch {}
    }

    [STAThread]
    private static void Main(string[] args) {
      // حساب الحرارة والمعادلات دائماً بأرقام وفواصل إنجليزية موحدة،
      // فلا تختلّ الواجهة لدى المستخدمين ذوي اللغة العشرية العربية.
      CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
      Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
      // عملية الخلفية تبقى خفيفة كي لا تزاحم الألعاب والأعمال على المعالج.
      try { GCSettings.LatencyMode = GCLatencyMode.Batch; } catch {}
      try { Native.SetProcessDPIAware(); } catch {}
      if (Has(args, "--selftest")) { SelfTest(args); return; }

      // إيقاف التشغيل التلقائي لا يحتاج نسخة قيد العمل، لذلك يتعامل مع
      // التسجيل مباشرة ويخرج.
      if (Has(args, "--autostart-on")) { try { Engine.WriteAutostart(true); } catch {} }
      // --autostart-on continues into a normal start, while --autostart-off exits right after
      // writing.
      if (Has(args, "--autostart-off")) { try { Engine.WriteAutostart(false); } catch {} return; }

      // إزالة بلا قيد المثيل الوحيد: إن كانت نسخة قيد العمل فيتولاها
      // كي يظل كامل المسار قابلاً للحذف، ثم تحذف هذه النسخة نفسها.
      if (Has(args, "--uninstall")) { Uninstall(Has(args, "--quiet")); return; }

      // مثيل واحد: فتح مرة ثانية يفتح النافذة بدل البدء مرتين.
      // مع --home يكون لكل مجلد مثيله المستقل.
      string mutexName = @"Local\RamGuard.SingleInstance";
      // A --home with no following value is ignored, leaving the default BaseDir and mutex name.
      // With a value, eight hex digits from the hash of the lowercased full path are appended, so
      // each folder gets its own instance.
      int hi = Array.IndexOf(args, "--home");
      if (hi >= 0 && hi + 1 < args.Length) {
        Utilities.BaseDir = Path.GetFullPath(args[hi + 1]);
        Directory.CreateDirectory(Utilities.BaseDir);
        mutexName += "." + Utilities.BaseDir.ToLowerInvariant().GetHashCode().ToString("x8", Utilities.Inv);
      }
      bool first;
      using (Mutex mx = new Mutex(true, mutexName, out first)) {
        string pf = Path.Combine(Utilities.BaseDir, "port.txt");
        // Second launch: AllowSetForegroundWindow(-1) lets any process take the foreground, so the
        // running copy can raise its window. Any failure to read the port or reach the server is
        // ignored, and this copy exits either way.
        if (!first) {
          try {
            Native.AllowSetForegroundWindow(-1);
            using (WebClient w = new WebClient()) { w.Proxy = null; w.DownloadString("http://127.0.0.1:" + File.ReadAllText(pf).Trim() + "/show"); }
          } catch {}
          return;
        }
        try { using (Process me = Process.GetCurrentProcess()) me.PriorityClass = ProcessPriorityClass.BelowNormal; } catch {}
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        License.Load();
        Config cfg = Config.Load();
        Engine eng = new Engine(cfg);
        WebServer web = new WebServer(eng);
        // If the port cannot be opened, startup stops with a message and the engine keeps running
        // only until the process exits.
        try { web.Start(cfg.port); }
        catch (Exception ex) { MessageBox.Show(Utilities.Translate("تعذّر فتح المنفذ المحلي: " + ex.Message), Utilities.AppName); return; }
        // The port the server reports is the one stored and written to port.txt, which later
        // launches rely on.
        eng.Port = web.Port;
        try { File.WriteAllText(pf, web.Port.ToString(Utilities.Inv)); } catch {}
        eng.Log("info", "بدأ حارس الرام — الوضع " + cfg.mode + " — المنفذ " + web.Port);
        Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { eng.Log("warn", "خطأ واجهة: " + e.Exception.Message); };
        AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { eng.Log("warn", "خطأ غير متوقع: " + e.ExceptionObject); };
        eng.Start();
        // --setup turns on autostart and writes the uninstall entry; other starts only call
        // SyncVersion.
        if (Has(args, "--setup")) {
          try { Engine.WriteAutostart(true); Engine.Register(); eng.Log("info", "اكتمل التثبيت — الإصدار 1.1.0"); }
          catch (Exception ex) { eng.Log("warn", "تعذّر إكمال التسجيل: " + ex.Message); }
        } else Engine.SyncVersion();
        // Run blocks until Application.Exit; the dashboard opens at once for --open or --setup.
        Application.Run(new TrayApp(eng, web, Has(args, "--open") || Has(args, "--setup")));
        // Keeps the mutex referenced until the message loop ends, so the single-instance lock
        // holds for the whole run.
        GC.KeepAlive(mx);
      }
    }

  }
}
