using System;
using System.IO;
using System.Reflection;

// AssistantRegistration.Prepare accepts only an executable whose ProductName is "Galsalia".
[assembly: AssemblyProduct("Galsalia")]
namespace CalraDex {
    internal sealed class AssistantSession { public string SessionId = "", ConnectionId = "", Client = "", StartedAt = "", EndedAt = ""; }
    /// <summary>
    /// The connector notes in the workspace when a client started it, with the connection id the
    /// app wrote into the assistant's entry (GALSALIA_CONNECTION_ID), so the app can tell whether
    /// the assistant loaded the connection it prepared. The latest session replaces the earlier one.
    /// </summary>
    internal static class AssistantPresence {
        static string PathOf(string root) { return Path.Combine(CustomerInbox.Root(root), ".galsalia", "assistant-presence.json"); }
        static AssistantSession Read(string path) { Engine.PlainPath(path); return File.Exists(path) ? CustomerInbox.Decode<AssistantSession>(File.ReadAllText(path, CustomerInbox.Utf8)) : null; }
        static void Write(string path, AssistantSession session) {
            Engine.PlainPath(path); Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; File.WriteAllText(temp, CustomerInbox.Serialize(session), CustomerInbox.Utf8);
            try { if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Returns "" when the session could not be noted: presence is a hint and never stops the connector.
        /// </summary>
        internal static string Start(string root, string client) {
            try {
                var session = new AssistantSession { SessionId = Guid.NewGuid().ToString("N"), ConnectionId = Environment.GetEnvironmentVariable("GALSALIA_CONNECTION_ID") ?? "", Client = client ?? "", StartedAt = DateTimeOffset.Now.ToString("o") };
                Write(PathOf(root), session); return session.SessionId;
            } catch { return ""; }
        }
        internal static void End(string root, string sessionId) {
            if (string.IsNullOrEmpty(sessionId)) return;
            try { var path = PathOf(root); var session = Read(path); if (session != null && session.SessionId == sessionId) { session.EndedAt = DateTimeOffset.Now.ToString("o"); Write(path, session); } } catch { }
        }
        /// <summary>
        /// True once a connector carrying the receipt's connection id was started after the receipt was written.
        /// </summary>
        internal static bool Responded(string root, AssistantReceipt receipt) {
            if (receipt == null || receipt.ConnectionId == "") return false;
            var session = Read(PathOf(root)); DateTimeOffset started, written;
            return session != null && session.ConnectionId == receipt.ConnectionId && DateTimeOffset.TryParse(session.StartedAt, out started) && DateTimeOffset.TryParse(receipt.At, out written) && started >= written;
        }
    }
}
