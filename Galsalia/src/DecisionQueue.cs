using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalraDex {
    /// <summary>
    /// One row of the decisions board: a ticket, or a customer note whose filing proposal waits for the user.
    /// </summary>
    internal sealed class DecisionRow {
        public string Key = "", Customer = "", Title = "", Status = "";
        public DecisionTicket Ticket;
        public CustomerNote Note;
    }

    /// <summary>
    /// Decision tickets sit beside the customer inbox, one JSON file per ticket, written in the same way:
    /// under an exclusive lock file, swapped in atomically, and checked against the revision the caller read.
    /// </summary>
    internal static class DecisionQueue {
        internal const string Folder = ".galsalia\\decisions";
        static readonly TimeSpan LeaseTime = TimeSpan.FromMinutes(30);
        static string Now() { return DateTimeOffset.Now.ToString("o"); }
        static string Own(string root, string name) { return CustomerInbox.PathIn(root, Folder + "\\" + name); }
        static string TicketPath(string root, string id) {
            Guid parsed;
            // Ids are 32 hex digits (Guid "N"), so they can be file names without separators.
            if (!Guid.TryParseExact(id ?? "", "N", out parsed)) throw new Exception("工单编号无效，请使用32位GUID。");
            return Own(root, "tickets\\" + id + ".json");
        }
        static FileStream Lock(string root) {
            string lockPath = Own(root, "queue.lock");
            Directory.CreateDirectory(Path.GetDirectoryName(lockPath));
            try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { throw new Exception("工单正在保存，请稍后再试。"); }
        }
        static DecisionTicket Load(string root, string id) {
            string path = TicketPath(root, id);
            FileInfo info = new FileInfo(path);
            if (!info.Exists) throw new Exception("当前工作区找不到这张工单，请核对工作区后重新读取。");
            if (info.Length > 4L * 1024 * 1024) throw new Exception("工单文件超过4MB，暂未读取，原文件已保留。");
            DecisionTicket ticket = CustomerInbox.Decode<DecisionTicket>(File.ReadAllText(path, CustomerInbox.Utf8));
            if (ticket == null || ticket.Schema != 1 || ticket.Id != id || ticket.Revision < 1) throw new Exception("工单记录需要检查，原文件已保留。");
            return ticket;
        }
        static void Save(string root, DecisionTicket ticket, string actor, string action, string comment) {
            ticket.UpdatedAt = Now();
            ticket.History.Add(new DecisionEvent { At = ticket.UpdatedAt, Actor = actor, Action = action, Comment = comment });
            CustomerInbox.Atomic(TicketPath(root, ticket.Id), ticket);
        }
        static string Text(string value, int limit, bool required) {
            value = (value ?? "").Trim();
            if ((required && value.Length == 0) || value.Length > limit || value.Any(c => char.IsControl(c) && c != '\r' && c != '\n' && c != '\t'))
                throw new Exception("内容为空、过长或包含不支持的字符。");
            return value;
        }
        /// <summary>
        /// Sources and outputs are workspace-relative paths to files that exist now; at most 12.
        /// </summary>
        static string[] Files(string root, string[] values) {
            if (values == null || values.Length > 12) throw new Exception("文件列表格式不完整。");
            return values.Select(x => Text(x, 400, true)).Select(x => { if (!File.Exists(CustomerInbox.PathIn(root, x))) throw new Exception("文件不存在：" + x); return x; }).Distinct().ToArray();
        }
        static void EnsureCurrent(DecisionTicket ticket, int revision) {
            // Every change names the revision it was read at; a resubmitted request makes older reads stale.
            if (ticket.Revision != revision) throw new Exception("工单已更新，请重新读取后再操作。");
        }
        static bool LeaseActive(DecisionTicket ticket) {
            DateTimeOffset until;
            return ticket.LeaseHash != "" && DateTimeOffset.TryParse(ticket.LeaseUntil, out until) && until > DateTimeOffset.Now;
        }
        internal static List<DecisionTicket> List(string root) {
            root = CustomerInbox.Root(root);
            using (Lock(root)) {
                string folder = Own(root, "tickets");
                if (!Directory.Exists(folder)) return new List<DecisionTicket>();
                return Directory.GetFiles(folder, "*.json").OrderByDescending(File.GetLastWriteTimeUtc).Take(500)
                    .Select(p => Load(root, Path.GetFileNameWithoutExtension(p))).OrderByDescending(t => t.CreatedAt).ToList();
            }
        }
        internal static DecisionTicket Read(string root, string id) {
            root = CustomerInbox.Root(root);
            using (Lock(root)) return Load(root, id);
        }
        /// <summary>
        /// Revision 0 asks for a new ticket; sending the same RequestId again returns the stored one. A request
        /// sent with the ticket's current revision replaces a ticket the user sent back for changes.
        /// </summary>
        internal static DecisionTicket Submit(string root, DecisionRequest request) {
            root = CustomerInbox.Root(root);
            if (request == null) throw new Exception("工单格式不完整。");
            using (Lock(root)) {
                string path = TicketPath(root, request.RequestId);
                DecisionTicket ticket = File.Exists(path) ? Load(root, request.RequestId) : null;
                if (ticket != null && request.Revision == 0) return ticket;
                if (ticket == null && request.Revision != 0) throw new Exception("找不到要修订的工单，请重新读取。");
                if (ticket != null) {
                    EnsureCurrent(ticket, request.Revision);
                    if (ticket.Status != "revision_requested" && ticket.Status != "clarify") throw new Exception("工单正在审核或处理中，不能改写。");
                }
                InboxCustomer customer = CustomerInbox.Customer(root, request.CustomerId);
                object context = CustomerInbox.Context(root, customer.Id);
                // The version must be the one read_customer_context returns now, so a request built on
                // older customer files is refused.
                if (request.ContextVersion != (string)context.GetType().GetProperty("Version").GetValue(context, null)) throw new Exception("客户资料已变化，请重新读取客户上下文后提交。");
                if (!new[] { "review", "prepare", "followup", "archive" }.Contains(request.Kind)) throw new Exception("工单类型应为 review/prepare/followup/archive。");
                bool created = ticket == null;
                if (created) ticket = new DecisionTicket { Id = request.RequestId, CreatedAt = Now() };
                else ticket.Revision++;
                ticket.CustomerId = customer.Id; ticket.Customer = customer.Name; ticket.ContextVersion = request.ContextVersion; ticket.Kind = request.Kind;
                ticket.Title = Text(request.Title, 160, true); ticket.Question = Text(request.Question, 4000, true); ticket.Recommendation = Text(request.Recommendation, 4000, true);
                ticket.Sources = Files(root, request.Sources);
                ticket.Status = "pending"; ticket.Result = ""; ticket.Outputs = new string[0]; ticket.OutputHashes.Clear(); ticket.LeaseHash = ""; ticket.LeaseUntil = "";
                Save(root, ticket, "assistant", created ? "submit" : "resubmit", "");
                return ticket;
            }
        }
        /// <summary>
        /// Only an approved ticket at its current revision can be claimed. The token itself is returned once;
        /// the ticket keeps only its hash and the lease's end. An expired lease can be claimed again.
        /// </summary>
        internal static object Claim(string root, string id, int revision) {
            root = CustomerInbox.Root(root);
            using (Lock(root)) {
                DecisionTicket ticket = Load(root, id);
                EnsureCurrent(ticket, revision);
                if (ticket.Status == "processing" && LeaseActive(ticket)) throw new Exception("工单已被接手，处理凭证有效至 " + ticket.LeaseUntil + "。");
                if (ticket.Status != "approved" && ticket.Status != "processing") throw new Exception("只有人工已同意的工单才能接手。当前状态：" + Status(ticket.Status));
                string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                ticket.LeaseHash = CustomerInbox.Hash(CustomerInbox.Utf8.GetBytes(token));
                ticket.LeaseUntil = DateTimeOffset.Now.Add(LeaseTime).ToString("o");
                ticket.Status = "processing";
                Save(root, ticket, "assistant", "claim", "");
                return new { workspace = root, ticket, leaseToken = token, leaseUntil = ticket.LeaseUntil };
            }
        }
        internal static DecisionTicket Report(string root, string id, int revision, string leaseToken, string result, params string[] outputs) {
            root = CustomerInbox.Root(root);
            using (Lock(root)) {
                DecisionTicket ticket = Load(root, id);
                EnsureCurrent(ticket, revision);
                if (ticket.Status != "processing" || !LeaseActive(ticket) || CustomerInbox.Hash(CustomerInbox.Utf8.GetBytes(leaseToken ?? "")) != ticket.LeaseHash)
                    throw new Exception("处理凭证无效或已过期，请重新接手。");
                ticket.Result = Text(result, 6000, true);
                ticket.Outputs = Files(root, outputs);
                // The hashes pin the result files the user is asked to check; Finish refuses once they change.
                ticket.OutputHashes = ticket.Outputs.ToDictionary(p => p, p => CustomerInbox.Hash(File.ReadAllBytes(CustomerInbox.PathIn(root, p))));
                ticket.Status = "result_review"; ticket.LeaseHash = ""; ticket.LeaseUntil = "";
                Save(root, ticket, "assistant", "report", "");
                return ticket;
            }
        }
        /// <summary>
        /// The user's decision on a pending ticket: approve, reject or revise. Reject and revise need a comment.
        /// </summary>
        internal static DecisionTicket Decide(string root, string id, int revision, string action, string comment) {
            root = CustomerInbox.Root(root);
            using (Lock(root)) {
                DecisionTicket ticket = Load(root, id);
                EnsureCurrent(ticket, revision);
                if (ticket.Status != "pending") throw new Exception("工单状态已变化，请重新查看。");
                string status = action == "approve" ? "approved" : action == "reject" ? "rejected" : action == "revise" ? "revision_requested" : null;
                if (status == null) throw new Exception("不支持的决定。");
                comment = Text(comment, 3000, action != "approve");
                ticket.Status = status; if (comment != "") ticket.Feedback = comment;
                Save(root, ticket, "user", action, comment);
                return ticket;
            }
        }
        /// <summary>
        /// Done closes a ticket whose reported result the user checked; otherwise the ticket goes back for
        /// changes with the required comment, and any lease in progress ends.
        /// </summary>
        internal static DecisionTicket Finish(string root, string id, int revision, bool done, string comment) {
            root = CustomerInbox.Root(root);
            using (Lock(root)) {
                DecisionTicket ticket = Load(root, id);
                EnsureCurrent(ticket, revision);
                comment = Text(comment, 3000, !done);
                if (done) {
                    if (ticket.Status != "result_review") throw new Exception("助手报告结果后才能确认完成。");
                    foreach (var output in ticket.OutputHashes) {
                        string path = CustomerInbox.PathIn(root, output.Key);
                        if (!File.Exists(path) || CustomerInbox.Hash(File.ReadAllBytes(path)) != output.Value) throw new Exception("结果文件已变化，请重新核对：" + output.Key);
                    }
                    ticket.Status = "done";
                } else {
                    if (!new[] { "approved", "processing", "result_review", "revision_requested", "clarify" }.Contains(ticket.Status)) throw new Exception("工单状态已变化，请重新查看。");
                    ticket.Status = "revision_requested"; ticket.LeaseHash = ""; ticket.LeaseUntil = "";
                }
                if (comment != "") ticket.Feedback = comment;
                Save(root, ticket, "user", done ? "finish" : "revise", comment);
                return ticket;
            }
        }
        internal static string Status(string status) {
            switch (status) {
                case "pending": return "待审核";
                case "approved": return "已同意 · 待接手";
                case "rejected": return "已拒绝";
                case "processing": return "处理中";
                case "result_review": return "结果待核对";
                case "revision_requested": return "待修改";
                case "clarify": return "待补充";
                case "done": return "已完成";
                case "completed": return "已归档";
                case "failed": return "需检查";
                case "undone": return "已撤销";
                case "saved": return "待整理";
                default: return status;
            }
        }
    }
}
