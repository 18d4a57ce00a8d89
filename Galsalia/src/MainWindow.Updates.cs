using System;
using System.Windows.Forms;
namespace CalraDex {
 internal sealed partial class MainWindow : Form {
  /// <summary>The "版本与更新" page: status, the automatic-download setting, check or restart.</summary>
  void Updates() {
   Page("APPLICATION UPDATES", "版本与更新。", "新版在后台下载并校验签名，重启时替换；新版未能启动时自动恢复原版本。");
   updatesPage = true;
   FlowLayoutPanel status = Card("Galsalia · V0.1.0-preview.32", "");
   updateStatusLabel = (Label)status.Controls[1];
   CheckBox automatic = new CheckBox { Text = "自动在后台下载新版", Checked = ApplicationUpdates.AutomaticDownloads, AutoSize = true, Margin = new Padding(0, U(4), 0, U(12)) };
   automatic.CheckedChanged += delegate { try { ApplicationUpdates.AutomaticDownloads = automatic.Checked; } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Galsalia"); } };
   status.Controls.Add(automatic);
   Card("客户资料不受影响", "更新保留原安装位置、客户工作区和助手技能；原版本文件保留到新版确认启动。");
   Actions(updateReady ? "重启并更新  →" : "检查更新  →", delegate { RestartForUpdate(); }, "应用设置", delegate { AppSettings(); });
   UpdateStatus();
  }

  void UpdateStatus() {
   if (updateStatusLabel == null || updateStatusLabel.IsDisposed) return;
   updateStatusLabel.Text = !String.IsNullOrEmpty(updateMessage) ? updateMessage : "尚未检查新版。";
  }

  /// <summary>While automatic downloads are on, a release not yet prepared is looked for every four hours.</summary>
  void InitializeUpdates() {
   updateTimer.Interval = 4 * 60 * 60 * 1000;
   updateTimer.Tick += async delegate { if (ApplicationUpdates.AutomaticDownloads && !updateReady) await CheckUpdates(false); };
  }

  void DisposeUpdates() {
   updateTimer.Dispose(); updateCancellation.Cancel();
   if (trayIcon != null) trayIcon.Dispose();
   if (trayMenu != null) trayMenu.Dispose();
  }

  /// <summary>A release already prepared is not downloaded again; the page shows it.</summary>
  void CheckUpdatesFromMenu() { if (!updateReady) CheckApplicationUpdate(); }
 }
}
