/*
 * Installs and verifies the application files under a protected program root by rerunning this
 * same executable with elevation. Ensure first calls FilesReady. If that check fails, it starts
 * the elevated worker, and HandleWorker prepares the root and fills it through
 * Engine.EnsureApplicationFiles. HandleWorker then saves a receipt that maps each version-prefixed
 * relative path to its expected hash. It also adopts older version folders whose two executables
 * match the embedded known-versions list. FilesReady then compares the receipt, a freshly built
 * expected map and the hashes of the files on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace CalraDex {
 internal static class ProgramFilesDeployment {
  /// <summary>
  /// Returns false only when the first argument is not the install flag, so the caller carries on
  /// with normal startup. Otherwise it reports the outcome through the exit code: 10 for a wrong
  /// argument count or no elevation, 12 for access denied, 11 for any other failure and 0 for
  /// success.
  /// </summary>
  internal static bool HandleWorker(string[] args) {
   if (args.Length == 0 || args[0] != "--program-files-install") return false;
   if (args.Length != 2 || !ProgramFilesAccess.Elevated) { Environment.ExitCode = 10; return true; }
   try {
    string root = ProgramFilesAccess.Root(args[1]);
    // The parent directory is checked before anything is created, so the root is made only beneath
    // a directory that passes AssertProtected.
    ProgramFilesAccess.AssertProtected(Path.GetDirectoryName(root));
    ProgramFilesAccess.Plain(root);
    ProgramFilesAccess.CreateRoot(root);
    Engine.SelectProgramRoot(root);
    Engine.EnsureApplicationFiles(delegate(string x) { });
    // The executable hash comes from the running assembly, so the receipt records the binary that
    // performed the install.
    Dictionary<string, string> p = ExpectedFiles("0.1.0-preview.32", Engine.HashFile(Assembly.GetExecutingAssembly().Location), "167ad13afe7497293410cce1455f06e5f9aec543141c28b5fe55d506e562384c", "e8d5a590f5e4b82da83aa842c5155ddf9018e07335958c42ca43fe8f6e36bf86", Engine.ProductFileHashes());
    ProgramFilesAccess.SaveReceipt(root, "0.1.0-preview.32", p);
    AdoptKnownVersions(root); Environment.ExitCode = 0;
   } catch (UnauthorizedAccessException) { Environment.ExitCode = 12; } catch { Environment.ExitCode = 11; }
   return true;
  }
  /// <summary>
  /// Example: version 1.0 gives the keys app-1.0\Galsalia.exe, app-1.0\Uninstall.exe and
  /// app-1.0\product.zip, plus app-1.0\product\&lt;name&gt; for each product entry.
  /// </summary>
  internal static Dictionary<string, string> ExpectedFiles(string version, string exe, string uninstall, string payload, Dictionary<string,string> product) {
   string prefix = "app-" + version + "\\"; var p = new Dictionary<string,string>{{prefix+"Galsalia.exe",exe},{prefix+"Uninstall.exe",uninstall},{prefix+"product.zip",payload}};
   foreach(var item in product) p.Add(prefix+"product\\"+item.Key,item.Value);
   return p; }
 static void AdoptKnownVersions(string root) {
  using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("known-program-files.json"))
  using(var reader=new StreamReader(s,Engine.Utf8)) { var known=new JavaScriptSerializer().Deserialize<Dictionary<string,KnownProgramVersion>>(reader.ReadToEnd());
   // Skips invalid names, the current version, folders missing either executable and folders whose
   // executable hashes differ from the list. Matching folders get a receipt built from the listed
   // hashes, without rehashing their payload or product files.
   foreach(var item in known) { if(!ProgramFilesAccess.ValidVersion(item.Key)||item.Key=="0.1.0-preview.32")continue; string d=Path.Combine(root,"app-"+item.Key),e=Path.Combine(d,"Galsalia.exe"),u=Path.Combine(d,"Uninstall.exe"); if(!File.Exists(e)||!File.Exists(u))continue; ProgramFilesAccess.Plain(e);ProgramFilesAccess.Plain(u); if(Engine.HashFile(e)!=item.Value.ExeSha||Engine.HashFile(u)!=item.Value.UninstallerSha)continue; ProgramFilesAccess.SaveReceipt(root,item.Key,ExpectedFiles(item.Key,item.Value.ExeSha,item.Value.UninstallerSha,item.Value.PayloadSha,item.Value.ProductFiles)); } } }
  internal static bool FilesReady() {
   // Any difference fails the check: entry count, a missing or differing receipt hash, a missing
   // file or a file whose current hash differs. Any exception also yields false.
   try { var r=ProgramFilesAccess.ReadReceipt(Engine.ProgramRoot,"0.1.0-preview.32"); Dictionary<string,string> p=ExpectedFiles("0.1.0-preview.32",Engine.HashFile(Assembly.GetExecutingAssembly().Location),"167ad13afe7497293410cce1455f06e5f9aec543141c28b5fe55d506e562384c","e8d5a590f5e4b82da83aa842c5155ddf9018e07335958c42ca43fe8f6e36bf86",Engine.ProductFileHashes()); if(r.Files.Count!=p.Count)return false; foreach(var item in p){ string expected; if(!r.Files.TryGetValue(item.Key,out expected)||expected!=item.Value)return false; string full=Path.Combine(Engine.ProgramRoot,item.Key); Engine.PlainPath(full); if(!File.Exists(full)||Engine.HashFile(full)!=expected)return false; } return true; } catch { return false; } }
  /// <summary>
  /// Throws when verification still fails after the elevated worker returns, so callers do not
  /// continue with unverified files.
  /// </summary>
  internal static void Ensure(Action<string> progress) { if(FilesReady())return; progress("正在安装程序文件，请完成 Windows 授权…"); ProgramFilesAccess.RunElevated(Assembly.GetExecutingAssembly().Location,"--program-files-install "+ProgramFilesAccess.Kind(Engine.ProgramRoot),false); if(!FilesReady()) throw new Exception("程序文件尚未完成校验，请重新运行安装程序。客户资料已保留。"); }
 }}
