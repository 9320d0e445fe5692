/*
 * Drives the running program's action endpoint end to end, one test per action type. Each test
 * starts helper processes or writes files, waits until the state endpoint lists them, posts a JSON
 * action, and checks the reply's ok and msg. It also checks the effect on the process, the
 * registry, the config file or the disk. xUnit shares one Running instance across the whole class,
 * so settings changed by one test carry into the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RamGuard.Tests {
    // POST /api/action on a running RamGuard.exe: each type a job.
    public class ActionTests : IClassFixture<Running> {
        private readonly Running rg;
        public ActionTests(Running r) { rg = r; }

        /// <summary>
        /// The cast throws if the reply is not a JSON object.
        /// </summary>
        private Dictionary<string, object> Act(string json) { return (Dictionary<string, object>)Json.Parse(rg.Api("action", json)); }

        /// <summary>
        /// Polls the state's groups and their procs until this pid appears, within WaitFor's limit
        /// of 15, and returns null if it never does. Pids arrive as doubles, so the comparison
        /// converts pid.
        /// </summary>
        private Dictionary<string, object> Proc(int pid) {
            Dictionary<string, object> found = null;
            Running.WaitFor(() => {
                foreach (Dictionary<string, object> g in (List<object>)rg.State()["groups"])
                    foreach (Dictionary<string, object> p in (List<object>)g["procs"]) if ((double)p["pid"] == pid) found = p;
                return found != null;
            }, 15);
            return found;
        }

        [Fact]
        public void KillClosesTheProcessOnlyWhenItsCreateTimeMatches() {
            Process p = Running.Victim("rgkill");
            string ct = (string)Proc(p.Id)["ct"];
            // A ct one higher than the listed one must be refused and leave the process running.
            // The ct string is parsed as a long to build it.
            var wrong = Act("{\"type\":\"kill\",\"pid\":" + p.Id + ",\"ct\":\"" + (long.Parse(ct) + 1) + "\"}");
            Assert.Equal(false, wrong["ok"]);
            Assert.False(p.HasExited);
            // A kill with no ct at all is refused as well.
            Assert.Equal(false, Act("{\"type\":\"kill\",\"pid\":" + p.Id + "}")["ok"]);
            // Only the exact ct from the state closes the process.
            var r = Act("{\"type\":\"kill\",\"pid\":" + p.Id + ",\"ct\":\"" + ct + "\"}");
            Assert.Equal(true, r["ok"]);
            Assert.True(p.WaitForExit(5000));
        }

        [Fact]
        public void KillGroupClosesEveryProcessOfTheName() {
            Process a = Running.Victim("rggroup"), b = Running.Victim("rggroup");
            // Waits for the later helper to be listed before killing by name.
            Proc(b.Id);
            var r = Act("{\"type\":\"killGroup\",\"name\":\"rggroup\"}");
            Assert.Equal(true, r["ok"]);
            // The count must appear with spaces on both sides, so a message with 12 would not
            // pass.
            Assert.Contains(" 2 ", (string)r["msg"]);
            Assert.True(a.WaitForExit(5000) && b.WaitForExit(5000));
            // A system process name is refused.
            Assert.Equal(false, Act("{\"type\":\"killGroup\",\"name\":\"System\"}")["ok"]);
        }

        [Fact]
        public void TrimAnswersWithWhatWasTrimmed() {
            Process p = Running.Victim("rgtrim");
            try {
                Proc(p.Id);
                var r = Act("{\"type\":\"trim\",\"name\":\"rgtrim\"}");
                Assert.Equal(true, r["ok"]);
                Assert.Contains("1", (string)r["msg"]);
                Assert.Contains("rgtrim", (string)r["msg"]);
                // A system process name cannot be trimmed.
                Assert.Equal(false, Act("{\"type\":\"trim\",\"name\":\"csrss\"}")["ok"]);
                Assert.Equal(true, Act("{\"type\":\"trimAll\"}")["ok"]);
            } finally { p.Kill(); }
        }

        [Fact]
        public void ProtectAndKillListGuardEachOther() {
            Assert.Equal(true, Act("{\"type\":\"killlist\",\"name\":\"rglist\",\"on\":true}")["ok"]);
            Assert.Contains("rglist", (List<object>)rg.State()["killList"]);
            // Protecting a name removes it from killList, and afterwards adding it to killList is
            // refused.
            Assert.Equal(true, Act("{\"type\":\"protect\",\"name\":\"rglist\",\"on\":true}")["ok"]);
            Assert.DoesNotContain("rglist", (List<object>)rg.State()["killList"]);
            var refused = Act("{\"type\":\"killlist\",\"name\":\"rglist\",\"on\":true}");
            Assert.Equal(false, refused["ok"]);
            // A system process name can never join killList.
            Assert.Equal(false, Act("{\"type\":\"killlist\",\"name\":\"lsass\",\"on\":true}")["ok"]);
            // A protect request without on is refused.
            Assert.Equal(false, Act("{\"type\":\"protect\",\"name\":\"rglist\"}")["ok"]);
            // The name must already be in config.json on disk, so the action saved the settings.
            var cfg = (Dictionary<string, object>)Json.Parse(File.ReadAllText(Path.Combine(rg.Home, "config.json")));
            Assert.Contains("rglist", (List<object>)cfg["protectedNames"]);
            // Unprotects the name so the shared instance does not keep it for later tests.
            Assert.Equal(true, Act("{\"type\":\"protect\",\"name\":\"rglist\",\"on\":false}")["ok"]);
        }

        [Fact]
        public void AutostartWritesAndRemovesTheRunValue() {
            Assert.Equal(true, Act("{\"type\":\"autostart\",\"on\":true}")["ok"]);
            // The Run value is the executable path in quotes.
            Assert.Equal("\"" + Running.Exe + "\"", RunValue());
            Assert.Equal(true, rg.State()["autostart"]);
            Assert.Equal(true, Act("{\"type\":\"autostart\",\"on\":false}")["ok"]);
            Assert.Null(RunValue());
            // Missing on is refused.
            Assert.Equal(false, Act("{\"type\":\"autostart\"}")["ok"]);
        }

        /// <summary>
        /// Reads the RamGuard value under the current user's Run key, or null when the key or value
        /// is absent. ProgramTests uses it too.
        /// </summary>
        internal static string RunValue() {
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                return k == null ? null : k.GetValue("RamGuard") as string;
        }

        [Fact]
        public void ScanFindsOldTempFilesAndCleanDeletesThem() {
            string temp = Path.GetTempPath(), old = Path.Combine(temp, "rg-old.tmp"), young = Path.Combine(temp, "rg-new.tmp");
            File.WriteAllBytes(old, new byte[40000]);
            File.WriteAllBytes(young, new byte[100]);
            // Only this file is backdated five days, so the scan should count it and skip the
            // young one.
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-5));
            try {
                Assert.Equal(true, Act("{\"type\":\"scan\"}")["ok"]);
                Dictionary<string, object> tmp = null;
                Assert.True(Running.WaitFor(() => {
                    var c = (Dictionary<string, object>)rg.State()["clean"];
                    tmp = (Dictionary<string, object>)((List<object>)c["targets"])[0];
                    // Each poll keeps the first clean target; the loop ends once scanning is no
                    // longer busy and a scan time is set.
                    return !(bool)c["busy"] && (double)c["lastScan"] > 0;
                }, 20));
                Assert.Equal("temp", tmp["id"]);
                Assert.True((double)tmp["files"] >= 1 && (double)tmp["bytes"] >= 40000);
                Assert.Equal(true, Act("{\"type\":\"clean\"}")["ok"]);
                Assert.True(Running.WaitFor(() => !File.Exists(old), 20));
                // The young file must survive, so only old files were cleaned.
                Assert.True(File.Exists(young));
                // The clean total must grow by at least the 40000 bytes of the old file.
                Assert.True(Running.WaitFor(() => (double)((Dictionary<string, object>)rg.State()["stats"])["cleanBytes"] >= 40000, 10));
            } finally { File.Delete(young); File.Delete(old); }
        }
    }
}
