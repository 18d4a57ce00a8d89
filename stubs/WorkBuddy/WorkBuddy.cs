// STAND-IN: the WorkBuddy assistant, which can't be had here. Engine.Detect finds this WorkBuddy.exe
// (file name WorkBuddy.exe, ProductName "WorkBuddy") in a standard location, and the handoff opens it.
// On start it does what the assistant does with its profile (~/.workbuddy, or the parent of
// WORKBUDDY_USER_DATA_DIR): lists the skills in skills/ and loads each enabled stdio server in mcp.json
// (initialize, tools/list), then closes them. It runs no model; the handoff prompt stays on the clipboard.
// Install: copy bin/Debug/net48/WorkBuddy.exe to ~/.local/share/Programs/WorkBuddy/ (LocalApplicationData\Programs\WorkBuddy).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

static class WorkBuddy {
    static void Main() {
        var json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
        var data = Environment.GetEnvironmentVariable("WORKBUDDY_USER_DATA_DIR");
        var profile = string.IsNullOrWhiteSpace(data) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".workbuddy") : Path.GetDirectoryName(Path.GetFullPath(data).TrimEnd(Path.DirectorySeparatorChar));
        Console.WriteLine("WorkBuddy (stand-in) · profile " + profile);
        var skills = Path.Combine(profile, "skills");
        if (Directory.Exists(skills)) foreach (var skill in Directory.GetDirectories(skills)) Console.WriteLine("skill: " + Path.GetFileName(skill));
        var config = Path.Combine(profile, "mcp.json");
        var servers = File.Exists(config) ? (json.DeserializeObject(File.ReadAllText(config)) as Dictionary<string, object>)?["mcpServers"] as Dictionary<string, object> : null;
        foreach (var server in servers ?? new Dictionary<string, object>()) {
            var entry = server.Value as Dictionary<string, object>;
            if (entry == null || entry.ContainsKey("disabled") && Equals(entry["disabled"], true) || entry["type"] as string != "stdio") { Console.WriteLine(server.Key + ": skipped"); continue; }
            var args = entry.ContainsKey("args") ? ((IEnumerable<object>)entry["args"]).Select(a => "\"" + a + "\"") : new string[0];
            var start = new ProcessStartInfo((string)entry["command"], string.Join(" ", args)) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = new UTF8Encoding(false) };
            if (entry.ContainsKey("env")) foreach (var pair in (Dictionary<string, object>)entry["env"]) start.EnvironmentVariables[pair.Key] = pair.Value as string;
            using (var process = Process.Start(start)) {
                var input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false));
                input.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-06-18\",\"capabilities\":{},\"clientInfo\":{\"name\":\"WorkBuddy\",\"version\":\"stand-in\"}}}");
                input.WriteLine("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
                input.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}");
                input.Flush();
                Console.WriteLine(server.Key + ": " + process.StandardOutput.ReadLine());
                var tools = json.DeserializeObject(process.StandardOutput.ReadLine() ?? "{}") as Dictionary<string, object>;
                object result; if (tools != null && tools.TryGetValue("result", out result)) Console.WriteLine(server.Key + " tools: " + string.Join(", ", ((IEnumerable<object>)((Dictionary<string, object>)result)["tools"]).Select(t => ((Dictionary<string, object>)t)["name"])));
                input.Close(); process.WaitForExit(20000);
            }
        }
    }
}
