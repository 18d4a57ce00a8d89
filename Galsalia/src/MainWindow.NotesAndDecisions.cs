/*
 * Handles the window's customer-note and decision-review work: a dialog to enter or clarify a
 * note, a dialog to review and apply a note's archive proposal, undo of an applied note, a dialog
 * for the assistant connection, and a board where tickets and proposed notes are approved,
 * rejected, revised or finished. Note changes go through CustomerInbox (Add, Clarify, Apply,
 * Reject, Undo) and ticket changes through DecisionQueue (Decide, Finish); after each change the
 * inbox and decision lists are reloaded from the store. DecisionBoard creates the controls that
 * RefreshDecisions, ShowDecision and DecideSelected use, so it has to run first. The
 * fillingDecisions flag and the decisionDrafts map, keyed by row Key, are shared by those methods:
 * the flag stops programmatic list and text fills from triggering ShowDecision or overwriting a
 * saved draft.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;


namespace CalraDex
{
    internal sealed partial class MainWindow : Form
    {
        /// <summary>
        /// A null current starts a new note through CustomerInbox.Add; otherwise the typed text
        /// replaces the note's clarification through CustomerInbox.Clarify. After a successful
        /// save, the saved note's id is used to select and preview that note in the refreshed inbox
        /// list.
        /// </summary>
        void EditCustomerNote(CustomerNote current)
        {
            using (var dialog = InboxDialog(current == null ? "输入新的变化" : "补充 / 纠正动态", 820, 580))
            {
                var intro = new Label
                {
                    Dock = DockStyle.Top,
                    Height = U(64),
                    Text = current == null ? ("客户有了什么变化？也可以记下自己的判断或团队意见。\r\n不必先选客户，助手会结合已有资料整理。") : "原话会保留。补充对应客户、项目、时间或需要纠正的内容，助手将重新整理。",
                    Font = DesktopFont(10.0f, false),
                    ForeColor = Brand.Muted
                };
                // When clarifying, the box is prefilled with the existing Clarification so the
                // user edits it rather than retyping it; input is capped at 12000 characters.
                var input = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 12000, Font = DesktopFont(11.0f, false), Text = current == null ? "" : current.Clarification, AccessibleName = "客户动态内容" };
                var actions = new Panel { Dock = DockStyle.Bottom, Height = U(73), Padding = new Padding(0, U(16), 0, 0) };
                // Setting DialogResult closes the modal dialog only on success; on an exception
                // the message is shown and the dialog stays open with the typed text intact.
                var save = ButtonOf(current == null ? "保存动态" : "保存补充", (_, __) =>
                {
                    try
                    {
                        var note = current == null ? CustomerInbox.Add(workspaceRoot, input.Text) : CustomerInbox.Clarify(workspaceRoot, current.Id, input.Text);
                        // The note id goes into Tag so the code after ShowDialog can find the
                        // saved item in the reloaded list.
                        dialog.Tag = note.Id;
                        dialog.DialogResult = DialogResult.OK;
                    }
                    catch (Exception error) { MessageBox.Show(dialog, error.Message, "Galsalia"); }
                }, true);
                save.Dock = DockStyle.Right;
                actions.Controls.Add(save);
                actions.Controls.Add(new Label
                {
                    Text = "先保存原话，再交给助手整理。",
                    Dock = DockStyle.Fill,
                    ForeColor = Brand.Muted,
                    Font = DesktopFont(8.0f, false),
                    TextAlign = ContentAlignment.MiddleLeft
                });
                // WinForms docks the last-added control first, so actions take the bottom and
                // intro the top before input fills the remaining space; changing this add order
                // changes the layout.
                dialog.Controls.Add(input);
                dialog.Controls.Add(intro);
                dialog.Controls.Add(actions);
                // Focus is set on Shown rather than at construction because the text box cannot
                // take focus before the dialog is visible.
                dialog.Shown += (_, __) => input.Focus();
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    RefreshCustomerInbox();
                    // The tab switch is skipped when workspaceTabs does not exist yet.
                    if (workspaceTabs != null) workspaceTabs.SelectedIndex = 1;
                    // Every inbox item's Tag is cast to CustomerNote, and each item whose id
                    // equals the saved id is selected and scrolled into view.
                    foreach (ListViewItem item in inboxList.Items)
                        if (((CustomerNote)item.Tag).Id == (string)dialog.Tag) { item.Selected = true; item.EnsureVisible(); }
                    PreviewCustomerNote();
                }
            }
        }

        /// <summary>
        /// The note is reloaded by id instead of reusing the list's copy, so the dialog shows the
        /// stored proposal; with no selection or no proposal it returns without showing anything.
        /// </summary>
        void ReviewCustomerNote()
        {
            var selected = SelectedCustomerNote();
            if (selected == null) return;
            var note = CustomerInbox.Get(workspaceRoot, selected.Id);
            if (note.Proposal == null) return;
            using (var dialog = InboxDialog("核对本次归档", 760, 590))
            {
                var heading = new Label
                {
                    Dock = DockStyle.Top,
                    Height = U(45),
                    Text = "核对客户、来源和下一步。确认后同步日志、状态卡及客户总览。",
                    Font = DesktopFont(10.0f, false),
                    ForeColor = Brand.Teal
                };
                var preview = new TextBox
                {
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                    Multiline = true,
                    ScrollBars = ScrollBars.Vertical,
                    BorderStyle = BorderStyle.None,
                    Font = DesktopFont(10.0f, false),
                    BackColor = Color.White,
                    ForeColor = Brand.Ink,
                    Text = CustomerInbox.Describe(workspaceRoot, note)
                };
                var actions = new Panel { Dock = DockStyle.Bottom, Height = U(72), Padding = new Padding(0, U(15), 0, 0) };
                var confirm = ButtonOf("确认归档  →", (_, __) =>
                {
                    // Apply gets both the note id and the proposal id that was shown, so the
                    // proposal being confirmed is the one the user reviewed.
                    try { CustomerInbox.Apply(workspaceRoot, note.Id, note.Proposal.Id); dialog.DialogResult = DialogResult.OK; }
                    catch (Exception error) { MessageBox.Show(dialog, error.Message, "Galsalia"); }
                }, true);
                // Confirm works only for a note still in "proposed" whose proposal has no open
                // questions; otherwise the dialog can only be read and closed.
                confirm.Enabled = note.Status == "proposed" && note.Proposal.Questions.Count == 0;
                confirm.Dock = DockStyle.Right;
                // Back closes the dialog without DialogResult.OK, so nothing is applied.
                var back = ButtonOf("返回检查", (_, __) => dialog.Close(), false);
                back.Dock = DockStyle.Left;
                actions.Controls.Add(confirm);
                actions.Controls.Add(back);
                dialog.Controls.Add(preview);
                dialog.Controls.Add(heading);
                dialog.Controls.Add(actions);
                // The dialog result is ignored: both lists are reloaded whether the user
                // confirmed, cancelled or hit an error.
                dialog.ShowDialog(this);
                RefreshCustomerInbox();
                RefreshWorkspaceAsync();
            }
        }

        /// <summary>
        /// Only a selected note in "applied" status can be undone, and only after the user confirms
        /// in the OK/Cancel box.
        /// </summary>
        void UndoCustomerNote()
        {
            var selected = SelectedCustomerNote();
            if (selected == null || selected.Status != "applied") return;
            if (MessageBox.Show(this, "撤销这条动态追加的归档内容和对应待办？\r\n原话与归档记录会保留，其他客户资料和后续追加内容会保留。", "撤销本次归档", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            // A failed undo shows its message; the lists are refreshed either way.
            try { CustomerInbox.Undo(workspaceRoot, selected.Id); }
            catch (Exception error) { MessageBox.Show(this, error.Message, "Galsalia"); }
            RefreshCustomerInbox();
            RefreshWorkspaceAsync();
        }

        /// <summary>
        /// Passes the workspace, this executable's path, the assistant profile folder and the
        /// engine data root to Inspect, which returns the setup whose State and Message drive the
        /// hints and the connection dialog.
        /// </summary>
        AssistantSetup AssistantState()
        {
            return AssistantRegistration.Inspect(
                workspaceRoot,
                Assembly.GetExecutingAssembly().Location,
                AssistantRegistration.Profile(),
                Engine.DataRoot);
        }

        /// <summary>
        /// Maps setup.State to the link text; "ready" is further split by whether
        /// AssistantPresence.Responded confirms the receipt. Unknown states and any exception both
        /// fall back to the check-connection text, and a missing or disposed link makes the method
        /// a no-op.
        /// </summary>
        void UpdateAssistantHint()
        {
            if (inboxConnectionLink == null || inboxConnectionLink.IsDisposed) return;
            try
            {
                var setup = AssistantState();
                inboxConnectionLink.Text = setup.State == "ready" ?
                    (AssistantPresence.Responded(workspaceRoot, setup.Receipt) ? "助手已响应" : "待助手确认加载") :
                    setup.State == "unprepared" ? "准备助手连接" :
                    setup.State == "disabled" ? "连接已停用" : "检查助手连接";
            }
            catch { inboxConnectionLink.Text = "检查助手连接"; }
        }

        void InboxConnection()
        {
            using (var dialog = CreateInboxConnectionDialog()) dialog.ShowDialog(this);
            // The dialog may have connected or disconnected, so the link shows the state it left.
            UpdateAssistantHint();
        }

        /// <summary>
        /// Builds the connection dialog without showing it; the caller owns the returned form and
        /// must dispose of it. Every button reports its outcome through the shared status label.
        /// </summary>
        Form CreateInboxConnectionDialog()
        {
            var dialog = InboxDialog("连接 WorkBuddy", 650, 480);
            var heading = new Label { Dock = DockStyle.Top, Height = U(45), Text = "让助手接上你的工作区。", Font = DesktopFont(17.0f, true), ForeColor = Brand.Ink };
            var status = new Label { Dock = DockStyle.Top, Height = U(65), Font = DesktopFont(11.0f, true), ForeColor = Brand.Teal };
            // "ready" shows the current workspace path, "disabled" shows a disconnected notice,
            // and every other state shows setup.Message.
            Action refresh = () =>
            {
                AssistantSetup setup = AssistantState();
                status.Text = setup.State == "ready" ? "✓ 已连接当前工作区：\r\n" + workspaceRoot :
                    setup.State == "disabled" ? "连接已断开。切换工作区现有文件不会被删除。" : setup.Message;
            };
            refresh();
            var details = new Label
            {
                Dock = DockStyle.Fill,
                Font = DesktopFont(10.0f, false),
                ForeColor = Brand.Muted,
                Text = "当前工作区：" + workspaceRoot + "\r\n\r\n" +
                    "① 点击“连接助手”，程序会准备连接并保留原配置。\r\n\r\n② 首次使用，在WorkBuddy确认启用Galsalia连接。以后在本应用输入变化或审核工单。\r\n\r\n③ 输入变化后，点“保存并打开助手”，在新任务粘贴并发送。工单决定保存在本机，助手需要接手后才开始处理。AI分析内容可能由WorkBuddy及所选模型服务处理。"
            };
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = U(74), FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            // A failed preparation shows the error in the status label in the warm colour instead
            // of a message box, so the dialog stays usable.
            var connect = ButtonOf("连接助手 →", (_, __) =>
            {
                    try
                    {
                        PrepareAssistantConnection(workspaceRoot);
                        status.Text = "正在检查或准备 WorkBuddy 连接，请保持当前工作区。";
                    }
                    catch (Exception error) { status.Text = "连接失败：\r\n" + error.Message; status.ForeColor = Brand.Warm; }
                }, true);
            // With no receipt, the status falls back to mcp.json in the profile folder and a
            // no-backup note.
            var details2 = InboxButton("查看配置与备份", () => {
                var receipt = AssistantRegistration.Receipt(Engine.DataRoot);
                status.Text = "配置：" + (receipt != null ? receipt.ConfigPath : Path.Combine(AssistantRegistration.Profile(), "mcp.json")) +
                    "\r\n备份：" + (receipt != null ? receipt.Backup : "尚无备份");
            });
            var disconnect = InboxButton("断开连接", () => {
                // These are the same executable path and profile folder that AssistantState passes
                // to Inspect.
                string exe = Assembly.GetExecutingAssembly().Location;
                string profile = AssistantRegistration.Profile();
                // The profile folder (where mcp.json lives) is created before Disable runs, so the
                // call always receives an existing directory.
                Directory.CreateDirectory(profile);
                AssistantRegistration.Disable(workspaceRoot, exe, profile, Engine.DataRoot);
                status.Text = "已断开当前工作区；客户资料仍会保留。";
            });
            // The flow panel lays the buttons out left to right in the order they are added:
            // connect, details, disconnect.
            bottom.Controls.Add(connect);
            bottom.Controls.Add(details2);
            bottom.Controls.Add(disconnect);
            // Because the last-added control docks first, bottom and heading claim their edges,
            // status sits under heading, and details fills the rest.
            dialog.Controls.Add(details);
            dialog.Controls.Add(status);
            dialog.Controls.Add(heading);
            dialog.Controls.Add(bottom);
            return dialog;
        }

        /// <summary>
        /// Creates the board and assigns the decision fields (filter, summary, list, details,
        /// feedback and the four action buttons). RefreshDecisions returns without doing anything
        /// until these exist.
        /// </summary>
        Panel DecisionBoard()
        {
            var shell = new Panel { Dock = DockStyle.Fill, BackColor = Brand.Canvas };
            var top = new Panel { Dock = DockStyle.Top, Height = U(47) };
            decisionFilter = new ComboBox { Dock = DockStyle.Right, Width = U(168), DropDownStyle = ComboBoxStyle.DropDownList, Font = DesktopFont(10f, false) };
            // RefreshDecisions relies on these indexes: 0 lists rows awaiting the user, 1 lists
            // every other row, and 2 lists all rows.
            decisionFilter.Items.AddRange(new object[] { "待我审核", "已审核 / 处理中", "全部工单" });
            decisionFilter.SelectedIndex = 0;
            decisionFilter.SelectedIndexChanged += (_, __) => RefreshDecisions();
            decisionSummary = new Label { Dock = DockStyle.Fill, Font = DesktopFont(9f, false), ForeColor = Brand.Teal, TextAlign = ContentAlignment.MiddleLeft };
            // The connect button is added last, so it docks first at the far right, with the
            // filter to its left and the summary filling what remains.
            top.Controls.Add(decisionSummary); top.Controls.Add(decisionFilter);
            var connect = InboxButton("连接助手", () => InboxConnection()); connect.Dock = DockStyle.Right; connect.Width = U(105); top.Controls.Add(connect);
            var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43f));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 57f));
            split.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            decisionList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, BackColor = Color.White, BorderStyle = BorderStyle.None, Font = DesktopFont(9f, false) };
            decisionList.Columns.Add("客户"); decisionList.Columns.Add("待办 / 决策"); decisionList.Columns.Add("状态");
            decisionList.Resize += (_, __) => {
                // Widths come from the client width minus 22 pixels, with a minimum of U(250). For
                // example, a client width of 600 gives 578, so the columns are 132, 265 and 179
                // after truncation.
                int width = Math.Max(U(250), decisionList.ClientSize.Width - 22);
                decisionList.Columns[0].Width = (int)(width * .23); decisionList.Columns[1].Width = (int)(width * .46); decisionList.Columns[2].Width = (int)(width * .31);
            };
            decisionList.SelectedIndexChanged += (_, __) => ShowDecision();
            split.Controls.Add(decisionList, 0, 0);
            var right = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(U(16), U(8), U(12), U(8)), Margin = new Padding(U(12), 0, 0, 0) };
            decisionDetails = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, Font = DesktopFont(10f, false), BackColor = Color.White, ForeColor = Brand.Ink, Text = "待审核工单会按客户集中列在左侧。\r\n\r\n选中后，查看需要决定什么、依据和助手建议。\r\n\r\n同意不等于任务已执行；助手报告结果后，还需核对完成。" };
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = U(140) };
            var note = new Label { Text = "你的决定 / 修改意见（只针对当前工单）", Dock = DockStyle.Top, Height = U(26), Font = DesktopFont(9f, true), ForeColor = Brand.Teal };
            decisionFeedback = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 3000, Font = DesktopFont(10f, false), AccessibleName = "当前工单的审核意见" };
            // Each edit is stored as a draft under the selected row's key, so switching rows keeps
            // unfinished feedback. The fillingDecisions check stops ShowDecision's own text fill
            // from being saved as a draft.
            decisionFeedback.TextChanged += (_, __) => { var selected = SelectedDecision(); if (!fillingDecisions && selected != null) decisionDrafts[selected.Key] = decisionFeedback.Text; };
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = U(55), WrapContents = false, Padding = new Padding(0, U(10), 0, 0) };
            decisionApprove = InboxButton("同意", () => DecideSelected("approve"));
            decisionReject = InboxButton("拒绝", () => DecideSelected("reject"));
            decisionRevise = InboxButton("修改意见", () => DecideSelected("revise"));
            decisionFinish = InboxButton("确认完成", () => DecideSelected("finish"));
            foreach (var button in new[] { decisionApprove, decisionReject, decisionRevise, decisionFinish })
            {
                button.MinimumSize = new Size(U(64), U(32));
                // All four buttons start disabled; ShowDecision enables them according to the
                // selected row's status.
                button.Enabled = false;
                actions.Controls.Add(button);
            }
            bottom.Controls.Add(decisionFeedback);
            bottom.Controls.Add(note);
            bottom.Controls.Add(actions);
            var evidence = new LinkLabel { Text = "查看本单依据与客户记录 →", Dock = DockStyle.Top, Height = U(26), Font = DesktopFont(9f, false), LinkColor = Brand.Teal };
            evidence.LinkClicked += (_, __) => ShowDecisionEvidence();
            // Add order again decides docking: bottom takes the lower edge, the evidence link sits
            // at the top, and the details box fills between them.
            right.Controls.Add(decisionDetails); right.Controls.Add(evidence); right.Controls.Add(bottom);
            split.Controls.Add(right, 1, 0);
            shell.Controls.Add(split);
            shell.Controls.Add(top);
            return shell;
        }

        /// <summary>
        /// Returns null when the list is missing, disposed or has no selection; with MultiSelect
        /// off, the first selected item is the only one.
        /// </summary>
        DecisionRow SelectedDecision()
        {
            if (decisionList == null || decisionList.IsDisposed || decisionList.SelectedItems.Count == 0) return null;
            return decisionList.SelectedItems[0].Tag as DecisionRow;
        }

        /// <summary>
        /// Combines DecisionQueue tickets and inbox notes that carry a proposal into one row list,
        /// updates the counts and badge, then refills the filtered list and restores the previous
        /// selection by key. Any failure is shown in the summary label.
        /// </summary>
        void RefreshDecisions()
        {
            if (decisionList == null || decisionList.IsDisposed || string.IsNullOrEmpty(workspaceRoot)) return;
            try
            {
                // The key is captured before the list is cleared; an empty key means nothing was
                // selected.
                var selectedKey = SelectedDecision() == null ? "" : SelectedDecision().Key;
                var rows = new List<DecisionRow>();
                foreach (var ticket in DecisionQueue.List(workspaceRoot))
                    rows.Add(new DecisionRow { Key = ticket.Id, Customer = ticket.Customer, Title = ticket.Title, Status = ticket.Status, Ticket = ticket });
                foreach (var note in CustomerInbox.List(workspaceRoot).Where(n => n.Proposal != null))
                {
                    // Each proposal event's CustomerId is looked up among the workspace customers;
                    // unknown ids are dropped and repeated names kept once. No names gives the
                    // placeholder, and several names are joined with " / ".
                    var customerNames = note.Proposal.Events.Select(ev => CustomerInbox.Customers(workspaceRoot).FirstOrDefault(c => c.Id == ev.CustomerId)).Where(c => c != null).Select(c => c.Name).Distinct().ToArray();
                    // Note statuses are translated into ticket vocabulary so one filter and one
                    // button rule serve both kinds: proposed becomes pending, applied becomes
                    // completed, and clarify and any other status pass through unchanged.
                    rows.Add(new DecisionRow { Key = "note:" + note.Id, Customer = customerNames.Length == 0 ? "待确认客户" : string.Join(" / ", customerNames), Title = "资料归档 · " + note.Proposal.Summary, Status = note.Status == "proposed" ? "pending" : note.Status == "applied" ? "completed" : note.Status == "clarify" ? "clarify" : note.Status, Note = note });
                }
                // pending, result_review and clarify count as awaiting the user; approved,
                // processing and revision_requested count as running; other statuses count as
                // neither. For example, rows in pending, clarify, approved and completed give 2
                // and 1.
                int count = rows.Count(r => r.Status == "pending" || r.Status == "result_review" || r.Status == "clarify");
                int running = rows.Count(r => new[] { "approved", "processing", "revision_requested" }.Contains(r.Status));
                pendingDecisionCount = count;
                SetUpdateBadge();
                decisionSummary.Text = count + " 项待审核 · " + running + " 项待接手 / 处理中";
                // While the flag is set, selecting items during the fill does not run
                // ShowDecision, which returns early.
                fillingDecisions = true;
                decisionList.BeginUpdate(); decisionList.Items.Clear();
                // Filter 0 keeps the three awaiting statuses and filter 1 keeps everything else,
                // so the two views split the rows between them and filter 2 shows them all.
                foreach (var row in rows.Where(r => decisionFilter.SelectedIndex == 2 || (decisionFilter.SelectedIndex == 0 ? r.Status == "pending" || r.Status == "result_review" || r.Status == "clarify" : r.Status != "pending" && r.Status != "result_review" && r.Status != "clarify")))
                {
                    var item = new ListViewItem(new[] { row.Customer, row.Title, DecisionQueue.Status(row.Status) }) { Tag = row, ToolTipText = row.Title };
                    decisionList.Items.Add(item);
                    if (row.Key == selectedKey) item.Selected = true;
                }
                decisionList.EndUpdate(); fillingDecisions = false;
                // If the previous row is gone, the first item is selected, which fires
                // ShowDecision through the selection event. The explicit call afterwards covers a
                // selection restored during the fill, when that event was suppressed, and an empty
                // list.
                if (decisionList.SelectedItems.Count == 0 && decisionList.Items.Count > 0) decisionList.Items[0].Selected = true;
                ShowDecision();
            }
            catch (Exception error) { fillingDecisions = false; decisionSummary.Text = "工单需要检查：" + error.Message; }
        }

        /// <summary>
        /// Recounts the pending badge without rebuilding the list: tickets in pending or
        /// result_review plus notes in proposed or clarify. On any exception the badge keeps its
        /// previous count.
        /// </summary>
        void RefreshDecisionBadge()
        {
            try
            {
                if (string.IsNullOrEmpty(workspaceRoot)) return;
                pendingDecisionCount = DecisionQueue.List(workspaceRoot).Count(t => t.Status == "pending" || t.Status == "result_review") + CustomerInbox.List(workspaceRoot).Count(n => n.Status == "proposed" || n.Status == "clarify");
                SetUpdateBadge();
            }
            catch { }
        }

        /// <summary>
        /// Disables all four buttons first and then enables only those the selected row's status
        /// allows. With no selection it shows placeholder text and clears the feedback box.
        /// </summary>
        void ShowDecision()
        {
            if (fillingDecisions) return;
            var row = SelectedDecision();
            foreach (var button in new[] { decisionApprove, decisionReject, decisionRevise, decisionFinish })
                if (button != null) button.Enabled = false;
            if (row == null)
            {
                decisionDetails.Text = "当前列表暂无工单。\r\n\r\n助手提交审核请求或客户动态归档方案后，会在这里显示。文件变化本身不等于客户来信；尚未接入的邮箱不会自动产生来信通知。";
                decisionFeedback.Clear(); return;
            }
            // The draft is restored with the flag set, so the TextChanged handler does not write
            // it straight back.
            fillingDecisions = true; decisionFeedback.Text = decisionDrafts.TryGetValue(row.Key, out var draft) ? draft : "";
            fillingDecisions = false;
            // Approve and reject apply only to pending rows, and revise to the listed active
            // statuses. Finish needs an actual ticket in result_review, so note rows never enable
            // it.
            decisionApprove.Enabled = row.Status == "pending";
            decisionReject.Enabled = row.Status == "pending";
            decisionRevise.Enabled = new[] { "pending", "approved", "processing", "result_review", "revision_requested", "clarify" }.Contains(row.Status);
            decisionFinish.Enabled = row.Ticket != null && row.Status == "result_review";
            if (row.Note != null)
            {
                // Note rows show the inbox description and stop, because the ticket fields below
                // do not exist for them.
                decisionDetails.Text = "本单类型：客户资料归档\r\n同意后只同步客户记录，不发送邮件、不执行业务行动。\r\n\r\n" + CustomerInbox.Describe(workspaceRoot, row.Note);
                return;
            }
            var t = row.Ticket;
            var details = new System.Text.StringBuilder();
            details.AppendLine(t.Customer + " · " + DecisionQueue.Status(t.Status));
            details.AppendLine("\r\n需要你决定\r\n" + t.Title + "\r\n" + t.Question);
            details.AppendLine("\r\n助手建议\r\n" + t.Recommendation);
            details.AppendLine("\r\n依据文件（该客户上下文）\r\n" + string.Join("\r\n", t.Sources));
            details.AppendLine("\r\n本单审核意见\r\n" + (t.Feedback == "" ? "尚未填写" : t.Feedback));
            if (t.Result != "") details.AppendLine("\r\n助手报告的结果（请核实）\r\n" + t.Result + "\r\n" + string.Join("\r\n", t.Outputs));
            // Shows at most the last six history entries: 10 entries skip 4 and show entries 5 to
            // 10, while 3 entries skip none.
            foreach (var item in t.History.Skip(Math.Max(0, t.History.Count - 6)))
                details.AppendLine("\r\n" + item.At + " · " + item.Actor + " · " + item.Action + " · " + item.Comment);
            decisionDetails.Text = details.ToString();
        }

        /// <summary>
        /// Notes show their inbox description. For tickets, each source and output file is
        /// previewed in turn with a separator line, and any failure to read one is reported in a
        /// message box.
        /// </summary>
        void ShowDecisionEvidence()
        {
            var row = SelectedDecision();
            if (row == null) return;
            try
            {
                string cards;
                if (row.Note != null) cards = CustomerInbox.Describe(workspaceRoot, row.Note);
                else
                {
                    var document = new System.Text.StringBuilder();
                    // Distinct keeps a path that is both a source and an output from being
                    // previewed twice; sources come first.
                    foreach (var path in row.Ticket.Sources.Concat(row.Ticket.Outputs).Distinct())
                    {
                        document.AppendLine(path); document.AppendLine(WorkspaceFiles.Preview(workspaceRoot, path)); document.AppendLine("\r\n────────────\r\n");
                    }
                    cards = document.ToString();
                }
                using (var dialog = InboxDialog("本单依据 · " + row.Customer, 850, 620))
                {
                    dialog.Controls.Add(new TextBox { Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Font = DesktopFont(10f, false), Text = cards });
                    dialog.ShowDialog(this);
                }
            }
            catch (Exception error) { MessageBox.Show(this, error.Message, "Galsalia"); }
        }

        /// <summary>
        /// Sends the selected row's feedback text with the chosen action. Approve and finish may
        /// have an empty comment; reject and revise must have one.
        /// </summary>
        void DecideSelected(string action)
        {
            var row = SelectedDecision(); if (row == null) return;
            string comment = decisionFeedback.Text;
            try
            {
                if (action != "approve" && action != "finish" && string.IsNullOrWhiteSpace(comment))
                { MessageBox.Show(this, "请填写这张工单的理由或修改意见。", "Galsalia"); decisionFeedback.Focus(); return; }
                // For notes, approve applies the proposal, reject records the comment against it,
                // and revise stores the comment as the note's new clarification. There is no
                // finish branch because that button is never enabled for notes.
                if (row.Note != null)
                {
                    var note = row.Note;
                    if (action == "approve") CustomerInbox.Apply(workspaceRoot, note.Id, note.Proposal.Id);
                    else if (action == "reject") CustomerInbox.Reject(workspaceRoot, note.Id, note.Proposal.Id, comment);
                    else if (action == "revise") CustomerInbox.Clarify(workspaceRoot, note.Id, comment);
                }
                else
                {
                    var ticket = row.Ticket;
                    // For tickets, finish confirms completion, revise on a non-pending ticket
                    // sends the result back through Finish with false, and the remaining cases go
                    // to Decide. Each call carries the Revision read when the list was last built.
                    if (action == "finish") DecisionQueue.Finish(workspaceRoot, ticket.Id, ticket.Revision, true, comment);
                    else if (action == "revise" && ticket.Status != "pending") DecisionQueue.Finish(workspaceRoot, ticket.Id, ticket.Revision, false, comment);
                    else DecisionQueue.Decide(workspaceRoot, ticket.Id, ticket.Revision, action, comment);
                }
                // The draft is discarded only after a successful save; on failure the catch
                // reloads the list and the typed text stays in decisionDrafts.
                decisionDrafts.Remove(row.Key); RefreshDecisions(); RefreshCustomerInbox(); footerHint.Text = "已保存本单决定。助手接手后才会进入处理中；本操作不会发送邮件。";
            }
            catch (Exception error) { MessageBox.Show(this, error.Message, "Galsalia"); RefreshDecisions(); }
        }
    }
}
