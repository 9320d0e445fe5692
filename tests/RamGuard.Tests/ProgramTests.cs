/*
 * Launches the executable with the command lines a user would type and checks what each start
 * leaves behind: port and log files, saved settings, processes closed in strong mode, self-test
 * output, registry values and deleted files. Running starts a copy with its own home folder and
 * ends it when disposed. Run starts a short-lived copy and only waits for it to exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RamGuard.Tests {
    // The starts of RamGuard.exe (Program.Main), each as a user runs it.
    public class ProgramTests {
        // Only the effects are checked: Mono 6.8 now and then aborts while a finished program exits.
        private static void Run(string args, string exe = null) {
            // Waits up to 60000 ms and asserts only that the process ended, not its exit code.
            using (Process p = Running.Launch(args, exe)) Assert.True(p.WaitForExit(60000));
        }

        [Fact]
        public void StartWritesPortAndLogAndKeepsOneCopyForEachFolder() {
            using (var a = new Running())
            using (var b = new Running()) {
                // Two copies with separate homes must listen on different ports.
                Assert.NotEqual(a.Port, b.Port);
                // The default language is Arabic, so the start line is logged in Arabic.
                Assert.Contains(" [info] بدأ حارس الرام — الوضع ", File.ReadAllText(Path.Combine(a.Home, "log.txt")));
                // A second start on a's home must exit, leave a's port in port.txt and leave a
                // running: one copy per folder.
                Run("--home \"" + a.Home + "\"");
                Assert.Equal(a.Port.ToString(), File.ReadAllText(Path.Combine(a.Home, "port.txt")));
                Assert.False(a.Proc.HasExited);
            }
        }

        [Fact]
        public void ConfigChangesAreSavedAndSurviveARestart() {
            using (var rg = new Running()) {
                Assert.Equal("{\"ok\":true}", rg.Api("config", "{\"mode\":2,\"thresholdGb\":6,\"dangerGb\":3,\"paused\":true,\"lang\":\"en\"}"));
                var cfg = (Dictionary<string, object>)Json.Parse(File.ReadAllText(Path.Combine(rg.Home, "config.json")));
                // Json reads numbers as doubles, so the saved mode 2 compares as 2.0.
                Assert.Equal(2.0, cfg["mode"]);
                Assert.Equal("en", cfg["lang"]);
                rg.Stop();
                // The restart reads config.json again, so every value set above must come back.
                rg.Start();
                var st = rg.State();
                Assert.Equal(2.0, st["mode"]);
                Assert.Equal(6.0, st["thresholdGb"]);
                Assert.Equal(3.0, st["dangerGb"]);
                Assert.Equal(true, st["paused"]);
                Assert.Equal("en", st["lang"]);
                // With lang set to en, the new start line is logged in English.
                Assert.Contains("RamGuard started", File.ReadAllText(Path.Combine(rg.Home, "log.txt")));
            }
        }

        [Fact]
        public void StrongModeClosesListedProgramsAndStaleOrphansWhenRamIsInDanger() {
            string home = Running.NewHome(), log = Path.Combine(home, "log.txt");
            // Written before the start so Load picks it up: with zero orphan limits, a python
            // helper counts as a stale orphan at once.
            File.WriteAllText(Path.Combine(home, "config.json"), "{\"orphanDeadMin\":0,\"orphanKillMinMb\":0}");
            using (var rg = new Running(home)) {
                Process p = Running.Victim("rgvictim"), orphan = Running.Victim("python", true);
                try {
                    rg.Api("action", "{\"type\":\"killlist\",\"name\":\"rgvictim\",\"on\":true}");
                    // Being on killList alone does not close the helper within 3 seconds under the
                    // starting mode.
                    Assert.False(p.WaitForExit(3000));
                    // Strong mode with levels of 200 and 199 GB makes the danger condition hold,
                    // so the listed helper and the orphan are closed.
                    rg.Api("config", "{\"mode\":3,\"thresholdGb\":200,\"dangerGb\":199}");
                    Assert.True(p.WaitForExit(20000));
                    Assert.Contains("rgvictim", File.ReadAllText(log));
                    // The log line names the orphan's pid, followed by a stale-orphan reason.
                    Assert.True(Running.WaitFor(() => File.ReadAllText(log).Contains("تلقائي: python (PID " + orphan.Id + ") — "), 20));
                    Assert.Contains(" — يتيم عالق منذ ", File.ReadAllText(log));
                    Assert.True(File.Exists(Path.Combine(rg.Home, "incidents.json")));
                } finally { try { orphan.Kill(); } catch { } }
            }
        }

        [Fact]
        public void SelfTestCleansOnlyOldFilesUnderASafeRoot() {
            // Runs the same tree through both self-test kinds. old.bin (1000 bytes) and
            // sub/old.bin (500 bytes) are backdated five days, and new.bin is fresh.
            foreach (string kind in new[] { "temp", "walk" }) {
                string root = Path.Combine(Path.GetTempPath(), "rg-self-" + kind), outp = root + ".txt";
                Directory.CreateDirectory(Path.Combine(root, "sub"));
                File.WriteAllBytes(Path.Combine(root, "old.bin"), new byte[1000]);
                File.WriteAllBytes(Path.Combine(root, "sub", "old.bin"), new byte[500]);
                File.WriteAllBytes(Path.Combine(root, "new.bin"), new byte[7]);
                foreach (string f in new[] { "old.bin", "sub/old.bin", "sub" }) Directory.SetLastWriteTimeUtc(Path.Combine(root, f), DateTime.UtcNow.AddDays(-5));
                Run("--selftest " + kind + " \"" + root + "\" 3 \"" + outp + "\"");
                // Two old files of 1000 + 500 bytes give scan=2/1500, and both are deleted.
                Assert.Equal("ok scan=2/1500 deleted=2/1500", File.ReadAllText(outp));
                Assert.True(File.Exists(Path.Combine(root, "new.bin")));
                Assert.False(File.Exists(Path.Combine(root, "old.bin")));
                Directory.Delete(root, true);
            }
            // The root / must be refused as unsafe, with nothing scanned or deleted.
            Run("--selftest temp / 3 \"" + Path.Combine(Running.Profile, "unsafe.txt") + "\"");
            Assert.Equal("unsafe-root scan=0/0 deleted=0/0", File.ReadAllText(Path.Combine(Running.Profile, "unsafe.txt")));
        }

        [Fact]
        public void AutostartSwitchesWriteAndRemoveTheRunValue() {
            string home = Running.NewHome();
            // This start keeps running, so it is killed once the Run value shows the quoted path.
            Process on = Running.Launch("--autostart-on --home \"" + home + "\"");
            try {
                Assert.True(Running.WaitFor(() => ActionTests.RunValue() == "\"" + Running.Exe + "\"", 30));
            } finally { on.Kill(); on.WaitForExit(); }
            Run("--autostart-off");
            Assert.Null(ActionTests.RunValue());
        }

        private static string InstallLocation() {
            // Reads InstallLocation from Engine.UninstKey under the current user, or null when it
            // is missing.
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Engine.UninstKey)) return k == null ? null : k.GetValue("InstallLocation") as string;
        }

        [Fact]
        public void UninstallRemovesTheRegistrationAndTheProgramFiles() {
            // Copies every file beside the executable into a new folder under the profile, with a
            // random six-character suffix.
            string dir = Path.Combine(Running.Profile, "copy-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(dir);
            foreach (string f in Directory.GetFiles(Path.GetDirectoryName(Running.Exe))) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            string exe = Path.Combine(dir, "RamGuard.exe");
            // Setup from the copy must point both the Run value and InstallLocation at the copy
            // before it is killed.
            Process setup = Running.Launch("--setup", exe);
            try {
                Assert.True(Running.WaitFor(() => ActionTests.RunValue() == "\"" + exe + "\"" && InstallLocation() == dir, 30));
            } finally { setup.Kill(); setup.WaitForExit(); }
            // Writes a placeholder licence file so its removal can be checked.
            File.WriteAllText(Path.Combine(dir, "license.key"), "RG1.x.y");
            Run("--uninstall --quiet", exe);
            Assert.Null(ActionTests.RunValue());
            Assert.Null(InstallLocation());
            // Each listed data file must be gone; the name is the assertion message.
            foreach (string f in new[] { "config.json", "log.txt", "port.txt", "license.key", "dashboard.html" }) Assert.False(File.Exists(Path.Combine(dir, f)), f);
            // Polled, since the executable may still exist right after the uninstall process
            // exits.
            Assert.True(Running.WaitFor(() => !File.Exists(exe), 10));
        }
    }
}
