using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CalraDex;
using Xunit;

namespace Galsalia.Tests {
    public class ProductTests {
        /// <summary>
        /// Prefix of the skill's entries inside product.zip. The files are copied under target with
        /// this prefix removed.
        /// </summary>
        const string Skill = "skill/galsalia-trade-workbench/";

        [Fact]
        public void ReadTellsAMissingCurrentOlderAndChangedSkillApart() {
            var skills = Path.Combine(TestSupport.TempFolder(), "skills"); var target = Path.Combine(skills, "galsalia-trade-workbench");
            var assistant = new Detection { CanInstall = true, Skills = skills };
            // With a null state and no files, Read reports nothing installed and nothing to update
            // or repair.
            var missing = ProductCenterService.Read(null, assistant);
            Assert.False(missing.Installed || missing.UpdateAvailable || missing.RepairNeeded);
            // A skill a completed install recorded and that is gone now needs repair.
            Assert.True(ProductCenterService.Read(new LocalState { SkillFilesInstalled = true }, assistant).RepairNeeded);

            // Copies only the skill's entries and skips directory entries, whose Name is empty.
            // This recreates the current packaged skill by hand.
            using (var zip = new ZipArchive(typeof(Engine).Assembly.GetManifestResourceStream("product.zip")))
                foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith(Skill) && e.Name.Length > 0)) {
                    // For example, skill/galsalia-trade-workbench/SKILL.md goes to
                    // target\SKILL.md.
                    var path = Path.Combine(target, entry.FullName.Substring(Skill.Length)); Directory.CreateDirectory(Path.GetDirectoryName(path)); entry.ExtractToFile(path);
                }
            var current = ProductCenterService.Read(null, assistant);
            // Files equal to the package read as installed and current, with nothing to consent
            // to.
            Assert.True(current.Installed); Assert.False(current.UpdateAvailable || current.RepairNeeded || current.Assessment.RequiresConsent);

            var skillFile = Path.Combine(target, "SKILL.md"); var original = File.ReadAllText(skillFile);
            // A local edit reads as a repair that needs consent, not as an update.
            File.AppendAllText(skillFile, "\n本地修改\n");
            var changed = ProductCenterService.Read(null, assistant);
            Assert.True(changed.Installed && changed.RepairNeeded && changed.Assessment.RequiresConsent); Assert.False(changed.UpdateAvailable);
            // Lowering the version line makes the package newer, so an update is offered and a
            // repair is not.
            File.WriteAllText(skillFile, original.Replace("version: 0.4.7", "version: 0.4.2"));
            var older = ProductCenterService.Read(null, assistant);
            Assert.True(older.UpdateAvailable); Assert.False(older.RepairNeeded);
            // Not installed by Galsalia (no receipt), so the update needs consent and never runs by itself.
            Assert.False(ProductCenterService.CanAutomaticallyUpdate(older));
        }

        [Fact]
        public void OnlineProductIsPreparedAndAPackageWhoseHashChangedIsRefused() {
            var data = TestSupport.TempFolder(); var url = TestSupport.FreeUrl();
            using (var services = TestSupport.StartServices(url, data)) {
                try {
                    // The products are read where Galsalia reads them, VendorService.Url, so they run in a domain whose config names the stand-in.
                    var config = Path.Combine(data, "products.config");
                    File.WriteAllText(config, "<?xml version=\"1.0\"?><configuration><appSettings><add key=\"ServiceUrl\" value=\"" + url + "\"/></appSettings></configuration>");
                    // ApplicationBase stays the test folder, so the new domain loads the same
                    // assemblies.
                    var domain = AppDomain.CreateDomain("products", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
                    // Each key must read "ok". On a failure the assertion shows the exception text
                    // that came back from the domain.
                    try { domain.SetData("data", data); domain.DoCallBack(PrepareInDomain); foreach (var key in new[] { "listed", "prepared", "refused", "bad" }) Assert.Equal("ok", domain.GetData(key)); }
                    finally { AppDomain.Unload(domain); }
                } finally { services.Kill(); }
            }
        }

        static void PrepareInDomain() {
            var domain = AppDomain.CurrentDomain; var data = (string)domain.GetData("data"); var delivery = Path.Combine(data, "delivery");
            // check turns a step into "ok" or its exception text, a string that SetData can carry
            // back to the test.
            Func<Action, string> check = action => { try { action(); return "ok"; } catch (Exception ex) { return ex.ToString(); } };
            domain.SetData("listed", check(() => {
                // After Refresh(true), the expert team product must carry the online version and a
                // URL, exactly one update must be available, and the followup product must be
                // listed.
                OnlineProducts.Refresh(true);
                var team = OnlineProducts.Current().Single(p => p.Id == "galsalia-export-expert-team");
                if (team.Version != "1.1.0" || string.IsNullOrEmpty(team.Url) || OnlineProducts.UpdatesAvailable() != 1 || !OnlineProducts.Current().Any(p => p.Id == "galsalia-customer-followup")) throw new Exception("online catalog not merged");
            }));
            domain.SetData("prepared", check(() => {
                // Prepare writes a package, a manual and an instruction file next to the package,
                // and the instruction text names the package path.
                var prepared = EcosystemProducts.Prepare("galsalia-customer-followup", delivery);
                if (!File.Exists(prepared.Package) || !File.Exists(prepared.Manual) || File.ReadAllText(Path.Combine(Path.GetDirectoryName(prepared.Package), "部署指令.txt")) != prepared.Instruction || !prepared.Instruction.Contains(prepared.Package)) throw new Exception("not prepared");
            }));
            // The package changes after the catalog was read: its hash no longer matches, and nothing is written.
            File.AppendAllText(Path.Combine(data, "products", "galsalia-export-expert-team-1.1.0.zip"), "x");
            domain.SetData("refused", check(() => {
                // Only the checksum message counts as a pass. Any other exception escapes into
                // check and fails the step, and no product folder may exist.
                try { EcosystemProducts.Prepare("galsalia-export-expert-team", delivery); throw new Exception("changed package accepted"); }
                catch (Exception ex) when (ex.Message == "产品包校验失败。") { if (Directory.Exists(Path.Combine(delivery, "galsalia-export-expert-team"))) throw new Exception("written"); }
            }));
            // A catalog whose guide link is not a web address is refused as a whole; the products read before stay offered.
            var catalog = Path.Combine(data, "products", "catalog.json");
            File.WriteAllText(catalog, File.ReadAllText(catalog).Replace("\"GuideUrl\":null", "\"GuideUrl\":\"file:///C:/Windows/System32/calc.exe\""));
            // Refresh returns a message instead of throwing. The message must hold the refusal
            // text, and the earlier products must still be listed.
            domain.SetData("bad", check(() => { if (!OnlineProducts.Refresh(true).Contains("不正确") || !OnlineProducts.Current().Any(p => p.Id == "galsalia-customer-followup")) throw new Exception("bad catalog accepted"); }));
        }
    }
}
