using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace CalraDex {
    /// <summary>
    /// The basic counts the settings card describes (random install id, app and assistant versions,
    /// system type, online state), sent to the vendor's reporting route only while the saved
    /// setting allows it. The setting and the install id live in DataRoot\operational-reporting.json.
    /// </summary>
    internal static class OperationalReporting {
        internal sealed class Settings { public bool Enabled = true; public string InstallId = ""; }
        static readonly string SettingsFile = Path.Combine(Engine.DataRoot, "operational-reporting.json");
        static readonly object gate = new object();
        static Settings Load() { try { Engine.PlainPath(SettingsFile); return File.Exists(SettingsFile) ? Engine.Json.Deserialize<Settings>(File.ReadAllText(SettingsFile, Engine.Utf8)) ?? new Settings() : new Settings(); } catch { return new Settings(); } }
        internal static bool Enabled { get { lock (gate) return Load().Enabled; } }
        /// <summary>Saves the choice; a failed save throws, so the settings page reverts the box.</summary>
        internal static void SetEnabled(bool enabled) { lock (gate) { var settings = Load(); settings.Enabled = enabled; Engine.WriteJson(SettingsFile, settings); } }
        /// <summary>Makes the random install id once, at install; a later install keeps it.</summary>
        internal static string PrepareInstallation() { lock (gate) { var settings = Load(); if (settings.InstallId.Length == 0) { settings.InstallId = Guid.NewGuid().ToString("N"); Engine.WriteJson(SettingsFile, settings); } return settings.InstallId; } }
        /// <summary>
        /// Sends one report off the UI thread while reporting is enabled; online is true while the
        /// desktop app runs. Any failure is swallowed, so the returned task never faults.
        /// </summary>
        internal static Task TrySync(bool online) {
            return Task.Run(() => {
                try {
                    if (!Enabled) return;
                    var state = Engine.LoadState();
                    var body = Encoding.UTF8.GetBytes(Engine.Json.Serialize(new { installId = PrepareInstallation(), appVersion = "0.1.0-preview.32", assistantVersion = state == null ? "" : state.AssistantVersion, system = Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit"), online = online }));
                    var request = (HttpWebRequest)WebRequest.Create(VendorService.Url + "/api/reporting/usage"); request.Method = "POST"; request.ContentType = "application/json;charset=utf-8"; request.Timeout = request.ReadWriteTimeout = 15000;
                    using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                    using (request.GetResponse()) { }
                } catch { }
            });
        }
    }
}
