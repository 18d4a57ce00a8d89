using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CalraDex;
using Xunit;

namespace Galsalia.Tests {
    /// <summary>Operational reporting: the saved setting and what the reporting route receives.</summary>
    public class ReportingTests {
        /// <summary>
        /// Reports go to VendorService.Url, so the code runs in domains whose config names the services stand-in;
        /// a second domain is a restart. The user's own setting file is put back afterwards.
        /// </summary>
        [Fact]
        public void TurningReportingOffIsSavedAndStopsWhatTheServiceReceives() {
            var data = TestSupport.TempFolder(); var url = TestSupport.FreeUrl();
            // The live setting file and its .previous copy under Engine.DataRoot are both kept, so
            // the steps can change the saved setting without losing the user's own.
            var settings = new[] { "", ".previous" }.Select(x => Path.Combine(Engine.DataRoot, "operational-reporting.json" + x)).ToArray();
            // A null entry marks a file that did not exist, so the cleanup deletes it rather than
            // writing it back.
            var saved = settings.Select(x => File.Exists(x) ? File.ReadAllBytes(x) : null).ToArray();
            using (var services = TestSupport.StartServices(url, data)) {
                try {
                    var config = Path.Combine(data, "reporting.config");
                    File.WriteAllText(config, "<?xml version=\"1.0\"?><configuration><appSettings><add key=\"ServiceUrl\" value=\"" + url + "\"/></appSettings></configuration>");
                    var received = Path.Combine(data, "reporting.jsonl");
                    Func<int> count = () => File.Exists(received) ? File.ReadAllLines(received).Length : 0;
                    foreach (var step in new[] { "on", "off", "restart" }) {
                        // Each step gets a new domain, so the restart step sees only what the
                        // earlier steps left on disk.
                        var domain = AppDomain.CreateDomain("reporting-" + step, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
                        // DoCallBack takes no arguments and returns nothing, so the step goes in
                        // and the outcome comes back through domain data; anything other than ok
                        // is the failure text.
                        try { domain.SetData("step", step); domain.DoCallBack(SyncInDomain); Assert.Equal("ok", domain.GetData("result")); }
                        finally { AppDomain.Unload(domain); }
                        // Only the report sent while enabled arrives; it carries the install id and versions.
                        Assert.Equal(1, count());
                    }
                    var report = File.ReadAllText(received);
                    // The single report, from the on step, must carry a 32-digit lowercase hex
                    // install id, the app version and the online flag.
                    Assert.Matches("\"installId\":\"[0-9a-f]{32}\"", report); Assert.Contains("\"appVersion\":\"0.1.0-preview.32\"", report); Assert.Contains("\"online\":true", report);
                } finally {
                    services.Kill();
                    for (int i = 0; i < settings.Length; i++) if (saved[i] != null) File.WriteAllBytes(settings[i], saved[i]); else File.Delete(settings[i]);
                }
            }
        }

        static void SyncInDomain() {
            var domain = AppDomain.CurrentDomain; var step = (string)domain.GetData("step");
            try {
                if (step == "on") OperationalReporting.SetEnabled(true);
                if (step == "off") OperationalReporting.SetEnabled(false);
                // At restart nothing is set, so Enabled must still be false, which shows the off
                // step was kept.
                if (OperationalReporting.Enabled != (step == "on")) throw new Exception("setting not kept at " + step);
                OperationalReporting.TrySync(true).Wait();
                domain.SetData("result", "ok");
            } catch (Exception ex) { domain.SetData("result", ex.ToString()); }
        }
    }
}
