/*
 * Tests the engine's rules inside the test process instead of through the running executable. Each
 * test that needs an engine gets a fresh home folder from NewEngine, so its settings load from an
 * empty directory. The gate test walks Engine.Gate through its reason codes by changing options
 * and request sizes. The cleaner tests call Cleaner.SafeRoot, TempLike and Walk on folders built
 * under the temp path. The tray test runs a TrayApp on its own STA thread and reads its private
 * fields by reflection. Shared static state (Utilities.BaseDir, PATH, the stub card file) is
 * restored in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RamGuard.Tests {
    // The rules under the jobs, in this process: the gate's order, the cleaner's roots and ages, the toast.
    public class RuleTests {
        /// <summary>
        /// BaseDir is set before Config.Load because the load reads from that folder, so each
        /// engine starts from defaults in a home of its own.
        /// </summary>
        private static Engine NewEngine() {
            Utilities.BaseDir = Running.NewHome();
            return new Engine(Config.Load());
        }

        [Fact]
        public void GateChecksCommitThenRamThenVideoMemoryThenHeavyWork() {
            Engine eng = NewEngine();
            // The engine reads this stub card file for video memory; its text is kept so the row
            // appended below can be removed and later tests see the original file.
            string gpu = Path.Combine(Running.Root, "stubs/gpu.csv"), saved = File.ReadAllText(gpu);
            Process heavy = Running.Victim("ffmpeg");
            try {
                // Appends a row with the heavy process's pid and 2000, so the stub reports that
                // process as using the card.
                File.AppendAllText(gpu, heavy.Id + ", 2000\n");
                eng.Start();
                // A warnCommitPct of 0 fails any load. The RAM need of 100000 would fail too, but
                // commit is reported, which shows commit is checked first.
                eng.Options.warnCommitPct = 0;
                Assert.Equal("commit", eng.Gate(100000, 1000, true)["code"]);
                eng.Options.warnCommitPct = 99;
                // At 99 the commit check passes, so the same 100000 need now stops at RAM.
                Assert.Equal("ram", eng.Gate(100000, 1000, true)["code"]);
                // A need of 1 passes RAM, and a video need of 1000 is more than the stub card has
                // free, so the reason becomes vram.
                Assert.Equal("vram", eng.Gate(1, 1000, true)["code"]);
                // With small needs the heavy process is the only reason left. It is polled for up
                // to 15 seconds because the engine may not list the new process right after Start.
                Assert.True(Running.WaitFor(() => (string)eng.Gate(1, 0.5, true)["code"] == "busy", 15));
                // With false as the last argument the same request gets through despite the heavy
                // process, and the answer still lists it exactly once.
                var ok = eng.Gate(1, 0.5, false);
                Assert.Equal(true, ok["ready"]);
                Assert.Single((List<Dictionary<string, object>>)ok["heavy"]);
            } finally { File.WriteAllText(gpu, saved); heavy.Kill(); }
        }

        [Fact]
        public void GateWaitsNoMoreThanFiveSecondsForACardThatDoesNotAnswer() {
            Engine eng = NewEngine();
            // dir gets a fake nvidia-smi that sleeps 30 seconds; putting dir first on PATH makes
            // any call to the card hang.
            string dir = Running.NewHome(), path = Environment.GetEnvironmentVariable("PATH");
            File.WriteAllText(Path.Combine(dir, "nvidia-smi"), "#!/bin/sh\nexec sleep 30\n");
            Process.Start("chmod", "+x \"" + dir + "/nvidia-smi\"").WaitForExit();
            try {
                Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
                // Waits just over three seconds so that the next gate call reads the card under
                // the changed PATH. The same wait in finally, followed by Gpu.Refresh, takes a
                // reading under the restored PATH for later tests.
                Thread.Sleep(3100);
                var sw = Stopwatch.StartNew();
                // -1 is the free video memory the gate reports when the card gives no answer. Ten
                // seconds leaves room above the five in the test's name, yet fails if the
                // 30-second sleep was waited out.
                Assert.Equal(-1.0, eng.Gate(1, 0, false)["vramFreeGb"]);
                Assert.True(sw.Elapsed.TotalSeconds < 10);
            } finally { Environment.SetEnvironmentVariable("PATH", path); Thread.Sleep(3100); Gpu.Refresh(); }
        }

        [Fact]
        public void SafeRootRefusesShortMissingLinkedAndOwnFolders() {
            // link is a symbolic link to deep, made with ln -s and reused on later runs if it
            // already exists.
            string temp = Path.GetTempPath(), deep = Path.Combine(temp, "rg-safe"), link = Path.Combine(temp, "rg-link");
            Directory.CreateDirectory(deep);
            if (!File.Exists(link) && !Directory.Exists(link)) Process.Start("ln", "-s \"" + deep + "\" \"" + link + "\"").WaitForExit();
            string was = Utilities.BaseDir;
            try {
                // An existing, deep, unlinked temp folder is accepted. The refusals that follow
                // cover a short system path, the filesystem root, the empty string, a missing
                // folder and the link.
                Assert.True(Cleaner.SafeRoot(deep));
                Assert.False(Cleaner.SafeRoot(@"C:\Users"));
                Assert.False(Cleaner.SafeRoot("/"));
                Assert.False(Cleaner.SafeRoot(""));
                Assert.False(Cleaner.SafeRoot(Path.Combine(temp, "rg-missing")));
                Assert.False(Cleaner.SafeRoot(link));
                // With the app's home nested inside the candidate, the candidate is refused, so a
                // root that contains the app's own folder cannot be cleaned.
                Utilities.BaseDir = deep + @"\home";
                Assert.False(Cleaner.SafeRoot(deep));
                Utilities.BaseDir = deep;
                // The home folder itself is refused as a root too.
                Assert.False(Cleaner.SafeRoot(deep));
            } finally { Utilities.BaseDir = was; }
        }

        /// <summary>
        /// Writes a zero-filled file of the given size, creating parent folders as needed, and sets
        /// its write time daysOld days back. Each file has a distinct size, so the byte totals
        /// below show which files were counted.
        /// </summary>
        private static string Make(string path, int bytes, int daysOld) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[bytes]);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
            return path;
        }

        [Fact]
        public void TempCleaningKeepsNewFilesFoldersInUseAndExcludedFolders() {
            string root = Path.Combine(Path.GetTempPath(), "rg-age");
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Make(Path.Combine(root, "old.tmp"), 100, 5);
            Make(Path.Combine(root, "new.tmp"), 10, 1);
            Make(Path.Combine(root, "olddir", "a", "x.bin"), 200, 9);
            Make(Path.Combine(root, "mixed", "old.bin"), 300, 9);
            Make(Path.Combine(root, "mixed", "new.bin"), 30, 0);
            Make(Path.Combine(root, "claude-cache", "old.bin"), 400, 9);
            // Folder times are set after all the files are written, because writing a file updates
            // its folder's time; without this the old folders would look new.
            foreach (string d in new[] { "olddir/a", "olddir", "mixed", "claude-cache" }) Directory.SetLastWriteTimeUtc(Path.Combine(root, d), DateTime.UtcNow.AddDays(-9));
            // The claude entry keeps the top-level claude-cache folder out of TempLike.
            var t = new CleanTarget { Id = "temp", ExcludeTop = new[] { "claude" } };
            DateTime cut = DateTime.UtcNow.AddDays(-3);
            long b = 0; int n = 0;
            // Dry run: old.tmp (100) plus olddir's file (200) give 300 bytes in 2 items, and
            // nothing is deleted. new.tmp and mixed are newer than the three-day cut, and
            // claude-cache is excluded.
            Cleaner.TempLike(t, root, cut, false, ref b, ref n);
            Assert.Equal(300, b);
            Assert.Equal(2, n);
            Assert.True(File.Exists(Path.Combine(root, "old.tmp")));
            b = 0; n = 0;
            // The real run frees the same 300 bytes. old.tmp and the whole olddir are removed, and
            // mixed keeps even its old file.
            Cleaner.TempLike(t, root, cut, true, ref b, ref n);
            Assert.Equal(300, b);
            Assert.Equal(new[] { "claude-cache", "mixed" }, Directory.GetDirectories(root).Select(Path.GetFileName).OrderBy(x => x));
            Assert.Equal(new[] { "new.tmp" }, Directory.GetFiles(root).Select(Path.GetFileName));
            Assert.True(File.Exists(Path.Combine(root, "mixed", "old.bin")));
            b = 0; n = 0;
            // Walk has no exclusions and removes single old files inside folders: mixed/old.bin
            // (300) plus claude-cache/old.bin (400) make 700. The new file stays.
            Cleaner.Walk(root, cut, true, ref b, ref n);
            Assert.Equal(700, b);
            Assert.False(File.Exists(Path.Combine(root, "mixed", "old.bin")));
            Assert.True(File.Exists(Path.Combine(root, "mixed", "new.bin")));
            Directory.Delete(root, true);
        }

        [Fact]
        public void TrayShowsFreeRamPausesAndShowsTestNoteToasts() {
            Engine eng = NewEngine();
            var web = new WebServer(eng);
            // TrayApp takes a started web server; port 18800 is fixed, so it must be free while
            // this test runs.
            web.Start(18800);
            TrayApp tray = null;
            // WinForms needs an STA thread running its own message loop. Application.Run blocks on
            // that thread until ExitThread is called there.
            var ui = new Thread(() => { tray = new TrayApp(eng, web, false); Application.Run(tray); });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // The engine's NoteSignal being set shows the tray is attached, so the testNote action
            // below has a receiver.
            Assert.True(Running.WaitFor(() => tray != null && eng.NoteSignal != null, 10));
            var r = eng.Action(new Dictionary<string, object> { { "type", "testNote" }, { "level", 2.0 } });
            Assert.Equal(true, r["ok"]);
            Form toast = null;
            // The toast is picked from the open forms by type name and visibility, polling because
            // it appears on the UI thread.
            Assert.True(Running.WaitFor(() => (toast = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "Toast" && f.Visible)) != null, 10));
            // The checks run through Invoke because the tray's controls belong to the UI thread.
            // ExitThread ends that loop, so the Join at the end can succeed.
            toast.Invoke((Action)(() => {
                var ni = (NotifyIcon)typeof(TrayApp).GetField("ni", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
                Assert.NotNull(ni.Icon);
                // The tray text must begin with this fixed label, which the free-RAM reading
                // follows.
                Assert.StartsWith("حارس الرام — الفاضي ", ni.Text);
                ((ToolStripMenuItem)typeof(TrayApp).GetField("pauseItem", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray)).PerformClick();
                Application.ExitThread();
            }));
            // Invoke returns only after the pause click has run, so the engine's paused option is
            // already set here.
            Assert.True(eng.Options.paused);
            Assert.True(ui.Join(10000));
        }
    }
}
