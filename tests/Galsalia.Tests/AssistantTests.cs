/*
 * Tests the customer-inbox connector that Galsalia.exe serves over standard input and output when
 * started with --customer-inbox-mcp. It also tests the registration code that writes or removes
 * the connector's entry in an assistant's mcp.json. Workspace builds a minimal workspace folder,
 * and Connector starts the executable with a connection id in its environment and exchanges one
 * JSON-RPC line per request and reply. The first test walks through every tool in order and then
 * checks that the app recorded the connection's presence. The other two tests drive
 * AssistantRegistration against a temp profile and data folder and check the file text and the
 * number of backups.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using CalraDex;
using Xunit;

namespace Galsalia.Tests {
    public class AssistantTests {
        /// <summary>
        /// JavaScriptSerializer decodes JSON objects as Dictionary&lt;string, object&gt; and arrays
        /// as object[]. D and the casts below rely on this.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// D casts without a check, so a reply of another shape fails the test with an
        /// InvalidCastException.
        /// </summary>
        static Dictionary<string, object> D(object value) { return (Dictionary<string, object>)value; }

        /// <summary>A workspace with one customer (log, status card, overview) as CustomerInbox finds it.</summary>
        static string Workspace() {
            // These folder and file names are what CustomerInbox looks for, and "Acme" is the only
            // customer folder.
            var root = TestSupport.TempFolder(); var customer = Path.Combine(root, "06-我的业务", "Acme");
            Directory.CreateDirectory(customer);
            File.WriteAllText(Path.Combine(root, "06-我的业务", "00-客户总览.md"), "# 总览\n");
            File.WriteAllText(Path.Combine(customer, "01-开发日志.md"), "# 日志\n");
            File.WriteAllText(Path.Combine(customer, "05-状态卡.md"), "# 状态卡\n");
            return root;
        }

        sealed class Connector : IDisposable {
            /// <summary>
            /// next numbers the JSON-RPC ids from 1, one per Request.
            /// </summary>
            readonly Process process; readonly StreamWriter input; int next = 1;
            internal Connector(string workspace, string connectionId) {
                // The workspace path is quoted because it may contain spaces.
                var start = TestSupport.Start(TestSupport.GalsaliaExe, "--customer-inbox-mcp --workspace \"" + workspace + "\"");
                start.EnvironmentVariables["GALSALIA_CONNECTION_ID"] = connectionId;
                // Writes UTF-8 without a byte order mark, so the connector's first input line does
                // not begin with one.
                process = Process.Start(start); input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false));
            }
            /// <summary>
            /// Blocks until one output line arrives, so every message sent must get exactly one
            /// reply line. A missing reply hangs the test.
            /// </summary>
            internal Dictionary<string, object> Send(string line) { input.WriteLine(line); input.Flush(); return D(Json.DeserializeObject(process.StandardOutput.ReadLine())); }
            internal Dictionary<string, object> Request(string method, object args) { return Send(Json.Serialize(new { jsonrpc = "2.0", id = next++, method, @params = args })); }
            /// <summary>Calls a tool and returns its decoded text; a tool error fails the test with its message.</summary>
            internal Dictionary<string, object> Tool(string name, object arguments) {
                // A tool's payload is the text of content[0]. The text is read before the isError
                // check so that a failing assertion shows the tool's message.
                var result = D(Request("tools/call", new { name, arguments })["result"]);
                var text = (string)D(((object[])result["content"])[0])["text"];
                Assert.False((bool)result["isError"], text);
                var value = Json.DeserializeObject(text);
                // A JSON array or scalar is wrapped under "items", so callers get a dictionary
                // even from find_customers.
                return value as Dictionary<string, object> ?? new Dictionary<string, object> { { "items", value } };
            }
            /// <summary>
            /// Closing input ends the connector's stream. The process must then exit within 20
            /// seconds or the test fails.
            /// </summary>
            public void Dispose() { input.Close(); Assert.True(process.WaitForExit(20000)); process.Dispose(); }
        }

        [Fact]
        public void ConnectorServesEveryToolOverStdioAndNotesThePresence() {
            // One note is added before the connector starts, so list_pending_notes has exactly
            // that note to return.
            var root = Workspace(); var note = CustomerInbox.Add(root, "Acme 说下周要样品。");
            // The receipt time is one second in the past, so a presence noted by this connector
            // falls after it.
            var connection = Guid.NewGuid().ToString("N"); var receipt = new AssistantReceipt { ConnectionId = connection, At = DateTimeOffset.Now.AddSeconds(-1).ToString("o") };
            Assert.False(AssistantPresence.Responded(root, receipt));
            using (var connector = new Connector(root, connection)) {
                // Before initialize only ping is answered; tools are refused as a request error.
                Assert.Equal(-32602, D(connector.Request("tools/list", new { })["error"])["code"]);
                connector.Request("initialize", new { protocolVersion = "2025-03-26", capabilities = new { }, clientInfo = new { name = "WorkBuddy", version = "1" } });
                // Assert.Equal compares element by element, so the tools must be listed in exactly
                // this order.
                var tools = ((object[])D(connector.Request("tools/list", new { })["result"])["tools"]).Select(t => (string)D(t)["name"]).ToArray();
                Assert.Equal(new[] { "list_pending_notes", "find_customers", "read_customer_context", "submit_note_proposal", "submit_decision_request", "list_decision_requests", "read_decision_request", "claim_decision_request", "report_decision_result", "read_note_status" }, tools);

                var pending = connector.Tool("list_pending_notes", new { });
                // The workspace the connector reports is CustomerInbox.Root of the folder given on
                // its command line.
                Assert.Equal(CustomerInbox.Root(root), pending["workspace"]);
                Assert.Equal(note.Id, D(((object[])pending["notes"]).Single())["noteId"]);
                var customer = D(((object[])connector.Tool("find_customers", new { query = "acme" })["items"]).Single());
                // The Version read here goes back as ContextVersion in both the filing and the
                // decision request.
                var version = (string)connector.Tool("read_customer_context", new { customerId = customer["Id"] })["Version"];
                // The filing has every field present, and most of them are empty.
                var filing = new { CustomerId = customer["Id"], ContextVersion = version, Project = "", Contact = "", EventDate = "", Summary = "客户要样品", Source = "用户口述", Facts = new[] { "下周要样品" }, Judgments = new string[0], TeamOpinions = new string[0], OpenQuestions = new string[0], NextAction = "寄样", Owner = "", DueDate = "" };
                // The proposal is sent at revision 1, and the status it reports is then read back
                // through read_note_status.
                Assert.Equal("proposed", connector.Tool("submit_note_proposal", new { noteId = note.Id, revision = 1, proposal = new { Summary = "样品需求", Events = new[] { filing }, Questions = new string[0] } })["status"]);
                Assert.Equal("proposed", connector.Tool("read_note_status", new { noteId = note.Id })["status"]);

                // The customer's Log path is the only source and the only output named in the
                // ticket.
                var requestId = Guid.NewGuid().ToString("N"); var log = (string)customer["Log"];
                Assert.Equal("pending", D(connector.Tool("submit_decision_request", new { request = new { RequestId = requestId, CustomerId = customer["Id"], ContextVersion = version, Title = "寄样", Question = "是否寄样？", Recommendation = "寄样", Kind = "prepare", Sources = new[] { log }, Revision = 0 } })["ticket"])["Status"]);
                Assert.Equal(requestId, D(((object[])connector.Tool("list_decision_requests", new { })["tickets"]).Single())["Id"]);
                // Claiming waits for the user's approval, which the app records.
                Assert.Contains("isError\":true", Json.Serialize(connector.Request("tools/call", new { name = "claim_decision_request", arguments = new { ticketId = requestId, revision = 1 } })));
                // The approval is written from the app side without the connector, and
                // read_decision_request then sees it.
                DecisionQueue.Decide(root, requestId, 1, "approve", "");
                Assert.Equal("approved", D(connector.Tool("read_decision_request", new { ticketId = requestId })["ticket"])["Status"]);
                // The lease token from the claim must be passed back with the same revision when
                // the result is reported.
                var lease = (string)connector.Tool("claim_decision_request", new { ticketId = requestId, revision = 1 })["leaseToken"];
                Assert.Equal("result_review", D(connector.Tool("report_decision_result", new { ticketId = requestId, revision = 1, leaseToken = lease, result = "样品清单已整理", outputs = new[] { log } })["ticket"])["Status"]);

                // Malformed calls get JSON-RPC errors: params that are not an object, a message that is
                // not JSON-RPC 2.0, an unknown method; an unknown tool is a tool error.
                Assert.Equal(-32602, D(connector.Send("{\"jsonrpc\":\"2.0\",\"id\":90,\"method\":\"tools/call\",\"params\":[1]}")["error"])["code"]);
                var broken = connector.Send("{\"jsonrpc\":\"1.0\",\"id\":91,\"method\":\"ping\"}");
                // A message that is not version 2.0 gets -32700 and a null id rather than its own
                // id.
                Assert.Equal(-32700, D(broken["error"])["code"]); Assert.Null(broken["id"]);
                Assert.Equal(-32601, D(connector.Request("resources/list", new { })["error"])["code"]);
                // An unknown tool is answered as a result, not as a JSON-RPC error, so the reply
                // is searched for the message text.
                Assert.Contains("当前连接器不提供", Json.Serialize(connector.Request("tools/call", new { name = "apply_note", arguments = new { } })));
            }
            // Checked after the connector has exited. The presence counts only for the same
            // connection id and only against a receipt time earlier than the connection.
            Assert.True(AssistantPresence.Responded(root, receipt));
            Assert.False(AssistantPresence.Responded(root, new AssistantReceipt { ConnectionId = Guid.NewGuid().ToString("N"), At = receipt.At }));
            Assert.False(AssistantPresence.Responded(root, new AssistantReceipt { ConnectionId = connection, At = DateTimeOffset.Now.AddMinutes(1).ToString("o") }));
        }

        /// <summary>
        /// Config returns the raw text of mcp.json, so tests can compare it unchanged.
        /// </summary>
        static string Config(string profile) { return File.ReadAllText(Path.Combine(profile, "mcp.json")); }
        static Dictionary<string, object> Servers(string profile) { return D(D(Json.DeserializeObject(Config(profile)))["mcpServers"]); }
        /// <summary>
        /// Counts one subfolder of connection-backups per backup, and returns 0 when the folder
        /// does not exist yet.
        /// </summary>
        static int Backups(string data) { var folder = Path.Combine(data, "connection-backups"); return Directory.Exists(folder) ? Directory.GetDirectories(folder).Length : 0; }

        [Fact]
        public void ConnectingReplacesAForeignEntryOnlyWhenApprovedAndBacksUpFirst() {
            // other is a second workspace, and the pre-existing entry points at it.
            var root = Workspace(); var other = Workspace(); var temp = TestSupport.TempFolder();
            var profile = Path.Combine(temp, "profile"); var data = Path.Combine(temp, "data"); var exe = TestSupport.GalsaliaExe;
            Directory.CreateDirectory(profile);
            // Backslashes in the path are doubled so that the JSON string decodes back to other.
            var original = "{\"mcpServers\":{\"notes\":{\"type\":\"stdio\",\"command\":\"notes\"},\"galsalia-customer-inbox\":{\"type\":\"stdio\",\"command\":\"old.exe\",\"args\":[\"--customer-inbox-mcp\",\"--workspace\",\"" + other.Replace("\\", "\\\\") + "\"]}}}";
            File.WriteAllText(Path.Combine(profile, "mcp.json"), original);
            // An entry under the connector's name that points at another workspace is reported as
            // "update".
            Assert.Equal("update", AssistantRegistration.Inspect(root, exe, profile, data).State);

            // Connect does not overwrite an entry pointing elsewhere without the shown hash.
            var conflict = Assert.Throws<AssistantConflict>(() => AssistantRegistration.Prepare(root, exe, profile, data, ""));
            // The conflict names the workspace the entry points at and carries the hash that
            // Prepare must get back in order to proceed.
            Assert.Equal(other, conflict.PreviousWorkspace);
            // The refusal leaves mcp.json unchanged character for character and writes no backup.
            Assert.Equal(original, Config(profile)); Assert.Equal(0, Backups(data));

            // Passing the hash from the conflict approves the replacement. The backup holds the
            // file as it was before.
            var receipt = AssistantRegistration.Prepare(root, exe, profile, data, conflict.Hash);
            Assert.Equal(original, File.ReadAllText(receipt.Backup));
            var entry = D(Servers(profile)["galsalia-customer-inbox"]);
            // The workspace is written as a full path, and the entry's env carries the receipt's
            // connection id.
            Assert.Equal(new object[] { "--customer-inbox-mcp", "--workspace", Path.GetFullPath(root) }, (object[])entry["args"]);
            Assert.Equal(receipt.ConnectionId, D(entry["env"])["GALSALIA_CONNECTION_ID"]);
            // Other servers in the file are kept.
            Assert.True(Servers(profile).ContainsKey("notes"));
            var setup = AssistantRegistration.Inspect(root, exe, profile, data);
            // "ready" does not mean the connector has answered: no presence exists yet for the
            // receipt.
            Assert.Equal("ready", setup.State); Assert.False(AssistantPresence.Responded(root, setup.Receipt));

            // Connecting again when everything matches writes and backs up nothing.
            var written = Config(profile);
            // The receipt time is unchanged, so Prepare reused the receipt. The file text and the
            // backup count also stay the same.
            Assert.Equal(receipt.At, AssistantRegistration.Prepare(root, exe, profile, data, "").At);
            Assert.Equal(written, Config(profile)); Assert.Equal(1, Backups(data));
        }

        [Fact]
        public void DisconnectingRemovesOnlyThisWorkspacesUnchangedEntry() {
            var root = Workspace(); var temp = TestSupport.TempFolder();
            var profile = Path.Combine(temp, "profile"); var data = Path.Combine(temp, "data"); var exe = TestSupport.GalsaliaExe;
            Directory.CreateDirectory(profile); File.WriteAllText(Path.Combine(profile, "mcp.json"), "{\"mcpServers\":{\"notes\":{\"type\":\"stdio\",\"command\":\"notes\"}}}");
            // An empty hash is enough here because there is no earlier entry to replace.
            AssistantRegistration.Prepare(root, exe, profile, data, "");

            // Another workspace's disconnect, and an entry edited since it was written, keep the entry.
            Assert.Throws<Exception>(() => AssistantRegistration.Disable(Workspace(), exe, profile, data));
            var before = Config(profile); var config = D(Json.DeserializeObject(before));
            // Changes one field of the written entry, so it no longer matches what Prepare wrote.
            D(D(config["mcpServers"])["galsalia-customer-inbox"])["command"] = "edited.exe";
            File.WriteAllText(Path.Combine(profile, "mcp.json"), Json.Serialize(config));
            Assert.Contains("已被修改", Assert.Throws<Exception>(() => AssistantRegistration.Disable(root, exe, profile, data)).Message);
            // The refused Disable leaves the edited file as it was.
            Assert.Equal(Json.Serialize(config), Config(profile));

            // Restores the entry as written, then counts the backups so the one Disable adds can
            // be seen.
            File.WriteAllText(Path.Combine(profile, "mcp.json"), before); var backups = Backups(data);
            AssistantRegistration.Disable(root, exe, profile, data);
            Assert.Equal(new[] { "notes" }, Servers(profile).Keys.ToArray());
            Assert.Equal(backups + 1, Backups(data));
            // The receipt now points at the backup that Disable made of the file before the
            // removal.
            Assert.Equal(before, File.ReadAllText(AssistantRegistration.Receipt(data).Backup));
            Assert.Equal("unprepared", AssistantRegistration.Inspect(root, exe, profile, data).State);
        }
    }
}
