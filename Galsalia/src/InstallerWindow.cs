/*
 * Runs a fixed-size installer wizard whose pages are numbered 0 to 5: welcome, location choice,
 * confirmation, progress, success and failure. The next button drives every forward step and calls
 * the Engine and InstallationLocation helpers, while back only moves between pages 1 and 2. Each
 * page is rebuilt from scratch by ShowPage. Layout is scaled by hand through P and UiFont, so
 * FitWindow must run again whenever the DPI or screen area changes. The install runs on a worker
 * task, and the form refuses to close until it finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalraDex {
    internal sealed class InstallerWindow : Form {
        private Panel body, footer, header; private PictureBox logo; private Label brandName;
        private BrandButton next, back; private Label stepLabel, operation, slogan, rootHint, workspaceHint;
        private CheckBox agreement, replacement; private TextBox appBox, workspaceBox;
        /// <summary>
        /// detected is null until a check has run; assessed is null when no skill deployment is
        /// wanted; state is replaced with the result of a successful workbench install.
        /// </summary>
        private Detection detected; private SkillAssessment assessed; private LocalState state;
        /// <summary>
        /// accepted and approved copy the page-2 checkboxes, because those controls are disposed on
        /// every page change; busy blocks closing and going back while installing.
        /// </summary>
        private string root, workspace; private bool deployWanted = true, accepted, approved, busy, modal, workbenchReady;
        /// <summary>
        /// page selects which of the six layouts ShowPage builds; compact is the extra shrink
        /// factor that FitWindow chooses, between 0.25 and 1.
        /// </summary>
        private int page, quoteIndex; private float compact = 1f; private float layoutDpi = 96f;
        private List<string> quotes = new List<string>();
        private readonly Timer rotation = new Timer();
        private readonly ToolTip tips = new ToolTip();
        private List<string> notes = new List<string>();
        private NotifyIcon notice;
        
        internal InstallerWindow() : this(false) {
        }
        
        internal InstallerWindow(bool fromApp) {
            // With modal set, finishing sets a dialog result instead of launching the app.
            modal = fromApp;
            Text = "安装 Galsalia · 0.1.0-preview.32"; ForeColor = Brand.Ink; BackColor = Brand.Canvas; StartPosition = FormStartPosition.CenterScreen;
            // Automatic scaling is off because every size passes through P and UiFont, which
            // already apply the measured DPI.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(760, 540); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            // The DPI is read before any font or size is built, since P and UiFont both depend on
            // it.
            using (Graphics graphics = CreateGraphics()) { layoutDpi = graphics.DpiX; }
            Font = UiFont(10f);
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }
            root = Engine.ProgramRoot; state = Engine.LoadState();
            workspace = Engine.SuggestedWorkspace(state, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Galsalia"));
            // A missing or unreadable embedded quote list is ignored, and the fallback below takes
            // its place.
            try { using (var quoteStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("culture.json")) using (var reader = new StreamReader(quoteStream, Engine.Utf8)) quotes = Engine.Json.Deserialize<List<string>>(reader.ReadToEnd()); } catch { }
            // Keeps at least one quote, so the modulo in the rotation handler never divides by
            // zero.
            if (quotes.Count == 0) quotes.Add("先理解使用者，再设计应用。");
            // Compose must come before FitWindow, which sets sizes on the controls Compose
            // creates.
            Compose(); FitWindow(Screen.FromControl(this).WorkingArea);
            // Rotation only changes the slogan while the progress page is showing; otherwise ticks
            // do nothing.
            rotation.Interval = 6500; rotation.Tick += delegate { if (page == 3 && slogan != null && !slogan.IsDisposed) { quoteIndex = (quoteIndex + 1) % quotes.Count; slogan.Text = quotes[quoteIndex]; } };
            // Closing is cancelled while busy, so the worker task cannot outlive the window. The
            // layout is fitted again on Load, against the screen the form actually appears on.
            FormClosing += delegate(object sender, FormClosingEventArgs exit) { if (busy) exit.Cancel = true; }; FormClosed += delegate { rotation.Dispose(); tips.Dispose(); if (notice != null) notice.Dispose(); }; Load += delegate { FitWindow(Screen.FromControl(this).WorkingArea); };
        }
        
        /// <summary>
        /// Converts a design unit laid out for 96 DPI into pixels. At 144 DPI with compact 1,
        /// P(760) = 1140.
        /// </summary>
        private int P(int value) { return (int)Math.Round(value * layoutDpi / 96f * compact); }
        
        /// <summary>
        /// Builds fonts in pixels from points: 10 pt at 96 DPI with compact 1 becomes 13.33 px.
        /// </summary>
        private Font UiFont(float points, bool bold = false) { return new Font("Microsoft YaHei UI", points * layoutDpi / 72f * compact, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel); }
        
        /// <summary>
        /// Sets compact, resizes the fixed header and footer controls, then rebuilds the current
        /// page and centres the window in area.
        /// </summary>
        private void FitWindow(Rectangle area) {
            // Saves the checkbox states first, because the ShowPage call below disposes those
            // controls.
            SaveChoices();
            SuspendLayout();
            int chromeWidth = Width - ClientSize.Width;
            int chromeHeight = Height - ClientSize.Height;
            // Picks the scale at which the 760×540 design plus window chrome and a 24 px margin
            // fits the area. At 144 DPI with 45 px of chrome and an area 700 px high, the height
            // gives (700-24-45)/810 ≈ 0.78; the smaller of the two axis ratios is used, capped at
            // 1.
            compact = Math.Min(1f, Math.Min((area.Width - 24f - chromeWidth) / (760f * layoutDpi / 96f), (area.Height - 24f - chromeHeight) / (540f * layoutDpi / 96f)));
            compact = Math.Max(0.25f, compact);
            ClientSize = new Size(P(760), P(540));
            Font = UiFont(10f);
            header.Height = P(78);
            footer.Height = P(82);
            logo.SetBounds(P(36), P(23), P(38), P(38));
            brandName.SetBounds(P(87), P(22), P(290), P(44));
            brandName.Font = UiFont(19f, true);
            stepLabel.SetBounds(P(600), P(31), P(122), P(25));
            stepLabel.Font = UiFont(9f);
            back.SetBounds(P(36), P(18), P(112), P(46));
            next.SetBounds(P(548), P(18), P(176), P(46));
            back.Font = UiFont(10f, true);
            next.Font = UiFont(10f, true);
            back.Padding = next.Padding = Padding.Empty;
            ResumeLayout(true);
            ShowPage(page);
            Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
        }
        
        /// <summary>
        /// Builds the header, the footer with both buttons, and the empty body that ShowPage fills.
        /// </summary>
        private void Compose() {
            header = new Panel { Dock = DockStyle.Top, Height = 78 };
            logo = new PictureBox { Location = new Point(36, 23), Size = new Size(38, 38), SizeMode = PictureBoxSizeMode.Zoom, Image = Brand.LoadLogo() }; header.Controls.Add(logo);
            brandName = new Label { Text = "Galsalia", AutoSize = false, TextAlign = ContentAlignment.MiddleLeft }; header.Controls.Add(brandName);
            stepLabel = new Label { Text = "", Location = new Point(600, 31), Size = new Size(122, 25), TextAlign = ContentAlignment.MiddleRight, ForeColor = Brand.Muted, Font = new Font(Font.FontFamily, 9f) }; header.Controls.Add(stepLabel);
            footer = new Panel { Dock = DockStyle.Bottom, Height = 82, BackColor = Color.White };
            footer.Paint += delegate(object sender, PaintEventArgs paint) { using (Pen line = new Pen(Brand.Line)) paint.Graphics.DrawLine(line, 0, 0, footer.Width, 0); };
            back = new BrandButton { Text = "上一步", AutoSize = false, Size = new Size(112, 46), MinimumSize = new Size(0, 0), Location = new Point(36, 18) };
            next = new BrandButton { Text = "下一步  →", Primary = true, AutoSize = false, Size = new Size(176, 46), MinimumSize = new Size(0, 0), Location = new Point(548, 18) };
            // Back is ignored while busy and only moves from pages 1 and 2.
            back.Click += delegate { SaveChoices(); if (!busy && page > 0 && page < 3) ShowPage(page - 1); };
            // Each page's next action either moves to another page or throws, and the catch
            // clauses below turn any throw into feedback.
            next.Click += async delegate {
                try {
                    // Detection runs off the UI thread before the location page opens, so that
                    // page can show the result.
                    if (page == 0) { await RefreshDetection(); ShowPage(1); return; }
                    // approved is reset so that a new assessment always needs a fresh
                    // confirmation.
                    if (page == 1) { SaveChoices(); ValidateChoices(); assessed = deployWanted ? Engine.InspectSkill(detected) : null; approved = false; ShowPage(2); return; }
                    if (page == 2) { SaveChoices(); await InstallNow(); return; }
                    if (page == 4) { Finish(); return; } if (page == 5) ShowPage(1);
                } catch (LocationWriteException exception) {
                    // A location problem goes back to page 1 and shows the message under the path
                    // it concerns. Next stays disabled until the user changes that path.
                    ShowPage(1); if (exception.Application) rootHint.Text = exception.Message; else workspaceHint.Text = exception.Message; next.Enabled = false;
                } catch (Exception exception) { MessageBox.Show(this, exception.Message, "Galsalia", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            };
            footer.Controls.Add(back); footer.Controls.Add(next);
            body = new Panel { Dock = DockStyle.Fill, AutoScroll = false };
            // Adding body first puts it last in docking order, so the header and footer claim
            // their edges before the fill panel takes the rest.
            Controls.Add(body); Controls.Add(header); Controls.Add(footer); AcceptButton = next;
        }
        
        /// <summary>
        /// Places a label in design units, scaled through P and UiFont, inside the current page
        /// body.
        /// </summary>
        private Label TextAt(string text, int x, int y, int w, int h, float size, Color color, bool bold = false) {
            Label label = new Label { Text = text, Location = new Point(P(x), P(y)), Size = new Size(P(w), P(h)), Font = UiFont(size, bold), ForeColor = color }; body.Controls.Add(label); return label;
        }
        
        private void Title(string title, string detail) {
            TextAt(title, 36, 16, 688, 48, 23f, Brand.Ink, true); if (detail.Length > 0) TextAt(detail, 38, 71, 684, 40, 10f, Brand.Muted);
        }
        
        /// <summary>
        /// Shows a path that cannot be typed into; it changes only through the button's chooser
        /// callback. The button starts 3 units higher to centre it against the shorter box.
        /// </summary>
        private TextBox PathAt(string value, int y, EventHandler choose) {
            TextBox box = new TextBox { Text = value, ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, ForeColor = Brand.Muted, Location = new Point(P(38), P(y)), Size = new Size(P(580), P(29)), Font = UiFont(9f) };
            tips.SetToolTip(box, value); body.Controls.Add(box);
            BrandButton change = new BrandButton { Text = "更改", AutoSize = false, MinimumSize = Size.Empty, Size = new Size(P(90), P(34)), Location = new Point(P(633), P(y - 3)), Font = UiFont(9f), Padding = Padding.Empty }; change.Click += choose; body.Controls.Add(change);
            return box;
        }
        
        private void Link(string text, int x, int y, Action action) {
            LinkLabel label = new LinkLabel { Text = text, AutoSize = true, LinkColor = Brand.Teal, Location = new Point(P(x), P(y)), Font = UiFont(9f) };
            // Errors from a link action become a message box, so they never escape the click
            // event.
            label.LinkClicked += delegate { try { action(); } catch (Exception exception) { MessageBox.Show(this, exception.Message, "Galsalia"); } };
            body.Controls.Add(label);
        }
        
        private void SaveChoices() {
            // Only page 2 has live checkboxes, so calls from other pages leave the saved flags
            // untouched.
            if (page == 2) { accepted = agreement != null && agreement.Checked; approved = replacement != null && replacement.Checked; }
        }
        
        private void ShowPage(int number) {
            // Every control on the body is disposed and rebuilt; disposing removes it from the
            // collection, which lets the loop end.
            page = number; rotation.Stop(); body.SuspendLayout();
            while (body.Controls.Count > 0) body.Controls[0].Dispose();
            // Pages 0 to 2 show their step, for example page 1 gives "2 / 3"; the later pages show
            // none.
            next.Enabled = true; back.Visible = page == 1 || page == 2; back.Enabled = true; stepLabel.Text = page < 3 ? (page + 1) + " / 3" : "";
            if (page == 0) { Title("把 AI 用进真实业务。", "让 AI 应用走进每个人的真实工作。"); TextAt("约几分钟完成", 38, 316, 684, 25, 9f, Brand.Muted); next.Text = "下一步  →"; }
            else if (page == 1) {
                // The second line changes when a saved workspace exists but is no longer ready.
                Title("选择位置，准备安装。", state != null && !string.IsNullOrEmpty(state.Workspace) && !Engine.WorkspaceReady(state.Workspace) ? "原资料位置暂不可用。默认新建工作区；找回旧资料可点“更改”。" : "可保留默认位置，也可更改。已有客户资料会继续保留。");
                TextAt("应用安装位置", 38, 111, 520, 24, 10f, Brand.Ink, true); appBox = PathAt(root, 141, delegate { ChooseRoot(); }); Link("免管理员安装", 582, 112, UseRecommendedLocation); rootHint = TextAt("", 38, 171, 684, 16, 8f, Brand.Teal);
                TextAt("客户资料位置", 38, 188, 684, 24, 10f, Brand.Ink, true); workspaceBox = PathAt(workspace, 218, delegate { ChooseWorkspace(); }); workspaceHint = TextAt("", 38, 251, 684, 18, 8f, Brand.Teal);
                // The status has three cases: a check still pending, a found executable with its
                // version and running state, or the detection detail text.
                string status = detected == null ? "正在检查 WorkBuddy…" : (detected.Exe.Length > 0 ? "WorkBuddy " + detected.Version + " · " + (detected.IsRunning ? "正在运行 / 后台" : "已安装") : detected.Detail);
                // This re-check runs synchronously on the UI thread, unlike RefreshDetection.
                TextAt(status, 38, 272, 540, 24, 10f, Brand.Teal, true); Link("重新检测", 633, 274, () => { detected = Engine.Detect(); deployWanted = detected.CanInstall; ShowPage(1); });
                if (detected != null) TextAt(detected.CanInstall ? "技能位置已定位，将自动部署。" : "安装 WorkBuddy 后，可从 Galsalia 继续完成工作台部署。", 38, 300, 684, 25, 9f, Brand.Muted);
                // Offers manual lookup whenever detection is missing or cannot install.
                if (detected == null || !detected.CanInstall) Link("定位 WorkBuddy 程序", 38, 343, ChooseAssistant);
                next.Text = "下一步  →";
                // Runs last, because it needs the hint labels just created and may disable next.
                RefreshLocationHints();
            }
            else if (page == 2) {
                Title("确认后，开始安装。", "桌面、开始菜单和系统应用列表都能找到 Galsalia。");
                SummaryPath("程序", root, 116); SummaryPath("客户资料", workspace, 172); TextAt(deployWanted ? "自动部署：外贸标准技能 V0.4.7" : "安装桌面应用，检测到 WorkBuddy 后继续部署。", 38, 233, 684, 30, 10f, Brand.Teal, true);
                // The backup checkbox exists only when the assessment asks for consent; otherwise
                // replacement is nulled so UpdateAccept and SaveChoices ignore it.
                if (assessed != null && assessed.RequiresConsent) { replacement = new CheckBox { Text = "备份原有同名技能，再安装新版（客户资料保留）", Checked = approved, Location = new Point(P(38), P(278)), Size = new Size(P(684), P(30)) }; replacement.CheckedChanged += delegate { UpdateAccept(); }; body.Controls.Add(replacement); } else replacement = null;
                agreement = new CheckBox { Text = "我已阅读并同意使用与隐私说明", Checked = accepted, Location = new Point(P(38), P(337)), Size = new Size(P(320), P(30)) }; agreement.CheckedChanged += delegate { UpdateAccept(); }; body.Controls.Add(agreement);
                Link("使用许可", 374, 342, delegate { Engine.Open("https://vendor.example/usage?lang=zh"); }); Link("隐私说明", 465, 342, delegate { Engine.Open("https://vendor.example/privacy?lang=zh"); });
                // Next starts disabled here unless the saved choices already satisfy UpdateAccept.
                next.Text = "安装 Galsalia"; UpdateAccept();
            }
            else if (page == 3) {
                // Back is hidden and next disabled while installing; the catch paths in InstallNow
                // move away from this page.
                next.Text = "正在安装…"; next.Enabled = false; back.Visible = false;
                TextAt("正在安装 Galsalia", 38, 20, 684, 28, 10f, Brand.Muted);
                slogan = TextAt(quotes[quoteIndex], 38, 112, 684, 134, 24f, Brand.Ink); slogan.TextAlign = ContentAlignment.MiddleLeft;
                operation = TextAt("正在校验安装资料…", 38, 305, 684, 42, 10f, Brand.Teal);
                body.Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Location = new Point(P(38), P(358)), Size = new Size(P(684), P(5)) });
                // Rotation starts only here, and every later ShowPage call stops it.
                rotation.Start();
            }
            else if (page == 4) {
                // Success is reported only when a deployment was wanted and it finished.
                bool workbenchDeployed = deployWanted && workbenchReady;
                Title("恭喜您！Galsalia 已安装。", workbenchDeployed ? "技能与完整工作区已准备好。" : (deployWanted ? "应用已安装，工作台部署还需完成。请查看安装提示。" : "桌面入口已准备好，可进入应用继续部署。"));
                // Uses state.Workspace, which holds the value returned by Engine.Install.
                if (workbenchDeployed) SummaryPath("客户资料在", state.Workspace, 180);
                SummaryPath("程序安装在", Engine.AppDir, 243); Link("打开程序位置", 38, 312, () => Engine.Open(Engine.AppDir));
                if (notes.Count > 0) Link("查看安装提示（" + notes.Count + "）", 230, 312, () => MessageBox.Show(this, string.Join("\n\n", notes), "Galsalia 安装提示"));
                TextAt("以后从桌面或开始菜单进入；安装包无需保留。", 38, 351, 684, 26, 9f, Brand.Muted);
                next.Text = modal ? "完成" : "完成并打开  →";
            }
            else {
                // The failure page shows the newest note, which InstallNow adds from the error
                // that ended the install.
                Title("这一步尚未完成。", "资料会保留，可返回检查后继续。"); TextAt(notes.Count > 0 ? notes[notes.Count - 1] : "请重新检查安装选择。", 38, 135, 684, 172, 11f, Brand.Muted); next.Text = "返回检查  →";
            }
            body.ResumeLayout(true);
        }
        
        /// <summary>
        /// Long paths are cut with an ellipsis, and the tooltip keeps the full text.
        /// </summary>
        private void SummaryPath(string label, string value, int y) { TextAt(label, 38, y, 684, 22, 9f, Brand.Muted); var valueLabel = TextAt(value, 38, y + 23, 684, 24, 9f, Brand.Ink, false); valueLabel.AutoEllipsis = true; tips.SetToolTip(valueLabel, value); }
        /// <summary>
        /// Next needs the agreement box, and also the backup box when it is present.
        /// </summary>
        private void UpdateAccept() { next.Enabled = agreement != null && agreement.Checked && (replacement == null || replacement.Checked); }
        
        /// <summary>
        /// The finally block re-enables next even when detection throws; the exception then reaches
        /// the next-button handler.
        /// </summary>
        private async Task RefreshDetection() { next.Enabled = false; try { detected = await Task.Run(delegate { return Engine.Detect(); }); deployWanted = detected.CanInstall; } finally { next.Enabled = true; } }
        
        /// <summary>
        /// When root does not exist yet, the dialog opens at its parent folder.
        /// </summary>
        private void ChooseRoot() {
            // The chosen folder gets a Galsalia subfolder unless it is already named so, which
            // keeps the install from spilling into a parent such as Program Files.
            using (FolderBrowserDialog choose = new FolderBrowserDialog { Description = "选择程序位置，将使用其中的 Galsalia 文件夹。默认位置安装时由 Windows 请求授权。", SelectedPath = Directory.Exists(root) ? root : Path.GetDirectoryName(root) }) if (choose.ShowDialog(this) == DialogResult.OK) { root = string.Equals(Path.GetFileName(choose.SelectedPath), "Galsalia", StringComparison.OrdinalIgnoreCase) ? choose.SelectedPath : Path.Combine(choose.SelectedPath, "Galsalia"); appBox.Text = root; tips.SetToolTip(appBox, root); RefreshLocationHints(); }
        }
        
        private void UseRecommendedLocation() {
            root = InstallationPaths.UserAppRoot;
            appBox.Text = root;
            tips.SetToolTip(appBox, root);
            RefreshLocationHints();
            // Focus moves to next only when the new location passed its checks.
            if (next.Enabled) next.Focus();
        }
        
        /// <summary>
        /// Each check returns an empty string when the location is usable; any text is shown as the
        /// hint.
        /// </summary>
        private void RefreshLocationHints() {
            if (page != 1 || rootHint == null || workspaceHint == null) return;
            rootHint.Text = InstallationLocation.Check(root, true);
            workspaceHint.Text = InstallationLocation.Check(workspace, false);
            // An existing versioned app folder under root must also pass the check, since the
            // install writes inside it.
            if (rootHint.Text.Length == 0 && Directory.Exists(Path.Combine(root, "app-0.1.0-preview.32"))) rootHint.Text = InstallationLocation.Check(Path.Combine(root, "app-0.1.0-preview.32"), true);
            // Next is enabled before the admin notice is added, so that notice informs without
            // blocking.
            next.Enabled = rootHint.Text.Length == 0 && workspaceHint.Text.Length == 0;
            if (rootHint.Text.Length == 0 && ProgramFilesAccess.IsRoot(root)) rootHint.Text = "安装时，Windows 将请求管理员授权。";
        }
        
        private void ChooseWorkspace() {
            // A folder that is already a ready workspace is used as chosen; otherwise a workspace
            // inside it is proposed. If that proposal equals the unavailable saved workspace,
            // eight hex digits from a new GUID are appended so the old location is not reused.
            using (FolderBrowserDialog choose = new FolderBrowserDialog { Description = "选择已有Galsalia工作区；或选择上级文件夹新建，旧资料保留原处。", SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) }) if (choose.ShowDialog(this) == DialogResult.OK) { workspace = Engine.WorkspaceReady(choose.SelectedPath) ? choose.SelectedPath : Engine.ProposedWorkspace(choose.SelectedPath); if (state != null && !string.IsNullOrEmpty(state.Workspace) && !Engine.WorkspaceReady(state.Workspace) && Engine.SamePath(workspace, state.Workspace)) workspace = workspace + "-新工作区-" + Guid.NewGuid().ToString("N").Substring(0, 8); workspaceBox.Text = workspace; tips.SetToolTip(workspaceBox, workspace); RefreshLocationHints(); }
        }
        
        private void ChooseAssistant() {
            // Detection is rerun for the chosen executable, and the location page is rebuilt to
            // show the result.
            using (OpenFileDialog choose = new OpenFileDialog { Title = "选择已安装的 WorkBuddy.exe", Filter = "WorkBuddy|WorkBuddy.exe", CheckFileExists = true }) if (choose.ShowDialog(this) == DialogResult.OK) { detected = Engine.Detect(choose.FileName); deployWanted = detected.CanInstall; ShowPage(1); }
        }
        
        /// <summary>
        /// Throws at the first problem found; LocationWriteException's first argument tells the
        /// caller whether the program root or the workspace was at fault.
        /// </summary>
        private void ValidateChoices() {
            root = InstallationPaths.ValidateRoot(root);
            Engine.PlainPath(root); Engine.PlainPath(workspace);
            // The trailing separator makes the prefix test whole-folder only: C:\App does not
            // match C:\AppData, but does match C:\App\data.
            string rootPrefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, workspacePrefix = Path.GetFullPath(workspace).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Rejects either folder lying inside the other, including the same folder: with root
            // C:\App\, the workspace C:\App\data\ starts with the root prefix and throws.
            if (rootPrefix.StartsWith(workspacePrefix, StringComparison.OrdinalIgnoreCase) || workspacePrefix.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) throw new Exception("客户资料请选择程序安装目录之外的位置。");
            // Deployment needs a detection that can install; without one the user is pointed back
            // to the check.
            if (deployWanted && (detected == null || !detected.CanInstall)) throw new Exception(detected == null ? "请先检查 WorkBuddy。" : detected.Detail);
            string rootProblem = InstallationLocation.Check(root, true);
            if (rootProblem.Length > 0) throw new LocationWriteException(true, rootProblem);
            if (Directory.Exists(Path.Combine(root, "app-0.1.0-preview.32"))) { rootProblem = InstallationLocation.Check(Path.Combine(root, "app-0.1.0-preview.32"), true); if (rootProblem.Length > 0) throw new LocationWriteException(true, rootProblem); }
            string workspaceProblem = InstallationLocation.Check(workspace, false);
            if (workspaceProblem.Length > 0) throw new LocationWriteException(false, workspaceProblem);
        }
        
        /// <summary>
        /// Assumes page 2, where the consent flags were just saved.
        /// </summary>
        private async Task InstallNow() {
            // Returns quietly without consent; UpdateAccept already keeps next disabled in that
            // case.
            if (!accepted) return; if (assessed != null && assessed.RequiresConsent && !approved) return;
            // Checks run again right before writing. busy is set before the progress page shows,
            // which blocks closing and going back.
            ValidateChoices(); Engine.SelectProgramRoot(root); busy = true; workbenchReady = false; notes.Clear(); ShowPage(3);
            // Progress text comes from the worker thread, so it is posted to the UI thread, and
            // dropped if the form has no handle or the label is gone.
            Action<string> update = delegate(string text) { if (IsHandleCreated) BeginInvoke(new Action(delegate { if (operation != null && !operation.IsDisposed) operation.Text = text; })); };
            // Desktop install comes first and its notes are kept. A failed workbench deployment
            // only adds a note, and the run still ends on page 4. The assessment is passed on only
            // when the replacement was approved.
            try { await Task.Run(delegate { notes.AddRange(Engine.InstallDesktop(update)); if (deployWanted) { try { state = Engine.Install(workspace, detected, state, approved ? assessed : null, update); workbenchReady = true; } catch (Exception exception) { notes.Add("工作台部署还需完成：" + exception.Message); } } }); OperationalReporting.TrySync(false); busy = false; ShowPage(4); Notify(); }
            catch (OperationCanceledException exception) { busy = false; ShowPage(2); TextAt(exception.Message, 38, 314, 684, 18, 8f, Brand.Muted); }
            catch (Exception exception) { busy = false; notes.Add(exception.Message); ShowPage(5); }
        }
        
        /// <summary>
        /// Shows a five-second tray balloon. Any failure is ignored, and the icon is disposed when
        /// the form closes.
        /// </summary>
        private void Notify() {
            try { notice = new NotifyIcon { Icon = Icon, Text = "Galsalia", Visible = true, BalloonTipTitle = "Galsalia 已安装", BalloonTipText = "从桌面或开始菜单打开 Galsalia，开始使用。" }; notice.ShowBalloonTip(5000); } catch { }
        }
        
        /// <summary>
        /// Opened from the app, it just closes with OK. Otherwise it starts the app with this
        /// process's id, then closes; if the start fails, the window stays open with a hint.
        /// </summary>
        private void Finish() {
            if (modal) { DialogResult = DialogResult.OK; Close(); return; }
            try { Process.Start(new ProcessStartInfo(WindowsIntegration.AppExe, "--app --wait-for-pid " + Process.GetCurrentProcess().Id) { UseShellExecute = false }); Close(); }
            catch (Exception exception) { MessageBox.Show(this, "可从桌面打开 Galsalia。\n" + exception.Message, "Galsalia"); }
        }
        
        /// <summary>
        /// Fills in sample detection, assessment and state so any page can be rendered without a
        /// real install. Rotation is stopped afterwards because page 3 starts it.
        /// </summary>
        internal void RenderPreview(int number) {
            detected = new Detection { Exe = @"D:\Program Files\WorkBuddy\WorkBuddy.exe", Version = "5.8.3.0", CanInstall = true, IsRunning = true };
            if (number == 2) assessed = new SkillAssessment { RequiresConsent = true };
            if (number == 4) { state = new LocalState { InstallationComplete = true }; workbenchReady = true; }
            ShowPage(number);
            rotation.Stop();
        }
        
        /// <summary>
        /// The DPI must be set before FitWindow, which computes compact and every size from it.
        /// </summary>
        internal void RenderDpiPreview(int number, float dpi, Rectangle area) {
            layoutDpi = dpi;
            FitWindow(area);
            RenderPreview(number);
        }
    }
}
