using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CalraDex {
  internal sealed partial class MainWindow : Form {
    /// <summary>
    /// The side panel's footer: the rotating culture line with its pause/resume link, and under it
    /// who is signed in with the link to the account page. Compose has already created
    /// cultureLabel and rotationToggle; they are set up and placed here.
    /// </summary>
    private void AddAccountFooter(Panel panel) {
      Color soft = Color.FromArgb(156, 190, 182), rule = Color.FromArgb(40, 76, 86);
      panel.Paint += delegate(object sender, PaintEventArgs e) { using (Pen pen = new Pen(rule)) e.Graphics.DrawLine(pen, 0, 0, panel.Width, 0); };
      cultureLabel.Dock = DockStyle.Fill; cultureLabel.Text = culture[cultureIndex]; cultureLabel.ForeColor = soft; cultureLabel.Font = DesktopFont(8F); cultureLabel.AutoEllipsis = true;
      rotationToggle.Dock = DockStyle.Bottom; rotationToggle.Height = U(18); rotationToggle.Font = DesktopFont(8F); rotationToggle.LinkColor = soft; rotationToggle.ActiveLinkColor = Color.White; rotationToggle.LinkBehavior = LinkBehavior.HoverUnderline;
      rotationToggle.Text = rotation.Enabled ? "暂停轮播" : "继续轮播";
      rotationToggle.LinkClicked += delegate { rotation.Enabled = !rotation.Enabled; rotationToggle.Text = rotation.Enabled ? "暂停轮播" : "继续轮播"; };
      Panel account = new Panel { Dock = DockStyle.Bottom, Height = U(40), Padding = new Padding(0, U(6), 0, 0) };
      account.Paint += delegate(object sender, PaintEventArgs e) { using (Pen pen = new Pen(rule)) e.Graphics.DrawLine(pen, 0, 0, account.Width, 0); };
      accountFooterIdentity = new Label { Dock = DockStyle.Fill, Text = "未登录", ForeColor = Color.White, Font = DesktopFont(8F), AutoEllipsis = true };
      accountFooterAction = new LinkLabel { Dock = DockStyle.Right, AutoSize = true, Text = "注册 / 登录", Font = DesktopFont(8F, true), LinkColor = Brand.Mint, ActiveLinkColor = Color.White, LinkBehavior = LinkBehavior.HoverUnderline };
      accountFooterAction.LinkClicked += delegate { Account(); };
      // Later-added controls dock first: the link takes the right edge, the identity the rest;
      // the account row takes the bottom, the culture line fills what is above it.
      account.Controls.Add(accountFooterIdentity); account.Controls.Add(accountFooterAction);
      panel.Controls.Add(cultureLabel); panel.Controls.Add(rotationToggle); panel.Controls.Add(account);
    }

    /// <summary>
    /// A details list in the workspace style. The first column takes half of the width, the others
    /// share the rest, with the same U(250) floor as the decision list.
    /// </summary>
    private ListView WorkspaceList(params string[] columns) {
      ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, BackColor = Color.White, ForeColor = Brand.Ink, BorderStyle = BorderStyle.None, Font = DesktopFont(9F) };
      foreach (string column in columns) list.Columns.Add(column);
      list.Resize += delegate {
        int width = Math.Max(U(250), list.ClientSize.Width - 22);
        for (int index = 0; index < list.Columns.Count; index++) list.Columns[index].Width = list.Columns.Count == 1 ? width : index == 0 ? width / 2 : width / 2 / (list.Columns.Count - 1);
      };
      return list;
    }

    private void ShowFromTray() {
      Show();
      if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
      Activate(); BringToFront();
    }

    /// <summary>
    /// Shows what waits for the user: the pending-decision count and the "new" mark in the side
    /// menu, the tray menu's update entry, and a dot on the tray icon while anything is unread.
    /// The previous badge icon is released with DestroyIcon, since Icon.FromHandle does not own it.
    /// </summary>
    internal void SetUpdateBadge() {
      bool productsNew = updateReady || productUpdatesAvailable;
      if (sideMenu != null && !sideMenu.IsDisposed)
        foreach (Control item in sideMenu.Controls) { SidebarButton entry = item as SidebarButton; if (entry != null) entry.Text = entry.Workspace ? "我的工作台" + (pendingDecisionCount > 0 ? " · " + pendingDecisionCount : "") : productsNew ? "产品中心 · 新" : "产品中心"; }
      if (trayUpdate != null) trayUpdate.Text = updateReady ? "版本与更新 · 新" : "版本与更新";
      if (trayIcon == null) return;
      Icon previous = unreadIcon; unreadIcon = null;
      if (pendingDecisionCount > 0 || productsNew) {
        using (Bitmap badge = new Bitmap(32, 32)) {
          using (Graphics graphics = Graphics.FromImage(badge)) {
            graphics.SmoothingMode = SmoothingMode.AntiAlias; graphics.DrawIcon(Icon, new Rectangle(0, 0, 32, 32));
            using (SolidBrush dot = new SolidBrush(Brand.Warm)) graphics.FillEllipse(dot, 18, 0, 14, 14);
          }
          unreadIcon = Icon.FromHandle(badge.GetHicon());
        }
      }
      trayIcon.Icon = unreadIcon ?? Icon;
      trayIcon.Text = pendingDecisionCount > 0 ? "Galsalia · " + pendingDecisionCount + " 项待审核" : updateReady ? "Galsalia · 新版已准备好" : "Galsalia";
      if (previous != null) { DestroyIcon(previous.Handle); previous.Dispose(); }
    }

    // Helpers of the sign-in dialogs (MainWindow.SignIn.cs), which place their controls at fixed pixels.

    /// <summary>A dialog button of fixed height; any value for accent (even false) marks the dialog's main action in the accent style.</summary>
    private BrandButton Btn(string text, int x, int y, int width, bool? accent) {
      return new BrandButton { Text = text, Primary = accent.HasValue, AutoSize = false, MinimumSize = Size.Empty, Padding = Padding.Empty, Bounds = new Rectangle(x, y, width, 34), Font = new Font("Microsoft YaHei UI", 9F, accent.HasValue ? FontStyle.Bold : FontStyle.Regular) };
    }
    private Label DialogLabel(string text, int x, int y, int width, int height, float points, bool bold = false, Color? color = null) {
      return new Label { Text = text, Bounds = new Rectangle(x, y, width, height), Font = new Font("Microsoft YaHei UI", points, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = color ?? Brand.Ink, BackColor = Color.Transparent, AutoEllipsis = true };
    }
    /// <summary>Buttons become plain teal text links; inputs get the white, single-line-bordered field look.</summary>
    private void Style(Control control) {
      Button button = control as Button;
      if (button != null) { button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 0; button.BackColor = Color.Transparent; button.ForeColor = Brand.Teal; button.Cursor = Cursors.Hand; return; }
      control.Font = new Font("Microsoft YaHei UI", 11F); control.ForeColor = Brand.Ink; control.BackColor = Color.White;
      TextBox box = control as TextBox; if (box != null) box.BorderStyle = BorderStyle.FixedSingle;
    }
    /// <summary>The dialog's surface: brand font and ink, content margins left/top, and a teal accent mark on the top edge above the content.</summary>
    private void NoticeSurface(Form dialog, int left, int top) {
      dialog.AutoScaleMode = AutoScaleMode.None; dialog.Font = new Font("Microsoft YaHei UI", 9F); dialog.ForeColor = Brand.Ink; dialog.ShowIcon = false; dialog.ShowInTaskbar = false; dialog.Padding = new Padding(left, top, left, top);
      dialog.Paint += delegate(object sender, PaintEventArgs e) { using (SolidBrush accent = new SolidBrush(Brand.Teal)) e.Graphics.FillRectangle(accent, left, 0, 36, 4); };
    }
    /// <summary>Centres the dialog over the app window (over the work area when the window is hidden in the tray or minimised), kept inside the work area.</summary>
    private void PositionChrome(Form dialog) {
      Rectangle area = Screen.FromControl(this).WorkingArea, over = Visible && WindowState != FormWindowState.Minimized ? Bounds : area;
      dialog.Location = new Point(Math.Max(area.Left, Math.Min(area.Right - dialog.Width, over.Left + (over.Width - dialog.Width) / 2)), Math.Max(area.Top, Math.Min(area.Bottom - dialog.Height, over.Top + (over.Height - dialog.Height) / 2)));
    }
    /// <summary>Opens a legal page on the portal: "usage" (usage licence) or "privacy" (privacy notice).</summary>
    private void Legal(string page) { Open("https://portal.example/" + page + "?lang=zh"); }
  }
}
