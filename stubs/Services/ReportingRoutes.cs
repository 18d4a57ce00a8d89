// STAND-IN: the vendor's operational reporting endpoint. It records each report it receives as one
// JSON line in Services.Data/reporting.jsonl (the README and tests read that file) and answers ok.
using System.Collections.Generic;
using System.IO;
using System.Text;

static partial class Services {
    static partial void ReportingRoutes() {
        Route("POST /api/reporting/usage", context => {
            var report = Body<Dictionary<string, object>>(context);
            if (report == null || !(report.ContainsKey("installId"))) { Reply(context, 400, new { status = "invalid", message = "installId missing" }); return; }
            File.AppendAllText(Path.Combine(Data, "reporting.jsonl"), Json.Serialize(report) + "\n", new UTF8Encoding(false));
            Reply(context, 200, new { status = "ok" });
        });
    }
}
