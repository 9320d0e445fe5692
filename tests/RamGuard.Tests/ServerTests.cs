/*
 * Exercises one running RamGuard.exe, shared by every test in the class through the Running
 * fixture, and compares its answers with the machine's own figures. Memory readings are checked
 * against /proc/meminfo, and video memory against the stub card file the app reads. The tests
 * cover the ready and wait answers, the process list, the token, host and origin checks, the
 * dashboard page and the clamping of settings. Because the process is shared, the settings test
 * turns some values back at its end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RamGuard.Tests {
    // The web server of a running RamGuard.exe: the gate, the state, the page and their checks.
    public class ServerTests : IClassFixture<Running> {
        private readonly Running rg;
        public ServerTests(Running r) { rg = r; }

        /// <summary>
        /// meminfo gives kB, so dividing by 1048576 gives GB; 16384000 kB is 15.625. Returns -1
        /// when the key is absent.
        /// </summary>
        private static double MemInfoGb(string key) {
            foreach (string l in File.ReadAllLines("/proc/meminfo"))
                if (l.StartsWith(key + ":", StringComparison.Ordinal)) return double.Parse(Regex.Match(l, @"\d+").Value, CultureInfo.InvariantCulture) / 1048576.0;
            return -1;
        }

        [Fact]
        public void GateAnswersWithRealFreeRamAndItsReason() {
            string ready = rg.Http("GET", "/ready?fmt=text").Body;
            // The text form is READY or WAIT followed by one line of key=value fields.
            Assert.Matches(@"^(READY|WAIT) code=\w+ free=[\d.]+ need=[\d.]+ commit=[\d.]+ vram_free=[\d.]+ heavy=\d+\n$", ready);
            double free = double.Parse(Regex.Match(ready, @"free=([\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
            // Half a GB either side allows for memory changing between the two readings.
            Assert.InRange(free, MemInfoGb("MemAvailable") - 0.5, MemInfoGb("MemAvailable") + 0.5);
            Assert.StartsWith("WAIT code=ram ", rg.Http("GET", "/ready?fmt=text&need=100000").Body);
            // The first non-comment row of the stub file. Column 1 minus column 2, over 1024,
            // gives the free amount; 8192 and 2048 give 6.
            string[] card = File.ReadAllLines(Path.Combine(Running.Root, "stubs/gpu.csv")).First(l => !l.StartsWith("#")).Split(',');
            double vfree = (int.Parse(card[1].Trim()) - int.Parse(card[2].Trim())) / 1024.0;
            // Asking for one more than is free must wait on vram, and one less must pass.
            Assert.StartsWith("WAIT code=vram ", rg.Http("GET", "/ready?fmt=text&need=1&vram=" + (vfree + 1).ToString(CultureInfo.InvariantCulture)).Body);
            Assert.StartsWith("READY code=ok ", rg.Http("GET", "/ready?fmt=text&need=1&vram=" + (vfree - 1).ToString(CultureInfo.InvariantCulture)).Body);
            // With enough free the wait answers at once, so waited is 0.
            Assert.Matches(@"^READY code=ok .* waited=0\n$", rg.Http("GET", "/wait?fmt=text&need=1&timeout=5").Body);
            // A timeout of 0 returns the current verdict without waiting.
            var wait = (Dictionary<string, object>)Json.Parse(rg.Http("GET", "/wait?need=100000&timeout=0").Body);
            Assert.Equal(false, wait["ready"]);
            Assert.Equal("ram", wait["code"]);
        }

        [Fact]
        public void StateListsProcessesAndMemory() {
            var p = Running.Victim("rgstate");
            try {
                // Polled for up to 15 seconds because a new process may not be listed at once.
                Assert.True(Running.WaitFor(() => rg.Api("state").Contains("\"name\":\"rgstate\""), 15));
                var st = rg.State();
                var mem = (Dictionary<string, object>)st["mem"];
                // The total must match closely; available memory only within half a GB, since it
                // keeps changing.
                Assert.InRange((double)mem["totalGb"], MemInfoGb("MemTotal") - 0.01, MemInfoGb("MemTotal") + 0.01);
                Assert.InRange((double)mem["availGb"], MemInfoGb("MemAvailable") - 0.5, MemInfoGb("MemAvailable") + 0.5);
                // Groups are matched by process name, and the victim is expected to form a group
                // of one.
                var g = ((List<object>)st["groups"]).ConvertAll(o => (Dictionary<string, object>)o).Find(x => (string)x["name"] == "rgstate");
                Assert.Equal(1.0, g["count"]);
                var proc = (Dictionary<string, object>)((List<object>)g["procs"])[0];
                // Parsed JSON numbers are doubles, so the pid is cast to compare.
                Assert.Equal((double)p.Id, proc["pid"]);
                Assert.True((double)proc["ramMb"] > 0);
            } finally { p.Kill(); }
        }

        [Fact]
        public void ApiNeedsTheTokenTheHostAndTheOrigin() {
            string me = "http://127.0.0.1:" + rg.Port;
            // Without a token the API answers 403. A wrong token's answer names the token, and a
            // foreign Origin's answer names the origin.
            Assert.Equal(403, rg.Http("GET", "/api/state").Code);
            Assert.Contains("token", rg.Http("GET", "/api/state", token: "0123").Body);
            Assert.Contains("origin", rg.Http("GET", "/api/state", token: rg.Token, origin: "http://evil.example").Body);
            Assert.Equal(200, rg.Http("GET", "/api/state", token: rg.Token, origin: me).Code);
            Assert.Equal(200, rg.Http("GET", "/api/state", token: rg.Token, host: "localhost:" + rg.Port).Code);
            Assert.Equal(403, rg.Http("GET", "/api/state", token: rg.Token, host: "evil.example:" + rg.Port).Code);
            // A Host without the port is refused even on /ready, which needs no token.
            Assert.Equal(403, rg.Http("GET", "/ready", host: "127.0.0.1").Code);
            // A malformed JSON body gets 400, and an unknown path gets 404.
            Assert.Equal(400, rg.Http("POST", "/api/action", "[1,2", token: rg.Token).Code);
            Assert.Equal(404, rg.Http("GET", "/nothing").Code);
        }

        [Fact]
        public void DashboardIsServedWithTokenAndLanguage() {
            var page = rg.Http("GET", "/");
            Assert.Equal(200, page.Code);
            // The page's script gets the token and the language filled in, and no template markers
            // may be left.
            Assert.Contains("var TOKEN = \"" + rg.Token + "\", lang = \"" + rg.State()["lang"] + "\"", page.Body);
            Assert.DoesNotContain("{{", page.Body);
            Assert.Equal(403, rg.Http("GET", "/", host: "example.com").Code);
            // The PNG signature has PNG as its bytes 1 to 3, so this shows the favicon is PNG
            // data.
            Assert.Equal("PNG", rg.Http("GET", "/favicon.ico").Body.Substring(1, 3));
        }

        [Fact]
        public void SettingsAreClamped() {
            // Every value sent is out of range; the asserts below show where each one lands, e.g.
            // soundVol 500 becomes 100 and warnCommitPct 10 becomes 50.
            var r = rg.Api("config", "{\"mode\":9,\"sound\":-2,\"soundVol\":500,\"warnCommitPct\":10,\"dangerCommitPct\":120,\"thresholdGb\":-3,\"dangerGb\":50,\"cleanEveryHours\":0,\"lang\":\"xx\"}");
            Assert.Equal("{\"ok\":true}", r);
            var st = rg.State();
            Assert.Equal(0.0, st["sound"]);
            Assert.Equal(100.0, st["soundVol"]);
            Assert.Equal(50.0, st["warnCommitPct"]);
            Assert.Equal(99.0, st["dangerCommitPct"]);
            Assert.Equal(0.5, st["thresholdGb"]);
            Assert.Equal(0.5, st["dangerGb"]);
            Assert.Equal(1.0, st["cleanEveryHours"]);
            // autoLevels reads false after levels are set this way.
            Assert.Equal(false, st["autoLevels"]);
            // Mode 9 is pulled into the range 1 to 3, and the unknown language xx is not kept.
            Assert.InRange((double)st["mode"], 1, 3);
            Assert.NotEqual("xx", st["langPref"]);
            // Turns autoLevels back on with commit levels of 80 and 90, so later tests in the
            // shared process start from those values.
            rg.Api("config", "{\"autoLevels\":true,\"warnCommitPct\":80,\"dangerCommitPct\":90}");
        }
    }
}
