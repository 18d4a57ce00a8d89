/*
 * Tests the signed update flow in two parts: first envelope verification against a public key, the
 * installed sequence and a clock, then staging, applying and rolling back a release. Envelope
 * builds a manifest in the update service's shape and signs its UTF-8 JSON payload with RSA over
 * SHA-256. It can flip one bit after signing, so every refusal case comes from a real signature.
 * The second test runs the services program over a temporary data folder and downloads and stages
 * its release. It then runs Galsalia.exe --apply-update under a temporary HOME and XDG_DATA_HOME
 * and polls the transaction journal until the rollback is recorded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using CalraDex;
using Xunit;

namespace Galsalia.Tests {
    public class UpdateTests {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Read afresh on every use, so each Envelope call and its matching check see the clock at
        /// that moment.
        /// </summary>
        static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        /// <summary>An envelope in the update service's form, signed by the given key.</summary>
        static string Envelope(RSACryptoServiceProvider key, long expiresAt, int sequence, bool alter = false) {
            // The version suffix and Sequence carry the same number, and Files is empty, so the
            // manifest lists no file.
            byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(new { ExpiresAt = expiresAt, Release = new { Version = "0.1.0-preview." + sequence, Sequence = sequence, Location = "http://127.0.0.1:1/", Files = new Dictionary<string, string>() } }));
            byte[] signature = key.SignData(payload, "SHA256");
            // The bit is flipped after signing, three bytes from the end of the payload, so the
            // signature no longer matches the payload that is sent.
            if (alter) payload[payload.Length - 3] ^= 1;
            return Json.Serialize(new { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(signature) });
        }

        [Fact]
        public void VerifyEnvelopeReturnsOnlyANewerReleaseFromASignedUnexpiredManifest() {
            // Two separate 2048-bit keys: the vendor's, whose public half is the trusted key, and
            // another one whose signatures must be refused.
            using (var vendor = new RSACryptoServiceProvider(2048)) using (var other = new RSACryptoServiceProvider(2048)) {
                string key = vendor.ToXmlString(false);
                // With installed sequence 32, a release at 33 is returned as a newer release.
                Assert.Equal("0.1.0-preview.33", ApplicationUpdates.VerifyEnvelope(Envelope(vendor, Now + 600, 33), key, 32, Now).Version);
                // The same sequence, 32, gives null rather than an error: nothing newer is
                // offered.
                Assert.Null(ApplicationUpdates.VerifyEnvelope(Envelope(vendor, Now + 600, 32), key, 32, Now));
                // An envelope whose ExpiresAt equals the current time already counts as expired.
                Assert.Contains("已过期", Assert.Throws<Exception>(() => ApplicationUpdates.VerifyEnvelope(Envelope(vendor, Now, 33), key, 32, Now)).Message);
                // Another key, an altered payload and a document that is no envelope are the same refusal.
                foreach (string document in new[] { Envelope(other, Now + 600, 33), Envelope(vendor, Now + 600, 33, true), "<html>" })
                    Assert.Contains("签名未通过", Assert.Throws<Exception>(() => ApplicationUpdates.VerifyEnvelope(document, key, 32, Now)).Message);
            }
        }

        /// <summary>
        /// The services stand-in offers 0.1.0-preview.33, whose Galsalia.exe cannot start; it is
        /// verified and staged, then "Galsalia.exe --apply-update" (as Launch starts it) applies it over
        /// an installed 0.1.0-preview.32 in a temporary profile, and since the new version never
        /// confirms, the previous one is registered again and the new folder removed.
        /// </summary>
        [Fact]
        public void AStagedReleaseIsAppliedAndRolledBackWhenItNeverConfirms() {
            // Three fresh locations: data for the services program, a home folder, and the XDG
            // data folder inside it that holds the installation record.
            string data = TestSupport.TempFolder(), home = TestSupport.TempFolder(), share = Path.Combine(home, ".local", "share");
            // The release is placed under the data folder's updates/<version> path; its
            // Galsalia.exe is plain text, so the applied version can never start and confirm.
            string release = Path.Combine(data, "updates", "0.1.0-preview.33");
            Directory.CreateDirectory(Path.Combine(release, "product"));
            File.WriteAllText(Path.Combine(release, "Galsalia.exe"), "not a program");
            File.WriteAllText(Path.Combine(release, "product", "notes.txt"), "release notes");
            // The installed version: its program file and the installation record the code reads.
            string root = Path.Combine(home, "Galsalia"), old = Path.Combine(root, "app-0.1.0-preview.32"), oldExe = Path.Combine(old, "Galsalia.exe");
            Directory.CreateDirectory(old); File.WriteAllText(oldExe, "installed program");
            var record = new InstallationRecord { Version = "0.1.0-preview.32", UpdateSequence = 32, AppRoot = root, ActiveDirectory = old, Executable = oldExe, Uninstaller = Path.Combine(old, "Uninstall.exe") };
            // Files maps paths relative to AppRoot to Engine.HashFile hashes; here it holds only
            // the old executable.
            record.Files[Path.Combine("app-0.1.0-preview.32", "Galsalia.exe")] = Engine.HashFile(oldExe);
            string desktop = Path.Combine(share, "Galsalia", "Desktop");
            // The record goes under share/Galsalia/Desktop, the profile that the applying process
            // is pointed at through XDG_DATA_HOME below.
            Directory.CreateDirectory(desktop); File.WriteAllText(Path.Combine(desktop, "desktop-installation.json"), Json.Serialize(record));

            // The trailing slash is kept for the download URL and trimmed for StartServices, which
            // appends its own.
            string url = TestSupport.FreeUrl() + "/";
            Process services = TestSupport.StartServices(url.TrimEnd('/'), data), apply = null;
            try {
                string document;
                using (var client = new WebClient { Encoding = Encoding.UTF8 }) document = client.DownloadString(url + "api/updates/manifest");
                // The built-in PublicKey must accept what the services program signs; 32 is the
                // installed sequence from the record above.
                AppRelease offered = ApplicationUpdates.VerifyEnvelope(document, ApplicationUpdates.PublicKey, 32, Now);
                Assert.Equal(33, offered.Sequence);
                int progress = 0;
                // Prepare reports progress as a percentage through the callback; reaching 100 and
                // the staging manifest existing in the temp folder show that staging finished.
                ApplicationUpdates.Prepare(document, offered, percent => progress = percent, CancellationToken.None);
                Assert.Equal(100, progress);
                string manifest = Path.Combine(Path.GetTempPath(), "Galsalia-Update-0.1.0-preview.33", "galsalia-update.json");
                Assert.True(File.Exists(manifest));

                var start = TestSupport.Start(TestSupport.GalsaliaExe, "--apply-update \"" + manifest + "\"");
                // These two variables send the applying process to the temporary profile instead
                // of the real one.
                start.EnvironmentVariables["HOME"] = home; start.EnvironmentVariables["XDG_DATA_HOME"] = share;
                apply = Process.Start(start);
                string journal = Path.Combine(desktop, "update-transaction.json");
                UpdateTransaction transaction = null;
                // Polls up to 300 times at 200 ms, about a minute, until the journal reports
                // rolled-back; an IOException from reading the file while it is in use is ignored
                // and the read retried.
                for (int i = 0; i < 300 && (transaction == null || transaction.Status != "rolled-back"); i++) {
                    Thread.Sleep(200);
                    try { transaction = Json.Deserialize<UpdateTransaction>(File.ReadAllText(journal)); } catch (IOException) { }
                }
                Assert.NotNull(transaction);
                Assert.Equal("rolled-back", transaction.Status);
                Assert.Equal("0.1.0-preview.33", transaction.Version);
                Assert.Equal(Path.Combine(root, "app-0.1.0-preview.33"), transaction.Folder);
                Assert.Equal("0.1.0-preview.32", transaction.Previous.Version);
                // After the rollback the record names the previous version and executable again.
                var restored = Json.Deserialize<InstallationRecord>(File.ReadAllText(Path.Combine(desktop, "desktop-installation.json")));
                Assert.Equal("0.1.0-preview.32", restored.Version);
                Assert.Equal(oldExe, restored.Executable);
                // The new app folder is removed, and the old program file is left in place.
                Assert.False(Directory.Exists(transaction.Folder));
                Assert.True(File.Exists(oldExe));
            } finally {
                // The update process ends on its message box; both processes are ours.
                if (apply != null && !apply.HasExited) apply.Kill();
                // Each process is killed only if it is still running, so cleanup does not fail on
                // one that has already exited.
                if (!services.HasExited) services.Kill();
                // The staging folder has a fixed name under the temp path, so it is removed and a
                // later run starts without it.
                try { Directory.Delete(Path.Combine(Path.GetTempPath(), "Galsalia-Update-0.1.0-preview.33"), true); } catch (IOException) { }
            }
        }
    }
}
