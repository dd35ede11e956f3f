/*
 * Covers the shared building blocks one by one. The tests check that an unsubscribed handler is
 * skipped, that the logger filters by level, and that translation looks up values in a language
 * ini file. They also check that RsaService refuses short, malformed and unverified licences, and
 * that UtilsService turns command-line switches into events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using wellevia.Common;
using wellevia.Converters;
using wellevia.Enums;
using wellevia.Events;
using wellevia.Logging;
using wellevia.Services;
using Xunit;

namespace wellevia.Tests
{
    public class FoundationTests
    {

        [Fact]
        public void EventAggregatorSkipsUnsubscribedHandler()
        {
            var events = new EventAggregator();
            var calls = new List<string>();
            // Subscribe returns the token that Unsubscribe takes. After unsubscribing, only the
            // other handler may run.
            var dropped = events.Subscribe<ReloadEvent>(_ => calls.Add("dropped"));
            events.Subscribe<ReloadEvent>(_ => calls.Add("kept"));

            events.Unsubscribe(dropped);
            events.Publish(new ReloadEvent());

            Assert.Equal(["kept"], calls);
        }

        [Fact]
        public void LoggerWritesAtItsLevelAndSkipsBelowIt()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            try
            {
                // With the level at Errors, Info is filtered out and Error is written as [ERROR]
                // error line.
                var log = new Logger(file) { LogLevel = LogLevel.Errors };
                log.Info("info line");
                log.Error("error line");

                // The writer is a background task, and it writes in queue order.
                for (var i = 0; i < 100 && !(File.Exists(file) && File.ReadAllText(file).Contains("error line")); i++)
                {
                    // Waits up to about five seconds, 100 polls of 50 ms, for the error line.
                    // Because it was logged after the info line, the info line would already be in
                    // the file by then if it had been written.
                    Thread.Sleep(50);
                }
                var text = File.ReadAllText(file);
                Assert.Contains("[ERROR] error line", text);
                Assert.DoesNotContain("info line", text);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void TranslationTakesIniValueOverDefaultAndIgnoresUnknownKey()
        {
            // A unique language code keeps this test's ini file apart from any real translation.
            var code = "test-" + Guid.NewGuid().ToString("N");
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang");
            // Remembers whether the lang folder existed, so the cleanup deletes the folder only
            // when the test created it.
            var created = !Directory.Exists(dir);
            var file = Path.Combine(dir, code + ".ini");
            Directory.CreateDirectory(dir);
            File.WriteAllText(file, "; test\nExit = Beenden\nNotAKey = x\n");
            try
            {
                TranslationService.LanguageCode = code;

                // Exit takes the ini value, Yes falls back to its built-in _Yes, and NotAKey is
                // not a known key, so its line in the file is ignored and the lookup gives null.
                Assert.Equal("Beenden", Translator.Instance["Exit"]);
                Assert.Equal("_Yes", Translator.Instance["Yes"]);
                Assert.Null(Translator.Instance["NotAKey"]);
            }
            finally
            {
                // LanguageCode is static, so it is set back to en-US for the other tests.
                TranslationService.LanguageCode = "en-US";
                File.Delete(file);
                if (created) Directory.Delete(dir);
            }
        }

        [Fact]
        public void RsaServiceRefusesShortMalformedAndUnverifiedLicences()
        {
            var log = new FakeLog();
            var rsa = new RsaService(log);
            var inner = Convert.ToBase64String(Encoding.UTF8.GetBytes("1|user@example.com|2099-12-31|User"));
            // The outer Base64 wraps the inner Base64 text, a | and a Base64 signature of 256
            // bytes that were not produced by signing. The data therefore parses but cannot be
            // verified.
            var unverified = Convert.ToBase64String(Encoding.UTF8.GetBytes(inner + "|" + Convert.ToBase64String(new byte[256])));

            // A string that is too short and text that is not Base64 both give null, while the
            // well-formed unverified licence still parses.
            Assert.Null(rsa.GetLicenseData("c2hvcnQ="));
            Assert.Null(rsa.GetLicenseData(new string('!', 600)));
            Assert.NotNull(rsa.GetLicenseData(unverified));

            // Validation refuses the signature, leaves IsLicensed false and LicenseData null, and
            // logs the warning.
            Assert.False(rsa.ValidateLicense(unverified));
            Assert.False(rsa.IsLicensed);
            Assert.Null(rsa.LicenseData);
            Assert.Equal("License signature not verified!", log.Warnings[^1]);
        }

        [Fact]
        public void UtilsServiceTurnsSwitchesIntoEvents()
        {
            var events = new EventAggregator();
            // Constructing the service connects it to ProcessArgsEvent on the aggregator, so the
            // instance itself does not need to be kept.
            _ = new UtilsService(new FakeLog(), events, new ArgsService([]), new HttpClient());
            var seen = new List<object>();
            events.Subscribe<ShowConfigViewEvent>(seen.Add);
            events.Subscribe<TabChangedEvent>(seen.Add);
            events.Subscribe<CloseDesktopViewEvent>(seen.Add);

            events.Publish(new ProcessArgsEvent(["-settings"]));
            // -settings opens the config view first and then selects the Settings tab.
            Assert.Collection(seen, x => Assert.IsType<ShowConfigViewEvent>(x), x => Assert.Equal(TabType.Settings, Assert.IsType<TabChangedEvent>(x).TabType));

            seen.Clear();
            events.Publish(new ProcessArgsEvent(["-exit"]));
            // -exit closes the desktop view and publishes neither of the other two events.
            Assert.IsType<CloseDesktopViewEvent>(Assert.Single(seen));
        }
    }
}
