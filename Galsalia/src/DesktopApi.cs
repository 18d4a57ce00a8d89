using System;
using System.IO;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalraDex {
    /// <summary>
    /// The account page's calls, on top of DesktopAccount's HTTP client. The bool methods never
    /// throw: a refusal by the server gives its message in error; a network failure gives the
    /// offline message, or, for RefreshSession, an empty error so the caller keeps the session.
    /// </summary>
    internal static class DesktopApi {
        const string Offline = "无法连接 Galsalia 账户服务，请检查网络后重试。";
        public static DesktopSession LoadSession() { return DesktopAccount.Load(); }
        public static void SaveSession(DesktopSession session) { DesktopAccount.Save(session); }
        /// <summary>Only the local file goes: callers have already sent the logout.</summary>
        public static void ClearSession() { File.Delete(DesktopAccount.SessionPath); }
        public static bool EmailLooksValid(string text, out string normalized) {
            normalized = (text ?? "").Trim().ToLowerInvariant();
            try { return normalized.Length > 0 && new MailAddress(normalized).Address == normalized; } catch { return false; }
        }
        /// <summary>
        /// Only the challenge of a new verifier is sent; the verifier stays here until Register.
        /// The cooldown is at least 60 seconds; a refusal with Retry-After waits that long.
        /// </summary>
        public static bool SendCode(string email, out string challenge, out string verifier, out DateTime retryAfter, out string error) {
            challenge = ""; verifier = DesktopAccount.Verifier(); retryAfter = DateTime.UtcNow; error = "";
            try {
                var r = DesktopAccount.Request<DesktopNativeChallenge>("/api/desktop/login/start", new { address = email, challenge = DesktopAccount.Challenge(verifier), appVersion = "0.1.0-preview.32" }, null);
                challenge = r.challenge; retryAfter = DateTime.UtcNow.AddSeconds(Math.Max(60, r.retryAfter)); return true;
            } catch (DesktopApiException ex) { if (ex.RetryAfter > 0) retryAfter = DateTime.UtcNow.AddSeconds(ex.RetryAfter); error = ex.Message; }
            catch { error = Offline; }
            verifier = ""; return false;
        }
        /// <summary>
        /// Redeems the code (the first verification creates the account, with consent) and loads
        /// the profile with the new token. Null, with the reason in error, when either fails.
        /// </summary>
        public static DesktopSession Register(string challenge, string code, string verifier, bool consent, out string error) {
            error = "";
            try {
                var grant = DesktopAccount.Request<DesktopGrant>("/api/desktop/login/verify", new { challenge, verifier, code, consent }, null);
                return new DesktopSession { token = grant.token, expiresAt = grant.expiresAt, user = DesktopAccount.Profile(grant.token).user };
            } catch (DesktopApiException ex) { error = ex.Message; } catch { error = Offline; }
            return null;
        }
        /// <summary>
        /// Only a 401 gives an error (the session is no longer valid); other failures return false
        /// with an empty error, and the caller keeps the session as offline.
        /// </summary>
        public static bool RefreshSession(DesktopSession session, out SubscriptionSnapshot snapshot, out string error) {
            snapshot = null; error = "";
            try { var p = DesktopAccount.Profile(session.token); session.user = p.user; session.expiresAt = p.expiresAt; }
            catch (DesktopApiException ex) when (ex.Status == 401) { error = ex.Message; return false; }
            catch { return false; }
            string ignored; RefreshSubscriptions(session, out snapshot, out ignored); return true;
        }
        public static bool RefreshSubscriptions(DesktopSession session, out SubscriptionSnapshot snapshot, out string error) {
            snapshot = null; error = "";
            try { snapshot = DesktopAccount.Request<SubscriptionSnapshot>("/api/desktop/subscriptions", null, session.token); return true; }
            catch (DesktopApiException ex) { error = ex.Message; } catch { error = Offline; }
            return false;
        }
        /// <summary>
        /// Asks for a one-time browser ticket that signs the website in and leads to path. Failures
        /// throw; the callers show the message.
        /// </summary>
        public static Task<WebsiteTicket> OpenWebsiteTicket(DesktopSession session, string path, IWin32Window owner) {
            return Task.Run(() => { var t = DesktopAccount.Request<DesktopBrowserTicket>("/api/desktop/browser-ticket", new { path }, session.token); return new WebsiteTicket { enabled = t.status == "ok" && !string.IsNullOrEmpty(t.url), verificationUri = t.url }; });
        }
        /// <summary>Revokes the token on the server; a failure is left to the local sign-out that follows.</summary>
        public static Task Logout(DesktopSession session) {
            return Task.Run(() => { try { DesktopAccount.Request<DesktopGrant>("/api/desktop/logout", new { }, session.token); } catch { } });
        }
    }
    /// <summary>The account's plan and products as the server last reported them.</summary>
    internal sealed class SubscriptionSnapshot { public string status; public string plan; public string[] products; public long checkedAt; }
    internal sealed class WebsiteTicket { public bool enabled; public string verificationUri; }
    internal static partial class DesktopAccount {
        internal static readonly string AccountDirectory = Path.Combine(Engine.DataRoot, "Account");
        internal static string SessionPath { get { return Path.Combine(AccountDirectory, "session.dat"); } }
        /// <summary>Device link: only the challenge is sent; the website confirms the request.</summary>
        public static DesktopLink Start(string verifier) { return Request<DesktopLink>("/api/desktop/link/start", new { challenge = Challenge(verifier), appVersion = "0.1.0-preview.32" }, null); }
        public static DesktopGrant Status(string requestId, string pollingSecret) { return Request<DesktopGrant>("/api/desktop/link/status", new { requestId, pollingSecret }, null); }
        public static DesktopProfile Profile(string token) { return Request<DesktopProfile>("/api/desktop/session", null, token); }
    }
    /// <summary>
    /// The session file, encrypted with the platform's data protection for the current user, so
    /// another account on this machine, or another machine, cannot read it.
    /// </summary>
    internal sealed class ProtectedSessionFile {
        static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("Galsalia desktop session");
        readonly string path; byte[] current;
        public ProtectedSessionFile(string path) { this.path = path; }
        public void Load() { current = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser); }
        public byte[] Bytes() { return current; }
        public void SetBytes(byte[] bytes) { current = bytes; }
        public void Save(string target) { File.WriteAllBytes(target, ProtectedData.Protect(current, Entropy, DataProtectionScope.CurrentUser)); }
    }
}
