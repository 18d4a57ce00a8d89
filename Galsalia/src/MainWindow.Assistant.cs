using System;
using System.Reflection;
using System.Windows.Forms;

namespace CalraDex {
    internal sealed partial class MainWindow {
        /// <summary>
        /// Writes this workspace's connector entry into the assistant's mcp.json (the old file is
        /// backed up first). An entry that points elsewhere is replaced only after the user agrees
        /// to the replacement shown; declining rethrows the conflict to the caller.
        /// </summary>
        void PrepareAssistantConnection(string root) {
            assistantPreparing = true;
            try {
                string exe = Assembly.GetExecutingAssembly().Location, approved = "";
                while (true) {
                    try { AssistantRegistration.Prepare(root, exe, AssistantRegistration.Profile(), Engine.DataRoot, approved); break; }
                    catch (AssistantConflict conflict) {
                        if (MessageBox.Show(this, conflict.Message + "\r\n\r\n原连接工作区：" + (conflict.PreviousWorkspace == "" ? "未知" : conflict.PreviousWorkspace) + "\r\n当前工作区：" + root + "\r\n\r\n改为连接当前工作区？原配置会先备份。", "连接 WorkBuddy", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) throw;
                        approved = conflict.Hash;
                    }
                }
            } finally { assistantPreparing = false; UpdateAssistantHint(); }
        }

        /// <summary>
        /// Copies the handoff prompt for the selected note, then opens the assistant as StartTask does.
        /// </summary>
        void HandoffCustomerNote() {
            if (assistantPreparing) { footerHint.Text = "正在准备连接，请稍候。"; return; }
            CustomerNote note = SelectedCustomerNote();
            if (note == null) return;
            Clipboard.SetText(CustomerInboxBridge.Prompt(workspaceRoot, note)); Detection found = Engine.Detect();
            if (string.IsNullOrEmpty(found.Exe)) { MessageBox.Show(this, "指令已复制，请手动打开 WorkBuddy。", "Galsalia"); return; }
            Open(found.Exe); footerHint.Text = "已复制，在新会话中粘贴。";
        }
    }
}
