/*
 * Two xUnit tests check the uninstaller. The first builds a complete installation inside a
 * temporary profile: a hashed installation record, one file edited after hashing, customer files,
 * a shared assistant config and a one-time handoff file. It then runs a copy of Uninstall.exe as a
 * worker process, waits for its summary, and checks what was removed and what was kept. The second
 * calls Remove directly, from the assembly referenced under the Uninstall alias, with a record
 * entry that points outside the root. It expects Remove to refuse before deleting anything.
 */
extern alias Uninstall;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using CalraDex;
using Xunit;

namespace Galsalia.Tests {
    /// <summary>Uninstall.exe: removing a recorded installation and keeping customer data.</summary>
    public class UninstallTests {
        /// <summary>
        /// JavaScriptSerializer turns JSON objects into Dictionary&lt;string, object&gt; and JSON
        /// arrays into object[], and the assertions below cast to those types.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static readonly string UninstallExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uninstall.exe");
        /// <summary>
        /// Creates any missing parent folders and returns the path, so a file can be written and
        /// its path kept in one declaration.
        /// </summary>
        static string Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text); return path; }

        /// <summary>
        /// The worker (the temp copy Uninstall.exe starts with --worker NONCE after the confirm window) runs in a
        /// temporary profile over an installation record and an assistant connection made as the app makes them.
        /// </summary>
        [Fact]
        public void UninstallerRemovesTheRecordedInstallAndKeepsCustomerData() {
            string home = TestSupport.TempFolder(), share = Path.Combine(home, ".local", "share"), desktop = Path.Combine(share, "Galsalia", "Desktop");
            string root = Path.Combine(share, "Programs", "Galsalia"), app = Path.Combine(root, "app-0.1.0-preview.32");
            string exe = Write(Path.Combine(app, "Galsalia.exe"), "program"), uninstaller = Path.Combine(app, "Uninstall.exe");
            string notes = Write(Path.Combine(app, "product", "notes.txt"), "notes"), skillCopy = Write(Path.Combine(app, "product", "skill", "SKILL.md"), "skill");
            File.Copy(UninstallExe, uninstaller);
            var record = new InstallationRecord { Version = "0.1.0-preview.32", AppRoot = root, ActiveDirectory = app, Executable = exe, Uninstaller = uninstaller };
            // Keys are relative to root: cutting root.Length + 1 characters also drops the
            // separator. For example, …/Programs/Galsalia/app-0.1.0-preview.32/Galsalia.exe
            // becomes app-0.1.0-preview.32/Galsalia.exe. Hashes are taken here, before notes is
            // edited.
            foreach (var file in new[] { exe, uninstaller, notes, skillCopy }) record.Files[file.Substring(root.Length + 1)] = Engine.HashFile(file);
            Write(Path.Combine(desktop, "desktop-installation.json"), Json.Serialize(record));
            // After this edit, the notes hash no longer matches the recorded hash, so notes is the
            // one file the summary must list as kept.
            File.AppendAllText(notes, " changed by the user");
            string workspace = Path.Combine(home, "workspace"), customer = Write(Path.Combine(workspace, "客户.txt"), "customer"), skill = Write(Path.Combine(home, ".workbuddy", "skills", "galsalia-trade-workbench", "SKILL.md"), "skill");
            // The assistant connection: our entry beside another one, and the record the app keeps of it.
            string config = Path.Combine(home, ".workbuddy", "mcp.json"), id = Guid.NewGuid().ToString("N");
            var entry = AssistantRegistration.Entry(workspace, exe, id);
            // The config holds an unrelated "other" server beside our entry, so the test can show
            // that only our key is removed.
            Write(config, Json.Serialize(new Dictionary<string, object> { { "mcpServers", new Dictionary<string, object> { { "other", new { type = "stdio", command = "other.exe" } }, { AssistantRegistration.Key, entry } } } }));
            Write(Path.Combine(desktop, "assistant-connection.json"), Json.Serialize(new AssistantReceipt { ConfigPath = config, Workspace = workspace, Executable = exe, EntryHash = AssistantRegistration.EntryHash(entry), ConnectionId = id, State = "ready" }));
            // The handoff the confirming Uninstall.exe leaves for its temp copy; its parent has exited (no such process).
            string copy = Path.Combine(home, "Galsalia-Uninstall", "Uninstall.exe"), nonce = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(copy)); File.Copy(UninstallExe, copy);
            // The file name carries the same nonce that is passed to --worker. The final assertion
            // checks that this file no longer exists.
            Write(Path.Combine(desktop, "uninstall-" + nonce + ".json"), Json.Serialize(new { Hash = Engine.HashFile(copy), ParentPid = int.MaxValue, Expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 120 }));

            var start = TestSupport.Start(copy, "--worker " + nonce);
            // Points HOME and XDG_DATA_HOME at the temporary profile and drops any inherited
            // WORKBUDDY_USER_DATA_DIR, so the worker's environment names only the test folders.
            start.EnvironmentVariables["HOME"] = home; start.EnvironmentVariables["XDG_DATA_HOME"] = share; start.EnvironmentVariables.Remove("WORKBUDDY_USER_DATA_DIR");
            string summary = Path.Combine(desktop, "last-uninstall.json");
            using (var worker = Process.Start(start)) {
                // The summary is Remove's last write: the wait ends once it can be read whole.
                try { for (int i = 0; i < 300; i++) { try { if (Json.DeserializeObject(File.ReadAllText(summary)) != null) break; } catch (IOException) { } catch (ArgumentException) { } Thread.Sleep(200); } }
                // The progress window waits for its "完成" button; the process is ours.
                finally { if (!worker.HasExited) worker.Kill(); }
            }
            var kept = (Json.DeserializeObject(File.ReadAllText(summary)) as Dictionary<string, object>)["kept"] as object[];
            Assert.Equal(new object[] { notes }, kept);
            // Removing skillCopy must also remove the product/skill folder it leaves empty, while
            // product itself stays because it still holds notes.
            Assert.False(File.Exists(exe) || File.Exists(uninstaller) || File.Exists(skillCopy) || Directory.Exists(Path.Combine(app, "product", "skill")));
            Assert.True(File.Exists(notes) && File.Exists(customer) && File.Exists(skill));
            var servers = (Json.DeserializeObject(File.ReadAllText(config)) as Dictionary<string, object>)["mcpServers"] as Dictionary<string, object>;
            // Only the "other" server remains, so our entry was removed and the neighbouring entry
            // was left as it was.
            Assert.Equal(new[] { "other" }, servers.Keys);
            Assert.Equal("disconnected", Json.Deserialize<AssistantReceipt>(File.ReadAllText(Path.Combine(desktop, "assistant-connection.json"))).State);
            Assert.False(File.Exists(Path.Combine(desktop, "uninstall-" + nonce + ".json")));
        }

        /// <summary>A record entry outside the root (relative or absolute) stops Remove before any file is touched.</summary>
        [Fact]
        public void RemoveRefusesAnEntryOutsideTheRootBeforeRemovingAnything() {
            string folder = TestSupport.TempFolder(), root = Path.Combine(folder, "Galsalia"), app = Path.Combine(root, "app-0.1.0-preview.32");
            string exe = Write(Path.Combine(app, "Galsalia.exe"), "program"), outside = Write(Path.Combine(folder, "outside.txt"), "not ours");
            // Tries a relative key that climbs out with "..", then an absolute path. Both name the
            // same outside file.
            foreach (var key in new[] { "../outside.txt", outside }) {
                var record = new Uninstall::CalraDex.InstallationRecord { AppRoot = root, ActiveDirectory = app, Executable = exe, Uninstaller = Path.Combine(app, "Uninstall.exe") };
                // The outside file's hash is correct, so the refusal can only come from where the
                // entry points, not from a hash mismatch.
                record.Files[Path.Combine("app-0.1.0-preview.32", "Galsalia.exe")] = Engine.HashFile(exe); record.Files[key] = Engine.HashFile(outside);
                // xUnit's Assert.Throws<Exception> passes only when the thrown type is exactly
                // Exception, not a subclass.
                var error = Assert.Throws<Exception>(() => Uninstall::CalraDex.UninstallProgram.Remove(record, out _));
                Assert.Contains("已停止卸载", error.Message);
                // The valid exe entry also survives, which shows that the check covers every entry
                // before any removal starts.
                Assert.True(File.Exists(exe) && File.Exists(outside));
            }
        }
    }
}
