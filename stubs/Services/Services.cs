// STAND-IN: the vendor's online services, which can't be had here: account sign-in, the update
// manifest and release files, the online product catalog and packages, and operational reporting.
// One small HTTP program on 127.0.0.1; Galsalia.exe reaches it through the ServiceUrl setting in
// Galsalia.exe.config. Each service is a set of routes in its own file (AccountRoutes.cs, ...).
// Start: mono Services.exe [--url http://127.0.0.1:8931/] [--data DIR]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

static partial class Services {
    /// <summary>The folder that holds what the routes keep and serve.</summary>
    internal static string Data = Path.Combine(Path.GetTempPath(), "galsalia-services");
    internal static string BaseUrl = "http://127.0.0.1:8931/";
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
    static readonly List<KeyValuePair<string, Action<HttpListenerContext>>> routes = new List<KeyValuePair<string, Action<HttpListenerContext>>>();
    static readonly object gate = new object();

    /// <summary>"METHOD /path" matches that path exactly; a path ending in '/' matches every path under it.</summary>
    internal static void Route(string methodAndPath, Action<HttpListenerContext> handler) { routes.Add(new KeyValuePair<string, Action<HttpListenerContext>>(methodAndPath, handler)); }

    internal static void Reply(HttpListenerContext context, int status, object body) {
        Send(context, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(body as string ?? Json.Serialize(body)));
    }

    internal static void Send(HttpListenerContext context, int status, string type, byte[] bytes) {
        context.Response.StatusCode = status; context.Response.ContentType = type; context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length); context.Response.OutputStream.Close();
    }

    internal static T Body<T>(HttpListenerContext context) {
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) return Json.Deserialize<T>(reader.ReadToEnd());
    }

    static partial void AccountRoutes();
    static partial void UpdateRoutes();
    static partial void ProductRoutes();
    static partial void ReportingRoutes();

    static void Main(string[] args) {
        for (int i = 0; i + 1 < args.Length; i += 2) {
            if (args[i] == "--url") BaseUrl = args[i + 1].TrimEnd('/') + "/";
            else if (args[i] == "--data") Data = Path.GetFullPath(args[i + 1]);
        }
        Directory.CreateDirectory(Data);
        AccountRoutes(); UpdateRoutes(); ProductRoutes(); ReportingRoutes();
        var listener = new HttpListener(); listener.Prefixes.Add(BaseUrl); listener.Start();
        Console.WriteLine("services stand-in listening on " + BaseUrl + " (data " + Data + ")");
        while (true) {
            var context = listener.GetContext();
            try {
                string key = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
                Action<HttpListenerContext> handler = null;
                foreach (var route in routes)
                    if (key == route.Key || route.Key.EndsWith("/") && key.StartsWith(route.Key, StringComparison.Ordinal)) { handler = route.Value; break; }
                // Requests are served one at a time, so the routes' state needs no further locking.
                lock (gate) { if (handler == null) Reply(context, 404, new { status = "not_found", message = "no such route" }); else handler(context); }
            } catch (Exception ex) {
                try { Reply(context, 500, new { status = "error", message = ex.Message }); } catch { }
            }
        }
    }
}
