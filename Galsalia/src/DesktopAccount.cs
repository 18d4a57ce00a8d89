/*
 * Keeps the desktop sign-in. It makes a verifier and its hashed challenge, and it sends JSON
 * requests to the account service with the session token in a header. Error replies become
 * DesktopApiException, carrying the server's message, the HTTP status and Retry-After. The session
 * is stored as JSON inside ProtectedSessionFile: Load accepts it only while it is well formed and
 * unexpired. Save and Clear first revoke a stored token that is being replaced or removed.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace CalraDex {
    /// <summary>
    /// expiresAt is in Unix seconds, and Load compares it with the current UTC time.
    /// </summary>
    internal sealed class DesktopSession { public string token; public long expiresAt; public DesktopUser user; }
    internal sealed class DesktopUser {
        public string id; public string username; public string displayName; public string email; public string role; public string avatarUrl; public string cover; public string profileUrl; public string maskedEmail; public long registeredAt;
    }
    internal sealed class DesktopProfile { public DesktopUser user; public string session; public long expiresAt; }
    internal sealed class DesktopLink { public string id; public string secret; public string verificationUrl; public string confirmationCode; public string userCode; public string requestId; public string pollingSecret; public int expiresIn; }
    internal sealed class DesktopGrant { public string status; public string message; public string session; public string token; public long expiresAt; }
    internal sealed class DesktopNativeChallenge { public string status; public string message; public string companyName; public string challenge; public int retryAfter; }
    internal sealed class DesktopBrowserTicket { public string status; public string url; public long expiresAt; }
    internal sealed class DesktopApiException : Exception { public int Status; public int RetryAfter; public DesktopApiException(int status, string message, int retryAfter) : base(message) { Status = status; RetryAfter = retryAfter; } }
    internal static partial class DesktopAccount {
        /// <summary>
        /// 48 random bytes give a 64-character URL-safe string with no padding.
        /// </summary>
        public static string Verifier() { byte[] b = new byte[48]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return Base64Url(b); }
        /// <summary>
        /// Takes SHA-256 of the verifier's UTF-8 bytes and encodes it as base64url: 32 bytes give
        /// 43 characters once the single '=' is trimmed. Only this hash is sent; the verifier
        /// itself is kept for the later exchange.
        /// </summary>
        public static string Challenge(string verifier) { using (var s = SHA256.Create()) return Base64Url(s.ComputeHash(Encoding.UTF8.GetBytes(verifier))); }
        public static T Request<T>(string route, object body, string token) {
            var bytes = body == null ? null : Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
            // A null body means GET, and any other body means a POST of its JSON. Both the
            // connection and the reads time out after 15 seconds.
            var req = (HttpWebRequest)WebRequest.Create(VendorService.Url + route); req.Method = body == null ? "GET" : "POST"; req.Accept = "application/json"; req.Timeout = req.ReadWriteTimeout = 15000;
            if (token != null) req.Headers["X-Galsalia-Session"] = token;
            if (bytes != null) { req.ContentType = "application/json;charset=utf-8"; using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length); }
            HttpWebResponse resp = null;
            try {
                // An HTTP error status raises WebException, and its response is taken so the error
                // body can be read below. A failure with no response propagates as a WebException.
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException e) when (e.Response != null) { resp = (HttpWebResponse)e.Response; }
                using (var s = resp.GetResponseStream()) {
                    var text = new StreamReader(s).ReadToEnd(); var serializer = new JavaScriptSerializer { MaxJsonLength = 65536 };
                    if ((int)resp.StatusCode >= 400) {
                        // A missing or non-numeric Retry-After leaves 0, and an unreadable error
                        // body falls back to the generic message.
                        int retryAfter; int.TryParse(resp.Headers["Retry-After"], out retryAfter); DesktopGrant error = null; try { error = serializer.Deserialize<DesktopGrant>(text); } catch { }
                        throw new DesktopApiException((int)resp.StatusCode, error != null && !string.IsNullOrEmpty(error.message) ? error.message : "账户服务返回了无法识别的回复。", retryAfter);
                    }
                    // A success whose body deserializes to null is also treated as an error.
                    var r = serializer.Deserialize<T>(text); if (r == null) throw new DesktopApiException((int)resp.StatusCode, "账户服务返回了无法识别的回复。", 0); return r;
                }
            } finally { if (resp != null) resp.Close(); }
        }
        private static string Base64Url(byte[] b) { return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('='); }
        public static DesktopSession Load() {
            if (!File.Exists(DesktopAccount.SessionPath)) return null;
            // Returns null on any failure, such as a file that cannot be decrypted or bad JSON. It
            // also returns null for a token that is not exactly 52 characters of letters, digits,
            // '_' or '-', or one that has already expired.
            try { var p = new ProtectedSessionFile(DesktopAccount.SessionPath); p.Load(); var s = new JavaScriptSerializer { MaxJsonLength = 65536 }.Deserialize<DesktopSession>(Encoding.UTF8.GetString(p.Bytes())); return s != null && s.token != null && s.token.Length == 52 && Regex.IsMatch(s.token, "^[A-Za-z0-9_-]+$") && s.expiresAt > (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds ? s : null; } catch { return null; }
        }
        public static void Save(DesktopSession s) {
            // Reads the stored session first, so that a different token is revoked before it is
            // overwritten; saving the same token again sends no logout.
            var old = Load(); if (old != null && old.token != s.token) Revoke(old.token); Directory.CreateDirectory(DesktopAccount.AccountDirectory); var p = new ProtectedSessionFile(DesktopAccount.SessionPath); p.SetBytes(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(s))); p.Save(DesktopAccount.SessionPath);
        }
        /// <summary>
        /// File.Delete does not throw when the file is absent, so clearing with no session still
        /// works.
        /// </summary>
        public static void Clear() { var old = Load(); if (old != null) Revoke(old.token); File.Delete(DesktopAccount.SessionPath); }
        /// <summary>
        /// Logout failures are swallowed, so local saving or clearing goes ahead either way.
        /// </summary>
        private static void Revoke(string token) { try { Request<DesktopGrant>("/api/desktop/logout", new { }, token); } catch { } }
    }
}
