/*
 * Drives the app window through its shell. Each test renders a page at a fixed DPI and size and
 * walks the resulting control tree. It sets private MainWindow fields by reflection to fake
 * pending decisions and available updates, then calls SetUpdateBadge to refresh the marks. Helpers
 * cover the recursive control walk, private field access, a bounded message pump and a simulated
 * link click.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CalraDex;
using Xunit;

namespace Galsalia.Tests {
    /// <summary>
    /// The app window's shell: side menu, account footer, culture line, badges and tray. Showing
    /// the window starts its online checks, so they run against the services stand-in.
    /// </summary>
    [Collection("vendor services")]
    public class ShellTests : IClassFixture<AccountStandIn> {
        /// <summary>
        /// Yields every descendant depth-first, each child before its own children, so texts at any
        /// nesting depth are found.
        /// </summary>
        static IEnumerable<Control> All(Control root) { foreach (Control child in root.Controls) { yield return child; foreach (Control inner in All(child)) yield return inner; } }
        /// <summary>
        /// Looks up a private instance field of MainWindow by name; a wrong name gives null, and
        /// Set then fails with a null reference.
        /// </summary>
        static FieldInfo Field(string name) { return typeof(MainWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic); }
        static void Set(MainWindow window, string field, object value) { Field(field).SetValue(window, value); }
        /// <summary>
        /// Runs the message loop in 20 ms steps until the condition holds or 15 seconds pass; it
        /// does not fail on timeout, so the assertion after it must.
        /// </summary>
        static void Pump(Func<bool> done) { var end = DateTime.UtcNow.AddSeconds(15); while (!done() && DateTime.UtcNow < end) { Application.DoEvents(); System.Threading.Thread.Sleep(20); } }
        /// <summary>
        /// Invokes the protected OnLinkClicked with the first link, which raises LinkClicked as a
        /// user click would.
        /// </summary>
        static void Click(LinkLabel link) { typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) }); }

        [Fact]
        public void AppWindowBuildsSidebarAndFooterAndShowsThePendingCount() {
            using (var window = new MainWindow(true)) {
                window.RenderDesktopPreview(96, new Rectangle(0, 0, 1280, 800), "about");
                var side = All(window).OfType<SidebarButton>().ToList();
                Assert.Equal(new[] { "我的工作台", "产品中心" }, side.Select(b => b.Text));
                Assert.True(side[0].Workspace); Assert.False(side[1].Workspace);
                // The about page belongs to no side entry, so neither is selected.
                Assert.DoesNotContain(side, b => b.Selected);
                var texts = All(window).Select(c => c.Text).ToList();
                Assert.Contains("未登录", texts); Assert.Contains("注册 / 登录", texts); Assert.Contains("帮助与支持  ⌄", texts);
                // The culture line sits beside its pause/resume link.
                var toggle = All(window).OfType<LinkLabel>().Single(l => l.Text == "暂停轮播" || l.Text == "继续轮播");
                // The toggle's parent holds exactly one plain label, the culture line, and that
                // label must have text.
                Assert.NotEmpty(toggle.Parent.Controls.OfType<Label>().Single(l => !(l is LinkLabel)).Text);

                // The values go straight into private fields; only SetUpdateBadge carries them
                // into the side entries' texts.
                Set(window, "pendingDecisionCount", 3); Set(window, "productUpdatesAvailable", true);
                window.SetUpdateBadge();
                Assert.Equal(new[] { "我的工作台 · 3", "产品中心 · 新" }, side.Select(b => b.Text));
                // A page change rebuilds the side menu with the same marks.
                window.RenderDesktopPreview(96, new Rectangle(0, 0, 1280, 800), "settings");
                side = All(window).OfType<SidebarButton>().ToList();
                Assert.Equal(new[] { "我的工作台 · 3", "产品中心 · 新" }, side.Select(b => b.Text));
                // On the settings page the second side entry is the selected one.
                Assert.True(side[1].Selected);
                Set(window, "pendingDecisionCount", 0); Set(window, "productUpdatesAvailable", false);
                window.SetUpdateBadge();
                // The list was not collected again, so this passes only if SetUpdateBadge updates
                // the existing buttons' texts in place.
                Assert.Equal(new[] { "我的工作台", "产品中心" }, side.Select(b => b.Text));
            }
        }

        [Fact]
        public void FooterLinksOpenTheAccountPageAndPauseTheRotation() {
            using (var window = new MainWindow(true)) {
                window.RenderDesktopPreview(96, new Rectangle(0, 0, 1280, 800), "about");
                var links = All(window).OfType<LinkLabel>().ToList();
                var toggle = links.Single(l => l.Text == "暂停轮播" || l.Text == "继续轮播");
                // In the app the rotation does not run by itself; the link starts it, then pauses it.
                Click(toggle); Assert.Equal("暂停轮播", toggle.Text);
                Click(toggle); Assert.Equal("继续轮播", toggle.Text);
                Click(links.Single(l => l.Text == "注册 / 登录"));
                Assert.Contains("你的账号，持续连接。", All(window).Select(c => c.Text));
            }
        }

        [Fact]
        public void ShowingTheAppStartsTheTrayWhoseItemsCallTheirHandlers() {
            // Not in a using block, because the fourth tray item ends by disposing the window.
            var window = new MainWindow(true);
            window.Show();
            // The tray menu appears some time after Show, so the test waits for the field to be
            // set.
            Pump(() => Field("trayMenu").GetValue(window) != null);
            var menu = (ContextMenuStrip)Field("trayMenu").GetValue(window); var tray = (NotifyIcon)Field("trayIcon").GetValue(window);
            // Hiding first shows that each of the first two items brings the window back; the
            // second also opens the version page.
            window.Hide(); menu.Items[0].PerformClick();
            Assert.True(window.Visible);
            window.Hide(); menu.Items[1].PerformClick();
            Assert.True(window.Visible); Assert.Contains("版本与更新。", All(window).Select(c => c.Text));
            // Anything waiting puts a badge on the tray icon and the count in its text; none takes both away.
            Set(window, "pendingDecisionCount", 2); window.SetUpdateBadge();
            Assert.Equal("Galsalia · 2 项待审核", tray.Text); Assert.NotNull(Field("unreadIcon").GetValue(window));
            // All three flags are cleared, updateReady included, so that nothing is left waiting
            // and both the badge icon and the count go.
            Set(window, "pendingDecisionCount", 0); Set(window, "updateReady", false); Set(window, "productUpdatesAvailable", false); window.SetUpdateBadge();
            Assert.Equal("Galsalia", tray.Text); Assert.Null(Field("unreadIcon").GetValue(window));
            // The fourth item closes the app; pumping lets the disposal happen before it is
            // checked.
            menu.Items[3].PerformClick();
            Pump(() => window.IsDisposed);
            Assert.True(window.IsDisposed);
        }
    }
}
