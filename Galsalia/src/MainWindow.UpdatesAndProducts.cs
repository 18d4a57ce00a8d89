/*
 * Sets up the tray menu and startup sequence, checks for application updates and stages them in
 * the background, prepares ecosystem product packages for import through an assistant, and shows
 * the product center. Flags such as checkingUpdate, busy, skillOperation, productPage and the
 * productRequest counter keep async operations from overlapping. After each await the code
 * rechecks IsDisposed and these flags before it touches the UI. RestartForUpdate relies on
 * CheckUpdates having set pendingRelease and updateReady.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime;
using System.Security;
using System.Security.Cryptography;
using System.Web;
using System.Web.UI;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalraDex;

namespace CalraDex
{
    internal sealed partial class MainWindow : Form
    {
        /// <summary>
        /// The startup steps run in sequence, and each await completes before the next step starts.
        /// When automatic downloads are on, the skill update and the online product check wait
        /// until the whole update check and preparation have finished.
        /// </summary>
        private async void MainWindow_Shown(object sender, EventArgs e)
        {
            trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("打开 Galsalia", null, delegate(object s, EventArgs v) { ShowFromTray(); });
            trayUpdate = new ToolStripMenuItem("版本与更新", null, delegate(object s, EventArgs v) { ShowFromTray(); Updates(); });
            trayMenu.Items.Add(trayUpdate);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("退出 Galsalia", null, delegate(object s, EventArgs v) { allowExit = true; Close(); });
            trayIcon = new NotifyIcon { Icon = Icon, Text = "Galsalia", ContextMenuStrip = trayMenu, Visible = true };
            trayIcon.DoubleClick += delegate { ShowFromTray(); };
            trayIcon.MouseClick += delegate(object s, MouseEventArgs v) { if (v.Button == MouseButtons.Left) ShowFromTray(); };
            // An empty string means there is nothing to report, so the current updateMessage is
            // kept.
            string startupUpdateMessage = ApplicationUpdates.ConfirmStartup();
            if (startupUpdateMessage.Length > 0) updateMessage = startupUpdateMessage;
            updateTimer.Start();
            await RestoreDesktopAccount();
            if (ApplicationUpdates.AutomaticDownloads) await CheckUpdates(false);
            await TryAutomaticSkillUpdate();
            await CheckOnlineProducts();
        }

        private async Task CheckUpdates(bool manual)
        {
            // This re-entry guard returns without a message, so a second click during a check, or
            // during other busy work, does nothing.
            if (checkingUpdate || busy || IsDisposed) return;
            checkingUpdate = true;
            updateMessage = "正在检查新版…";
            UpdateStatus();
            try
            {
                // The manifest is read on a worker thread. A null result means no update service
                // is available.
                string document = await Task.Run(delegate { return ApplicationUpdates.ReadManifest(); });
                if (document == null) { updateMessage = "更新服务尚未开放。当前版本可以继续使用。"; return; }
                // The last argument is the current UTC time as whole seconds since the Unix epoch.
                // It is passed along with WindowsIntegration.Sequence, and a null release is
                // reported as already up to date.
                AppRelease release = ApplicationUpdates.VerifyEnvelope(document, ApplicationUpdates.PublicKey, WindowsIntegration.Sequence, (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds);
                if (release == null) { updateMessage = "当前已是最新可用版本。"; return; }
                pendingRelease = release;
                // updateReady is cleared before Prepare. If Prepare fails or is cancelled,
                // RestartForUpdate then runs a new check instead of launching.
                updateReady = false;
                // The progress callback runs on the worker thread, so it marshals to the UI
                // through BeginInvoke. It drops updates once the handle is gone or the form is
                // disposed.
                await Task.Run(delegate { ApplicationUpdates.Prepare(document, release, delegate(int percent) { if (IsHandleCreated && !IsDisposed) BeginInvoke((Action)(delegate { updateMessage = "正在后台准备新版 · " + percent + "%"; UpdateStatus(); })); }, updateCancellation.Token); });
                // This is reached only if Prepare returns normally. Cancellation is swallowed
                // silently, other errors become the status text, and the finally block always
                // clears checkingUpdate and refreshes the page when the check was manual or the
                // updates page is open.
                updateReady = true;
                updateMessage = "新版 " + release.Version + " 已准备好，方便时重启即可。";
                SetUpdateBadge();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { updateMessage = ex.Message; }
            finally { checkingUpdate = false; UpdateStatus(); if (!IsDisposed && (manual || updatesPage)) Updates(); }
        }

        private async void RestartForUpdate()
        {
            // With nothing prepared, a click starts a manual check instead. The user has to click
            // again once it is ready.
            if (!updateReady) { await CheckUpdates(true); return; }
            // Launch runs before Close. If Launch throws, the window stays open and shows the
            // error.
            try { ApplicationUpdates.Launch(pendingRelease); allowExit = true; Close(); }
            catch (Exception ex) { updateMessage = ex.Message; UpdateStatus(); }
        }

        private async void InstallProduct(EcosystemProduct item)
        {
            await PrepareEcosystem(item, false);
        }

        private async void OpenProductManual(EcosystemProduct item)
        {
            await PrepareEcosystem(item, true);
        }

        private async Task PrepareEcosystem(EcosystemProduct item, bool manualOnly)
        {
            if (busy || skillOperation) return;
            // A manual request with a guide URL opens that URL and skips package preparation.
            // Without one, the package is prepared and its Manual is opened.
            if (manualOnly && !String.IsNullOrEmpty(item.GuideUrl))
            { Open(item.GuideUrl); return; }
            skillOperation = true;
            try
            {
                footerHint.Text = "正在校验和准备 " + item.Name + " V" + item.Version + "…";
                PreparedProduct prepared = await Task.Run(delegate { return EcosystemProducts.Prepare(item.Id); });
                if (IsDisposed) return;
                if (manualOnly)
                {
                    Open(prepared.Manual);
                    return;
                }
                // The instruction is copied before detection, so it is ready to paste whether or
                // not the assistant executable is found.
                Clipboard.SetText(prepared.Instruction);
                Detection detected = await Task.Run(delegate { return Engine.Detect(); });
                if (IsDisposed) return;
                footerHint.Text = "V" + item.Version + " 包已校验和准备；指令已复制，请在 WorkBuddy 粘贴发送并确认导入。";
                if (!String.IsNullOrEmpty(detected.Exe) && File.Exists(detected.Exe)) Process.Start(new ProcessStartInfo(detected.Exe) { UseShellExecute = true });
                else MessageBox.Show(this, "产品包和部署指令已准备。请安装或打开 WorkBuddy，在新任务粘贴并发送；当前尚未导入。\r\n" + prepared.Package, "Galsalia");
            }
            catch (Exception ex) { if (!IsDisposed) MessageBox.Show(this, ex.Message, "Galsalia"); }
            finally { skillOperation = false; }
        }

        private async void ProductCenter()
        {
            // Each call takes a new generation number. If the center is opened twice, the first
            // call holds 1 and the second holds 2, so when the first Read returns, 1 != 2 and its
            // result is dropped.
            int generation = ++productRequest;
            Page("PRODUCT CENTER", "产品中心。", "查看已部署技能、获取更新，发现更多适合工作的产品。");
            productPage = true;
            Card("正在读取本机状态", "正在核对技能、版本与助手位置…");
            Actions("返回工作台", delegate { Workspace(); });
            try
            {
                ProductInventory inventory = await Task.Run(delegate { return ProductCenterService.Read(); });
                if (IsDisposed || generation != productRequest || !productPage) return;
                ProductCenterView(inventory);
            }
            catch (Exception ex)
            {
                if (IsDisposed || generation != productRequest || !productPage) return;
                Page("PRODUCT CENTER", "产品中心。");
                productPage = true;
                Card("暂时无法读取", ex.Message);
                Actions("重新读取", delegate { ProductCenter(); }, "返回工作台", delegate { Workspace(); });
            }
        }

        private async void InstallManagedSkill(ProductInventory inventory, object s, EventArgs e)
        {
            // A missing install, an available update or a needed repair goes straight to
            // installation. Only a healthy install gets a re-check.
            if (inventory.UpdateAvailable || inventory.RepairNeeded || !inventory.Installed)
            { await InstallStandardSkill(false); return; }
            // The button stays disabled after a successful "latest version" result. It is
            // re-enabled only when the check throws.
            Button check = (Button)s;
            check.Enabled = false;
            check.Text = "正在检查…";
            try
            {
                ProductInventory next = await Task.Run(delegate { return ProductCenterService.Read(); });
                if (IsDisposed || !productPage) return;
                if (next.UpdateAvailable || next.RepairNeeded) ProductCenterView(next);
                else { check.Text = "目前已是最新版"; footerHint.Text = "已核对应用携带的工作台兼容技能。"; }
            }
            catch (Exception ex) { check.Enabled = true; check.Text = "重新检查"; footerHint.Text = ex.Message; }
        }
    }
}
