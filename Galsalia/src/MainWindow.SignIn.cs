/*
 * Manages the desktop account for the main window: it revalidates a saved session, signs out,
 * opens the website with a one-time ticket, and runs two sign-in dialogs. The first dialog uses an
 * emailed six-digit code. The second authorizes in the browser and then polls the server. Every
 * server call goes through DesktopAccount.Request inside Task.Run, and the result is applied on
 * the UI thread after the await. For that reason each continuation rechecks whether the window or
 * dialog has closed before it touches controls or state. The shared fields desktopSession and
 * desktopAccountOffline are changed together, and each change is followed by UpdateAccountFooter
 * so the footer matches.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Mail;
using System.IO.Compression;

namespace CalraDex {
    internal sealed partial class MainWindow : Form {
        /// <summary>
        /// Works in three steps: reload the stored session, drop it if it has expired, then confirm
        /// it with the server. Any outcome ends with the footer refreshed. The silent parameter is
        /// not read here.
        /// </summary>
        private async Task RefreshDesktopAccountAsync(bool silent) {
            desktopSession = DesktopAccount.Load();
            UpdateAccountFooter();
            if (desktopSession == null) return;
            // Unix-seconds comparison done locally before any network call. A session whose
            // expiresAt is at or before the current second is removed without contacting the
            // server.
            if (desktopSession.expiresAt <= (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds) {
                DesktopAccount.Clear();
                desktopSession = null;
                UpdateAccountFooter();
                return;
            }
            try {
                var p = await Task.Run(() => DesktopAccount.Request<DesktopProfile>("/api/desktop/session", null, desktopSession.token));
                // The server's expiresAt replaces the stored one, so a refreshed session is saved
                // with the new expiry.
                desktopSession.user = p.user;
                desktopSession.expiresAt = p.expiresAt;
                DesktopAccount.Save(desktopSession);
                desktopAccountOffline = false;
            } catch (DesktopApiException ex) {
                // Only a 401 discards the local session. Other API statuses and any other
                // exception (next line) keep the session but mark the account as offline.
                if (ex.Status == 401) { DesktopAccount.Clear(); desktopSession = null; } else desktopAccountOffline = true;
            } catch { desktopAccountOffline = true; }
            UpdateAccountFooter();
        }
        private async void SignOutDesktopAccount() {
            // Local state is cleared before the server call, so the app shows signed out even when
            // offline. Only the local file goes here: this line's own request sends the logout.
            var old = desktopSession; DesktopApi.ClearSession(); desktopSession = null; desktopAccountOffline = false; UpdateAccountFooter();
            // Uses the token captured in old, because desktopSession is already null. If the
            // request fails, the message tells the user the local sign-out is done and that the
            // device can be revoked from the website's connected-devices page.
            try { await Task.Run(() => DesktopAccount.Request<DesktopGrant>("/api/desktop/logout", new { }, old.token)); }
            catch { MessageBox.Show(this, "本机已退出。联网撤销未完成时，可在官网“我的”中的已连接设备撤销登录。", "Galsalia"); }
        }
        /// <summary>
        /// Without a session it opens the plain account page. With one, it asks the server for a
        /// browser ticket and opens its URL only after the URL passes the checks on the next lines.
        /// </summary>
        private async Task OpenWebsiteWithTicket() {
            if (desktopSession == null) { Open("https://portal.example/account?lang=zh"); return; }
            try {
                var ticket = await Task.Run(() => DesktopAccount.Request<DesktopBrowserTicket>("/api/desktop/browser-ticket", new { }, desktopSession.token));
                var u = new Uri(ticket.url);
                // The URL must match this exact shape: https, that host and path, an empty query,
                // and a fragment of # plus 64 lowercase hex characters. For example,
                // ".../desktop-signin#" followed by 64 characters from 0-9a-f passes, while
                // uppercase hex or any ?query is rejected and reported below.
                if (u.Scheme != "https" || u.Host != "portal.example" || u.AbsolutePath != "/desktop-signin" || u.Query != "" || !Regex.IsMatch(u.Fragment ?? "", "^#[a-f0-9]{64}$")) throw new Exception("官网登录衔接地址无效。");
                Open(ticket.url);
            } catch (Exception ex) { if (!IsDisposed) MessageBox.Show(this, "官网登录衔接尚未完成。" + ex.Message, "Galsalia"); }
        }
        /// <summary>
        /// An async void wrapper, so the Task-returning method can be started from places that
        /// expect no result.
        /// </summary>
        private async void ShowWebsiteAccount() { await OpenWebsiteWithTicket(); }
        private async void ShowDesktopSignIn() {
            using (var modal = new Form { Text = "登录 Galsalia 账户", Width = 430, Height = 382, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, BackColor = Color.FromArgb(238, 242, 244) }) {
                var email = new TextBox { Left = 34, Top = 76, Width = 354, Height = 34 }; var code = new TextBox { Left = 34, Top = 136, Width = 232, Height = 34 };
                var accepted = new CheckBox { Left = 34, Top = 184, Width = 344, Height = 34, Text = "我已阅读并同意《日本法人代理与使用协议》和《隐私政策》" };
                var hint = new Label { Left = 34, Top = 220, Width = 356, Height = 44, ForeColor = Color.FromArgb(144, 80, 0) };
                // primary is a field, not a local, so each opening of this dialog reassigns it.
                // The click handler's finally block therefore checks the field for null and
                // disposal.
                var send = Btn("获取验证码", 276, 136, 112, null); primary = Btn("确认登录", 164, 282, 106, accepted.Checked);
                send.Click += async (s, e) => {
                    if (!accepted.Checked) { hint.Text = "请先阅读并同意使用许可和隐私说明。"; return; }
                    // nativeRetryAfter is a window field, so a cooldown set in one opening of the
                    // dialog still applies the next time it opens.
                    if (DateTime.UtcNow < nativeRetryAfter) { hint.Text = "请稍后再获取验证码。"; return; }
                    string address = email.Text.Trim();
                    try { var m = new MailAddress(address); if (m.Address != address) throw new Exception(); } catch { hint.Text = "请填写正确的邮箱。"; email.Focus(); return; }
                    nativeSending = true; send.Enabled = false; send.Text = "正在提交…";
                    try {
                        // A fresh verifier is made for each request, and only Challenge(verifier)
                        // is sent at this step. The verifier itself is kept and sent later with
                        // the code at /login/verify.
                        var verifier = DesktopAccount.Verifier();
                        var r = await Task.Run(() => DesktopAccount.Request<DesktopNativeChallenge>("/api/desktop/login/start", new { address = address, challenge = DesktopAccount.Challenge(verifier), appVersion = "0.1.0-preview.32", locationConsent = true, locationUseVersion = "2026-10-13-v1" }, null));
                        // If the user edited the email while the request was in flight, the reply
                        // is dropped. nativeRetryAfter is then left unchanged, so finally
                        // re-enables the send button.
                        if (email.IsDisposed || email.Text.Trim() != address) return;
                        if (!Regex.IsMatch(r.challenge ?? "", "^[a-f0-9]{64}$")) throw new Exception("验证码回复无效。");
                        // The cooldown is at least 60 seconds. A server retryAfter of 30 becomes
                        // 60, and 120 stays 120. Because this moment is in the future, finally
                        // leaves the send button disabled after a success.
                        nativeChallenge = r.challenge; nativeVerifier = verifier; nativeRetryAfter = DateTime.UtcNow.AddSeconds(Math.Max(60, r.retryAfter)); hint.Text = r.message; code.Focus();
                    } catch (DesktopApiException ex) {
                        nativeChallenge = ""; nativeVerifier = "";
                        // An API error keeps any previous cooldown unless the server supplies a
                        // positive RetryAfter.
                        if (ex.RetryAfter > 0) nativeRetryAfter = DateTime.UtcNow.AddSeconds(ex.RetryAfter);
                        if (!hint.IsDisposed) hint.Text = ex.Message;
                    } catch (Exception ex) { nativeChallenge = ""; nativeVerifier = ""; if (!hint.IsDisposed) hint.Text = ex.Message; }
                    finally { nativeSending = false; if (!send.IsDisposed) send.Enabled = DateTime.UtcNow >= nativeRetryAfter; }
                };
                primary.Click += async (s, e) => {
                    // The code must be exactly six digits, and a challenge must be pending from a
                    // successful send.
                    if (!accepted.Checked || string.IsNullOrEmpty(nativeChallenge) || !Regex.IsMatch(code.Text, "^\\d{6}$")) { hint.Text = "请获取并输入六位验证码，同时确认使用与隐私说明。"; return; }
                    // The pending challenge, verifier and code are copied to locals before the
                    // awaits. This way a resend during verification cannot mix values from two
                    // different requests.
                    primary.Enabled = false; string challenge = nativeChallenge, verifier = nativeVerifier, value = code.Text;
                    try {
                        var grant = await Task.Run(() => DesktopAccount.Request<DesktopGrant>("/api/desktop/login/verify", new { challenge, verifier, code = value }, null));
                        // The new token is checked by fetching the profile before anything is
                        // saved. If this call fails, the grant is discarded and the error is
                        // shown.
                        var profile = await Task.Run(() => DesktopAccount.Request<DesktopProfile>("/api/desktop/session", null, grant.token));
                        // Cancel may have closed the dialog while the requests ran. In that case
                        // the result is ignored rather than signing in behind a closed dialog.
                        if (IsDisposed || modal.DialogResult != DialogResult.None) return;
                        desktopSession = new DesktopSession { token = grant.token, expiresAt = grant.expiresAt, user = profile.user };
                        DesktopAccount.Save(desktopSession); nativeChallenge = ""; nativeVerifier = ""; desktopAccountOffline = false; UpdateAccountFooter(); modal.DialogResult = DialogResult.OK; modal.Close();
                    } catch (Exception ex) { if (!hint.IsDisposed) hint.Text = ex.Message; }
                    finally { if (!IsDisposed && primary != null && !primary.IsDisposed) primary.Enabled = true; }
                };
                var cancel = Btn("取消", 282, 282, 100, null); cancel.Click += (s, e) => { modal.DialogResult = DialogResult.Cancel; modal.Close(); };
                // AcceptButton makes Enter trigger verification, and CancelButton makes Esc act
                // like Cancel.
                NoticeSurface(modal, 34, 28); modal.Controls.Add(DialogLabel("验证邮箱", 34, 26, 356, 34, 18, true)); modal.Controls.Add(DialogLabel("继续登录或注册", 34, 62, 356, 20, 11, false, Color.FromArgb(83, 97, 102))); modal.Controls.Add(DialogLabel("邮箱", 34, 116, 356, 16, 10)); Style(email); modal.Controls.Add(email); modal.Controls.Add(DialogLabel("验证码", 34, 176, 356, 16, 10)); Style(code); modal.Controls.Add(code); modal.Controls.Add(send); modal.Controls.Add(accepted); modal.Controls.Add(hint); modal.Controls.Add(primary); modal.Controls.Add(cancel); modal.AcceptButton = primary; modal.CancelButton = cancel;
                // ShowDialog blocks until the dialog closes, after which the using block disposes
                // the dialog.
                modal.Shown += delegate { PositionChrome(modal); modal.Activate(); modal.BringToFront(); }; modal.ShowDialog(this);
            }
        }
        private async void LoginDesktopAccount() {
            using (var modal = new Form { Text = "登录 Galsalia 账户", Width = 426, Height = 222, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, BackColor = Color.White }) {
                // Stays null until the authorization start succeeds. The open button stays
                // disabled until then, and copy checks for null itself.
                var link = default(DesktopLink);
                var status = new Label { Left = 16, Top = 148, Width = 370, Height = 42, Text = "请先查看并允许授权范围；确认后将自动打开官网授权页。" };
                var open = Btn("打开授权", 220, 104, 76, null); open.Enabled = false; open.Font = new Font(open.Font.FontFamily, 8F);
                var copy = Btn("复制链接", 306, 104, 76, null); copy.Enabled = false; copy.Font = new Font(copy.Font.FontFamily, 8F);
                copy.Click += delegate { if (link != null) Clipboard.SetText(link.verificationUrl); };
                open.Click += delegate { Open(link.verificationUrl); };
                var codeLabel = DialogLabel("确认码：正在生成…", 16, 146, 370, 22, 12, true, Color.FromArgb(0, 86, 151));
                var cancel = Btn("取消", 306, 184, 76, null);
                // Cancelling this source stops the polling handler's delays and loop checks.
                var cts = new CancellationTokenSource();
                cancel.Click += delegate { cts.Cancel(); modal.DialogResult = DialogResult.Cancel; modal.Close(); };
                NoticeSurface(modal, 18, 20); modal.Controls.Add(DialogLabel("登录或注册 Galsalia", 18, 14, 286, 28, 16, true));
                modal.Controls.Add(DialogLabel("邮箱地址和验证码完全在官网输入", 18, 49, 374, 18, 10, false, Color.FromArgb(83, 97, 102)));
                var privacy = Btn("隐私政策", 216, 14, 70, null); Style(privacy); privacy.Click += delegate { Legal("privacy"); }; modal.Controls.Add(privacy); modal.Controls.Add(codeLabel); modal.Controls.Add(status);
                modal.Controls.Add(open); modal.Controls.Add(copy); modal.Controls.Add(cancel);
                modal.AcceptButton = open; modal.CancelButton = cancel;
                // One verifier serves the whole flow. Start sends only Challenge(verifier), and
                // each poll sends the verifier itself, so both must come from this same value.
                var verifier = DesktopAccount.Verifier();
                // The two Shown handlers run in the order they were subscribed. This one starts
                // authorization and opens the browser, while the next one waits for link before
                // polling.
                modal.Shown += async (s, e) => {
                    PositionChrome(modal);
                    try {
                        link = await Task.Run(() => DesktopAccount.Request<DesktopLink>("/api/desktop/authorize/start", new { challenge = DesktopAccount.Challenge(verifier), appVersion = "0.1.0-preview.32" }, null));
                        // The result is ignored if the dialog was closed or cancelled during the
                        // request.
                        if (modal.DialogResult != DialogResult.None || IsDisposed || cts.IsCancellationRequested) return; open.Enabled = true; copy.Enabled = true;
                        codeLabel.Text = "确认码：" + link.confirmationCode; status.Text = "同意后将自动打开官网授权页。请核对确认码。";
                        Open(link.verificationUrl);
                        modal.BringToFront();
                        modal.Activate();
                    } catch (Exception ex) { if (!IsDisposed) status.Text = ex.Message; }
                };
                modal.Shown += async (s, e) => {
                    // startedUtc is taken before waiting for link, so the 10-minute limit also
                    // covers the wait for authorization to start. The first poll happens after 2
                    // minutes.
                    DateTime startedUtc = DateTime.UtcNow; int delay = 2 * 60 * 1000; int interval = 2 * 60 * 1000;
                    // Checks every 100 ms until the start request sets link. Cancelling ends the
                    // wait and the handler.
                    try { while (!IsDisposed && !cts.IsCancellationRequested && link == null) await Task.Delay(100, cts.Token); } catch (OperationCanceledException) { return; }
                    // The time limit is checked before each delay. A delay that begins just before
                    // the 10-minute mark can therefore lead to a poll after it.
                    while (modal.DialogResult == DialogResult.None && !IsDisposed && !cts.IsCancellationRequested && DateTime.UtcNow < startedUtc.AddMinutes(10)) {
                        try { await Task.Delay(delay, cts.Token); } catch { return; }
                        if (modal.DialogResult != DialogResult.None || IsDisposed || cts.IsCancellationRequested) return;
                        try {
                            var grant = await Task.Run(() => DesktopAccount.Request<DesktopGrant>("/api/desktop/authorize/poll", new { id = link.id, secret = link.secret, verifier = verifier }, null));
                            var profile = await Task.Run(() => DesktopAccount.Request<DesktopProfile>("/api/desktop/session", null, grant.token));
                            if (modal.DialogResult != DialogResult.None || IsDisposed || cts.IsCancellationRequested) return;
                            desktopSession = new DesktopSession { token = grant.token, expiresAt = grant.expiresAt, user = profile.user }; DesktopAccount.Save(desktopSession); UpdateAccountFooter(); modal.DialogResult = DialogResult.OK; modal.Close(); return;
                        } catch (DesktopApiException ex) { if (!IsRetryable(ex)) { status.Text = ex.Message; return; } }
                        catch (Exception ex) { if (!IsRetryable(ex)) { status.Text = ex.Message; return; } }
                        // The interval doubles up to 5 minutes and is then scaled by 0.8 to 1.2.
                        // Traced: 120000 doubles to 240000, jitter gives 192000 to 288000, and the
                        // delay becomes that minus 2500 ms. The next doubling caps at 300000, so
                        // jitter can still push it up to 360000.
                        interval = Math.Min(interval * 2, 5 * 60 * 1000); AddJitter(ref interval); delay = interval - 2500;
                    }
                    if (modal.DialogResult == DialogResult.None && !IsDisposed && !cts.IsCancellationRequested) status.Text = "已到 10 分钟有效期。请重新登录。";
                };
                modal.ShowDialog(this);
            }
        }
        /// <summary>
        /// Retryable cases are a WebException (direct or inner) with no response, an HTTP 429 or
        /// 5xx, a DesktopApiException with status 429 or at least 500, or a TimeoutException. A 404
        /// from the API, for example, stops polling.
        /// </summary>
        private bool IsRetryable(Exception ex) {
            var web = ex as WebException ?? ex.InnerException as WebException;
            if (web != null) return web.Response == null || (int)((HttpWebResponse)web.Response).StatusCode == 429 || (int)((HttpWebResponse)web.Response).StatusCode >= 500;
            var api = ex as DesktopApiException; return api == null ? ex is TimeoutException : api.Status == 429 || api.Status >= 500;
        }
        private void AddJitter(ref int interval) {
            // Four random bytes become a uint u, and ratio = 0.8 + u/(uint.MaxValue/0.4), which
            // ranges from 0.8 at u=0 to 1.2 at u=uint.MaxValue. The scaled interval is rounded and
            // never set below 2.
            byte[] bytes = new byte[4]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes); double ratio = 1 - .2 + BitConverter.ToUInt32(bytes, 0) / (uint.MaxValue / 0.4); interval = Math.Max(2, (int)Math.Round(interval * ratio));
        }
    }
}
