using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CalraDex;
using Xunit;

namespace Galsalia.Tests {
    /// <summary>The app window's shell: side menu, account footer, culture line and badges (issue 3).</summary>
    public class ShellTests {
        static IEnumerable<Control> All(Control root) { foreach (Control child in root.Controls) { yield return child; foreach (Control inner in All(child)) yield return inner; } }
        static void Set(MainWindow window, string field, object value) { typeof(MainWindow).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(window, value); }
        static void Click(LinkLabel link) { typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) }); }

        [Fact]
        public void AppWindowBuildsSidebarAndFooterAndShowsThePendingCount() {
            using (var window = new MainWindow(true)) {
                window.RenderDesktopPreview(96, new Rectangle(0, 0, 1280, 800), "about");
                var side = All(window).OfType<SidebarButton>().ToList();
                Assert.Equal(new[] { "我的工作台", "产品中心" }, side.Select(b => b.Text));
                Assert.True(side[0].Workspace); Assert.False(side[1].Workspace);
                // The about page belongs to no side entry, so neither is selected.
                Assert.False(side.Any(b => b.Selected));
                var texts = All(window).Select(c => c.Text).ToList();
                Assert.Contains("未登录", texts); Assert.Contains("注册 / 登录", texts); Assert.Contains("帮助与支持  ⌄", texts);
                // The culture line sits beside its pause/resume link.
                var toggle = All(window).OfType<LinkLabel>().Single(l => l.Text == "暂停轮播" || l.Text == "继续轮播");
                Assert.NotEmpty(toggle.Parent.Controls.OfType<Label>().Single(l => !(l is LinkLabel)).Text);

                Set(window, "pendingDecisionCount", 3); Set(window, "productUpdatesAvailable", true);
                window.SetUpdateBadge();
                Assert.Equal(new[] { "我的工作台 · 3", "产品中心 · 新" }, side.Select(b => b.Text));
                // A page change rebuilds the side menu with the same marks.
                window.RenderDesktopPreview(96, new Rectangle(0, 0, 1280, 800), "settings");
                side = All(window).OfType<SidebarButton>().ToList();
                Assert.Equal(new[] { "我的工作台 · 3", "产品中心 · 新" }, side.Select(b => b.Text));
                Assert.True(side[1].Selected);
                Set(window, "pendingDecisionCount", 0); Set(window, "productUpdatesAvailable", false);
                window.SetUpdateBadge();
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
    }
}
