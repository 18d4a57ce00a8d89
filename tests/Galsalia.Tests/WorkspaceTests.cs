/*
 * Drives the main window, the customer inbox and the decision queue against temporary workspaces,
 * and runs Galsalia.exe as a stdio connector to play the assistant. WithHome saves the app state
 * file and points it at the test workspace while the window is created and rendered. It then
 * restores the old file, shows the window and runs the test body. Pump runs posted continuations
 * and window messages until a condition holds or 30 seconds pass. Controls are found by walking
 * the control tree and matched by text, accessible name or tag; clicks are raised through
 * protected methods by reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using CalraDex;
using Xunit;

namespace Galsalia.Tests {
    /// <summary>The workspace home, the decisions queue and its board; the state file is shared with the installer's tests.</summary>
    [Collection("installation")]
    public class WorkspaceTests {
        /// <summary>
        /// Depth-first: each child comes before its own descendants, so every nested control of the
        /// window is reached.
        /// </summary>
        static IEnumerable<Control> All(Control root) { foreach (Control child in root.Controls) { yield return child; foreach (Control inner in All(child)) yield return inner; } }
        /// <summary>
        /// Invokes the protected OnClick by reflection; virtual dispatch reaches a control's
        /// override, and the Click event is raised without a real mouse click.
        /// </summary>
        static void Click(Control control) { typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty }); }
        /// <summary>Awaited work resumes on this thread (Mono's WinForms context posts to the first UI thread).</summary>
        sealed class Loop : SynchronizationContext {
            /// <summary>
            /// Posted callbacks wait here until Run executes them on whichever thread calls it.
            /// </summary>
            readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
            public override void Post(SendOrPostCallback d, object state) { queue.Enqueue(() => d(state)); }
            /// <summary>
            /// Drains until the queue is empty, including any work the callbacks post while
            /// running.
            /// </summary>
            internal void Run() { Action next; while (queue.TryDequeue(out next)) next(); }
        }
        static readonly Loop loop = new Loop();
        /// <summary>
        /// Each pass runs queued continuations, processes window messages and sleeps 50 ms; the
        /// final assertion fails the test if done is still false after 30 seconds.
        /// </summary>
        static void Pump(Func<bool> done) { var until = DateTime.Now.AddSeconds(30); while (!done() && DateTime.Now < until) { loop.Run(); Application.DoEvents(); Thread.Sleep(50); } Assert.True(done()); }
        /// <summary>
        /// Returns the message of whatever the action throws; ThrowsAny accepts derived exception
        /// types, so any refusal passes.
        /// </summary>
        static string Refused(Action action) { return Assert.ThrowsAny<Exception>(action).Message; }
        /// <summary>
        /// Finds the first item in any ListView of the window whose text ends with the given text,
        /// or null when there is none.
        /// </summary>
        static ListViewItem Row(MainWindow window, string text) { return All(window).OfType<ListView>().SelectMany(l => l.Items.Cast<ListViewItem>()).FirstOrDefault(i => i.Text.EndsWith(text)); }

        /// <summary>A ready workspace, customer ACME.</summary>
        static string Workspace() {
            var ws = TestSupport.TempFolder();
            Directory.CreateDirectory(Path.Combine(ws, "03-成果"));
            var acme = Directory.CreateDirectory(Path.Combine(ws, "06-我的业务", "客户", "ACME")).FullName;
            // Each customer file holds only its own name, so later asserts can tell the original
            // content from text the app adds.
            foreach (var name in new[] { "05-状态卡.md", "01-开发日志.md", "00-客户总览.md" }) File.WriteAllText(Path.Combine(acme, name), name);
            File.WriteAllText(Path.Combine(ws, "03-成果", "报价.txt"), "报价 v1");
            return ws;
        }
        static DecisionRequest Request(string ws) {
            // Single() requires exactly one customer; the context's Version is read by reflection,
            // so its type is never named here.
            var customer = CustomerInbox.Customers(ws).Single(); var context = CustomerInbox.Context(ws, customer.Id);
            // A new RequestId on every call makes each request a separate ticket.
            return new DecisionRequest { RequestId = Guid.NewGuid().ToString("N"), CustomerId = customer.Id, ContextVersion = (string)context.GetType().GetProperty("Version").GetValue(context, null), Title = "寄样", Question = "要样品", Recommendation = "寄一件", Kind = "review", Sources = new[] { "06-我的业务/客户/ACME/05-状态卡.md" } };
        }
        /// <summary>The app window on ws as the saved workspace; the old state file is put back at once.</summary>
        static void WithHome(string ws, Action<MainWindow> test) {
            // The current state file is kept as bytes, or null when it is absent, so it can be put
            // back exactly.
            var previous = File.Exists(Engine.StateFile) ? File.ReadAllBytes(Engine.StateFile) : null;
            var context = SynchronizationContext.Current;
            // Installing loop and turning off AutoInstall stop WinForms from replacing the context
            // when the window is created, so awaited work resumes only through Pump.
            SynchronizationContext.SetSynchronizationContext(loop); WindowsFormsSynchronizationContext.AutoInstall = false;
            try {
                using (var window = new MainWindow(false)) {
                    // The state is written before RenderDesktopPreview so the window loads the
                    // test workspace; the inner finally restores the old file once rendering ends,
                    // even if rendering throws.
                    try { Engine.WriteJson(Engine.StateFile, new LocalState { Workspace = ws }); window.RenderDesktopPreview(96, new Rectangle(0, 0, 1280, 800), "home"); }
                    finally { if (previous == null) File.Delete(Engine.StateFile); else File.WriteAllBytes(Engine.StateFile, previous); }
                    window.Show(); test(window);
                }
            } finally { WindowsFormsSynchronizationContext.AutoInstall = true; SynchronizationContext.SetSynchronizationContext(context); }
        }
        /// <summary>Galsalia.exe as the assistant's connector, over stdio.</summary>
        sealed class Connector : IDisposable {
            /// <summary>
            /// id counts requests, so every JSON-RPC call carries a new id.
            /// </summary>
            readonly Process process; readonly StreamWriter input; int id;
            internal Connector(string ws) {
                process = Process.Start(TestSupport.Start(TestSupport.GalsaliaExe, "--customer-inbox-mcp --workspace \"" + ws + "\""));
                // A UTF-8 encoding without a byte order mark, so the first request line does not
                // start with a BOM.
                input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false));
                // The handshake comes before any tool call; its reply line is read and dropped.
                Send("initialize", new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "test", version = "1" } });
            }
            /// <summary>
            /// One request per line and one reply line read back, so the connector must answer each
            /// request with exactly one line.
            /// </summary>
            string Send(string method, object args) { input.WriteLine(CustomerInbox.Serialize(new { jsonrpc = "2.0", id = ++id, method, @params = args })); input.Flush(); return process.StandardOutput.ReadLine(); }
            /// <summary>
            /// A call counts as successful only when the reply reports isError false.
            /// </summary>
            internal string Call(string tool, object args) { var line = Send("tools/call", new { name = tool, arguments = args }); Assert.Contains("\"isError\":false", line); return line; }
            /// <summary>
            /// Closing stdin ends the connector's input; the process then gets up to 20 seconds to
            /// exit before it is disposed.
            /// </summary>
            public void Dispose() { process.StandardInput.Close(); process.WaitForExit(20000); process.Dispose(); }
        }

        [Fact]
        public void HomeListsFilesWithSummaryAndRemindersAndPicksUpNewFilesAndSavedNotes() {
            var ws = Workspace();
            WithHome(ws, window => {
                // The file list fills in asynchronously, so the test pumps until the quote file
                // appears.
                Pump(() => Row(window, "报价.txt") != null);
                // A file inside a customer folder shows that customer in its second column.
                Assert.Equal("ACME", Row(window, "05-状态卡.md").SubItems[1].Text);
                // Four files: the three customer files and the quote.
                Assert.Contains(All(window).OfType<Label>(), l => l.Text.StartsWith("4 个文件 · 1 位客户"));
                // A file written after the list is shown must appear without reopening the window.
                File.WriteAllText(Path.Combine(ws, "03-成果", "开发信.md"), "新文件");
                Pump(() => Row(window, "开发信.md") != null);

                All(window).OfType<TextBox>().Single(t => t.AccessibleName == "跟进事项").Text = "寄样品";
                All(window).OfType<ComboBox>().Single(t => t.AccessibleName == "跟进客户").Text = "ACME";
                // The new follow-up is listed under the customer chosen in the combo box, and the
                // summary counts it.
                Click(All(window).OfType<Button>().Single(b => b.Text == "添加跟进"));
                Assert.Equal("ACME", Row(window, "寄样品").SubItems[1].Text);
                Assert.Contains(All(window).OfType<Label>(), l => l.Text == "1 项待跟进 · 1 项今天或已到期");

                All(window).OfType<TextBox>().Single(t => t.AccessibleName == "输入新的变化").Text = "客户想要周五前收到样品";
                var local = All(window).OfType<LinkLabel>().Single(l => l.Text == "仅保存到本机");
                // Raises LinkClicked for the first link by reflection, as a click on the link
                // would.
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(local, new object[] { new LinkLabelLinkClickedEventArgs(local.Links[0]) });
                Assert.Equal("待整理", Row(window, "客户想要周五前收到样品").SubItems[1].Text);
                // Saving the note locally switches the workspace browser to its second tab.
                Assert.Equal(1, All(window).OfType<TabControl>().Single(t => (string)t.Tag == "workspace-browser").SelectedIndex);
            });
        }

        [Fact]
        public void ConnectorTicketReachesTheBoardAndTheUsersDecisionsMoveIt() {
            var ws = Workspace(); var request = Request(ws);
            WithHome(ws, window => {
                // The connector submits the request and is closed before anything is checked, so
                // the ticket reaches the board from a separate process.
                using (var connector = new Connector(ws)) connector.Call("submit_decision_request", new { request });
                Pump(() => Row(window, "ACME") != null);
                // The board is whichever list holds the ACME row; its third column shows the
                // ticket status.
                var board = Row(window, "ACME").ListView;
                Assert.Equal("待审核", board.Items[0].SubItems[2].Text);
                // The sidebar count shows the one open ticket.
                Assert.Contains(All(window).OfType<SidebarButton>(), b => b.Text == "我的工作台 · 1");
                // The board's tab is selected and its row selected before the approve button is
                // clicked.
                All(window).OfType<TabControl>().Single(t => (string)t.Tag == "workspace-browser").SelectedIndex = 2;
                board.Items[0].Selected = true;
                Click(All(window).OfType<Button>().Single(b => b.Text == "同意"));
                // The entry at index 2 is chosen in the filter combo that lists all tickets before
                // the status is read.
                All(window).OfType<ComboBox>().Single(c => c.Items.Contains("全部工单")).SelectedIndex = 2;
                Assert.Equal("已同意 · 待接手", board.Items[0].SubItems[2].Text);

                using (var connector = new Connector(ws)) {
                    // The 64-hex-digit lease token is taken from the JSON escaped inside the tool
                    // reply, hence the escaped quotes in the pattern.
                    var token = Regex.Match(connector.Call("claim_decision_request", new { ticketId = request.RequestId, revision = 1 }), "leaseToken\\\\\":\\\\\"([0-9a-f]{64})").Groups[1].Value;
                    connector.Call("report_decision_result", new { ticketId = request.RequestId, revision = 1, leaseToken = token, result = "已备好", outputs = new[] { "03-成果/报价.txt" } });
                }
                // The report comes from another process, so the board is pumped until it shows the
                // result awaiting review.
                Pump(() => board.Items[0].SubItems[2].Text == "结果待核对");
                board.Items[0].Selected = true;
                Click(All(window).OfType<Button>().Single(b => b.Text == "确认完成"));
                Assert.Equal("已完成", board.Items[0].SubItems[2].Text);
                // The history records every step in order, from submit through finish.
                Assert.Equal(new[] { "submit", "approve", "claim", "report", "finish" }, DecisionQueue.Read(ws, request.RequestId).History.Select(h => h.Action));
            });
        }

        [Fact]
        public void ProposedNoteIsFiledIntoTheCustomerFilesAndUndoKeepsTheUsersOwnLines() {
            var ws = Workspace(); var customer = CustomerInbox.Customers(ws).Single();
            var acme = Path.Combine(ws, "06-我的业务", "客户", "ACME"); var state = Path.Combine(acme, "05-状态卡.md");
            // A saved note and the assistant's proposal for it, over the connector; the app then reads the note back.
            Func<CustomerNote> proposed = () => {
                // Each call saves a new note, so the second proposal belongs to a different note
                // than the first.
                var note = CustomerInbox.Add(ws, "ACME 要周五前收到样品");
                using (var connector = new Connector(ws)) {
                    // The context Version from the read reply is sent back with the filing; Apply
                    // later refuses it once a customer file has changed.
                    var version = Regex.Match(connector.Call("read_customer_context", new { customerId = customer.Id }), "Version\\\\\":\\\\\"([0-9a-f]{64})").Groups[1].Value;
                    var filing = new { CustomerId = customer.Id, ContextVersion = version, Project = "", Contact = "", EventDate = "", Summary = "客户要样品", Source = "用户口述", Facts = new[] { "周五前要样品" }, Judgments = new string[0], TeamOpinions = new string[0], OpenQuestions = new string[0], NextAction = "", Owner = "", DueDate = "" };
                    // The proposal is submitted at note revision 1 with one event and no
                    // questions.
                    connector.Call("submit_note_proposal", new { noteId = note.Id, revision = 1, proposal = new { Summary = "样品需求", Events = new[] { filing }, Questions = new string[0] } });
                }
                return CustomerInbox.Get(ws, note.Id);
            };
            var filed = proposed();
            // Applying writes a block at the top of each of the three customer files, carrying the
            // note id and summary above the original text.
            Assert.Equal("applied", CustomerInbox.Apply(ws, filed.Id, filed.Proposal.Id).Status);
            foreach (var name in new[] { "05-状态卡.md", "01-开发日志.md", "00-客户总览.md" })
                Assert.Matches("^<!-- galsalia-dynamic:" + filed.Id + "[\\s\\S]*客户要样品[\\s\\S]*-->\\n\\n" + Regex.Escape(name) + "$", File.ReadAllText(Path.Combine(acme, name)));
            // A line the user adds after the filing.
            File.AppendAllText(state, "\n用户手写一行");
            // Undo removes only the block the note added: the user's appended line stays, and the
            // other files return to their original text.
            Assert.Equal("undone", CustomerInbox.Undo(ws, filed.Id).Status);
            Assert.Equal("05-状态卡.md\n用户手写一行", File.ReadAllText(state));
            Assert.Equal("01-开发日志.md", File.ReadAllText(Path.Combine(acme, "01-开发日志.md")));

            // A customer file changed after the proposal was made: the filing is refused and nothing is written.
            var stale = proposed();
            // Changing the status card after the proposal read its context makes the stored
            // version stale.
            File.AppendAllText(state, "\n又一行");
            // Apply refuses, the file keeps only the user's lines, and the note stays proposed.
            Assert.Contains("客户文件已被更新", Refused(() => CustomerInbox.Apply(ws, stale.Id, stale.Proposal.Id)));
            Assert.Equal("05-状态卡.md\n用户手写一行\n又一行", File.ReadAllText(state));
            Assert.Equal("proposed", CustomerInbox.Get(ws, stale.Id).Status);
        }

        [Fact]
        public void DecisionQueueChecksRevisionsLeasesCommentsAndStatuses() {
            var ws = Workspace(); var request = Request(ws); string id = request.RequestId;
            // A new ticket starts pending at revision 1.
            Assert.Equal("pending", DecisionQueue.Submit(ws, request).Status);
            // A retry with the same RequestId gets the stored ticket.
            Assert.Equal(1, DecisionQueue.Submit(ws, request).Revision);
            // Claiming before approval is refused.
            Refused(() => DecisionQueue.Claim(ws, id, 1));
            // Rejecting with a blank comment is refused.
            Refused(() => DecisionQueue.Decide(ws, id, 1, "reject", " "));
            // Asking for changes with a comment moves the ticket to revision_requested.
            Assert.Equal("revision_requested", DecisionQueue.Decide(ws, id, 1, "revise", "写明样品数量").Status);
            // The assistant resends the request at the revision it read; the user's old read is then stale.
            request.Revision = 1; request.Recommendation = "寄两件";
            // Resubmitting at the revision the assistant read raises the ticket to revision 2.
            Assert.Equal(2, DecisionQueue.Submit(ws, request).Revision);
            // A decision made at revision 1 is now stale and is refused.
            Assert.Contains("重新读取", Refused(() => DecisionQueue.Decide(ws, id, 1, "approve", "")));
            // Resending at revision 1 is refused as well, since the ticket is already at 2.
            Refused(() => DecisionQueue.Submit(ws, request));
            Assert.Equal("approved", DecisionQueue.Decide(ws, id, 2, "approve", "").Status);

            // Reads leaseToken from the returned object by reflection.
            Func<string> claim = () => { var c = DecisionQueue.Claim(ws, id, 2); return (string)c.GetType().GetProperty("leaseToken").GetValue(c, null); };
            string token = claim();
            // A second claim while the lease is held is refused.
            Refused(() => DecisionQueue.Claim(ws, id, 2));
            // A report with a token that does not match the lease, here 64 zeros, is refused.
            Refused(() => DecisionQueue.Report(ws, id, 2, new string('0', 64), "完成", "03-成果/报价.txt"));
            // Once the lease ends the token is refused and the ticket can be claimed again.
            var file = Path.Combine(ws, ".galsalia", "decisions", "tickets", id + ".json");
            // LeaseUntil is set a minute in the past, in round-trip format, to end the lease
            // without waiting.
            var stored = CustomerInbox.Decode<DecisionTicket>(File.ReadAllText(file)); stored.LeaseUntil = DateTimeOffset.Now.AddMinutes(-1).ToString("o");
            File.WriteAllText(file, CustomerInbox.Serialize(stored));
            Refused(() => DecisionQueue.Report(ws, id, 2, token, "完成", "03-成果/报价.txt"));
            token = claim();
            // Every reported output must exist in the workspace.
            Refused(() => DecisionQueue.Report(ws, id, 2, token, "完成", "03-成果/不存在.txt"));
            Assert.Equal("result_review", DecisionQueue.Report(ws, id, 2, token, "报价已更新", "03-成果/报价.txt").Status);
            // Finish checks that the reported files are unchanged.
            File.WriteAllText(Path.Combine(ws, "03-成果", "报价.txt"), "报价 v2");
            // Finishing as done is refused once a reported output has changed.
            Assert.Contains("结果文件已变化", Refused(() => DecisionQueue.Finish(ws, id, 2, true, "")));
            // Finishing as not done, with a comment, sends the ticket back for revision instead.
            Assert.Equal("revision_requested", DecisionQueue.Finish(ws, id, 2, false, "按v2报价重做").Status);

            var other = Request(ws); DecisionQueue.Submit(ws, other);
            Assert.Equal("rejected", DecisionQueue.Decide(ws, other.RequestId, 1, "reject", "不寄样").Status);
            // A rejected ticket cannot be finished.
            Refused(() => DecisionQueue.Finish(ws, other.RequestId, 1, false, "再看看"));
            // List counts both tickets, the rejected one included.
            Assert.Equal(2, DecisionQueue.List(ws).Count);
        }
    }
}
