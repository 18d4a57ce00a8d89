/*
 * Runs the installer's steps in-process against temp folders. NewRoot picks a fresh program root
 * through Engine.SelectProgramRoot, Assistant builds a fake assistant detection, and the tests
 * call Engine's install steps directly. The tests share the "installation" collection, so xUnit
 * does not run them in parallel with each other, because the record, state and registry entry are
 * kept per user and not per test. They check the files laid out, consent and backup for a skill
 * changed on disk, refusal of unsafe workspace folders and zip entries, and that the hash literals
 * in the source files match the embedded resources.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using CalraDex;
using Xunit;

namespace Galsalia.Tests {
    /// <summary>
    /// The install job as InstallerWindow.InstallNow runs it (Engine.InstallDesktop, then Engine.Install),
    /// in-process: the program root, the assistant profile and the workspace are temp folders; the
    /// installation record, state and registry entry go where Engine keeps them for this user.
    /// </summary>
    [Collection("installation")]
    public class InstallerTests {
        /// <summary>
        /// Log callback that discards progress messages.
        /// </summary>
        static readonly Action<string> Quiet = delegate { };

        /// <summary>
        /// Detection of an assistant that is never really installed. Its paths all lie under
        /// folder, so skills are written into a temp folder.
        /// </summary>
        static Detection Assistant(string folder) { return new Detection { CanInstall = true, Exe = Path.Combine(folder, "WorkBuddy.exe"), Version = "1.0.0", Skills = Path.Combine(folder, ".workbuddy", "skills") }; }

        /// <summary>
        /// The tests that install call this first, so AppDir, the record and the workspace checks
        /// all refer to a fresh root.
        /// </summary>
        static string NewRoot() { var root = Path.Combine(TestSupport.TempFolder(), "Galsalia"); Engine.SelectProgramRoot(root); return root; }

        [Fact]
        public void InstallsTheAppTheSkillAndTheWorkspace() {
            var root = NewRoot(); var folder = TestSupport.TempFolder(); var detected = Assistant(folder);
            var workspace = Path.Combine(folder, "Documents", "外贸客户开发工作台");
            // Runs InstallDesktop and then Install, in the same order InstallNow uses.
            Engine.InstallDesktop(Quiet);
            var state = Engine.Install(workspace, detected, null, null, Quiet);

            // The app goes into a folder under the root named after the app version.
            Assert.Equal(Path.Combine(root, "app-0.1.0-preview.32"), Engine.AppDir);
            foreach (var file in new[] { "Galsalia.exe", "Uninstall.exe", "product.zip", Path.Combine("product", "skill", "galsalia-trade-workbench", "SKILL.md") })
                Assert.True(File.Exists(Path.Combine(Engine.AppDir, file)), file);
            Assert.True(WindowsIntegration.Installed());
            var record = WindowsIntegration.ReadRecord();
            // The recorded root is compared through SamePath, not as a plain string.
            Assert.True(Engine.SamePath(root, record.AppRoot));
            // Keys of the record's file list are paths relative to the root.
            Assert.True(record.Files.ContainsKey(Path.Combine("app-0.1.0-preview.32", "Uninstall.exe")));

            Assert.True(state.InstallationComplete && state.SkillFilesInstalled);
            // The skill is placed in a folder with its own name under the detected skills folder,
            // and that path is written into the receipt file.
            Assert.Equal(Path.Combine(detected.Skills, "galsalia-trade-workbench"), state.SkillPath);
            Assert.Contains("version: 0.4.7", File.ReadAllText(Path.Combine(state.SkillPath, "SKILL.md")));
            Assert.Contains(state.SkillPath, File.ReadAllText(Engine.ReceiptFile));
            Assert.True(Engine.WorkspaceReady(workspace));
            Assert.True(File.Exists(Engine.GuidePath(state)));
            Assert.True(File.Exists(Path.Combine(workspace, "04-部署记录", "03-Galsalia桌面安装.json")));
            Assert.True(Engine.InspectSkill(detected).SameContent);
        }

        [Fact]
        public void AChangedSkillNeedsConsentAndIsBackedUpBeforeItIsReplaced() {
            NewRoot(); var detected = Assistant(TestSupport.TempFolder());
            // EnsureApplication returns the product that InstallSkill copies from. InstallSkill
            // fills in the fresh state, including SkillPath.
            var product = Engine.EnsureApplication(Quiet); var state = new LocalState();
            Engine.InstallSkill(state, detected, product, null, Quiet);
            var skill = Path.Combine(state.SkillPath, "SKILL.md");
            // The appended line is the local change that must not be lost.
            File.AppendAllText(skill, "\n客户自己加的一行\n");

            var assessment = Engine.InspectSkill(detected);
            Assert.True(assessment.RequiresConsent);
            Assert.Equal(1, assessment.ChangedFiles);
            // Install called without an assessment refuses, with a message that names the backup
            // option, and the edited file keeps its line.
            var refused = Assert.Throws<Exception>(() => Engine.Install(Path.Combine(TestSupport.TempFolder(), "ws"), detected, null, null, Quiet));
            Assert.Contains("备份原技能并继续", refused.Message);
            Assert.Contains("客户自己加的一行", File.ReadAllText(skill));

            // Passing the assessment gives consent. The old skill is copied to
            // LastSkillBackupPath, and then the packaged files replace it.
            Engine.InstallSkill(state, detected, product, assessment, Quiet);
            Assert.Contains("客户自己加的一行", File.ReadAllText(Path.Combine(state.LastSkillBackupPath, "SKILL.md")));
            Assert.DoesNotContain("客户自己加的一行", File.ReadAllText(skill));
            Assert.True(Engine.InspectSkill(detected).SameContent);
        }

        [Fact]
        public void ADriveRootOrTheProgramFolderIsRefusedAsWorkspace() {
            var root = NewRoot(); var product = Path.Combine(Engine.AppDir, "product");
            // The drive root of the chosen program folder is refused as a workspace.
            var drive = Assert.Throws<Exception>(() => Engine.PrepareWorkspaceState(product, Path.GetPathRoot(root), null, Quiet));
            Assert.Contains("磁盘根目录", drive.Message);
            // Both the root itself and a folder below it are refused, and the refused call does
            // not create that folder.
            foreach (var inside in new[] { root, Path.Combine(root, "客户资料") }) {
                var refused = Assert.Throws<Exception>(() => Engine.PrepareWorkspaceState(product, inside, null, Quiet));
                Assert.Contains("应用安装目录之外", refused.Message);
            }
            Assert.False(Directory.Exists(Path.Combine(root, "客户资料")));
        }

        [Fact]
        public void AZipEntryEscapingTheFolderIsRefused() {
            var folder = TestSupport.TempFolder(); var zip = Path.Combine(folder, "bad.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create)) {
                using (var writer = new StreamWriter(archive.CreateEntry("ok.txt").Open())) writer.Write("ok");
                // This entry name climbs one level out of the extraction folder.
                using (var writer = new StreamWriter(archive.CreateEntry("../escape.txt").Open())) writer.Write("out");
            }
            // Extract is private, so it is called by reflection, and its exception arrives wrapped
            // in a TargetInvocationException.
            var extract = typeof(Engine).GetMethod("Extract", BindingFlags.NonPublic | BindingFlags.Static);
            var refused = Assert.Throws<TargetInvocationException>(() => extract.Invoke(null, new object[] { zip, Path.Combine(folder, "product") }));
            Assert.Equal("安装资料路径超出目录。", refused.InnerException.Message);
            // Extracting into folder\product, the entry "../escape.txt" would have landed at
            // folder\escape.txt.
            Assert.False(File.Exists(Path.Combine(folder, "escape.txt")));
        }

        /// <summary>
        /// Every fixed SHA-256 literal of product.zip and Uninstall.exe in the code equals the hash of
        /// the resource this build embeds (the legacy product.zip hash, on the oldRoot line, aside).
        /// </summary>
        [Fact]
        public void TheFixedHashLiteralsMatchTheEmbeddedResources() {
            // Lowercase hex without dashes, the same form as the literals matched below.
            string Hash(string name) { using (var sha = SHA256.Create()) using (var stream = typeof(Engine).Assembly.GetManifestResourceStream(name)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
            var embedded = new[] { Hash("product.zip"), Hash("uninstall.exe") };
            // Climbs five levels from the test output folder to reach the source tree, so this
            // path depends on the build output layout.
            var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "Galsalia", "src");
            foreach (var name in new[] { "Engine.cs", "WindowsIntegration.cs", "ProgramFilesDeployment.cs" }) {
                // Lines that contain oldRoot are dropped before matching.
                var lines = File.ReadAllLines(Path.Combine(source, name)).Where(x => !x.Contains("oldRoot")).ToArray();
                var literals = lines.SelectMany(x => Regex.Matches(x, "\"([0-9a-f]{64})\"").Cast<Match>().Select(m => m.Groups[1].Value)).Distinct().ToArray();
                // Each file must contain exactly the set of embedded hashes. Distinct removes
                // repeats within a file, so a stale literal and a missing one both fail.
                Assert.Equal(embedded.OrderBy(x => x), literals.OrderBy(x => x));
            }
        }
    }
}
