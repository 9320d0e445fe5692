/*
 * Checks licence-key parsing and the Arabic-to-English translation directly in the test process,
 * without a running program. The assembly attribute turns off parallel runs for every test class,
 * so tests never overlap while sharing the registry Run value, the user temp folder or the static
 * language flag.
 */
using System;
using RamGuard;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RamGuard.Tests {
    public class BasicsTests {
        [Fact]
        public void MalformedLicenceKeyIsRefused() {
            string email, plan, err; int seats; DateTime exp;
            // Both Check and Apply refuse a malformed key with the same format message, and
            // Licensed stays false.
            Assert.False(License.Check("RG1.not-a-key", out email, out plan, out seats, out exp, out err));
            Assert.Equal("صيغة المفتاح غير صحيحة", err);
            Assert.False(License.Apply("RG1.!!.!!", false, out err));
            Assert.Equal("صيغة المفتاح غير صحيحة", err);
            Assert.False(License.Licensed);
        }

        [Fact]
        public void ArabicLogComesBackInEnglish() {
            // The static flag is restored in finally, so later tests see the previous language.
            bool was = Utilities.IsEnglish;
            try {
                Utilities.IsEnglish = true;
                Assert.Equal("Pause", Utilities.Translate("إيقاف مؤقت"));
                // The application name follows the flag.
                Assert.Equal("RamGuard", Utilities.AppName);
                Assert.Equal("Simulation: would clean the selected file types now (the size is shown in the Files section)", Utilities.Translate("محاكاة: كنت سأنظّف أنواع الملفات المحددة الآن (الحجم يظهر في قسم الملفات)"));
                Utilities.IsEnglish = false;
                // With the flag off, Translate returns the text unchanged.
                Assert.Equal("إيقاف مؤقت", Utilities.Translate("إيقاف مؤقت"));
            } finally { Utilities.IsEnglish = was; }
        }
    }
}
