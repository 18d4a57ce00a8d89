/*
 * Uninstalls Galsalia in two stages so that the installed Uninstall.exe can delete itself. The
 * first stage checks that Galsalia and the installer are not running, using a named mutex. It then
 * checks the installation record, asks the user to confirm, copies this executable to a random
 * temp folder and writes a handoff file. The worker copy reads that handoff and waits for the
 * first process to exit. It then runs Remove behind a progress window. Remove deletes only files
 * whose SHA-256 still matches the record, hands Program Files versions to an elevated instance of
 * this executable, clears owned shortcuts and the registry entry, and prunes empty folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Galsalia.Tests")]
namespace CalraDex {
  static partial class UninstallProgram {
    /// <summary>
    /// One shared serializer handles the record, the handoff and the summary JSON.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// UTF-8 without a byte-order mark, used for every JSON read and write in this class.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    [STAThread]
    static void Main(string[] args) {
      RuntimeSupport.EnableModernPaths();
      // The elevated removal mode returns before visual styles are set up because it shows no
      // window and reports only through its exit code.
      if (args.Length > 0 && args[0] == "--program-files-remove") { AdminRemove(args); return; }
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      try {
        if (args.Length == 2 && args[0] == "--worker") { Worker(args[1]); return; }
        // With --wait-for-pid the given process gets up to 15 seconds to exit. GetProcessById
        // throws ArgumentException when the process is already gone, which is treated as exited.
        if (args.Length == 2 && args[0] == "--wait-for-pid") {
          int waitPid;
          if (!int.TryParse(args[1], out waitPid)) throw new Exception("卸载启动参数不正确。");
          try {
            using (var process = Process.GetProcessById(waitPid)) if (!Exited(process, 15000)) throw new Exception("请先退出 Galsalia 后重试。");
          } catch (ArgumentException) { }
        }
        using (var mutex = new Mutex(false, InstallationPaths.MutexName))
        {
          var acquired = false;
          try
          {
            // WaitOne(0) does not block, so a held mutex stops the uninstall at once. An abandoned
            // mutex counts as acquired because its previous owner has ended.
            try { acquired = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) throw new Exception("请先退出 Galsalia 和安装窗口，再从系统设置中卸载。");
            var record = ReadRecord();
            using (var confirm = new ConfirmWindow(record)) if (confirm.ShowDialog() != DialogResult.OK) return;
            // Two hyphen-free GUIDs give exactly 64 lowercase hex characters, which is the form
            // Worker's regex accepts.
            var nonce = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            var temporary = Path.Combine(Path.GetTempPath(), "Galsalia-Uninstall-" + nonce);
            // Plain runs before the folder exists; it rejects the path if it is relative, a
            // network path, or has a link among its existing ancestors.
            Plain(temporary); Directory.CreateDirectory(temporary);
            var copy = Path.Combine(temporary, "Uninstall.exe");
            File.Copy(Assembly.GetExecutingAssembly().Location, copy, false);
            // The handoff ties the worker to this exact copy. Hash is the copy's SHA-256,
            // ParentPid lets the worker wait for this process, and Expires is now plus 120 Unix
            // seconds.
            var handoff = new Handoff { Hash = Hash(copy), ParentPid = Process.GetCurrentProcess().Id, Expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 120 };
            var handoffPath = Path.Combine(InstallationPaths.DataRoot, "uninstall-" + nonce + ".json");
            Plain(handoffPath); File.WriteAllText(handoffPath, Json.Serialize(handoff), Utf8);
            // The worker runs hidden from the temp copy, so the installed Uninstall.exe is not in
            // use when Remove deletes it. This process then releases the mutex and returns.
            Process.Start(new ProcessStartInfo(copy, "--worker " + nonce) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
          } finally { if (acquired) mutex.ReleaseMutex(); }
        }
      } catch (Exception error) { MessageBox.Show(error.Message, "Galsalia 卸载", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    }
    /// <summary>
    /// Reports only through exit codes: 10 for a wrong argument count or no elevation, 13 for IO
    /// errors including a changed program, 12 for access denied, 11 for any other error, and 0 on
    /// success. args[1] is the root kind and args[2] the comma-separated versions, as Remove builds
    /// them.
    /// </summary>
    static void AdminRemove(string[] args) {
      try {
        if (args.Length != 3 || !ProgramFilesAccess.Elevated) { Environment.ExitCode = 10; return; }
        var root = ProgramFilesAccess.Root(args[1]); var versions = ProgramFilesAccess.ParseVersions(args[2]);
        foreach (var version in versions) {
          var receipt = ProgramFilesAccess.ReadReceipt(root, version);
          // Every version is checked before any is removed, so one altered Galsalia.exe or
          // Uninstall.exe under app-<version> aborts the whole batch. Absent files are not hashed.
          foreach (var relative in new[] { "Galsalia.exe", "Uninstall.exe" }.Select(x => "app-" + version + "\\" + x)) {
            var path = Path.Combine(root, relative);
            if (File.Exists(path) && Hash(path) != receipt.Files[relative]) throw new IOException("程序已修改。");
          }
        }
        foreach (var version in versions) ProgramFilesAccess.RemoveVersion(root, version); Environment.ExitCode = 0;
      } catch (IOException) { Environment.ExitCode = 13; }
      catch (UnauthorizedAccessException) { Environment.ExitCode = 12; }
      catch { Environment.ExitCode = 11; }
    }
    /// <summary>
    /// Main and Worker each call this, so the record is checked again after the handoff. It throws
    /// a user-facing message if the owner is wrong, the root fails ValidateRoot, either program
    /// path lies outside the root or crosses a link, or the file names differ.
    /// </summary>
    static InstallationRecord ReadRecord() {
      Plain(InstallationPaths.RecordFile); var record = Json.Deserialize<InstallationRecord>(File.ReadAllText(InstallationPaths.RecordFile, Utf8));
      if (record == null || record.Owner != "Galsalia") throw new Exception("安装记录无法核对。请先用新版安装包修复安装，再卸载。");
      InstallationPaths.ValidateRoot(record.AppRoot); Plain(record.AppRoot);
      // The trailing separator makes the prefix checks exact. For example, a root of C:\A must not
      // match C:\AB\x.
      var appRoot = Path.GetFullPath(record.AppRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
      foreach (var path in new[] { record.Executable, record.Uninstaller }) {
        // 记录路径必须位于登记根目录内，防止手工改写后删除任意文件。
        if (string.IsNullOrWhiteSpace(path) || !Path.GetFullPath(path).StartsWith(appRoot, StringComparison.OrdinalIgnoreCase)) throw new Exception("程序位置超出登记目录，已停止卸载。"); Plain(path);
      }
      // The names are compared with !=, so a change of letter case is also rejected.
      if (Path.GetFileName(record.Executable) != "Galsalia.exe" || Path.GetFileName(record.Uninstaller) != "Uninstall.exe") throw new Exception("程序文件名与安装记录不符，已停止卸载。");
      return record;
    }
    /// <summary>
    /// Runs in the temp copy. It checks the nonce and handoff, waits for the parent, takes the
    /// mutex, re-reads the record and shows progress while Remove runs.
    /// </summary>
    static void Worker(string nonce) {
      // 由复制到临时目录的副本执行；等待原进程退出后才开始清理。
      if (!Regex.IsMatch(nonce ?? "", "^[a-f0-9]{64}$")) throw new Exception("卸载请求无效。");
      var handoffPath = Path.Combine(InstallationPaths.DataRoot, "uninstall-" + nonce + ".json"); Plain(handoffPath);
      var handoff = Json.Deserialize<Handoff>(File.ReadAllText(handoffPath, Utf8));
      // The hash check compares the running binary with the copy hashed in Main, so a handoff
      // works only for the binary it was written for and only within its 120 seconds.
      if (handoff == null || handoff.Expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds() || handoff.Hash != Hash(Assembly.GetExecutingAssembly().Location)) throw new Exception("卸载请求已失效，请从系统设置重新操作。");
      // The handoff is deleted once accepted, so each nonce can start the worker only once.
      File.Delete(handoffPath);
      try { using (var parent = Process.GetProcessById(handoff.ParentPid)) if (!Exited(parent, 15000)) throw new Exception("卸载程序仍在退出，请稍后重试。"); }
      catch (ArgumentException) { }
      using (var mutex = new Mutex(false, InstallationPaths.MutexName))
      {
        var acquired = false;
        try
        {
          try { acquired = mutex.WaitOne(0); }
          catch (AbandonedMutexException) { acquired = true; }
          if (!acquired) throw new Exception("Galsalia 仍在使用，请退出后再卸载。");
          var record = ReadRecord();
          using (var window = new ProgressWindow()) {
            // Removal starts on Shown, so the window is already visible. Remove runs on a pool
            // thread, and the await resumes on the UI thread, where Done or Failed update the
            // controls.
            window.Shown += async (s, e) => {
              try {
                string assistantError = ""; var kept = await Task.Run(() => Remove(record, out assistantError)); window.Done(kept, assistantError);
              } catch (Exception error) { window.Failed(error.Message); }
            };
            Application.Run(window);
          }
        }
        finally { if (acquired) mutex.ReleaseMutex(); }
      }
    }
    /// <summary>
    /// Checks every path before deleting anything: retired roots first, then the record's files. It
    /// then disconnects the assistant and runs elevated removal for Program Files roots. Next it
    /// deletes hash-matching files, stops if Galsalia.exe survives, and then handles retired files,
    /// the uninstaller, shortcuts, the registry, empty folders and the summary. It returns the
    /// paths left in place.
    /// </summary>
    internal static List<string> Remove(InstallationRecord record, out string assistantError) {
      Plain(record.AppRoot);
      var appRoot = Path.GetFullPath(record.AppRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
      var kept = new List<string>();
      var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      var retiredInstallations = record.PreviousRoots ?? new List<RetiredInstallation>();
      foreach (var retired in retiredInstallations) {
        InstallationPaths.ValidateRoot(retired.Root); ValidateFiles(retired.Root, retired.Files);
      }
      // This first pass only validates, so one bad entry aborts before any deletion. For example,
      // "..\x" resolves outside appRoot, and "D:x" fails the colon check.
      foreach (var pair in record.Files) {
        // 记录旧版或手工路径：必须位于应用目录内，拒绝驱动器相对路径。
        if (Path.IsPathRooted(pair.Key) || pair.Key.IndexOf(':') >= 0) throw new Exception("安装记录含有不安全路径，已停止卸载。");
        var path = Path.GetFullPath(Path.Combine(record.AppRoot, pair.Key));
        if (!path.StartsWith(appRoot, StringComparison.OrdinalIgnoreCase)) throw new Exception("安装记录超出应用目录，已停止卸载。"); Plain(path);
      }
      assistantError = "";
      // An exception from Disconnect becomes a fixed message rather than aborting. A non-empty
      // assistantError is shown by Done and stored in the summary.
      try { assistantError = AssistantRegistration.Disconnect(AssistantRegistration.Profile(), InstallationPaths.DataRoot); }
      catch { assistantError = "助手连接暂未清理，请在WorkBuddy中检查Galsalia连接；配置备份和客户资料已保留。"; }
      // Only roots that IsRoot accepts go through the elevated path, each once regardless of case.
      // Versions with neither program file present are skipped. Receipts are read here in this
      // unelevated process before RunElevated is called.
      foreach (var root in new[] { record.AppRoot }.Concat(retiredInstallations.Select(item => item.Root)).Where(ProgramFilesAccess.IsRoot).Distinct(StringComparer.OrdinalIgnoreCase)) {
        var versions = ProgramFilesAccess.VersionsIn(record, root).Where(item => File.Exists(Path.Combine(root, "app-" + item, "Galsalia.exe")) || File.Exists(Path.Combine(root, "app-" + item, "Uninstall.exe"))).ToArray();
        if (versions.Length > 0) { foreach (var version in versions) ProgramFilesAccess.ReadReceipt(root, version); ProgramFilesAccess.RunElevated(Assembly.GetExecutingAssembly().Location, "--program-files-remove " + ProgramFilesAccess.Kind(root) + " " + string.Join(",", versions), true); }
      }
      foreach (var pair in record.Files) {
        // 再次完成路径白名单校验，确保旧安装记录中的相对路径不会指向驱动器或其它应用。
        if (Path.IsPathRooted(pair.Key) || pair.Key.IndexOf(':') >= 0) throw new Exception("安装记录含有不安全路径，已停止卸载。");
        var path = Path.GetFullPath(Path.Combine(record.AppRoot, pair.Key));
        if (!path.StartsWith(appRoot, StringComparison.OrdinalIgnoreCase)) throw new Exception("安装记录超出应用目录，已停止卸载。");
        Plain(path);
        // The uninstaller is skipped here. It is deleted later, after its own hash recheck.
        if (!File.Exists(path) || Same(path, record.Uninstaller)) continue;
        try {
          // A changed hash, or a locked or denied delete, keeps the file in kept instead of
          // aborting the uninstall.
          if (Hash(path) != pair.Value) { kept.Add(path); continue; }
          File.Delete(path);
        }
        catch (IOException) { kept.Add(path); }
        catch (UnauthorizedAccessException) { kept.Add(path); }
        // Collects each ancestor up to and including AppRoot for later pruning. For example, root
        // C:\A and file C:\A\app-1\lib\x.dll add C:\A\app-1\lib, C:\A\app-1 and C:\A.
        for (var folder = Path.GetDirectoryName(path); !string.IsNullOrEmpty(folder) && (Same(folder, record.AppRoot) || folder.StartsWith(appRoot, StringComparison.OrdinalIgnoreCase)); folder = Path.GetDirectoryName(folder)) folders.Add(folder);
      }
      // If Galsalia.exe is still present because it was kept or locked, the method stops before
      // the uninstaller, shortcuts and registry entry are touched, so the system uninstall entry
      // stays for a retry.
      if (File.Exists(record.Executable)) throw new Exception("部分程序文件仍被占用或已被修改，卸载尚未完成。已保留系统卸载入口，请关闭相关程序后重试。\r\n" + record.AppRoot);
      foreach (var retired in retiredInstallations) {
        // These paths were checked by ValidateFiles at the start, so this loop does not call Plain
        // on each one.
        var retiredRoot = Path.GetFullPath(retired.Root).TrimEnd('\\') + "\\";
        foreach (var pair in retired.Files) {
          var path = Path.GetFullPath(Path.Combine(retired.Root, pair.Key));
          if (Same(path, record.Uninstaller) || !File.Exists(path)) continue;
          try {
            if (Hash(path) != pair.Value) { kept.Add(path); continue; }
            File.Delete(path);
          }
          catch (IOException) { kept.Add(path); }
          catch (UnauthorizedAccessException) { kept.Add(path); }
          for (var folder = Path.GetDirectoryName(path); !string.IsNullOrEmpty(folder) && (Same(folder, retired.Root) || folder.StartsWith(retiredRoot, StringComparison.OrdinalIgnoreCase)); folder = Path.GetDirectoryName(folder)) folders.Add(folder);
        }
      }
      if (File.Exists(record.Uninstaller)) {
        Plain(record.Uninstaller);
        // 删除卸载程序前再次复核它属于本次清单并匹配清单哈希，避免清空被篡改的同名文件。
        var relative = Path.GetFullPath(record.Uninstaller).Substring(appRoot.Length);
        if (!record.Files.ContainsKey(relative) || Hash(record.Uninstaller) != record.Files[relative]) throw new Exception("卸载组件已被修改，已保留原文件和系统卸载入口。请先联系支持。");
        File.Delete(record.Uninstaller);
        for (var folder = Path.GetDirectoryName(record.Uninstaller); !string.IsNullOrEmpty(folder) && (Same(folder, record.AppRoot) || folder.StartsWith(appRoot, StringComparison.OrdinalIgnoreCase)); folder = Path.GetDirectoryName(folder)) folders.Add(folder);
      }
      foreach (var link in record.Shortcuts) {
        // 旧桌面/开始菜单入口只在名称固定、仍指向本安装及哈希一致时删除；否则记录保留。
        var legacyNames = new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Galsalia.lnk"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Galsalia", "Galsalia.lnk") };
        var allowedRoots = new[] { record.AppRoot }.Concat(retiredInstallations.Select(item => item.Root)).ToList();
        // The recorded target must also lie inside the current or a retired root, using the same
        // trailing-backslash prefix rule.
        if (legacyNames.Any(name => Same(name, link.Path)) && File.Exists(link.Path) && !string.IsNullOrWhiteSpace(link.Target) && allowedRoots.Any(root => Path.GetFullPath(link.Target).StartsWith(Path.GetFullPath(root).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))) {
          Plain(link.Path);
          // The shortcut is deleted only if its live target and its SHA-256 both match the record.
          // Any COM or IO failure keeps it.
          try { if (Same(ReadShortcut(link.Path), link.Target) && Hash(link.Path) == link.Sha256) File.Delete(link.Path); else kept.Add(link.Path); } catch { kept.Add(link.Path); }
        }
      }
      // The registry view follows the OS bitness, so the 64-bit HKCU view is opened on a 64-bit
      // system even from a 32-bit process.
      using (var registry = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32)) {
        // 卸载入口只在登记值仍指向同一安装根时删除；安装包重新登记到其它位置时保留新入口。
        var owned = false;
        using (var key = registry.OpenSubKey(InstallationPaths.RegistryPath)) {
          if (key != null) owned = Convert.ToString(key.GetValue("DisplayName")) == "Galsalia" && Same(Convert.ToString(key.GetValue("GalsaliaInstallRoot")), record.AppRoot);
        }
        // Passing false means a key that is already gone does not throw.
        if (owned) registry.DeleteSubKeyTree(InstallationPaths.RegistryPath, false);
      }
      // 仅当清单中的文件夹已经为空时删除，保留客户产生的文件或未知内容。
      foreach (var folder in folders.OrderByDescending(x => x.Length)) { Plain(folder); if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder, false); }
      // Without a Start menu folder (Mono has none) there is no Galsalia group to prune.
      var startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Galsalia"); if (Path.IsPathRooted(startMenu)) { Plain(startMenu);
      if (Directory.Exists(startMenu) && !Directory.EnumerateFileSystemEntries(startMenu).Any()) Directory.Delete(startMenu, false); }
      var lastPath = Path.Combine(InstallationPaths.DataRoot, "last-uninstall.json"); Plain(lastPath);
      // The summary in DataRoot stores the local time in round-trip format, the kept paths and the
      // assistant message.
      File.WriteAllText(lastPath, Json.Serialize(new { time = DateTimeOffset.Now.ToString("o"), assistantDisconnected = true, programRemoved = true, assistantPluginRemoved = true, kept = kept, assistant = assistantError }), Utf8);
      return kept;
    }

    // 历史安装清单中的每个路径都必须位于其登记目录内，否则停止卸载。
    static void ValidateFiles(string root, Dictionary<string, string> files) {
      // A null manifest throws. Each entry must be relative, contain no colon and resolve under
      // root plus a backslash.
      Plain(root); var retiredRoot = Path.GetFullPath(root).TrimEnd('\\') + "\\";
      if (files == null) throw new Exception("历史安装清单缺失，已停止卸载。");
      foreach (var pair in files) {
        if (Path.IsPathRooted(pair.Key) || pair.Key.IndexOf(':') >= 0) throw new Exception("历史安装路径无效，已停止卸载。");
        var path = Path.GetFullPath(Path.Combine(root, pair.Key));
        if (!path.StartsWith(retiredRoot, StringComparison.OrdinalIgnoreCase)) throw new Exception("历史安装路径超出目录，已停止卸载。");
        Plain(path);
      }
    }
    /// <summary>
    /// Null or blank paths are never the same. Otherwise the full paths are compared
    /// case-insensitively without trailing backslashes, so C:\A\ equals c:\a.
    /// </summary>
    static bool Same(string a, string b) { if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false; return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Rejects relative paths and anything starting with \\. It then walks from the path up to the
    /// drive root and throws if any existing part is a reparse point. Parts that do not exist are
    /// skipped.
    /// </summary>
    static void Plain(string path) { var current = Path.GetFullPath(path); if (!Path.IsPathRooted(path) || current.StartsWith(@"\\")) throw new Exception("仅支持普通本机目录。"); while (!string.IsNullOrEmpty(current)) { if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new Exception("发现链接路径，已保留原文件并停止卸载。"); current = Path.GetDirectoryName(current); } }
    /// <summary>
    /// Polls rather than calling WaitForExit(ms), which under Mono answers false at once for a
    /// process this one did not start.
    /// </summary>
    static bool Exited(Process process, int milliseconds) { for (var clock = Stopwatch.StartNew(); !process.HasExited; Thread.Sleep(100)) if (clock.ElapsedMilliseconds > milliseconds) return false; return true; }
    /// <summary>
    /// Gives 64 lowercase hex characters with no dashes. Every stored hash it is compared with must
    /// use this same format.
    /// </summary>
    static string Hash(string path) { using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Serialized to the handoff JSON by Main and read back by Worker.
    /// </summary>
    sealed class Handoff { public string Hash; public int ParentPid; public long Expires; }
    /// <summary>
    /// Only the accept button returns OK. Both Enter and Escape map to the cancel button, since
    /// AcceptButton and CancelButton are both set to it.
    /// </summary>
    sealed class ConfirmWindow : Form {
      internal ConfirmWindow(InstallationRecord record) {
        Text = "卸载 Galsalia"; ClientSize = new Size(620, 370); StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; BackColor = Color.FromArgb(250, 251, 247); Font = new Font("Microsoft YaHei UI", 10F); ForeColor = Color.FromArgb(16, 45, 54);
        Controls.Add(new Label { Text = "卸载 Galsalia", Font = new Font(Font.FontFamily, 23F, FontStyle.Bold), AutoSize = true, Location = new Point(30, 28) });
        Controls.Add(new Label { Text = "将移除桌面程序、快捷方式及系统安装记录。"
          + "\r\n\r\n客户工作区、已部署到助手的技能及历史备份会保留，\r\n方便你继续使用或以后重新安装。", AutoSize = true, Location = new Point(33, 96), ForeColor = Color.FromArgb(82, 110, 112) });
        var accept = new Button { Text = "卸载应用", DialogResult = DialogResult.OK, BackColor = Color.FromArgb(20, 122, 109), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Size = new Size(145, 48), Location = new Point(440, 285) };
        accept.FlatAppearance.BorderSize = 0; var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Size = new Size(110, 48), Location = new Point(310, 285), FlatStyle = FlatStyle.Flat }; Controls.Add(accept); Controls.Add(cancel); AcceptButton = cancel; CancelButton = cancel;
      }
    }
    /// <summary>
    /// ControlBox is false and the button starts disabled, so the window can be closed only after
    /// Done or Failed enables it.
    /// </summary>
    sealed class ProgressWindow : Form {
      Label title, body; Button close;
      internal ProgressWindow() { Text = "Galsalia"; ClientSize = new Size(620, 310); StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(250, 251, 247); Font = new Font("Microsoft YaHei UI", 10F); ForeColor = Color.FromArgb(16, 45, 54); ControlBox = false;
        title = new Label { Text = "正在卸载…", Font = new Font(Font.FontFamily, 22F, FontStyle.Bold), AutoSize = true, Location = new Point(30, 30) }; body = new Label { Text = "正在移除应用文件，保留你的客户资料。", MaximumSize = new Size(550, 140), AutoSize = true, Location = new Point(33, 100) };
        close = new Button { Text = "完成", Size = new Size(140, 46), Location = new Point(440, 225), Enabled = false, BackColor = Color.FromArgb(20, 122, 109), ForeColor = Color.White, FlatStyle = FlatStyle.Flat }; close.Click += (s, e) => Close(); Controls.Add(title); Controls.Add(body); Controls.Add(close);
      }
      /// <summary>
      /// Reports the number of kept files and adds the assistant message only when it is not empty.
      /// </summary>
      internal void Done(List<string> kept, string assistantError) { title.Text = "Galsalia 已卸载。"; body.Text = "客户工作区、助手技能及历史备份已保留。" + (kept.Count > 0 ? "\r\n有 " + kept.Count + " 个经过修改的文件已保留在原处。" : "") + (assistantError != "" ? "\r\n" + assistantError : ""); close.Enabled = true; AcceptButton = close; }
      internal void Failed(string message) { title.Text = "卸载尚未完成"; body.Text = message; close.Text = "关闭"; close.Enabled = true; AcceptButton = close; }
    }
    /// <summary>
    /// The shell link COM class. Casting an instance to IShellLinkW or IPersistFile goes through
    /// COM interop.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLink { }
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW { void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int count, nint data, uint flags); }
    /// <summary>
    /// Loads the .lnk through IPersistFile and reads its target into a 32768-character buffer.
    /// FinalReleaseComObject frees the COM object even when Load or GetPath throws.
    /// </summary>
    static string ReadShortcut(string path) { var shellLink = (IShellLinkW)new ShellLink(); try { ((IPersistFile)shellLink).Load(path, 0); var target = new StringBuilder(32768); shellLink.GetPath(target, target.Capacity, IntPtr.Zero, 0); return target.ToString(); } finally { Marshal.FinalReleaseComObject(shellLink); } }
  }
}
