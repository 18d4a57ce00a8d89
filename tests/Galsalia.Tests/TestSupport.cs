/*
 * Builds process start settings for the built executables and gives tests small helpers for
 * running them as child processes. Start runs the executable through the mono launcher when the
 * tests themselves run on Mono. It redirects all three standard streams and reads output as UTF-8
 * without a byte order mark. StartServices uses Start and then blocks on the first output line
 * until the services program says it is listening. FreeUrl and TempFolder give each test its own
 * loopback port and its own folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Galsalia.Tests {
    /// <summary>Starts the built programs (Galsalia.exe, the services stand-in) as the README does.</summary>
    static class TestSupport {
        /// <summary>
        /// Five levels above the test output folder: the folder that holds stubs, from which
        /// ServicesExe is resolved.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
        internal static readonly string GalsaliaExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Galsalia.exe");
        internal static readonly string ServicesExe = Path.Combine(Root, "stubs", "Services", "bin", "Debug", "net48", "Services.exe");
        static readonly bool Mono = Type.GetType("Mono.Runtime") != null;

        internal static ProcessStartInfo Start(string exe, string arguments) {
            // On Mono the executable path is quoted and passed to mono as its first argument, so a
            // path with spaces stays one argument.
            var info = Mono ? new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) : new ProcessStartInfo(exe, arguments);
            info.UseShellExecute = false; info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
            info.StandardOutputEncoding = info.StandardErrorEncoding = new UTF8Encoding(false);
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return info;
        }

        /// <summary>An address on a free 127.0.0.1 port, without a trailing slash.</summary>
        internal static string FreeUrl() { var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); free.Start(); var url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)free.LocalEndpoint).Port; free.Stop(); return url; }

        /// <summary>Starts the services stand-in at URL over DATA and waits until it listens.</summary>
        internal static Process StartServices(string url, string data) {
            var process = Process.Start(Start(ServicesExe, "--url " + url + "/ --data \"" + data + "\""));
            // A null first line, as when the process exits before writing, becomes empty and fails
            // the check, just like any other greeting.
            if (!(process.StandardOutput.ReadLine() ?? "").StartsWith("services stand-in listening")) throw new InvalidOperationException("the services stand-in did not start");
            return process;
        }

        internal static string TempFolder() { var path = Path.Combine(Path.GetTempPath(), "galsalia-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }
    }
}
