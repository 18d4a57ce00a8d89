// STAND-IN: the vendor's account service (desktop sign-in with an e-mail code). No mail is sent:
// the six-digit code for an address is printed on this program's console and appended to
// account-codes.txt in the data folder. It checks the code together with the client's
// challenge/verifier pair, creates the account on the first verification (with consent), and
// keeps users and sessions in account.json in the data folder, so sessions outlive a restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

static partial class Services {
    sealed class AccountUser { public string id; public string email; public long registeredAt; }
    sealed class AccountSession { public string email; public long expiresAt; }
    sealed class AccountStore { public Dictionary<string, AccountUser> users = new Dictionary<string, AccountUser>(); public Dictionary<string, AccountSession> sessions = new Dictionary<string, AccountSession>(); }
    sealed class AccountCode { public string address, code, pkce; public long expiresAt; }
    sealed class AccountRequest { public string address, challenge, verifier, code; public bool consent; }
    static AccountStore accounts;
    static readonly Dictionary<string, AccountCode> accountCodes = new Dictionary<string, AccountCode>();

    static long AccountNow() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; }
    static byte[] AccountRandom(int count) { var b = new byte[count]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return b; }
    static string AccountBase64Url(byte[] b) { return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('='); }
    static string MaskEmail(string email) { int at = email.IndexOf('@'); return email.Substring(0, Math.Min(2, at)) + "***" + email.Substring(at); }

    static partial void AccountRoutes() {
        string store = Path.Combine(Data, "account.json"), codes = Path.Combine(Data, "account-codes.txt");
        accounts = File.Exists(store) ? Json.Deserialize<AccountStore>(File.ReadAllText(store)) : new AccountStore();
        Action save = () => File.WriteAllText(store, Json.Serialize(accounts));
        // The session named by the X-Galsalia-Session header, or null (with a 401 sent) when unknown or expired.
        Func<HttpListenerContext, AccountSession> session = ctx => {
            AccountSession s; string token = ctx.Request.Headers["X-Galsalia-Session"] ?? "";
            if (accounts.sessions.TryGetValue(token, out s) && s.expiresAt > AccountNow()) return s;
            if (s != null) { accounts.sessions.Remove(token); save(); }
            Reply(ctx, 401, new { status = "unauthorized", message = "登录已失效，请重新登录。" }); return null;
        };

        Route("POST /api/desktop/login/start", ctx => {
            var r = Body<AccountRequest>(ctx); string address = (r.address ?? "").Trim().ToLowerInvariant();
            if (!Regex.IsMatch(address, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) { Reply(ctx, 400, new { status = "invalid_address", message = "邮箱地址无效。" }); return; }
            if (!Regex.IsMatch(r.challenge ?? "", "^[A-Za-z0-9_-]{43}$")) { Reply(ctx, 400, new { status = "invalid_challenge", message = "登录请求无效。" }); return; }
            string code = (BitConverter.ToUInt32(AccountRandom(4), 0) % 1000000).ToString("D6"), id = BitConverter.ToString(AccountRandom(32)).Replace("-", "").ToLowerInvariant();
            accountCodes[id] = new AccountCode { address = address, code = code, pkce = r.challenge, expiresAt = AccountNow() + 600 };
            Console.WriteLine("sign-in code for " + address + ": " + code);
            File.AppendAllText(codes, address + " " + code + "\n");
            Reply(ctx, 200, new { status = "sent", message = "验证码已发送到 " + address + "，10 分钟内有效。", challenge = id, retryAfter = 60 });
        });
        Route("POST /api/desktop/login/verify", ctx => {
            var r = Body<AccountRequest>(ctx); AccountCode c;
            if (!accountCodes.TryGetValue(r.challenge ?? "", out c) || c.expiresAt <= AccountNow()) { Reply(ctx, 400, new { status = "expired", message = "验证码已失效，请重新获取。" }); return; }
            string pkce; using (var sha = SHA256.Create()) pkce = AccountBase64Url(sha.ComputeHash(Encoding.UTF8.GetBytes(r.verifier ?? "")));
            if (pkce != c.pkce) { Reply(ctx, 400, new { status = "invalid_verifier", message = "登录请求无效，请重新获取验证码。" }); return; }
            if (r.code != c.code) { Reply(ctx, 400, new { status = "invalid_code", message = "验证码不正确。" }); return; }
            if (!accounts.users.ContainsKey(c.address)) {
                if (!r.consent) { Reply(ctx, 400, new { status = "consent_required", message = "创建账号前请先同意许可与隐私说明。" }); return; }
                accounts.users[c.address] = new AccountUser { id = Guid.NewGuid().ToString("N"), email = c.address, registeredAt = AccountNow() };
            }
            accountCodes.Remove(r.challenge);
            string token = AccountBase64Url(AccountRandom(39)); long expiresAt = AccountNow() + 30 * 86400;
            accounts.sessions[token] = new AccountSession { email = c.address, expiresAt = expiresAt }; save();
            Reply(ctx, 200, new { status = "ok", token, expiresAt });
        });
        Route("GET /api/desktop/session", ctx => {
            var s = session(ctx); if (s == null) return; var u = accounts.users[s.email];
            Reply(ctx, 200, new { user = new { u.id, u.email, maskedEmail = MaskEmail(u.email), u.registeredAt, role = "member" }, s.expiresAt });
        });
        Route("GET /api/desktop/subscriptions", ctx => {
            // Nothing is sold here: every account is on the free plan with no paid products.
            if (session(ctx) == null) return;
            Reply(ctx, 200, new { status = "ok", plan = "free", products = new string[0], checkedAt = AccountNow() });
        });
        Route("POST /api/desktop/browser-ticket", ctx => {
            // A one-time ticket for the website's /desktop-signin page (the website is not stood in).
            if (session(ctx) == null) return;
            Reply(ctx, 200, new { status = "ok", url = "https://portal.example/desktop-signin#" + BitConverter.ToString(AccountRandom(32)).Replace("-", "").ToLowerInvariant(), expiresAt = AccountNow() + 120 });
        });
        Route("POST /api/desktop/logout", ctx => {
            if (session(ctx) == null) return;
            accounts.sessions.Remove(ctx.Request.Headers["X-Galsalia-Session"]); save();
            Reply(ctx, 200, new { status = "signed_out", message = "已退出。" });
        });
    }
}
