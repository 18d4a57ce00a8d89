/*
 * Builds the customer-updates part of the main window: a composer where the user types a free-text
 * update, and a list with a preview pane and action buttons for the saved notes. Text typed in the
 * composer is kept in inboxDrafts under the workspace root, so rebuilding the composer restores
 * it. Saving goes through CustomerInbox.Add; RefreshCustomerInbox then reloads notes and actions
 * from the workspace and refills the list, and SelectCustomerNote reselects the new note.
 * PreviewCustomerNote sets which action buttons are enabled from the selected note's Status. The
 * inboxFilling flag silences it while the list is being repopulated.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace CalraDex {
internal sealed partial class MainWindow : Form {
    ListView inboxList;
    TextBox inboxPreview;
    Label inboxSummary;
    Button inboxReviewButton, inboxHandoffButton, inboxCorrectButton, inboxUndoButton;
    TabControl workspaceTabs;
    /// <summary>
    /// Replaced as a whole by RefreshCustomerInbox; the list rows follow the order
    /// CustomerInbox.List returns.
    /// </summary>
    List<CustomerNote> inboxNotes = new List<CustomerNote>();
    List<InboxAction> inboxActions = new List<InboxAction>();
    /// <summary>
    /// True only while RefreshCustomerInbox rebuilds the list, so the SelectedIndexChanged events
    /// raised by Clear and by reselection do not run PreviewCustomerNote against a half-filled
    /// list.
    /// </summary>
    bool inboxFilling;
    /// <summary>
    /// While true, the composer's save button is disabled on the next text change,
    /// SaveCustomerInputAndHandoff returns with a wait hint, and the local-save link does nothing.
    /// </summary>
    bool assistantPreparing;
    LinkLabel inboxConnectionLink;
    Button inboxSaveSend;
    TextBox inboxInput;
    /// <summary>
    /// Drafts are keyed by workspace root with case-insensitive ordinal comparison, so two roots
    /// that differ only in letter case share one draft.
    /// </summary>
    readonly Dictionary<string, string> inboxDrafts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    ListView decisionList;
    TextBox decisionDetails, decisionFeedback;
    ComboBox decisionFilter;
    Label decisionSummary;
    Button decisionApprove, decisionReject, decisionRevise, decisionFinish;
    bool fillingDecisions;
    int pendingDecisionCount;
    readonly Dictionary<string, string> decisionDrafts
        = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    DesktopSession desktopSession;
    bool desktopAccountOffline, accountPage;
    CancellationTokenSource accountLinkCancellation;
    string nativeChallenge, nativeVerifier;
    DateTime nativeRetryAfter;
    bool nativeSending;
    readonly bool appMode;
    FlowLayoutPanel content;
    FlowLayoutPanel sideMenu;
    FlowLayoutPanel skillOptions;
    Panel footer;
    Panel agreementRow;
    Panel actionRow;
    Label footerHint, cultureLabel, progressLabel, workspaceLabel;
    BrandButton primary;
    BrandButton back;
    CheckBox agree;
    CheckBox approveReplacement;
    CheckBox deployProduct;
    Detection detection;
    SkillAssessment assessment;
    LocalState state;
    string workspace;
    bool busy;
    readonly Timer rotation = new Timer();
    readonly Timer reportingTimer = new Timer();
    FeatureShowcase showcase;
    List<string> culture = new List<string>();
    int cultureIndex;
    NotifyIcon installNotice;
    Timer noticeTimer;
    EventHandler primaryAction, backAction;
    LinkLabel rotationToggle;
    bool reportingSettingsPending;
    float desktopDpi = 1;
    float desktopCompact;
    readonly Dictionary<string, Font> desktopFonts = new Dictionary<string, Font>();
    Panel desktopHeader, desktopSide, desktopBody, desktopAccountPanel;
    PictureBox desktopLogo;
    Label desktopBrand, desktopTagline;
    Button desktopHelp;
    ContextMenuStrip desktopHelpMenu;
    string desktopSection = "assistant";
    bool fittingDesktop;
    readonly CancellationTokenSource updateCancellation = new CancellationTokenSource();
    readonly Timer updateTimer = new Timer();
    NotifyIcon trayIcon;
    ContextMenuStrip trayMenu;
    ToolStripMenuItem trayUpdate;
    Icon unreadIcon;
    bool allowExit, checkingUpdate, updateReady, updatesPage;
    bool productUpdatesAvailable;
    AppRelease pendingRelease;
    string updateMessage;
    Label updateStatusLabel, accountFooterIdentity;
    LinkLabel accountFooterAction;
    bool productPage, skillOperation;
    int productRequest;
    string productMessage;
    Label productProgress;
    bool workspacePageActive, workspaceReading, workspaceFilling;
    string workspaceRoot;
    WorkspaceSnapshot workspaceSnapshot;
    WorkspaceMonitor workspaceMonitor;
    readonly Timer workspaceTimer = new Timer();
    readonly List<WorkspaceChange> workspaceChanges = new List<WorkspaceChange>();
    List<WorkspaceReminder> workspaceReminders = new List<WorkspaceReminder>();
    Label workspaceSummary;
    Label workspaceReminderSummary;
    ListView workspaceReminderList;

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfo", SetLastError = true)]
    static extern bool SystemParametersInfo(uint action, uint parameter, out int value, uint flags);

    [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
    static extern bool DestroyIcon(IntPtr icon);

    /// <summary>
    /// Each call creates a new label and assigns it to workspaceSummary, so text set later goes to
    /// the label of the most recently built toolbar. The label starts with a loading message.
    /// </summary>
    Panel InboxToolbar() {
        Panel toolbar = new Panel { Tag = "inbox-toolbar", Height = U(26), Width = U(720), Margin = new Padding(0, 0, 0, U(8)) };
        workspaceSummary = new Label {
            Dock = DockStyle.Fill, Text = "正在读取本地资料…", ForeColor = Brand.Teal,
            Font = DesktopFont(9), TextAlign = ContentAlignment.MiddleLeft
        };
        toolbar.Controls.Add(workspaceSummary);
        return toolbar;
    }

    /// <summary>
    /// The root is captured once, so every keystroke's draft is stored under the root the composer
    /// was built for. The save handlers, by contrast, read workspaceRoot at the moment of the
    /// click.
    /// </summary>
    Panel InboxComposer() {
        string draftRoot = workspaceRoot;
        string draft;
        // If no draft exists, draft stays null and the text box starts empty through the
        // null-coalescing below.
        inboxDrafts.TryGetValue(draftRoot, out draft);
        Panel composer = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(U(12), U(8), U(12), U(8)) };
        Label title = new Label { Dock = DockStyle.Top, Height = U(32), Text = "输入新的变化", Font = DesktopFont(17, true), ForeColor = Brand.Ink };
        Label help = new Label {
            Dock = DockStyle.Top, Height = U(42),
            Text = "记录客户进展、你的判断或团队意见。\r\n打开WorkBuddy后：新建任务 → Ctrl+V 粘贴 → 点击发送。",
            Font = DesktopFont(9), ForeColor = Brand.Teal
        };
        Panel editor = new Panel { Dock = DockStyle.Fill, BackColor = Brand.Canvas, Padding = new Padding(U(8)) };
        TextBox input = new TextBox {
            Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true,
            ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
            BackColor = Brand.Canvas, ForeColor = Brand.Ink, Font = DesktopFont(12),
            MaxLength = 12000, Text = draft ?? "", AccessibleName = "输入新的变化",
            AccessibleDescription = "输入客户的新进展、个人判断或团队意见。不必先选择客户。"
        };
        inboxInput = input;
        // The placeholder is a separate label laid over the text box, and it is visible at build
        // time only when the restored draft is empty.
        Label placeholder = new Label {
            Text = "例如：客户刚回复，希望周五前收到选型表。我感觉他更关心交期，负责人建议先核对型号。",
            Location = new Point(U(8), U(8)), Size = new Size(U(280), U(100)), Font = DesktopFont(11),
            ForeColor = Brand.Muted, BackColor = Brand.Canvas, Cursor = Cursors.IBeam, Visible = string.IsNullOrEmpty(input.Text)
        };
        // Clicking the placeholder hides it and moves focus into the box, so the overlay never
        // blocks typing.
        placeholder.Click += delegate { placeholder.Visible = false; input.Focus(); };
        input.Enter += delegate { placeholder.Visible = false; };
        input.Leave += delegate { placeholder.Visible = string.IsNullOrEmpty(input.Text); };
        editor.Controls.Add(input);
        editor.Controls.Add(placeholder);
        // Both controls sit at the same origin inside the editor, so the placeholder must be
        // brought to the front to be seen over the text box.
        placeholder.BringToFront();
        // The placeholder is kept the size of the editor's client area minus its padding. Math.Max
        // stops a negative size: for example, a client width of 10 with a horizontal padding of 16
        // gives 0 rather than -6.
        editor.Resize += delegate {
            placeholder.Size = new Size(Math.Max(0, editor.ClientSize.Width - editor.Padding.Horizontal), Math.Max(0, editor.ClientSize.Height - editor.Padding.Vertical));
        };
        // The left column takes all leftover width for the local-save link, and the right column
        // holds the save button at a fixed width.
        TableLayoutPanel buttons = new TableLayoutPanel {
            Dock = DockStyle.Bottom, Height = U(62), Padding = new Padding(0, U(6), 0, 0),
            ColumnCount = 2, RowCount = 1
        };
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, U(190)));
        buttons.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        BrandButton save = ButtonOf("保存并打开助手 →", delegate { SaveCustomerInputAndHandoff(input); }, true);
        inboxSaveSend = save;
        save.Dock = DockStyle.Fill;
        save.Margin = new Padding(U(6), 0, 0, 0);
        // This state is recomputed only in the TextChanged handler below, so a later change to
        // assistantPreparing shows up on the button only after the next edit.
        save.Enabled = !string.IsNullOrWhiteSpace(input.Text) && !assistantPreparing;
        buttons.Controls.Add(save, 1, 0);
        // Mono draws a middle-aligned link outside the label, where it can be neither seen nor clicked.
        LinkLabel local = new LinkLabel {
            Text = "仅保存到本机", Dock = DockStyle.Fill, Font = DesktopFont(8), LinkColor = Brand.Teal,
            TextAlign = Type.GetType("Mono.Runtime") == null ? ContentAlignment.MiddleLeft : ContentAlignment.TopLeft, Enabled = !string.IsNullOrWhiteSpace(input.Text)
        };
        // Saves the note without handing it off, and is ignored while a connection is being
        // prepared.
        local.LinkClicked += delegate { if (!assistantPreparing) { SaveCustomerInput(input); } };
        buttons.Controls.Add(local, 0, 0);
        // This also fires when a save clears the box, which resets the stored draft to an empty
        // string, so a saved note is not restored as a draft.
        input.TextChanged += delegate {
            inboxDrafts[draftRoot] = input.Text;
            // The placeholder stays hidden while the box has focus, so after a save clears the box
            // and refocuses it, the hint does not cover the caret.
            placeholder.Visible = string.IsNullOrEmpty(input.Text) && !input.Focused;
            save.Enabled = !string.IsNullOrWhiteSpace(input.Text) && !assistantPreparing;
            local.Enabled = !string.IsNullOrWhiteSpace(input.Text);
        };
        // WinForms docks controls in reverse order of addition. The buttons therefore take the
        // bottom first, then the title and the help text stack at the top, and the editor added
        // first fills the remaining space.
        composer.Controls.Add(editor);
        composer.Controls.Add(help);
        composer.Controls.Add(title);
        composer.Controls.Add(buttons);
        return composer;
    }

    /// <summary>
    /// Switches the tab control to its second page when it exists and selects every row whose note
    /// Id matches, scrolling each into view. It then refreshes the preview and button state for the
    /// first selected row.
    /// </summary>
    void SelectCustomerNote(string id) {
        if (workspaceTabs != null) { workspaceTabs.SelectedIndex = 1; }
        foreach (ListViewItem item in inboxList.Items) {
            if (((CustomerNote)item.Tag).Id == id) {
                item.Selected = true;
                item.EnsureVisible();
            }
        }
        PreviewCustomerNote();
    }

    /// <summary>
    /// Add runs before Clear, so if persisting throws, the typed text stays in the box and the
    /// error is shown in a message box. After a successful save, the list is refreshed before the
    /// new note is selected, so its row exists to be found.
    /// </summary>
    void SaveCustomerInput(TextBox input) {
        try {
            CustomerNote note = CustomerInbox.Add(workspaceRoot, input.Text);
            input.Clear();
            RefreshCustomerInbox();
            SelectCustomerNote(note.Id);
            footerHint.Text = "已保存原话，需要整理时点击“复制并打开助手”。";
            input.Focus();
        } catch (Exception exception) {
            MessageBox.Show(this, exception.Message, "Galsalia");
        }
    }

    /// <summary>
    /// The new note has to be selected before HandoffCustomerNote runs, since the handoff works on
    /// the current selection.
    /// </summary>
    void SaveCustomerInputAndHandoff(TextBox input) {
        if (assistantPreparing) { footerHint.Text = "正在准备连接，请稍候。"; return; }
        try {
            CustomerNote note = CustomerInbox.Add(workspaceRoot, input.Text);
            input.Clear();
            RefreshCustomerInbox();
            SelectCustomerNote(note.Id);
            HandoffCustomerNote();
        } catch (Exception exception) {
            MessageBox.Show(this, exception.Message, "Galsalia");
        }
    }

    /// <summary>
    /// Left pane: the composer. Right pane: a vertical split of the note list over a read-only
    /// preview, with a status strip on top and action buttons at the bottom.
    /// </summary>
    TabPage InboxTab() {
        TabPage page = new TabPage("客户动态") { BackColor = Brand.Canvas, Padding = new Padding(U(8)) };
        SplitContainer main = new SplitContainer {
            Dock = DockStyle.Fill, Width = U(700), Height = U(350), SplitterWidth = U(12),
            Panel1MinSize = U(250), Panel2MinSize = U(230), BackColor = Brand.Canvas
        };
        main.SplitterDistance = U(380);
        // Keeps the composer at about 56% of the width, clamped between the two panels' minimum
        // sizes. For example, with a width of 1000, Panel2MinSize 230 and SplitterWidth 12, the
        // target 560 is under the 758 maximum and above Panel1MinSize, so 560 is used. At or below
        // the width guard, the previous distance stays.
        main.Resize += delegate {
            if (main.Width > U(500)) {
                main.SplitterDistance = Math.Max(main.Panel1MinSize,
                    Math.Min(main.Width - main.Panel2MinSize - main.SplitterWidth, (int)(main.Width * 0.56)));
            }
        };
        main.Panel1.Controls.Add(InboxComposer());
        Panel work = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(U(10)) };
        main.Panel2.Controls.Add(work);
        FlowLayoutPanel actions = new FlowLayoutPanel {
            Dock = DockStyle.Bottom, Height = U(82), FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true, Padding = new Padding(0, U(6), 0, 0)
        };
        // Each action runs through InboxButton, so an exception becomes a message box instead of
        // escaping the click handler.
        inboxHandoffButton = InboxButton("复制并打开助手", delegate { HandoffCustomerNote(); });
        inboxReviewButton = InboxButton("核对并归档", delegate { ReviewCustomerNote(); });
        // Does nothing when no note is selected.
        inboxCorrectButton = InboxButton("补充 / 纠正", delegate { CustomerNote selected = SelectedCustomerNote(); if (selected != null) { EditCustomerNote(selected); } });
        inboxUndoButton = InboxButton("撤销本次归档", delegate { UndoCustomerNote(); });
        actions.Controls.AddRange(new Control[] { inboxHandoffButton, inboxReviewButton, inboxCorrectButton, inboxUndoButton });
        Panel status = new Panel { Dock = DockStyle.Top, Height = U(36) };
        inboxSummary = new Label { Dock = DockStyle.Fill, Font = DesktopFont(8), ForeColor = Brand.Muted, TextAlign = ContentAlignment.MiddleLeft };
        LinkLabel connection = new LinkLabel {
            Text = "准备助手连接", Dock = DockStyle.Right, Width = U(125), Font = DesktopFont(8),
            LinkColor = Brand.Teal, TextAlign = Type.GetType("Mono.Runtime") == null ? ContentAlignment.MiddleRight : ContentAlignment.TopLeft
        };
        inboxConnectionLink = connection;
        connection.LinkClicked += delegate { InboxConnection(); };
        status.Controls.Add(inboxSummary);
        status.Controls.Add(connection);
        SplitContainer split = new SplitContainer {
            Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, Width = U(270), Height = U(250),
            SplitterWidth = U(8), Panel1MinSize = U(55), Panel2MinSize = U(55), BackColor = Brand.Canvas
        };
        split.SplitterDistance = U(95);
        // Same clamping as the outer split, with the list taking about 40% of the height once the
        // height passes the guard.
        split.Resize += delegate {
            if (split.Height > U(120)) {
                split.SplitterDistance = Math.Max(split.Panel1MinSize,
                    Math.Min(split.Height - split.Panel2MinSize - split.SplitterWidth, (int)(split.Height * 0.40)));
            }
        };
        inboxList = WorkspaceList("动态", "状态", "记录时间");
        inboxList.SelectedIndexChanged += delegate { PreviewCustomerNote(); };
        // Double-clicking a row tries to review the selected note, the same as the review button.
        inboxList.DoubleClick += delegate { ReviewCustomerNote(); };
        split.Panel1.Controls.Add(inboxList);
        inboxPreview = new TextBox {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None, BackColor = Color.White, ForeColor = Brand.Ink,
            Font = DesktopFont(9), Text = "随手记下客户变化、自己的判断或团队意见。\r\n\r\n原话先保存在本机；助手整理后，在这里核对并归档。"
        };
        split.Panel2.Controls.Add(inboxPreview);
        // The Fill split is added first so that the Top status strip and the Bottom action bar are
        // docked before it takes the remaining space.
        work.Controls.Add(split);
        work.Controls.Add(status);
        work.Controls.Add(actions);
        page.Controls.Add(main);
        return page;
    }

    /// <summary>
    /// Every inbox action button shares this look and this error handling: any exception the action
    /// throws is shown in a message box owned by this window.
    /// </summary>
    Button InboxButton(string title, Action action) {
        Button button = new Button {
            Text = title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(U(112), U(32)), FlatStyle = FlatStyle.Flat,
            Font = DesktopFont(8), ForeColor = Brand.Teal, BackColor = Color.White,
            Padding = new Padding(U(7), U(4), U(7), U(4)), Margin = new Padding(0, 0, U(8), U(7))
        };
        button.FlatAppearance.BorderColor = Brand.Line;
        button.Click += delegate {
            try { action(); } catch (Exception exception) { MessageBox.Show(this, exception.Message, "Galsalia"); }
        };
        return button;
    }

    /// <summary>
    /// Returns null when the list has not been built, has been disposed, or has no selection.
    /// Otherwise it returns the first selected row's Tag, or null if that Tag is not a
    /// CustomerNote.
    /// </summary>
    CustomerNote SelectedCustomerNote() {
        if (inboxList == null || inboxList.IsDisposed || inboxList.SelectedItems.Count <= 0) { return null; }
        return inboxList.SelectedItems[0].Tag as CustomerNote;
    }

    /// <summary>
    /// Returns quietly until the list exists and a workspace root is set. Otherwise it recovers
    /// pending entries, reloads notes and actions, rebuilds the rows, restores the earlier
    /// selection by Id, updates the counts, and then refreshes the dependent views.
    /// </summary>
    void RefreshCustomerInbox() {
        if (inboxList == null || inboxList.IsDisposed || string.IsNullOrEmpty(workspaceRoot)) { return; }
        // The selected Id is captured before Items.Clear wipes the selection, so the same note can
        // be reselected after the rebuild; an empty string stands for no selection.
        string previous = SelectedCustomerNote() == null ? "" : SelectedCustomerNote().Id;
        try {
            // RecoverPending runs before List so the list read that follows includes whatever
            // recovery produced.
            CustomerInbox.RecoverPending(workspaceRoot);
            inboxNotes = CustomerInbox.List(workspaceRoot);
            inboxActions = CustomerInbox.Actions(workspaceRoot);
            inboxFilling = true;
            inboxList.BeginUpdate();
            inboxList.Items.Clear();
            foreach (CustomerNote note in inboxNotes) {
                // Line breaks become spaces so each note fits on one row. A 100-character note is
                // cut to its first 75 characters plus an ellipsis, while text of 75 characters or
                // fewer is kept whole.
                string summary = note.Text.Replace("\r", " ").Replace("\n", " ");
                if (summary.Length > 75) { summary = summary.Substring(0, 75) + "…"; }
                DateTimeOffset created;
                // Parsable timestamps are shown in local time as month-day hour:minute, and
                // anything unparsable is shown as stored.
                string recorded = DateTimeOffset.TryParse(note.CreatedAt, out created) ? created.ToLocalTime().ToString("MM-dd HH:mm") : note.CreatedAt;
                ListViewItem item = new ListViewItem(new string[] { summary, CustomerInbox.StatusLabel(note), recorded });
                item.Tag = note;
                inboxList.Items.Add(item);
                if (note.Id == previous) { item.Selected = true; }
            }
            inboxList.EndUpdate();
            inboxFilling = false;
            // Notes with status saved count as awaiting organising, and proposed or clarify count
            // as awaiting confirmation. Any other status, such as applied, appears in neither
            // count.
            inboxSummary.Text = inboxNotes.Count(x => x.Status == "saved") + " 条待整理 · "
                + inboxNotes.Count(x => x.Status == "proposed" || x.Status == "clarify") + " 条待确认 · 原话保存在本机";
            // These run only after the flag is cleared, so PreviewCustomerNote is no longer
            // suppressed and sees the restored selection.
            FillWorkspaceReminders();
            PreviewCustomerNote();
            UpdateAssistantHint();
            RefreshDecisions();
        } catch (Exception exception) {
            // The flag is also reset on failure; otherwise every later preview would stay
            // suppressed. While it is set the list is inside BeginUpdate, which is ended too.
            if (inboxFilling) { inboxList.EndUpdate(); }
            inboxFilling = false;
            // The failure message replaces the counts, and the rows cleared before the failure
            // stay cleared.
            inboxSummary.Text = "动态读取需检查：" + exception.Message;
        }
    }

    /// <summary>
    /// Handoff and correction are allowed for any selected note that is not yet applied. Review
    /// needs a proposed note that has a proposal, and undo needs an applied note. With nothing
    /// selected, all four buttons are disabled and the preview text is left as it was.
    /// </summary>
    void PreviewCustomerNote() {
        if (inboxFilling || inboxPreview == null || inboxPreview.IsDisposed) { return; }
        CustomerNote note = SelectedCustomerNote();
        inboxHandoffButton.Enabled = note != null && note.Status != "applied";
        inboxReviewButton.Enabled = note != null && note.Proposal != null && note.Status == "proposed";
        inboxCorrectButton.Enabled = note != null && note.Status != "applied";
        inboxUndoButton.Enabled = note != null && note.Status == "applied";
        if (note != null) {
            // An error while describing the note is shown in the preview pane in place of the
            // description.
            try { inboxPreview.Text = CustomerInbox.Describe(workspaceRoot, note); }
            catch (Exception exception) { inboxPreview.Text = exception.Message; }
        }
    }

    /// <summary>
    /// Creates a fixed-style dialog without showing it, so the caller shows and disposes it. The
    /// requested size is capped to the screen's working area minus a margin, so a request wider
    /// than the area minus that margin gets the area minus that margin. The minimum size is capped
    /// the same way.
    /// </summary>
    Form InboxDialog(string title, int width, int height) {
        Rectangle area = Screen.FromControl(this).WorkingArea;
        return new Form {
            Text = title, StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(Math.Min(U(width), area.Width - U(36)), Math.Min(U(height), area.Height - U(70))),
            MinimumSize = new Size(Math.Min(U(460), area.Width - U(36)), Math.Min(U(360), area.Height - U(70))),
            Font = DesktopFont(10),
            BackColor = Brand.Canvas, ForeColor = Brand.Ink, MaximizeBox = false, MinimizeBox = false,
            AutoScaleMode = AutoScaleMode.None, ShowInTaskbar = false, Padding = new Padding(U(24))
        };
    }
}
}
