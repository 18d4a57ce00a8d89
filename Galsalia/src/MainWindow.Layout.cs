/*
 * Builds the main window's desktop interface in code and switches the content between pages.
 * RenderDesktopPreview disposes every control, fits the form to the given DPI and work area,
 * rebuilds the shell (header, sidebar, scrolling content, footer) in Compose, and then draws one
 * page. Each page calls Page to clear the content and refresh the sidebar, then adds controls
 * through Card, LabelOf, ButtonOf and Row, and rebinds the footer buttons through Actions. Every
 * size and font goes through U and DesktopFont, which read desktopDpi and desktopCompact, so
 * DesktopMetrics must run before Compose. Fit runs whenever content resizes or gains a control,
 * and keeps child widths matched to the visible area.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace CalraDex {
  internal sealed partial class MainWindow : Form {
    internal void RenderDesktopPreview(float dpi, Rectangle area, string pageName) {
      while (Controls.Count > 0) Controls[0].Dispose();
      // The 24-pixel margin here matches the 24 that DesktopMetrics subtracts from the work area.
      MaximumSize = new Size(area.Width - 24, area.Height - 24);
      desktopDpi = dpi;
      // DesktopMetrics sets desktopCompact, which U and DesktopFont read, so it must come before
      // Compose.
      DesktopMetrics(dpi, area);
      Compose();
      // Picks the page from the name. For a name starting with "products", any text after the
      // first dash becomes the argument, so "products-a-b" passes "a-b"; plain "products" passes
      // "current". Names that match no page fall back to Home.
      if (pageName.StartsWith("account")) DesktopAccountPage();
      else if (pageName == "updates") Updates();
      else if (pageName == "about") AboutDesktop();
      else if (pageName == "settings") AppSettings();
      else if (pageName.StartsWith("products")) RenderProductPreview(pageName.Contains("-") ? pageName.Substring(pageName.IndexOf('-') + 1) : "current");
      else Home();
      // Runs after the page is built so that the sidebar footer reflects the final state.
      UpdateAccountFooter();
    }

    private void AppSettings() {
      // Sets the flag that ReportingSettings consumes, so the reporting card is added once for
      // each settings page.
      reportingSettingsPending = true;
      Page("APPLICATION", "应用设置。", "应用已保存在电脑中，可独立于下载的安装包运行。");
      Card("Galsalia · V0.1.0-preview.32", Engine.AppDir);
      content.Controls.Add(ButtonOf("应用版本与更新", delegate { Updates(); }));
      ReportingSettings();
      FlowLayoutPanel actions = Row();
      actions.Controls.Add(ButtonOf("打开程序位置", delegate { Open(Engine.AppDir); }));
      actions.Controls.Add(ButtonOf("修复桌面入口", delegate {
        try {
          // An empty list gives the success message. Otherwise each skipped entry is shown on its
          // own line.
          List<string> skipped = WindowsIntegration.RepairShortcuts();
          MessageBox.Show(this, skipped.Count == 0 ? "桌面与开始菜单入口已恢复。" : string.Join("\r\n", skipped), "Galsalia");
        } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Galsalia"); }
      }));
      actions.Controls.Add(ButtonOf("支持与反馈", delegate { Help(); }));
      content.Controls.Add(actions);
      Card("卸载与资料保留", "在 Windows 系统设置的“已安装的应用”中搜索 Galsalia，即可卸载。卸载时保留客户工作区、助手技能和历史备份。");
      // The footer's secondary slot holds the uninstall action here, so the back button becomes
      // the uninstall button.
      Actions("系统应用列表", delegate { Open("ms-settings:appsfeatures"); }, "退出并卸载", delegate {
        try {
          // The uninstaller receives this process's id after --wait-for-pid. If starting it
          // throws, the catch skips allowExit and Close, so the window stays open.
          Process.Start(new ProcessStartInfo(WindowsIntegration.Uninstaller, "--wait-for-pid " + Process.GetCurrentProcess().Id) { UseShellExecute = false });
          allowExit = true; Close();
        } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Galsalia"); }
      }, "");
    }

    private void ReportingSettings() {
      // Returns early unless AppSettings armed the flag just before. Clearing the flag stops a
      // second call from adding a duplicate card.
      if (!reportingSettingsPending) return;
      reportingSettingsPending = false;
      FlowLayoutPanel foundation = Card("基础运行统计", "仅回报随机安装标识、应用和助手版本、系统类型及运行时联网状态。从托盘退出后停止；不读取客户文件、邮件、工作区路径或硬件指纹。");
      CheckBox choice = new CheckBox { Text = "允许基础安装与在线统计", Checked = OperationalReporting.Enabled, AutoSize = true, Margin = new Padding(0, U(4), 0, U(12)) };
      bool reverting = false;
      // If SetEnabled throws, the box is flipped back. That flip raises CheckedChanged again, and
      // the reverting flag makes that second call return early instead of calling SetEnabled with
      // the old value.
      choice.CheckedChanged += delegate {
        if (reverting) return;
        try { OperationalReporting.SetEnabled(choice.Checked); }
        catch (Exception ex) { reverting = true; choice.Checked = !choice.Checked; reverting = false; MessageBox.Show(this, ex.Message, "Galsalia"); }
      };
      foundation.Controls.Add(choice);
      foundation.Controls.Add(ButtonOf("查看隐私说明", delegate { Open("https://vendor.example/privacy?lang=zh"); }));
    }


    private void Help() {
      Page("SUPPORT", "把具体问题带回来。", "提供应用版本、助手版本、当前步骤和脱敏截图。");
      Card("当前版本", "Galsalia 0.1.0-preview.32\r\n免费基础技能 V0.4.7\r\nWindows · 自动识别 WorkBuddy 安装位置与版本。");
      Card("你的文件仍由你管理", "客户资料保存在选定工作区。应用不自动发信，不上传客户文件；所选助手处理资料时适用该助手的服务条款。");
      // The back slot is reused as a link to the application settings page.
      Actions("联系支持  →", delegate { Open("https://vendor.example/contact?lang=zh"); }, "应用与安装", delegate { AppSettings(); });
    }

    private void OpenGuide() {
      // Returns without action when no state is loaded.
      if (state == null) return;
      string path = Engine.GuidePath(state);
      // Uses the start page in the workspace when the guide file that Engine.GuidePath returns
      // does not exist.
      if (!File.Exists(path)) path = Path.Combine(state.Workspace, "01-开始实操.html");
      Open(path);
    }

    /// <summary>
    /// Every open in this window goes through here, so any failure becomes a message box rather
    /// than an unhandled exception.
    /// </summary>
    private void Open(string target) {
      try { Engine.Open(target); }
      catch (Exception ex) { MessageBox.Show(this, "未能打开这个入口。\r\n" + ex.Message, "Galsalia"); }
    }

    /// <summary>
    /// Converts a size given at 96 DPI into pixels for the current DPI and compact factor. For
    /// example, at 144 DPI with a factor of 0.8, U(100) gives round(100 × 1.5 × 0.8) = 120.
    /// </summary>
    private int U(int value) { return (int)Math.Round(value * desktopDpi / 96F * desktopCompact); }
    private Font DesktopFont(float points, bool bold = false) {
      // The key includes the DPI and compact factor, so a rescale creates new fonts and returning
      // to an earlier scale reuses the cached ones.
      string key = points + ":" + bold + ":" + desktopDpi + ":" + desktopCompact;
      Font font;
      // The size is in pixels, so 10 points at 96 DPI with a factor of 1 gives about 13.3 pixels.
      if (!desktopFonts.TryGetValue(key, out font)) { font = new Font("Microsoft YaHei UI", points * desktopDpi / 72F * desktopCompact, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel); desktopFonts.Add(key, font); }
      return font;
    }
    private void DesktopMetrics(float dpi, Rectangle area) {
      desktopDpi = dpi;
      // Measures the window chrome so that the later sizes can add it to client dimensions.
      int borders = Width - ClientSize.Width, chromeHeight = Height - ClientSize.Height;
      // The factor is the largest scale at which a 960×620 design fits the area less 24 pixels and
      // chrome. It is capped at 1. For example, with a 1280×680 area at 144 DPI, 16-pixel borders
      // and 39-pixel chrome, the width ratio is 1240/1440 ≈ 0.86 and the height ratio is 617/930 ≈
      // 0.66, giving 0.66.
      desktopCompact = Math.Min(1F, Math.Min((area.Width - 24F - borders) / (960F * dpi / 96F), (area.Height - 24F - chromeHeight) / (620F * dpi / 96F)));
      // Keeps the factor at 0.3 or above, even if the design then overflows a very small area.
      desktopCompact = Math.Max(.3F, desktopCompact);
      Font = DesktopFont(10F);
      MinimumSize = new Size(U(960) + borders, U(620) + chromeHeight);
      // If the form did not take the whole requested minimum size, the ratio falls below 1, and
      // the compact factor shrinks by the same ratio before the font and minimum size are rebuilt.
      float scale = Math.Min(1F, Math.Min((MinimumSize.Width - borders) / (float)U(960), (MinimumSize.Height - chromeHeight) / (float)U(620)));
      if (scale < 1F) { desktopCompact *= scale; Font = DesktopFont(10F); MinimumSize = new Size(U(960) + borders, U(620) + chromeHeight); }
      // Aims for a 1080×720 design client area, but never larger than the work area less the
      // margin and chrome.
      ClientSize = new Size(Math.Min(U(1080), area.Width - 24 - borders), Math.Min(U(720), area.Height - 24 - chromeHeight));
      // Centres the window in the work area.
      Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
    }
    private Label LabelOf(string text, int size, Color color, bool bold = false) {
      // A height of 0 in MaximumSize leaves the height unbounded, so the text wraps at the width
      // limit. Fit later replaces this width.
      return new Label { Text = text, AutoSize = true, MaximumSize = new Size(U(780), 0), Font = DesktopFont(size, bold), ForeColor = color, Margin = new Padding(0, 0, 0, U(14)) };
    }
    private BrandButton ButtonOf(string text, EventHandler click, bool accent = false) {
      BrandButton button = new BrandButton { Text = text, Primary = accent, Font = DesktopFont(10F, true), Padding = new Padding(U(18), U(8), U(18), U(8)), MinimumSize = new Size(U(120), U(44)), Margin = new Padding(0, 0, U(12), U(10)) };
      button.Click += click;
      return button;
    }
    private FlowLayoutPanel Row() { return new FlowLayoutPanel { Tag = "row", AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Margin = new Padding(0, 0, 0, U(8)), MaximumSize = new Size(U(780), 0) }; }
    /// <summary>
    /// Adds the card to content immediately and returns it so that callers can add more controls,
    /// as ReportingSettings does. The "card" tag makes FitContent set the card's width to the full
    /// content width.
    /// </summary>
    private FlowLayoutPanel Card(string title, string text) {
      FlowLayoutPanel card = new FlowLayoutPanel { Tag = "card", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.White, Padding = new Padding(U(22), U(18), U(22), U(8)), Margin = new Padding(0, 0, 0, U(18)) };
      card.Controls.Add(LabelOf(title, 12, Brand.Ink, true));
      card.Controls.Add(LabelOf(text, 10, Brand.Muted, false));
      content.Controls.Add(card);
      Fit();
      return card;
    }

    private void Compose() {
      SuspendLayout();
      // The width is set here because the help button's position is computed from ClientSize.Width
      // and then anchored to the right.
      desktopHeader = new Panel { Dock = DockStyle.Top, Width = ClientSize.Width, Height = U(96), BackColor = Brand.Canvas };
      desktopLogo = new PictureBox { Image = Brand.LoadLogo(), SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(U(28), U(23)), Size = new Size(U(42), U(42)) };
      // The logo image is loaded fresh for each header, so it is released together with the
      // PictureBox. It is held here because Mono clears PictureBox.Image before Disposed runs.
      Image logoImage = desktopLogo.Image; desktopLogo.Disposed += delegate { logoImage.Dispose(); };
      desktopBrand = new Label { Text = "Galsalia", Location = new Point(U(83), U(17)), Size = new Size(U(260), U(38)), Font = DesktopFont(19F, true), TextAlign = ContentAlignment.MiddleLeft, ForeColor = Brand.Ink };
      desktopTagline = new Label { Text = "示例品牌 · PRACTICAL AI", Location = new Point(U(84), U(55)), Size = new Size(U(270), U(22)), Font = DesktopFont(8F), ForeColor = Brand.Muted };
      desktopHelp = new Button { Text = "帮助与支持  ⌄", FlatStyle = FlatStyle.Flat, BackColor = Brand.Canvas, ForeColor = Brand.Ink, Font = DesktopFont(10F), Size = new Size(U(156), U(42)), Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(ClientSize.Width - U(184), U(26)), Cursor = Cursors.Hand };
      desktopHelp.FlatAppearance.BorderSize = 0;
      BuildHelpMenu();
      // Opens the menu directly below the button.
      desktopHelp.Click += delegate { desktopHelpMenu.Show(desktopHelp, new Point(0, desktopHelp.Height)); };
      desktopHeader.Controls.Add(desktopLogo); desktopHeader.Controls.Add(desktopBrand); desktopHeader.Controls.Add(desktopTagline); desktopHeader.Controls.Add(desktopHelp);
      // Draws a one-pixel divider along the header's bottom edge.
      desktopHeader.Paint += delegate(object sender, PaintEventArgs e) { using (Pen pen = new Pen(Brand.Line)) e.Graphics.DrawLine(pen, 0, desktopHeader.Height - 1, desktopHeader.Width, desktopHeader.Height - 1); };

      desktopBody = new Panel { Dock = DockStyle.Fill };
      desktopSide = new Panel { Dock = DockStyle.Left, Width = U(232), BackColor = Brand.Ink };
      Label label = new Label { Dock = DockStyle.Top, Height = U(66), Padding = new Padding(U(24), U(27), 0, 0), Text = "工作空间", ForeColor = Color.FromArgb(156, 190, 182), Font = DesktopFont(8F) };
      sideMenu = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(U(16), 0, U(16), 0), AutoScroll = false };
      desktopAccountPanel = new Panel { Dock = DockStyle.Bottom, Height = U(114), Padding = new Padding(U(24), U(12), U(24), U(16)) };
      cultureLabel = new Label(); rotationToggle = new LinkLabel();
      AddAccountFooter(desktopAccountPanel);
      // Docking is processed from the last added control, so the top label and the bottom account
      // panel claim their space before sideMenu fills the rest.
      desktopSide.Controls.Add(sideMenu); desktopSide.Controls.Add(desktopAccountPanel); desktopSide.Controls.Add(label);

      Panel center = new Panel { Dock = DockStyle.Fill };
      content = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(U(32), U(28), U(28), U(22)), Margin = Padding.Empty, BackColor = Brand.Canvas };
      footer = new Panel { Dock = DockStyle.Bottom, Height = U(96), BackColor = Color.White };
      footer.Paint += delegate(object sender, PaintEventArgs e) { using (Pen pen = new Pen(Brand.Line)) e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0); };
      agreementRow = new Panel { Dock = DockStyle.Top, Height = U(35), Visible = false };
      agree = new CheckBox { Text = "我已阅读并同意使用许可", AutoSize = true, Font = DesktopFont(9F), Location = new Point(U(28), U(8)) };
      agree.CheckedChanged += delegate { UpdateInstallButton(); };
      agreementRow.Controls.Add(agree);
      LinkLabel guide = new LinkLabel { Text = "阅读说明", AutoSize = true, Font = DesktopFont(9F), LinkColor = Brand.Teal, Location = new Point(U(265), U(8)) };
      guide.LinkClicked += delegate { Open("https://vendor.example/usage?lang=zh"); };
      agreementRow.Controls.Add(guide);
      actionRow = new Panel { Dock = DockStyle.Fill };
      // Both buttons start with empty handlers. Actions attaches the real ones. Auto-sizing,
      // minimum size and padding are cleared so that LayoutActions controls the bounds completely.
      primary = ButtonOf("开始使用  →", delegate {}, true); primary.AutoSize = false; primary.MinimumSize = Size.Empty; primary.Padding = Padding.Empty;
      back = ButtonOf("返回工作台", delegate {}, false); back.AutoSize = false; back.MinimumSize = Size.Empty; back.Padding = Padding.Empty;
      footerHint = new Label { Font = DesktopFont(9F), ForeColor = Brand.Muted, TextAlign = ContentAlignment.MiddleLeft };
      actionRow.Controls.Add(footerHint); actionRow.Controls.Add(back); actionRow.Controls.Add(primary);
      // The primary button is placed from actionRow's width, so it must be laid out again on every
      // resize.
      actionRow.Resize += delegate { LayoutActions(); };
      footer.Controls.Add(actionRow); footer.Controls.Add(agreementRow);
      center.Controls.Add(content); center.Controls.Add(footer);
      desktopBody.Controls.Add(center); desktopBody.Controls.Add(desktopSide);
      // The header is added last so that it docks to the top before the body fills the remaining
      // space.
      Controls.Add(desktopBody); Controls.Add(desktopHeader);
      // These handlers keep content widths in step with size changes and with controls that pages
      // add.
      content.Resize += delegate { Fit(); };
      content.ControlAdded += delegate { Fit(); };
      ResumeLayout(true);
      // Runs after ResumeLayout so that actionRow has its docked width.
      LayoutActions();
    }

    private void LayoutActions() {
      if (primary == null || actionRow == null) return;
      // The button is the text width plus padding, clamped between U(176) and U(280). At a factor
      // of 1, a 90-pixel label gives 126, which is raised to 176. The button sits U(28) from the
      // right edge.
      int width = Math.Max(U(176), TextRenderer.MeasureText(primary.Text, primary.Font).Width + U(36));
      width = Math.Min(U(280), width);
      primary.SetBounds(actionRow.Width - width - U(28), U(18), width, U(46));
      int left = U(28);
      // The back button is placed only when a back handler is bound. Otherwise the hint starts at
      // the left margin.
      if (backAction != null) {
        int backWidth = Math.Max(U(110), TextRenderer.MeasureText(back.Text, back.Font).Width + U(30));
        back.SetBounds(left, U(18), backWidth, U(46));
        left = back.Right + U(16);
      }
      // The hint fills the gap up to U(20) before the primary button, and its width is never
      // negative.
      footerHint.SetBounds(left, U(18), Math.Max(0, primary.Left - left - U(20)), U(46));
    }

    private void Actions(string text, EventHandler action, string previous = "", EventHandler prior = null, string hint = "", bool licence = false) {
      // Removes the handlers from the previous page before attaching new ones, so that clicks do
      // not pile up across pages. primaryAction and backAction remember what is currently
      // attached.
      if (primaryAction != null) primary.Click -= primaryAction;
      if (backAction != null) back.Click -= backAction;
      primaryAction = action; backAction = prior;
      if (action != null) primary.Click += action;
      if (prior != null) back.Click += prior;
      primary.Text = text; primary.Enabled = true;
      // A null prior hides the back button. LayoutActions then also skips positioning it.
      back.Text = previous; back.Visible = prior != null;
      footerHint.Text = hint;
      agreementRow.Visible = licence;
      // Makes the footer taller when the licence row is shown, so the row fits above the buttons.
      footer.Height = U(licence ? 128 : 96);
      // Enter triggers the primary button on every page.
      AcceptButton = primary;
      LayoutActions();
    }

    private void Side(bool wizard, int step = 0) {
      while (sideMenu.Controls.Count > 0) sideMenu.Controls[0].Dispose();
      // Appends the pending-decision count to the title when it is above zero.
      AddNavigation("我的工作台" + (pendingDecisionCount > 0 ? " · " + pendingDecisionCount : ""), "home", () => Home(), true);
      AddNavigation(updateReady || productUpdatesAvailable ? "产品中心 · 新" : "产品中心", "products", () => ProductCenter(), false);
    }

    private void AddNavigation(string title, string key, Action action, bool workspace) {
      SidebarButton button = new SidebarButton {
        Text = title, Selected = desktopSection == key, Workspace = workspace, ScaleFactor = desktopDpi / 96F * desktopCompact,
        Size = new Size(U(200), U(52)), Margin = new Padding(0, 0, 0, U(10)), Font = DesktopFont(workspace ? 11F : 10F, true), Cursor = Cursors.Hand
      };
      button.Click += delegate { action(); };
      sideMenu.Controls.Add(button);
    }

    private void Page(string kicker, string title, string description = "", bool wizard = false, int step = 0) {
      updatesPage = false;
      accountPage = false;
      productPage = false;
      workspacePageActive = false;
      // The section is derived from the kicker, and the account tests come first. For example,
      // "APPLICATION" maps to "products" and "ABOUT GALSALIA" maps to "support". Any other kicker
      // maps to "home". Side runs after this step, so the selection matches.
      desktopSection = kicker.Contains("ACCOUNT") || kicker.Contains("CONNECT") ? "account" : kicker.Contains("PRODUCT") || kicker.Contains("SKILLS") || kicker.Contains("APPLICATION") ? "products" : kicker.Contains("SUPPORT") || kicker.Contains("ABOUT") ? "support" : "home";
      content.SuspendLayout();
      // Scrolling is turned off only for the product center page.
      content.AutoScroll = kicker != "PRODUCT CENTER";
      while (content.Controls.Count > 0) content.Controls[0].Dispose();
      showcase = null;
      // Each new page starts scrolled to the top.
      content.AutoScrollPosition = Point.Empty;
      // These three pages drop the kicker label and use tighter top and bottom padding (16 and 8
      // instead of 28 and 22).
      bool compactHeader = kicker == "YOUR WORKSPACE" || kicker == "PRODUCT CENTER" || kicker == "YOUR ACCOUNT";
      content.Padding = new Padding(U(32), U(compactHeader ? 16 : 28), U(28), U(compactHeader ? 8 : 22));
      Side(wizard, step);
      if (!compactHeader) content.Controls.Add(LabelOf(kicker, 9, Brand.Teal, true));
      content.Controls.Add(LabelOf(title, kicker == "YOUR WORKSPACE" ? 16 : 24, Brand.Ink, true));
      if (!string.IsNullOrEmpty(description)) content.Controls.Add(LabelOf(description, 11, Brand.Muted, false));
      content.ResumeLayout(true);
      Fit();
    }

    private void Fit() {
      // The flag prevents re-entry, because resizing children can raise content's Resize again.
      // Fitting is skipped while content is narrower than U(200), as it is before the first
      // layout.
      if (fittingDesktop || content == null || content.ClientSize.Width < U(200)) return;
      fittingDesktop = true;
      try {
        // Example at a factor of 1: an 800-pixel client with 60 pixels of padding and a 17-pixel
        // scrollbar gives 723, never less than U(260).
        int width = Math.Max(U(260), content.ClientSize.Width - content.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
        foreach (Control item in content.Controls) FitContent(item, width);
        LayoutActions();
      } finally { fittingDesktop = false; }
    }
    private void FitContent(Control item, int width) {
      Label label = item as Label; if (label != null) { label.MaximumSize = new Size(width, 0); return; }
      FlowLayoutPanel panel = item as FlowLayoutPanel;
      // Cards get exactly the available width, while other panels are only capped. Children get
      // the width less the panel padding, at least U(180). A 723-pixel card with 44 pixels of
      // padding gives 679.
      if (panel != null) { if (Convert.ToString(panel.Tag) == "card") { panel.MinimumSize = new Size(width, 0); panel.MaximumSize = new Size(width, 0); } else { panel.MinimumSize = Size.Empty; panel.MaximumSize = new Size(width, 0); } foreach (Control child in panel.Controls) FitContent(child, Math.Max(U(180), width - panel.Padding.Horizontal)); return; }
      CheckBox check = item as CheckBox;
      if (check != null) { check.MaximumSize = new Size(width, 0); if (!check.AutoSize) check.Width = width; }
      // Controls that do not size to their text are stretched to the full width.
      if (item is TextBox || item is ProgressBar || item is FeatureShowcase) item.Width = width; if (Convert.ToString(item.Tag) == "inbox-toolbar") item.Width = width;
      // The workspace browser takes the height left after the padding, its own margin and every
      // other child's height and margins, and keeps at least U(260).
      if (Convert.ToString(item.Tag) == "workspace-browser") { item.Width = width; int used = content.Padding.Vertical + item.Margin.Vertical; foreach (Control other in content.Controls) if (other != item) used += other.Height + other.Margin.Vertical; item.Height = Math.Max(U(260), content.ClientSize.Height - used); }
    }

    private void BuildHelpMenu() {
      // Disposes the previous menu first, because Compose rebuilds it at the current scale on
      // every render.
      if (desktopHelpMenu != null) desktopHelpMenu.Dispose();
      desktopHelpMenu = new ContextMenuStrip { Font = DesktopFont(10F), ShowImageMargin = false, Padding = new Padding(U(4)) };
      AddHelpItem("使用文档", delegate { Open("https://vendor.example/docs/index?lang=zh"); });
      AddHelpItem("常见问题", delegate { Open("https://vendor.example/library?lang=zh#faq"); });
      AddHelpItem("加入共创计划", delegate { Open("https://vendor.example/community?lang=zh"); });
      AddHelpItem("申请试用", delegate { Open("https://vendor.example/community?lang=zh#apply"); });
      desktopHelpMenu.Items.Add(new ToolStripSeparator());
      AddHelpItem("产品支持与反馈", delegate { Open("https://vendor.example/contact?lang=zh#product-support"); });
      AddHelpItem("业务咨询", delegate { Open("https://vendor.example/contact?lang=zh#business-inquiry"); });
      AddHelpItem("联系我们", delegate { Open("https://vendor.example/contact?lang=zh#contact-details"); });
      desktopHelpMenu.Items.Add(new ToolStripSeparator());
      AddHelpItem("关于 Galsalia", delegate { AboutDesktop(); });
      // Switches to the updates page before starting the check.
      AddHelpItem("检查更新", delegate { Updates(); CheckUpdatesFromMenu(); });
    }

    private void AddHelpItem(string title, Action action) {
      ToolStripMenuItem item = new ToolStripMenuItem(title) { Padding = new Padding(U(12), U(6), U(16), U(6)) };
      item.Click += delegate { action(); };
      desktopHelpMenu.Items.Add(item);
    }

    private void AboutDesktop() {
      Page("ABOUT GALSALIA", "Galsalia", "把 AI 用进真实业务。");
      // Adds the preview note only when the installed version string contains "preview".
      Card("版本信息", "桌面应用 0.1.0-preview.32\r\n外贸标准技能 V0.4.7" + (WindowsIntegration.Version.Contains("preview") ? "\r\n当前为预览测试版。" : ""));
      Card("让 AI 应用走进每个人的真实工作。", "示例品牌 · PRACTICAL AI");
      Actions("检查更新  →", delegate { Updates(); CheckUpdatesFromMenu(); }, "访问官网", delegate { Open("https://vendor.example/about?lang=zh"); });
    }
  }
}
