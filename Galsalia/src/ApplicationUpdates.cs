using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
namespace CalraDex {
 /// <summary>
 /// The application's own updates. The update service answers with a signed envelope
 /// {"Payload": base64 JSON {"ExpiresAt": unix seconds, "Release": AppRelease or null}, "Signature": base64 RSA/SHA-256 of the payload bytes}.
 /// A release is staged in the temp folder, applied by the staged program (--apply-update) into
 /// "app-&lt;version&gt;" beside the installed one, and kept only once the new version confirms its start.
 /// </summary>
 internal static class ApplicationUpdates {
  internal const string PublicKey = "<RSAKeyValue><Modulus>u27Y9U+bJRYnb7ftvc1dxoZAITxN7zo+1SAUlUEsuq8D/yt/NBLyuqDAcOP0Cz8vbTILfCn2HoBcA3UXd38z8eoODVbsyQujeOOd3t+ROQvcMHF+/MO/LxQ9wPg0SANP8dMkZC3MxJNlHW9NpweD7D9pHkiwt4PtyTIjsW6m2G34NAldSfjap9UvwMf2W6y1rSasoSKysnoJR06qrOE0FkFjwizuhQSc2siWRn439XMfetzrnN0Ly5IqJvnZsHrNblUxeal4atbdAi8w59NrqkgfYNfpicKIz1uWQdw1EbJ7j4WW+LQ4k/5bGVFVP4EZAba0eCmOW9BBkUJGvjlGEQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
  internal static readonly string Journal = Path.Combine(InstallationPaths.DataRoot, "update-transaction.json");
  static readonly string SettingsFile = Path.Combine(InstallationPaths.DataRoot, "update-settings.json");
  const string ManifestName = "galsalia-update.json";
  sealed class Envelope { public string Payload = "", Signature = ""; }
  sealed class Manifest { public long ExpiresAt = 0; public AppRelease Release = null; }

  /// <summary>On unless the user turned it off; the setting is kept beside the installation record.</summary>
  internal static bool AutomaticDownloads {
   get { try { return Engine.Json.Deserialize<Dictionary<string, bool>>(File.ReadAllText(SettingsFile, Engine.Utf8))["AutomaticDownloads"]; } catch { return true; } }
   set { Engine.WriteJson(SettingsFile, new Dictionary<string, bool> { { "AutomaticDownloads", value } }); }
  }

  internal static string ReadManifest() {
   try { using (var client = new WebClient { Encoding = Engine.Utf8 }) return client.DownloadString(VendorService.Url + "/api/updates/manifest"); }
   catch (WebException) { return null; }
  }

  /// <summary>Any fault in the envelope (unreadable, wrong key, altered payload) is the same refusal.</summary>
  static Manifest Open(string document, string publicKey) {
   byte[] payload = null; bool valid;
   try {
    var envelope = Engine.Json.Deserialize<Envelope>(document); payload = Convert.FromBase64String(envelope.Payload);
    using (var rsa = new RSACryptoServiceProvider()) { rsa.FromXmlString(publicKey); valid = rsa.VerifyData(payload, "SHA256", Convert.FromBase64String(envelope.Signature)); }
   } catch { valid = false; }
   if (!valid) throw new Exception("更新清单的签名未通过核对，已拒绝这次更新。当前版本可以继续使用。");
   return Engine.Json.Deserialize<Manifest>(Engine.Utf8.GetString(payload));
  }

  internal static AppRelease VerifyEnvelope(string document, string publicKey, int sequence, long now) {
   Manifest manifest = Open(document, publicKey);
   if (now >= manifest.ExpiresAt) throw new Exception("更新清单已过期，已拒绝这次更新。请稍后再检查。");
   return manifest.Release != null && manifest.Release.Sequence > sequence ? manifest.Release : null;
  }

  static string Stage(AppRelease release) { return Path.Combine(Path.GetTempPath(), "Galsalia-Update-" + release.Version); }
  static string Local(string folder, string file) { return Path.Combine(folder, file.Replace('/', Path.DirectorySeparatorChar)); }

  /// <summary>Downloads every listed file into a fresh stage and checks its hash; the signed document is written last, so only a complete stage can be applied.</summary>
  internal static void Prepare(string document, AppRelease release, Action<int> progress, CancellationToken token) {
   string stage = Stage(release); Engine.PlainPath(stage);
   if (Directory.Exists(stage)) Directory.Delete(stage, true);
   Directory.CreateDirectory(stage); int done = 0;
   using (var client = new WebClient()) foreach (var file in release.Files) {
    token.ThrowIfCancellationRequested();
    string path = Local(stage, file.Key); Directory.CreateDirectory(Path.GetDirectoryName(path));
    client.DownloadFile(release.Location + string.Join("/", file.Key.Split('/').Select(Uri.EscapeDataString)), path);
    if (Engine.HashFile(path) != file.Value) throw new Exception("新版文件校验未通过：" + file.Key + "。当前版本可以继续使用。");
    progress(++done * 100 / release.Files.Count);
   }
   File.WriteAllText(Path.Combine(stage, ManifestName), document, Engine.Utf8);
  }

  /// <summary>Starts the staged program, which applies the update once this one has closed.</summary>
  internal static void Launch(AppRelease release) {
   string stage = Stage(release), exe = Path.Combine(stage, "Galsalia.exe"), manifest = Path.Combine(stage, ManifestName);
   string expected;
   if (!File.Exists(manifest) || !release.Files.TryGetValue("Galsalia.exe", out expected) || !File.Exists(exe) || Engine.HashFile(exe) != expected) throw new Exception("新版尚未准备完整，请重新检查更新。");
   Process.Start(new ProcessStartInfo(exe, "--apply-update \"" + manifest + "\"") { UseShellExecute = false }).Dispose();
  }

  /// <summary>
  /// Copies the staged files (checked again against the signed document) into "app-&lt;version&gt;"
  /// under the installation's root, records the transaction as awaiting its start, then registers
  /// the new version. The previous version's folder and record stay for RecoverFailedStart.
  /// </summary>
  internal static string Apply(string manifest) {
   AppRelease release = Open(File.ReadAllText(manifest, Engine.Utf8), PublicKey).Release;
   InstallationRecord previous = WindowsIntegration.ReadRecord();
   if (release == null || previous == null) throw new Exception("应用安装记录未找到，请运行新版安装包修复。");
   string stage = Path.GetDirectoryName(Path.GetFullPath(manifest)), folder = Path.Combine(previous.AppRoot, "app-" + release.Version);
   foreach (var file in release.Files) if (!File.Exists(Local(stage, file.Key)) || Engine.HashFile(Local(stage, file.Key)) != file.Value) throw new Exception("新版文件校验未通过：" + file.Key);
   Engine.PlainPath(folder);
   if (Directory.Exists(folder)) throw new Exception("这个版本的程序目录已存在：" + folder);
   string temporary = Path.Combine(previous.AppRoot, ".update-" + Guid.NewGuid().ToString("N"));
   foreach (var file in release.Files) { string path = Local(temporary, file.Key); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.Copy(Local(stage, file.Key), path); }
   Directory.Move(temporary, folder);
   var next = Engine.Json.Deserialize<InstallationRecord>(Engine.Json.Serialize(previous));
   next.Version = release.Version; next.UpdateSequence = release.Sequence; next.ActiveDirectory = folder; next.Executable = Path.Combine(folder, "Galsalia.exe"); next.Uninstaller = Path.Combine(folder, "Uninstall.exe"); next.InstalledAt = DateTimeOffset.Now.ToString("o");
   foreach (var file in release.Files) next.Files[Path.Combine("app-" + release.Version, file.Key.Replace('/', Path.DirectorySeparatorChar))] = file.Value;
   // The journal is written before the record changes, so a failure from here on can be undone.
   Engine.WriteJson(Journal, new UpdateTransaction { Status = "awaiting-start", Version = release.Version, Executable = next.Executable, Folder = folder, StartedAt = DateTimeOffset.Now.ToString("o"), Previous = previous });
   try { WindowsIntegration.RestoreRegistration(next); } catch { RecoverFailedStart(); throw; }
   return next.Executable;
  }

  static UpdateTransaction ReadJournal() { try { return Engine.Json.Deserialize<UpdateTransaction>(File.ReadAllText(Journal, Engine.Utf8)); } catch { return null; } }

  /// <summary>Called on every start of the app window: only the version the journal waits for confirms it.</summary>
  internal static string ConfirmStartup() {
   try {
    UpdateTransaction transaction = ReadJournal();
    if (transaction == null || transaction.Status != "awaiting-start" || !Engine.SamePath(transaction.Executable, Assembly.GetExecutingAssembly().Location)) return "";
    transaction.Status = "confirmed"; Engine.WriteJson(Journal, transaction);
    return "已更新到 " + transaction.Version + "。原安装位置和客户资料已保留。";
   } catch { return ""; }
  }

  /// <summary>Registers the previous version again and removes the folder of the version that did not start.</summary>
  internal static void RecoverFailedStart() {
   UpdateTransaction transaction = ReadJournal();
   if (transaction == null || transaction.Status != "awaiting-start") return;
   WindowsIntegration.RestoreRegistration(transaction.Previous);
   transaction.Status = "rolled-back"; Engine.WriteJson(Journal, transaction);
   try { Directory.Delete(transaction.Folder, true); } catch { }
  }
 }

 internal sealed class AppRelease {
  public string Version = ""; public int Sequence;
  /// <summary>The address the files are downloaded from, ending in '/'.</summary>
  public string Location = "";
  /// <summary>Relative path ('/'-separated) to lowercase SHA-256.</summary>
  public Dictionary<string, string> Files = new Dictionary<string, string>();
 }

 /// <summary>Status: "awaiting-start" until the new version confirms ("confirmed") or is rolled back ("rolled-back").</summary>
 internal sealed class UpdateTransaction {
  public string Status = "", Version = "", Executable = "", Folder = "", StartedAt = "";
  public InstallationRecord Previous;
 }
}
