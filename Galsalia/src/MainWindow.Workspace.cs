/*
 * Builds the main window's workspace home page and keeps it current. RenderWorkspaceHome reloads
 * the saved state, resolves the workspace root and builds four tabs: files, inbox, decisions and
 * reminders. A WorkspaceMonitor collects file changes, and a one-second timer runs WorkspaceTick,
 * which drains them once they have gone quiet and calls RefreshWorkspaceAsync to start a folder
 * scan and an inbox refresh. UpdateWorkspaceSummary draws the summary line and file list from
 * workspaceSnapshot, and FillWorkspaceReminders merges stored reminders with inbox actions. While
 * a list is being rebuilt the shared workspaceFilling flag is set, so the selection and check
 * events that the rebuild fires are ignored.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalraDex {
    internal sealed partial class MainWindow : Form {
        /// <summary>
        /// Created by FilesTab on each render of the home page, so every user checks for null and
        /// IsDisposed first.
        /// </summary>
        ListView workspaceFileList;
        TextBox workspaceFilePreview;

        /// <summary>
        /// Any exception from the readiness check counts as not ready, so callers can pass an empty
        /// or unreachable saved path without a try block.
        /// </summary>
        static bool ReadyWorkspace(string path) { try { return Engine.WorkspaceReady(path); } catch { return false; } }

        /// <summary>
        /// The app's home: the workspace from the saved state, with its files (tab 0), the customer inbox
        /// (tab 1), the decisions board (tab 2) and the reminders (tab 3). The watcher and the timer keep it
        /// current while the page is open.
        /// </summary>
        private void RenderWorkspaceHome() {
            // Reloaded on every render, so a workspace saved by BeginUsing is picked up here.
            state = Engine.LoadState();
            string root = null;
            // Any failure while resolving the root leaves it null, and the user sees the setup
            // page rather than an error.
            try { if (state != null && Engine.WorkspaceReady(state.Workspace)) root = CustomerInbox.Root(state.Workspace); } catch { }
            if (root == null) {
                // Dropping the watcher and snapshot here means WorkspaceTick finds no monitor and
                // does nothing until a workspace is opened.
                if (workspaceMonitor != null) workspaceMonitor.Dispose();
                workspaceMonitor = null; workspaceRoot = null; workspaceSnapshot = null;
                Page("YOUR WORKSPACE", "先准备客户工作区。", "选择已有的工作区，或部署外贸客户开发工作台。");
                // When a path was saved but is not ready, the card names it, so the user knows
                // which location went missing.
                Card("尚未打开工作区", state != null && !string.IsNullOrEmpty(state.Workspace) ? "原资料位置暂不可用：" + state.Workspace : "工作区保存客户档案、日志、动态和工单，始终留在本机。");
                Actions("选择工作区  →", delegate { SelectWorkspaceAsync(); }, "部署工作台", delegate { Setup(); }, "");
                return;
            }
            // A different root starts over: its own watcher, no old snapshot or change list.
            if (workspaceRoot == null || !Engine.SamePath(workspaceRoot, root)) {
                if (workspaceMonitor != null) workspaceMonitor.Dispose();
                workspaceMonitor = null; workspaceSnapshot = null; workspaceChanges.Clear();
            }
            workspaceRoot = root;
            // Without a watcher the page still works; "刷新" reads the folder again.
            if (workspaceMonitor == null) try { workspaceMonitor = new WorkspaceMonitor(root); } catch { }
            Page("YOUR WORKSPACE", "我的工作台", "");
            // Tells WorkspaceTick to refresh the whole page rather than only the sidebar badge.
            workspacePageActive = true;
            content.Controls.Add(InboxToolbar());
            workspaceTabs = new TabControl { Tag = "workspace-browser", Width = U(720), Height = U(420), Margin = Padding.Empty, Font = DesktopFont(9) };
            workspaceTabs.TabPages.Add(FilesTab());
            workspaceTabs.TabPages.Add(InboxTab());
            TabPage board = new TabPage("待我决定") { BackColor = Brand.Canvas, Padding = new Padding(U(8)) };
            board.Controls.Add(DecisionBoard());
            workspaceTabs.TabPages.Add(board);
            workspaceTabs.TabPages.Add(RemindersTab());
            content.Controls.Add(workspaceTabs);
            Actions("开始任务  →", async delegate { await StartTaskAsync(); }, "切换工作区", delegate { SelectWorkspaceAsync(); }, root);
            // Removing the handler before adding it keeps exactly one subscription, however many
            // times the page is rendered; otherwise each render would add another tick call.
            workspaceTimer.Tick -= WorkspaceTick; workspaceTimer.Tick += WorkspaceTick;
            // Together with the 800 ms quiet check, a burst of changes is taken about 0.8 to 1.8
            // seconds after its last event.
            workspaceTimer.Interval = 1000; workspaceTimer.Start();
            // For the same root this shows the previous snapshot at once; for a new root the
            // snapshot is null and the method returns until the scan finishes.
            UpdateWorkspaceSummary();
            RefreshWorkspaceAsync();
            Fit();
        }

        private void Workspace() { Home(); }

        /// <summary>
        /// Opens the saved workspace when it is ready and not open yet; otherwise asks for an existing
        /// workspace folder and saves it in the state.
        /// </summary>
        private async Task BeginUsing() {
            state = Engine.LoadState();
            string saved = state == null ? "" : state.Workspace;
            // The dialog opens when the saved folder is not usable, and also when it is already
            // the open root; that case is how "切换工作区" asks for another folder.
            if (!ReadyWorkspace(saved) || (workspaceRoot != null && Engine.SamePath(workspaceRoot, saved))) {
                string chosen;
                // The dialog starts in the saved folder only when that folder is still a ready
                // workspace.
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "选择已有的客户工作区（含“03-成果”和“06-我的业务”）", SelectedPath = ReadyWorkspace(saved) ? saved : "" }) {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    chosen = dialog.SelectedPath;
                }
                if (!ReadyWorkspace(chosen)) { MessageBox.Show(this, "这个文件夹不是完整的工作区。请选择含“03-成果”和“06-我的业务”的文件夹，或先部署工作台。", "Galsalia"); return; }
                LocalState next = state ?? new LocalState();
                // The path is normalized before saving, so later SamePath comparisons see a full
                // path.
                next.Workspace = Path.GetFullPath(chosen);
                // The state file is written off the UI thread; if the write fails, the in-memory
                // state and the page stay as they were.
                try { await Task.Run(delegate { Engine.WriteJson(Engine.StateFile, next); }); }
                catch (Exception error) { MessageBox.Show(this, error.Message, "Galsalia"); return; }
                state = next;
            }
            // The await can finish after the window has closed, so Home is skipped on a disposed
            // form.
            if (!IsDisposed) Home();
        }

        /// <summary>
        /// Reads the folder again off the UI thread, and the inbox, reminders and decisions with it.
        /// </summary>
        private void RefreshWorkspaceAsync() {
            // With no open root there is nothing to scan; the no-workspace page leaves
            // workspaceRoot null.
            if (IsDisposed || string.IsNullOrEmpty(workspaceRoot)) return;
            ScanWorkspaceAsync();
            RefreshCustomerInbox();
        }

        /// <summary>
        /// Changes are taken once the watcher has been quiet for a moment. Lock files only mark a read, so
        /// they never start a refresh; the program's own records under .galsalia refresh the lists but are
        /// not shown as file changes. Off the page only the sidebar count is kept current.
        /// </summary>
        void WorkspaceTick(object sender, EventArgs e) {
            WorkspaceMonitor monitor = workspaceMonitor;
            // Example: last event at 0.5 s and a tick at 1.0 s gives 500 ms, which is under 800,
            // so the tick waits; the tick at 2.0 s goes ahead. While a scan is reading, the tick
            // returns before Drain, so the changes stay in the monitor for a later tick.
            if (monitor == null || workspaceReading || !monitor.Dirty || DateTime.Now - monitor.LastEvent < TimeSpan.FromMilliseconds(800)) return;
            // Lock files are dropped before the count check, so a batch of only lock files returns
            // without any refresh.
            var changes = monitor.Drain().Where(c => !c.Relative.EndsWith(".lock", StringComparison.OrdinalIgnoreCase)).ToList();
            if (changes.Count == 0) return;
            // Each change is inserted at the front, so the shown list runs newest first. Entries
            // under .galsalia are left out here but still count above, so they still trigger a
            // refresh.
            foreach (WorkspaceChange change in changes.Where(c => !c.Relative.StartsWith(".galsalia", StringComparison.OrdinalIgnoreCase))) workspaceChanges.Insert(0, change);
            // Only the newest 200 are kept; for example, 230 entries lose the 30 oldest.
            if (workspaceChanges.Count > 200) workspaceChanges.RemoveRange(200, workspaceChanges.Count - 200);
            if (workspacePageActive) RefreshWorkspaceAsync(); else RefreshDecisionBadge();
        }

        private void UpdateWorkspaceSummary() {
            WorkspaceSnapshot snapshot = workspaceSnapshot;
            if (snapshot == null || workspaceSummary == null || workspaceSummary.IsDisposed) return;
            // The first file in the snapshot is reported as the most recent update, and the first
            // change as the latest one.
            WorkspaceFile latest = snapshot.Files.FirstOrDefault();
            WorkspaceChange change = workspaceChanges.FirstOrDefault();
            // Example: 12 files whose customers are A, A, B and 公共资料 give "12 个文件 · 2 位客户"; the
            // shared-material group is not counted as a customer.
            workspaceSummary.Text = snapshot.Files.Count + " 个文件 · " + snapshot.Files.Select(f => f.Customer).Where(c => c != "公共资料").Distinct().Count() + " 位客户"
                + (latest == null ? "" : " · 最近更新 " + latest.Modified.ToString("MM-dd HH:mm"))
                + (change == null ? "" : " · " + change.At.ToString("HH:mm") + " " + change.Kind + "：" + change.Relative)
                + (snapshot.Limited ? " · 文件较多，仅列出部分" : "") + (snapshot.Skipped > 0 ? " · " + snapshot.Skipped + " 项未读取" : "");
            if (workspaceFileList == null || workspaceFileList.IsDisposed) return;
            // The selection is remembered by relative path before the list is cleared, so the same
            // file is selected again after the rebuild.
            string selected = SelectedWorkspaceFile() == null ? "" : SelectedWorkspaceFile().Relative;
            // Setting an item's Selected raises SelectedIndexChanged; the flag stops
            // PreviewWorkspaceFile from running for each row, and the preview is drawn once at the
            // end.
            workspaceFilling = true;
            workspaceFileList.BeginUpdate(); workspaceFileList.Items.Clear();
            // At most 1000 rows are listed, whatever the snapshot holds.
            foreach (WorkspaceFile file in snapshot.Files.Take(1000)) {
                ListViewItem item = new ListViewItem(new[] { file.Relative, file.Customer, file.Modified.ToString("yyyy-MM-dd HH:mm") }) { Tag = file, ToolTipText = file.Path };
                workspaceFileList.Items.Add(item);
                if (file.Relative == selected) item.Selected = true;
            }
            workspaceFileList.EndUpdate(); workspaceFilling = false;
            PreviewWorkspaceFile();
        }

        /// <summary>
        /// The list holds the user's own reminders and the next actions of filed customer notes, open ones
        /// first by date; ticking one marks it done where it is stored.
        /// </summary>
        private void FillWorkspaceReminders() {
            if (workspaceReminderList == null || workspaceReminderList.IsDisposed || string.IsNullOrEmpty(workspaceRoot)) return;
            // If the read fails, the error text goes to the summary label and the list keeps its
            // old rows.
            try { workspaceReminders = WorkspaceFiles.ReadReminders(workspaceRoot); }
            catch (Exception error) { workspaceReminderSummary.Text = error.Message; return; }
            // Dates are kept as yyyy-MM-dd strings, so ordinal string comparison gives date order.
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            // Open items come before done ones, because false sorts before true. Within each group
            // an empty due date sorts as "9999", after every real date, so undated items come
            // last.
            var rows = workspaceReminders.Select(r => new { Tag = (object)r, r.Title, r.Customer, r.Due, r.Done })
                .Concat(inboxActions.Select(a => new { Tag = (object)a, Title = a.Title + (a.Project == "" ? "" : " · " + a.Project), a.Customer, a.Due, a.Done }))
                .OrderBy(x => x.Done).ThenBy(x => x.Due == "" ? "9999" : x.Due).ToList();
            workspaceFilling = true;
            workspaceReminderList.BeginUpdate(); workspaceReminderList.Items.Clear();
            foreach (var row in rows) {
                // A due date equal to today counts as due, and so does any earlier date; done and
                // undated items are never marked.
                bool due = !row.Done && row.Due != "" && string.CompareOrdinal(row.Due, today) <= 0;
                workspaceReminderList.Items.Add(new ListViewItem(new[] { row.Title, row.Customer, row.Due == "" ? "待确认" : row.Due }) { Tag = row.Tag, Checked = row.Done, ForeColor = due ? Brand.Warm : Brand.Ink });
            }
            workspaceReminderList.EndUpdate(); workspaceFilling = false;
            // The second count uses the same rule as the row colour, so the number matches the
            // rows shown in the warm colour.
            workspaceReminderSummary.Text = rows.Count(x => !x.Done) + " 项待跟进 · " + rows.Count(x => !x.Done && x.Due != "" && string.CompareOrdinal(x.Due, today) <= 0) + " 项今天或已到期";
        }

        private void DisposeWorkspace() {
            // The handler is removed before the timer is disposed, so a pending tick cannot run
            // WorkspaceTick during teardown.
            workspaceTimer.Stop(); workspaceTimer.Tick -= WorkspaceTick; workspaceTimer.Dispose();
            if (workspaceMonitor != null) { workspaceMonitor.Dispose(); workspaceMonitor = null; }
        }

        TabPage FilesTab() {
            TabPage page = new TabPage("工作区资料") { BackColor = Brand.Canvas, Padding = new Padding(U(8)) };
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Width = U(700), Height = U(350), SplitterWidth = U(12), Panel1MinSize = U(250), Panel2MinSize = U(200), BackColor = Brand.Canvas };
            // The splitter position is set after construction, once the width and minimum panel
            // sizes are in place.
            split.SplitterDistance = U(420);
            workspaceFileList = WorkspaceList("文件", "客户", "修改时间");
            workspaceFileList.SelectedIndexChanged += delegate { PreviewWorkspaceFile(); };
            workspaceFileList.DoubleClick += delegate { OpenWorkspaceFile(false); };
            split.Panel1.Controls.Add(workspaceFileList);
            workspaceFilePreview = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Color.White, ForeColor = Brand.Ink, Font = DesktopFont(9), Text = "选择左侧文件，在这里预览。" };
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = U(82), Padding = new Padding(0, U(6), 0, 0), BackColor = Color.White };
            actions.Controls.Add(InboxButton("打开文件", () => OpenWorkspaceFile(false)));
            actions.Controls.Add(InboxButton("所在位置", () => OpenWorkspaceFile(true)));
            actions.Controls.Add(InboxButton("刷新", () => RefreshWorkspaceAsync()));
            split.Panel2.Controls.Add(workspaceFilePreview);
            split.Panel2.Controls.Add(actions);
            page.Controls.Add(split);
            return page;
        }

        WorkspaceFile SelectedWorkspaceFile() {
            // Only the first selected item counts; an item whose Tag is not a WorkspaceFile gives
            // null, as an empty selection does.
            return workspaceFileList == null || workspaceFileList.IsDisposed || workspaceFileList.SelectedItems.Count == 0 ? null : workspaceFileList.SelectedItems[0].Tag as WorkspaceFile;
        }

        void PreviewWorkspaceFile() {
            WorkspaceFile file = SelectedWorkspaceFile();
            // Skipped while a rebuild is running; UpdateWorkspaceSummary calls it once when the
            // rebuild is finished.
            if (workspaceFilling || file == null || workspaceFilePreview == null || workspaceFilePreview.IsDisposed) return;
            // A preview that fails to read puts the error text in the pane instead of raising it.
            try { workspaceFilePreview.Text = file.Relative + Environment.NewLine + Environment.NewLine + WorkspaceFiles.Preview(workspaceRoot, file.Relative); }
            catch (Exception error) { workspaceFilePreview.Text = error.Message; }
        }

        void OpenWorkspaceFile(bool folder) {
            WorkspaceFile file = SelectedWorkspaceFile();
            if (file == null) return;
            // "所在位置" opens the containing folder for any file; a file is opened directly only when
            // WorkspaceFiles.CanOpen accepts it, and otherwise a hint is shown.
            if (folder) Open(Path.GetDirectoryName(file.Path));
            else if (WorkspaceFiles.CanOpen(file.Path)) Open(file.Path);
            else footerHint.Text = "这类文件请从“所在位置”打开。";
        }

        TabPage RemindersTab() {
            TabPage page = new TabPage("跟进提醒") { BackColor = Brand.Canvas, Padding = new Padding(U(8)) };
            workspaceReminderSummary = new Label { Dock = DockStyle.Top, Height = U(28), Font = DesktopFont(9), ForeColor = Brand.Teal, TextAlign = ContentAlignment.MiddleLeft };
            workspaceReminderList = WorkspaceList("跟进事项", "客户", "复核日");
            workspaceReminderList.CheckBoxes = true;
            // Adding a row with Checked set raises ItemChecked during a fill; the flag keeps those
            // events from writing completions back.
            workspaceReminderList.ItemChecked += (_, e) => { if (!workspaceFilling) CompleteReminder(e.Item); };
            TableLayoutPanel add = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = U(48), ColumnCount = 4, RowCount = 1, Padding = new Padding(0, U(6), 0, 0) };
            add.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
            add.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            add.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, U(130)));
            add.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, U(124)));
            TextBox title = new TextBox { Dock = DockStyle.Fill, MaxLength = 160, Font = DesktopFont(10), AccessibleName = "跟进事项" };
            ComboBox customer = new ComboBox { Dock = DockStyle.Fill, MaxLength = 240, Font = DesktopFont(10), AccessibleName = "跟进客户" };
            // The customers come from the files read last, so an empty list just means "type a name".
            customer.DropDown += delegate { customer.Items.Clear(); if (workspaceSnapshot != null) customer.Items.AddRange(workspaceSnapshot.Files.Select(f => (object)f.Customer).Distinct().ToArray()); };
            DateTimePicker due = new DateTimePicker { Dock = DockStyle.Fill, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Font = DesktopFont(10) };
            add.Controls.Add(title, 0, 0); add.Controls.Add(customer, 1, 0); add.Controls.Add(due, 2, 0);
            add.Controls.Add(InboxButton("添加跟进", () => AddReminder(title, customer, due)), 3, 0);
            page.Controls.Add(workspaceReminderList);
            page.Controls.Add(workspaceReminderSummary);
            page.Controls.Add(add);
            return page;
        }

        void AddReminder(TextBox title, ComboBox customer, DateTimePicker due) {
            // SaveReminders refuses an empty or over-long title with its message.
            try {
                var items = WorkspaceFiles.ReadReminders(workspaceRoot);
                // The random Id is what CompleteReminder later matches against the stored list.
                items.Add(new WorkspaceReminder { Id = Guid.NewGuid().ToString("N"), Title = title.Text.Trim(), Customer = customer.Text.Trim(), Due = due.Value.ToString("yyyy-MM-dd"), Updated = DateTimeOffset.Now.ToString("o") });
                WorkspaceFiles.SaveReminders(workspaceRoot, items);
                // The title is cleared only after a successful save; the list is refilled whether
                // or not the save worked.
                title.Clear();
            } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Galsalia"); }
            FillWorkspaceReminders();
        }

        void CompleteReminder(ListViewItem item) {
            try {
                // The row's Tag decides where the change is stored: a WorkspaceReminder goes to
                // the reminders file, and anything else is treated as an inbox action.
                WorkspaceReminder reminder = item.Tag as WorkspaceReminder;
                if (reminder != null) {
                    // The list is read fresh from disk and saved whole, so entries written since
                    // the last fill are kept.
                    var items = WorkspaceFiles.ReadReminders(workspaceRoot);
                    WorkspaceReminder stored = items.FirstOrDefault(x => x.Id == reminder.Id);
                    // If the reminder is no longer stored, nothing is saved, and the rebuild below
                    // drops the row.
                    if (stored != null) { stored.Done = item.Checked; stored.Updated = DateTimeOffset.Now.ToString("o"); WorkspaceFiles.SaveReminders(workspaceRoot, items); }
                } else {
                    InboxAction action = (InboxAction)item.Tag;
                    CustomerInbox.CompleteAction(workspaceRoot, action.Id, item.Checked);
                    // The in-memory action is updated too, because FillWorkspaceReminders builds
                    // its rows from inboxActions without reading them again.
                    action.Done = item.Checked;
                }
            } catch (Exception error) { MessageBox.Show(this, error.Message, "Galsalia"); }
            // The list is rebuilt after the check event has finished with this item.
            BeginInvoke(new Action(FillWorkspaceReminders));
        }
    }
}
