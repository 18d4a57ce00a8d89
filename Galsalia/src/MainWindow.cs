/*
 * Main window partial that builds each page of the desktop app and handles the email-code account
 * sign-in. The constructor loads saved state, sets up timers and close handling, then shows either
 * the workspace home (app mode) or the welcome and install pages. Account methods share
 * `desktopSession`, `desktopAccountOffline` and the `native*` fields. A send stores a challenge
 * and verifier, and the verify action later passes them to `DesktopApi.Register`. Page builders
 * add cards and action rows to the shared `content` area, and they guard on `busy` so that an
 * install in progress is not replaced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace CalraDex {
    internal sealed partial class MainWindow : Form {
        /// <summary>
        /// Restores the saved sign-in at startup. The refresh runs on a worker thread so the window
        /// stays responsive, and the method stops if the form was disposed while it waited.
        /// </summary>
        private async System.Threading.Tasks.Task RestoreDesktopAccount() {
            desktopSession = DesktopApi.LoadSession();
            if (desktopSession == null || desktopSession.user == null) { UpdateAccountFooter(); return; }
            SubscriptionSnapshot snapshot;
            string error = null;
            var ok = await System.Threading.Tasks.Task.Run(() => DesktopApi.RefreshSession(desktopSession, out snapshot, out error));
            if (IsDisposed) return;
            // A failed refresh with no error text counts as offline rather than rejected. The
            // session is then kept and saved so the user stays signed in until the app can reach
            // the server again.
            desktopAccountOffline = !ok && string.IsNullOrEmpty(error);
            // A failure that does return an error message drops the session from memory only. The
            // footer then shows the signed-out state.
            if (ok || desktopAccountOffline) DesktopApi.SaveSession(desktopSession);
            else desktopSession = null;
            UpdateAccountFooter();
        }
        /// <summary>
        /// Returns early when the footer label is missing or disposed, so a late async callback
        /// after the window closes does nothing.
        /// </summary>
        private void UpdateAccountFooter() {
            if (accountFooterIdentity == null || accountFooterIdentity.IsDisposed) return;
            // The footer identity shows three states: not signed in, the masked email with an
            // offline note, or the masked email with a signed-in note.
            accountFooterIdentity.Text = desktopSession == null || desktopSession.user == null ? "未登录" : desktopSession.user.maskedEmail + (desktopAccountOffline ? "\r\n离线 · 待联网验证" : "\r\n已登录");
            accountFooterAction.Text = desktopSession == null || desktopSession.user == null ? "注册 / 登录" : "我的账号";
            // Redraws the account page only while it is showing, so a session change is reflected
            // there without navigating away.
            if (accountPage) DesktopAccountPage();
        }
        /// <summary>
        /// Shows the signed-in account card and actions when a user is present, and otherwise shows
        /// the inline email-code login form.
        /// </summary>
        private void DesktopAccountPage() {
            Page("YOUR ACCOUNT", "你的账号，持续连接。", "在应用内验证邮箱即可登录，首次验证会创建账号。登录状态加密保存在本机。", false);
            // Set after `Page(...)` so that the flag marks this page as the current one for
            // `UpdateAccountFooter`.
            accountPage = true;
            if (desktopSession != null && desktopSession.user != null) {
                // The registration date is read as seconds after 1970-01-01 and converted to local
                // time. For example, 86400 becomes 1970-01-02 UTC before the local shift, because
                // `ToLocalTime` treats the Unspecified kind as UTC.
                Card(desktopSession.user.maskedEmail, (desktopAccountOffline ? "当前离线，尚未重新验证登录状态。" : "已连接 Galsalia 官网账号。") +
                    "\r\n注册日期：" + new DateTime(1970, 1, 1).AddSeconds(desktopSession.user.registeredAt).ToLocalTime().ToString("yyyy-MM-dd"));
                Card("账号与权益", "产品获取记录、资讯订阅及已连接设备可在官网“我的”中查看。付费产品与在线交付以正式发布状态为准。");
                Actions("打开官网个人空间  →", async delegate {
                    try {
                        var response = await DesktopApi.OpenWebsiteTicket(desktopSession, "/account/profile?lang=zh", this);
                        // A ticket with a verification URI opens the signed-in web page directly.
                        // Otherwise the plain profile page opens and the user signs in there.
                        if (response.enabled && !string.IsNullOrEmpty(response.verificationUri)) { Open(response.verificationUri); footerHint.Text = "已打开官网个人空间。"; }
                        else { footerHint.Text = "Web 会话入口暂未启用，可使用网页登录。"; Open("https://portal.example/account/profile?lang=zh"); }
                    } catch (Exception ex) {
                        // On failure the page is rebuilt first and the hint is written afterwards,
                        // so the error message is the last text set on the footer.
                        if (!IsDisposed) DesktopAccountPage();
                        footerHint.Text = ex.Message;
                    }
                }, "退出账号", async delegate {
                    // Signs out on the server, deletes the stored session and clears the in-memory
                    // state. The footer is then updated before going home.
                    await DesktopApi.Logout(desktopSession);
                    DesktopApi.ClearSession();
                    desktopSession = null; desktopAccountOffline = false;
                    UpdateAccountFooter(); if (!IsDisposed) Home();
                }, "");
            } else NativeLoginForm();
        }
        /// <summary>
        /// Polls once per second to turn the send button into a countdown until `nativeRetryAfter`.
        /// The timer stops and disposes itself once the button is disposed or no longer belongs to
        /// this window.
        /// </summary>
        private void NativeRetryTimer(Button send) {
            var timer = new System.Windows.Forms.Timer { Interval = 1000 };
            timer.Tick += delegate {
                if (send.IsDisposed || send.FindForm() != this) { timer.Stop(); timer.Dispose(); return; }
                // Leaves the button alone while a send is in flight, so the "sending" text is not
                // overwritten.
                if (nativeSending) return;
                // Rounds up so the countdown never shows 0 too early. For example, 4.2 seconds
                // left shows "5" and keeps the button disabled.
                var wait = (int)Math.Ceiling((nativeRetryAfter - DateTime.UtcNow).TotalSeconds);
                send.Enabled = wait <= 0;
                send.Text = wait > 0 ? wait + "秒后重发" : "获取验证码";
            };
            timer.Start();
        }
        /// <summary>
        /// Builds a two-column form: the email and code fields on the left, and a fixed-width
        /// column for the send button. The table is followed by a row of web links and the verify
        /// or back actions.
        /// </summary>
        private void NativeLoginForm() {
            TableLayoutPanel panel = new TableLayoutPanel {
                Width = U(650), Height = U(250), ColumnCount = 2, RowCount = 6, BackColor = Color.White, Padding = new Padding(U(20))
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, U(150)));
            // Six equal rows, each taking 100/6 percent of the table height.
            for (int row = 0; row < 6; row++) panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / 6f));
            TextBox email = new TextBox { Dock = DockStyle.Fill, Font = DesktopFont(11f), AccessibleName = "登录邮箱" };
            TextBox code = new TextBox { Dock = DockStyle.Fill, MaxLength = 6, Font = DesktopFont(12f), AccessibleName = "邮箱验证码" };
            Label emailLabel = new Label { Text = "邮箱", Dock = DockStyle.Fill, Font = DesktopFont(10f, true) };
            panel.Controls.Add(emailLabel, 0, 0); panel.SetColumnSpan(emailLabel, 2);
            panel.Controls.Add(email, 0, 1);
            // Any edit to the email discards the challenge and verifier from an earlier send, so a
            // code can only be verified against the address it was sent to.
            email.TextChanged += delegate { nativeChallenge = ""; nativeVerifier = ""; };
            CheckBox accepted = new CheckBox {
                Text = "我已阅读使用许可与隐私说明", Dock = DockStyle.Fill, Font = DesktopFont(9.0f)
            };
            panel.Controls.Add(accepted, 0, 4); panel.SetColumnSpan(accepted, 2);
            Label hint = new Label {
                Text = "首次验证会创建账号；已有账号直接登录，不会订阅推广信息。",
                Dock = DockStyle.Fill, Font = DesktopFont(9.0f), ForeColor = Brand.Muted
            };
            panel.Controls.Add(hint, 0, 5); panel.SetColumnSpan(hint, 2);
            // `send` is declared first and assigned afterwards so the click handler can refer to
            // its own button.
            Button send = null; send = ButtonOf("获取验证码", async delegate {
                // Ignores clicks during a send or before the retry time, as a second guard
                // alongside the disabled state.
                if (nativeSending || DateTime.UtcNow < nativeRetryAfter) return;
                string normalized, err = null;
                if (!DesktopApi.EmailLooksValid(email.Text, out normalized)) { MessageBox.Show(this, "请填写有效邮箱地址。", "Galsalia"); return; }
                // Marks the send in flight and locks the button before the network call, so
                // repeated clicks cannot start a second request.
                nativeSending = true; send.Enabled = false; send.Text = "发送中…";
                // SendCode writes the retry time straight into its field. The challenge and verifier
                // reach the fields only if the email was not edited meanwhile, so the cleared
                // challenge is not replaced by the old address's. The timer and the verify action
                // read those fields.
                string challenge = "", verifier = "";
                var ok = await System.Threading.Tasks.Task.Run(() => DesktopApi.SendCode(normalized, out challenge, out verifier, out nativeRetryAfter, out err));
                if (IsDisposed) return;
                nativeSending = false;
                if (email.Text.Trim().ToLowerInvariant() == normalized) { nativeChallenge = challenge; nativeVerifier = verifier; }
                // After a successful send the button stays disabled. The retry timer re-enables it
                // once `nativeRetryAfter` has passed.
                send.Enabled = !ok;
                send.Text = ok ? "已发送" : "获取验证码";
                // Moves focus to the code box on success. On failure it shows the error text
                // returned by `SendCode`.
                if (ok) code.Focus(); else MessageBox.Show(this, err, "Galsalia");
            }); send.Dock = DockStyle.Fill; send.MinimumSize = new Size(0, 0); send.Padding = new Padding(0);
            panel.Controls.Add(send, 1, 1);
            panel.Controls.Add(new Label { Text = "六位邮箱验证码", Dock = DockStyle.Fill, Font = DesktopFont(9.0f), ForeColor = Brand.Muted }, 0, 2);
            // Looks up the hint label just placed at (0, 2) so it can span both columns.
            panel.SetColumnSpan(panel.GetControlFromPosition(0, 2), 2);
            panel.Controls.Add(code, 0, 3); panel.SetColumnSpan(code, 2);
            content.Controls.Add(panel);
            // Starts the countdown timer tied to this form's send button.
            NativeRetryTimer(send);
            FlowLayoutPanel linkRow = Row();
            linkRow.Controls.Add(ButtonOf("注册新账号", delegate { Open("https://portal.example/account?signin=1&lang=zh"); }));
            linkRow.Controls.Add(ButtonOf("使用许可", delegate { Open("https://portal.example/usage?lang=zh"); }));
            linkRow.Controls.Add(ButtonOf("隐私说明", delegate { Open("https://portal.example/privacy?lang=zh"); }));
            content.Controls.Add(linkRow);
            Actions("验证并登录  →", async delegate {
                // Refuses to verify while a send is still running, because the challenge fields
                // may not be filled yet.
                if (nativeSending) return;
                string normalized = "";
                if (!DesktopApi.EmailLooksValid(email.Text, out normalized)) { MessageBox.Show(this, "请填写有效邮箱地址。", "Galsalia"); return; }
                // Verification needs a challenge from a send for the current email. The email's
                // TextChanged handler clears it when the email changes.
                if (string.IsNullOrEmpty(nativeChallenge)) { MessageBox.Show(this, "请先获取验证码。", "Galsalia"); return; }
                // The checks run in a fixed order: the email format, then that a code was
                // requested, then agreement to the terms, then the code format. Each failure shows
                // one message and stops.
                if (!accepted.Checked) { MessageBox.Show(this, "请先同意许可与隐私说明。", "Galsalia"); return; }
                // Removes every non-digit before checking the length, so "12 34-56" becomes
                // "123456" and passes.
                string digits = System.Text.RegularExpressions.Regex.Replace(code.Text ?? "", "\\D", "");
                if (digits.Length != 6) { MessageBox.Show(this, "请输入六位数字验证码。", "Galsalia"); return; }
                string err = null;
                DesktopSession next = await System.Threading.Tasks.Task.Run(() => DesktopApi.Register(
                    nativeChallenge, digits, nativeVerifier, true, out err));
                // A null session means the server refused the code. Its error is shown and the
                // form keeps its input.
                if (next == null) { MessageBox.Show(this, err, "Galsalia"); return; }
                desktopSession = next; desktopAccountOffline = false;
                SubscriptionSnapshot snapshot;
                // Refreshes the subscription data for the new session before saving. The refresh
                // result is not checked, so the session is saved either way.
                await System.Threading.Tasks.Task.Run(() => DesktopApi.RefreshSubscriptions(next, out snapshot, out err));
                DesktopApi.SaveSession(next);
                UpdateAccountFooter(); Home();
            }, "返回工作台", delegate { Home(); }, "免费基础工作台无需登录即可使用", false);
            Fit();
        }
        /// <summary>
        /// Opens the signed-in web profile for the current session. Without a session it hands off
        /// to the dialog-based link flow.
        /// </summary>
        private async System.Threading.Tasks.Task OpenWebsiteAccount() {
            if (desktopSession == null) { LinkDesktopAccount(); return; }
            footerHint.Text = "正在打开官网账号…";
            try {
                SubscriptionSnapshot snapshot;
                string error;
                var fresh = await System.Threading.Tasks.Task.Run(() => DesktopApi.RefreshSubscriptions(desktopSession, out snapshot, out error));
                // The session is written back only when the refresh reported fresh data.
                if (fresh) DesktopApi.SaveSession(desktopSession);
                var response = await DesktopApi.OpenWebsiteTicket(desktopSession, "/account/profile?lang=zh", this);
                if (response.enabled && !string.IsNullOrEmpty(response.verificationUri)) { Open(response.verificationUri); footerHint.Text = ""; }
                else { footerHint.Text = "Web 会话入口暂未启用，可使用网页登录。"; Open("https://portal.example/account/profile?lang=zh"); }
            } catch (Exception ex) {
                footerHint.Text = ex.Message;
            }
        }
        /// <summary>
        /// Dialog-based sign-in: it asks for an email, sends a code, asks for the code, asks for
        /// consent, registers, and then opens the web account.
        /// </summary>
        private async System.Threading.Tasks.Task LinkDesktopAccount() {
            // Builds a small modal prompt each time it is called. It returns the typed text on OK
            // and null on cancel or close, and disposes the dialog in both cases.
            Func<string, string, string> ask = (prompt, title) => {
                using (Form dialog = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ClientSize = new Size(U(420), U(150)) }) {
                    Label label = new Label { Text = prompt, Left = U(12), Top = U(12), Width = U(396), Height = U(40) };
                    TextBox input = new TextBox { Left = U(12), Top = U(58), Width = U(396) };
                    Button ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Left = U(240), Top = U(100), Width = U(80) };
                    Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Left = U(328), Top = U(100), Width = U(80) };
                    dialog.Controls.AddRange(new Control[] { label, input, ok, cancel });
                    dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                    return dialog.ShowDialog(this) == DialogResult.OK ? input.Text : null;
                }
            };
            string email = "";
            string typed = ask("输入 Galsalia 账号邮箱。系统先发送验证码，再登录桌面端。", "登录或注册");
            if (typed != null) {
                string normalized;
                // An email that fails validation ends the flow without a message.
                if (!DesktopApi.EmailLooksValid(typed, out normalized)) return;
                email = normalized;
            }
            // Covers cancel as well, since a null entry leaves `email` empty.
            if (string.IsNullOrEmpty(email)) return;
            string challenge, verifier, error; DateTime retry;
            // The send runs on the calling thread here. Its retry time is read into a local and
            // not used further.
            if (!DesktopApi.SendCode(email, out challenge, out verifier, out retry, out error)) { MessageBox.Show(this, error, "Galsalia"); return; }
            string code = ask("输入邮件里的六位数字验证码。", "验证邮箱");
            // An empty or cancelled code entry stops the flow before any consent prompt appears.
            if (string.IsNullOrEmpty(code)) return;
            if (MessageBox.Show(this, "继续即表示已阅读并同意许可协议与隐私说明。新账户会在验证通过后创建。", "Galsalia",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
            // Passes the code as typed. Unlike the inline form, non-digits are not stripped first.
            var next = DesktopApi.Register(challenge, code, verifier, true, out error);
            if (next == null) { MessageBox.Show(this, error, "Galsalia"); return; }
            // The new session is kept in memory here. `OpenWebsiteAccount` saves it only if its
            // subscription refresh succeeds.
            desktopSession = next; desktopAccountOffline = false;
            await OpenWebsiteAccount();
        }
        /// <summary>
        /// `asApp` selects app mode (home page, update checks, periodic reporting) or installer
        /// mode (welcome page and rotating showcase).
        /// </summary>
        internal MainWindow(bool asApp) {
            appMode = asApp;
            Text = (appMode ? "Galsalia" : "安装 Galsalia") + " · 0.1.0-preview.32";
            ForeColor = Brand.Ink; BackColor = Brand.Canvas; AutoScaleMode = AutoScaleMode.None; ClientSize = new Size(1080, 720);
            StartPosition = FormStartPosition.CenterScreen;
            // Screen metrics are computed before `Compose` and before any page is built, because
            // the `U(...)` sizes depend on them.
            using (Graphics graphics = CreateGraphics()) DesktopMetrics(graphics.DpiX, Screen.FromControl(this).WorkingArea);
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch {}
            state = Engine.LoadState(); workspace = Engine.ProposedWorkspace(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Galsalia"));
            // A missing or unreadable embedded quote list is ignored. The fallback below then
            // supplies one entry.
            try { using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("culture.json")) using (StreamReader reader = new StreamReader(stream, Engine.Utf8)) culture = Engine.Json.Deserialize<List<string>>(reader.ReadToEnd()); } catch {}
            // Keeps the quote list non-empty so the rotation's modulo never divides by zero.
            if (culture.Count == 0) culture.Add("让 AI 应用走进每个人的真实工作。");
            Compose();
            // During an install, the user's close hides the window instead of ending the process
            // mid-install. Other close reasons, and the exits that set allowExit, proceed.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy && !allowExit && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
            // Releases the timers, the optional tray notice and the update resources when the
            // window closes.
            FormClosed += delegate { rotation.Dispose(); reportingTimer.Dispose(); if (installNotice != null) installNotice.Dispose(); if (noticeTimer != null) noticeTimer.Dispose(); DisposeUpdates(); };
            // In app mode, reporting syncs once when the window is shown and then every 120000 ms,
            // which is two minutes.
            if (appMode) { InitializeUpdates(); reportingTimer.Interval = 120000; reportingTimer.Tick += delegate { OperationalReporting.TrySync(true); }; Shown += delegate { OperationalReporting.TrySync(true); reportingTimer.Start(); }; }
            Shown += delegate { Fit(); };
            Disposed += delegate { DisposeWorkspace(); if (desktopHelpMenu != null) desktopHelpMenu.Dispose(); foreach (Font item in desktopFonts.Values) item.Dispose(); };
            // Every 6.5 seconds this advances to the next quote, wrapping with the modulo, and
            // moves the showcase forward one slide.
            rotation.Interval = 6500; rotation.Tick += delegate { cultureIndex = (cultureIndex + 1) % culture.Count; cultureLabel.Text = culture[cultureIndex]; if (showcase != null && !showcase.IsDisposed) showcase.SetSlide(showcase.Slide + 1); };
            // Rotation is allowed when the `SystemParametersInfo` query fails or returns a nonzero
            // value. It runs only in installer mode, and the toggle label follows that choice.
            int animation; bool rotatable = !SystemParametersInfo(0x1042, 0, out animation, 0) || animation != 0; rotation.Enabled = rotatable && !appMode; if (rotationToggle != null) rotationToggle.Text = rotation.Enabled ? "暂停轮播" : "继续轮播";
            // `MainWindow_Shown` is added after the earlier `Shown` handlers, so it runs after
            // them.
            if (appMode) { Home(); Shown += MainWindow_Shown; } else Welcome();
        }

        private void Showcase() {
            // Scales the showcase layout by DPI relative to 96 and by the compact factor. For
            // example, 144 DPI with a factor of 1 gives 1.5.
            showcase = new FeatureShowcase { Margin = new Padding(0, U(6), 0, U(18)), Font = Font, LayoutScale = desktopDpi / 96f * desktopCompact, Height = U(270) };
            content.Controls.Add(showcase);
            FlowLayoutPanel dots = Row();
            string[] labels = { "建档", "策略", "写信", "续用" };
            // `slide` copies the loop index so that each button's closure keeps its own value
            // instead of sharing the loop variable.
            for (int index = 0; index < 4; index++) { int slide = index; BrandButton dot = ButtonOf(labels[index], delegate { if (showcase != null) showcase.SetSlide(slide); }); dot.MinimumSize = new Size(U(80), U(38)); dots.Controls.Add(dot); }
            content.Controls.Add(dots);
        }

        private void Welcome() {
            Page("WELCOME TO GALSALIA", "把 AI 用进真实业务。", "让 AI 应用走进每个人的真实工作。", true);
            Actions("下一步  →", delegate { Setup(); }, "", null, "约几分钟完成", false);
        }

        /// <summary>
        /// Runs the installer as a modal dialog, then reloads state, because the install may have
        /// changed it.
        /// </summary>
        private void Setup() {
            if (busy) return;
            rotation.Stop();
            using (InstallerWindow installer = new InstallerWindow(true)) installer.ShowDialog(this);
            state = Engine.LoadState();
            Home();
        }

        private void LegacySetup() {
            if (busy) return;
            state = Engine.LoadState(); assessment = null; approveReplacement = null; agree.Checked = false;
            Page("INSTALLATION / 02", "准备好，开始安装。", "先安装桌面应用，再把技能和完整工作区准备到位。", true, 1);
            Card("应用安装位置", Engine.AppDir + "\r\n安装后可删除下载的安装包。从桌面或开始菜单打开 Galsalia。");
            // Assumes `Card` puts its body label at index 1, so the detection text can be replaced
            // in place.
            FlowLayoutPanel assistant = Card("助手与工作台", "正在检测 WorkBuddy…"); Label detectionLabel = (Label)assistant.Controls[1];
            // A detection failure becomes a `Detection` carrying only the message, so the rest of
            // the page can still be built.
            try { detection = Engine.Detect(); detectionLabel.Text = detection.Detail; if (detection.CanInstall) assessment = Engine.InspectSkill(detection); }
            catch (Exception error) { detection = new Detection { Detail = error.Message }; detectionLabel.Text = error.Message; }
            // Workspace deployment is offered, and checked by default, only when detection allows
            // an install and the skill inspection returned a result.
            deployProduct = new CheckBox { Text = "同时部署外贸客户开发工作台（推荐）", AutoSize = true, Checked = detection.CanInstall && assessment != null, Enabled = detection.CanInstall && assessment != null, Margin = new Padding(0, 0, 0, 10) };
            assistant.Controls.Add(deployProduct);
            assistant.Controls.Add(ButtonOf("重新检测", delegate { Setup(); }));
            if (!detection.CanInstall || assessment == null) assistant.Controls.Add(LabelOf("可先完成 Galsalia 安装，之后从桌面打开应用继续部署。", 10, Brand.Muted, false));
            skillOptions = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.White, Padding = new Padding(22, 16, 22, 8), Margin = new Padding(0, 0, 0, 18), MinimumSize = new Size(720, 0), MaximumSize = new Size(740, 0) };
            content.Controls.Add(skillOptions);
            // An existing skill of the same name needs explicit approval before it is replaced.
            // The wording differs for a downgrade and an upgrade.
            if (assessment != null && assessment.RequiresConsent) {
                skillOptions.Controls.Add(LabelOf(assessment.Downgrade ? "已有技能版本更新，请确认回退" : "已有同名技能，先备份再升级", 12, Brand.Ink, true));
                skillOptions.Controls.Add(LabelOf("现有：" + assessment.CurrentVersion + "    本包：V0.4.7\r\n原技能将完整保存到技能仓库之外，客户档案和日志继续保留。", 10, Brand.Muted, false));
                approveReplacement = new CheckBox { Text = assessment.Downgrade ? "我确认备份现有技能，并回退安装本包版本。" : "我同意完整备份原技能后，安装本包技能。", AutoSize = false, Width = 660, Height = 48 };
                approveReplacement.CheckedChanged += delegate { UpdateInstallButton(); };
                skillOptions.Controls.Add(approveReplacement);
            }
            // The approval panel is visible only when deployment is selected and consent is
            // required.
            skillOptions.Visible = deployProduct.Checked && assessment != null && assessment.RequiresConsent;
            FlowLayoutPanel location = Card("客户资料保存位置", state != null && !string.IsNullOrEmpty(state.Workspace) ? state.Workspace : workspace); workspaceLabel = (Label)location.Controls[1];
            BrandButton change = ButtonOf("更换保存位置", delegate {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "选择资料保存的上级文件夹" })
                    if (dialog.ShowDialog(this) == DialogResult.OK) { workspace = Engine.ProposedWorkspace(dialog.SelectedPath); workspaceLabel.Text = workspace; }
            }, false); change.Enabled = state == null || string.IsNullOrEmpty(state.Workspace); location.Controls.Add(change);
            deployProduct.CheckedChanged += delegate { skillOptions.Visible = deployProduct.Checked && assessment != null && assessment.RequiresConsent; UpdateInstallButton(); };
            Actions("安装 Galsalia  →", async delegate { await InstallNow(); }, "上一步", delegate { Welcome(); }, "", true);
            UpdateInstallButton();
            Fit();
        }

        /// <summary>
        /// Keeps the primary button's label, enabled state and footer hint in line with the
        /// agreement, deploy and approval boxes. It does nothing when the agreement row is hidden.
        /// </summary>
        private void UpdateInstallButton() {
            if (primary == null || !agreementRow.Visible) return;
            bool deploy = deployProduct != null && deployProduct.Checked;
            bool needsApproval = deploy && assessment != null && assessment.RequiresConsent;
            primary.Text = needsApproval ? "备份并安装  →" : "安装 Galsalia  →";
            // Enabled needs agreement, plus, when deploying, an installable detection, an
            // assessment and any needed approval. For example, agree on, deploy on, approval
            // needed but unchecked keeps it disabled.
            primary.Enabled = agree.Checked && (!deploy || detection != null && detection.CanInstall && assessment != null && (!needsApproval || approveReplacement != null && approveReplacement.Checked));
            // The hint reports the first unmet condition, or what will be installed once all of
            // them are met.
            footerHint.Text = !agree.Checked ? "请先阅读并同意使用许可" : (needsApproval && (approveReplacement == null || !approveReplacement.Checked) ? "请确认原技能的备份方式" : (deploy ? "准备安装应用与工作台" : "准备安装桌面应用"));
        }

        /// <summary>
        /// Builds the finished page from reloaded state. `warnings` must not be null, because its
        /// `Count` is read.
        /// </summary>
        private void Complete(bool productReady, string error, List<string> warnings) {
            state = Engine.LoadState();
            Page("READY / 03", "Galsalia 已安装。", productReady ? "桌面入口、技能文件和完整工作区已准备好。下一步，在助手中开始使用。" : "桌面应用已准备好，今后从 Galsalia 继续部署和使用产品。", true, 2);
            Card("从这里继续", "桌面或开始菜单 → Galsalia\r\n系统设置 → 应用 → 已安装的应用 → Galsalia");
            if (productReady) Card("你已获得的免费基础能力", "客户建档与背调、开发策略、首封开发信和独立评分，以及完整的客户档案、联系人往来、日志与阶段记录。");
            if (!string.IsNullOrEmpty(error)) Card("工作台部署还需要完成", error + "\r\n应用安装已保留，打开后可继续处理。");
            Card("程序安装位置", Engine.AppDir);
            if (state != null && !string.IsNullOrEmpty(state.Workspace)) Card("客户资料位置", state.Workspace);
            if (warnings.Count > 0) Card("入口设置提示", string.Join("\r\n", warnings) + "\r\n应用已登记，可在应用设置中修复快捷方式。");
            content.Controls.Add(LabelOf("安装完成后可删除下载的安装包。应用已经独立保存在电脑中。", 10, Brand.Teal, true));
            Actions(appMode ? "开始使用  →" : "完成并打开  →", delegate { FinishOpen(); }, "程序位置", delegate { Open(Engine.AppDir); }, "应用 V0.1.0-preview.32", false);
        }

        private void FinishOpen() {
            if (appMode) { Home(); return; }
            // Starts the installed app with the current process id so it can wait for this one,
            // then closes this window. A failure shows a message and leaves this window open.
            try { Process.Start(new ProcessStartInfo(WindowsIntegration.AppExe, "--app --wait-for-pid " + Process.GetCurrentProcess().Id) { UseShellExecute = false }); Close(); }
            catch (Exception error) { MessageBox.Show(this, "可从桌面打开 Galsalia。\r\n" + error.Message, "Galsalia"); }
        }

        private void NotifyInstalled() {
            try {
                // Shows a tray balloon for 6.5 seconds. A timer removes the tray icon after 8.5
                // seconds, and any failure here is ignored.
                installNotice = new NotifyIcon { Icon = Icon, Visible = true, Text = "Galsalia", BalloonTipTitle = "Galsalia 已安装", BalloonTipText = "从桌面或开始菜单打开，开始你的第一个客户。", BalloonTipIcon = ToolTipIcon.Info };
                installNotice.ShowBalloonTip(6500);
                noticeTimer = new Timer { Interval = 8500 }; noticeTimer.Tick += delegate { installNotice.Dispose(); noticeTimer.Stop(); }; noticeTimer.Start();
            } catch {}
        }

        private void Home() {
            // Ignored during an install, so the install page stays in place.
            if (busy) return;
            RenderWorkspaceHome();
        }

        private void StartTask(bool real) {
            Page(real ? "REAL WORK" : "FIRST EXERCISE", "开始使用。", "复制开场指令，打开 WorkBuddy，在新会话里选择工作区并粘贴发送。", false);
            TextBox box = new TextBox { Text = Engine.Prompt(state, real), ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Width = U(700), Height = U(210), BackColor = Color.White, ForeColor = Brand.Ink, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, U(8), 0, U(20)) };
            content.Controls.Add(box); Card("资料保存在", state.Workspace);
            Actions("复制并打开助手  →", delegate {
                // The prompt is copied before the assistant is searched for. The user still has it
                // on the clipboard when no executable is found.
                Clipboard.SetText(box.Text); Detection found = Engine.Detect();
                if (string.IsNullOrEmpty(found.Exe)) { MessageBox.Show(this, "指令已复制，请手动打开 WorkBuddy。", "Galsalia"); return; }
                Open(found.Exe); footerHint.Text = "已复制，在新会话中粘贴。";
            }, "使用指引", delegate { OpenGuide(); }, "", false);
        }

        /// <summary>
        /// Static overview of the skill version, with links to updates, redeployment and release
        /// notes.
        /// </summary>
        private void LegacySkills() {
            Page("SKILLS", "技能与更新。", "查看当前版本，从这里继续部署和使用。", false);
            Card("外贸客户开发工作台 · 免费基础版", "当前技能内容 V0.4.7。完整交付建档、背调、策略、独立评分、九阶段与持续档案。");
            Card("后续进阶", "高级销售技能、邮箱接入和自动化后续发布，具体范围和获取条件以发布说明为准。");
            content.Controls.Add(ButtonOf("应用版本与更新", delegate { Updates(); }));
            content.Controls.Add(LabelOf("应用更新保留客户资料；技能规则升级会另行说明并确认。", 10, Brand.Muted, false));
            Actions("部署或修复  →", delegate { Setup(); }, "版本记录", delegate { Open("https://portal.example/docs/release-notes?lang=zh"); }, "", false);
        }

        /// <summary>
        /// The account entry point shows the same page that `UpdateAccountFooter` redraws.
        /// </summary>
        private void Account() {
            DesktopAccountPage();
        }
    }
}
