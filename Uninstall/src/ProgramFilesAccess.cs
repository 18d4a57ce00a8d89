/*
 * Guards installing, recording and uninstalling the app under a "Galsalia" folder inside Program
 * Files. Path checks (Plain, Same, IsRoot) reject network paths, links and anything outside the
 * two supported roots. AssertProtected refuses any location whose owner, or any allow rule
 * granting write-type rights, is outside the Writers SIDs. Receipts map "app-<version>\\..."
 * relative paths to lowercase SHA-256 hex: SaveReceipt swaps them in whole, and ReadReceipt
 * validates before use. RemoveFiles deletes only files whose hash still matches, and removes the
 * uninstaller last. RunElevated relaunches an executable with the "runas" verb, optionally from a
 * hash-checked temp copy.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.ComponentModel;

namespace CalraDex
{
    internal static class ProgramFilesAccess {
        private static readonly UTF8Encoding Utf8=new UTF8Encoding(false);
        /// <summary>
        /// The owner, and the identity of every write-granting allow rule, must be one of these:
        /// LocalSystem, built-in Administrators, or the third fixed SID.
        /// </summary>
        private static readonly string[] Writers=new[]{"S-1-5-18","S-1-5-32-544","S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"};
        /// <summary>
        /// The generic write and generic all bits, checked alongside the specific rights in
        /// TrustedAcl.
        /// </summary>
        private const FileSystemRights GenericWriteOrAll=(FileSystemRights)0x50000000;
        internal static bool Elevated{get{using(var i=WindowsIdentity.GetCurrent())return new WindowsPrincipal(i).IsInRole(WindowsBuiltInRole.Administrator);}}
        /// <summary>
        /// Only "native" and "x86" give a folder. Any other kind, or an empty folder lookup,
        /// throws.
        /// </summary>
        internal static string Root(string kind){string p=kind=="native"?Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles):kind=="x86"?Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86):"";if(string.IsNullOrEmpty(p))throw new Exception("程序安装位置不受支持。");return Path.Combine(p,"Galsalia");}
        /// <summary>
        /// Errors from Root are swallowed so one missing root does not block a match on the other.
        /// If both resolve to the same folder, "native" wins because it is tried first. No match
        /// returns "".
        /// </summary>
        internal static string Kind(string path){foreach(string k in new[]{"native","x86"})try{if(Same(path,Root(k)))return k;}catch{}return "";}
        internal static bool IsRoot(string path){return Kind(path).Length>0;}
        /// <summary>
        /// Accepts the root itself or a direct child named like "app-1.2.3" or
        /// "app-1.2.3-preview.4". Deeper paths fail because only the immediate parent is compared
        /// against the roots.
        /// </summary>
        internal static bool IsApplicationPath(string path){if(IsRoot(path))return true;string parent=Path.GetDirectoryName(Path.GetFullPath(path));return IsRoot(parent)&&Regex.IsMatch(Path.GetFileName(path),@"^app-\d+\.\d+\.\d+(?:-preview\.\d+)?$");}
        internal static bool ValidVersion(string version){return version!=null&&version.Length<=60&&Regex.IsMatch(version,@"^\d+\.\d+\.\d+(?:-preview\.\d+)?$");}
        internal static string ReceiptPath(string root,string version){if(!IsRoot(root)||!ValidVersion(version))throw new Exception("程序安装凭据位置无效。");return Path.Combine(root,".galsalia-install-"+version+".json");}
        /// <summary>
        /// Rejects empty, relative and "\\\\"-prefixed network paths before walking the components.
        /// </summary>
        internal static void Plain(string path){if(string.IsNullOrWhiteSpace(path)||!Path.IsPathRooted(path)||path.StartsWith("\\\\"))throw new Exception("程序位置必须是普通本机目录。");
            // Walks from the full path up to the drive root and stops on any existing component
            // carrying the reparse-point attribute. Components that do not exist yet are skipped,
            // so a path can be checked before it is created.
            for(string probe=Path.GetFullPath(path);!string.IsNullOrEmpty(probe);probe=Path.GetDirectoryName(probe))if((Directory.Exists(probe)||File.Exists(probe))&&(File.GetAttributes(probe)&FileAttributes.ReparsePoint)!=0)throw new Exception("程序位置包含链接，已停止操作。");
        }
        /// <summary>
        /// Yields 64 lowercase hex characters, the same form the receipt values must have.
        /// </summary>
        internal static string Hash(string path){using(var sha=SHA256.Create())using(var stream=File.OpenRead(path))return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
        /// <summary>
        /// Trailing backslashes are trimmed and case is ignored, so "C:\\X\\" equals "c:\\x". Null
        /// or empty never matches, not even another empty value.
        /// </summary>
        internal static bool Same(string a,string b){if(string.IsNullOrEmpty(a)||string.IsNullOrEmpty(b))return false;return string.Equals(Path.GetFullPath(a).TrimEnd('\\'),Path.GetFullPath(b).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase);}
        /// <summary>
        /// Checks explicit and inherited allow rules; deny rules are ignored. A rule counts only if
        /// it applies to the object itself (not InheritOnly) and carries a write, delete,
        /// attribute, permission or ownership right. Any such rule for a SID outside Writers fails
        /// the check.
        /// </summary>
        internal static bool TrustedAcl(FileSystemSecurity acl){var owner=(SecurityIdentifier)acl.GetOwner(typeof(SecurityIdentifier));if(!Writers.Contains(owner.Value))return false;foreach(FileSystemAccessRule rule in acl.GetAccessRules(true,true,typeof(SecurityIdentifier)))if(rule.AccessControlType==AccessControlType.Allow&&(rule.PropagationFlags&PropagationFlags.InheritOnly)==0&&(rule.FileSystemRights&(FileSystemRights.WriteData|FileSystemRights.AppendData|FileSystemRights.WriteExtendedAttributes|FileSystemRights.DeleteSubdirectoriesAndFiles|FileSystemRights.WriteAttributes|FileSystemRights.Delete|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership|GenericWriteOrAll))!=0&&!Writers.Contains(((SecurityIdentifier)rule.IdentityReference).Value))return false;return true;}
        /// <summary>
        /// The path must exist. The directory ACL is read if a directory is present, otherwise the
        /// file ACL.
        /// </summary>
        internal static void AssertProtected(string path){Plain(path);if(!File.Exists(path)&&!Directory.Exists(path))throw new Exception("程序安装凭据缺失，请重新安装修复。");FileSystemSecurity acl=Directory.Exists(path)?Directory.GetAccessControl(path):File.GetAccessControl(path);if(!TrustedAcl(acl))throw new Exception("这个程序目录可被普通账户修改。请更换位置或联系支持。");}
        /// <summary>
        /// Builds a protected ACL that does not inherit from the parent, owned by Administrators.
        /// System and Administrators get full control and Users get read/execute, passed down to
        /// subfolders and files.
        /// </summary>
        private static DirectorySecurity DirectoryAcl(){var acl=new DirectorySecurity();acl.SetOwner(new SecurityIdentifier("S-1-5-32-544"));acl.SetAccessRuleProtection(true,false);foreach(string sid in new[]{"S-1-5-18","S-1-5-32-544","S-1-5-32-545"})acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),sid=="S-1-5-32-545"?FileSystemRights.ReadAndExecute:FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));return acl;}
        private static FileSecurity FileAcl(){var acl=new FileSecurity();acl.SetOwner(new SecurityIdentifier("S-1-5-32-544"));acl.SetAccessRuleProtection(true,false);foreach(string sid in new[]{"S-1-5-18","S-1-5-32-544","S-1-5-32-545"})acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),sid=="S-1-5-32-545"?FileSystemRights.ReadAndExecute:FileSystemRights.FullControl,AccessControlType.Allow));return acl;}
        /// <summary>
        /// Needs elevation and a supported root, and the parent folder must already pass
        /// AssertProtected. An existing root is kept as it is, but it must still pass the final
        /// check.
        /// </summary>
        internal static void CreateRoot(string root){if(!Elevated||!IsRoot(root))throw new Exception("程序位置无效。");AssertProtected(Path.GetDirectoryName(root));Plain(root);if(!Directory.Exists(root))Directory.CreateDirectory(root,DirectoryAcl());AssertProtected(root);}
        /// <summary>
        /// The stage must be a direct child of a root, named ".install-" plus 32 lowercase hex
        /// characters. Files get FileAcl first, then subfolders, then the stage itself. Each entry
        /// goes through Plain, so a link anywhere aborts partway.
        /// </summary>
        internal static void ProtectNewStage(string stage){if(!Elevated||!IsRoot(Path.GetDirectoryName(stage))||!Regex.IsMatch(Path.GetFileName(stage),@"^\.install-[a-f0-9]{32}$"))throw new Exception("程序暂存目录无效。");Plain(stage);AssertProtected(Path.GetDirectoryName(stage));foreach(string file in Directory.GetFiles(stage,"*",SearchOption.AllDirectories)){Plain(file);File.SetAccessControl(file,FileAcl());}foreach(string dir in Directory.GetDirectories(stage,"*",SearchOption.AllDirectories)){Plain(dir);Directory.SetAccessControl(dir,DirectoryAcl());}Directory.SetAccessControl(stage,DirectoryAcl());}
        internal static void ValidateReceipt(string root,string version,ProtectedInstallReceipt receipt){if(!IsRoot(root))throw new Exception("程序位置超出受支持的安装目录。");ValidateFileMap(root,version,receipt);}
        /// <summary>
        /// Requires owner "Galsalia", schema 1, a matching version and between 2 and 10000 entries.
        /// </summary>
        internal static void ValidateFileMap(string root,string version,ProtectedInstallReceipt receipt){if(!ValidVersion(version)||receipt==null||receipt.Owner!="Galsalia"||receipt.Schema!=1||receipt.Version!=version||receipt.Files==null||receipt.Files.Count<2||receipt.Files.Count>10000)throw new Exception("程序安装凭据不完整。");
            // Each key must start with "app-<version>\\", contain no '/' or ':', and map to 64
            // lowercase hex. After resolving, the path must stay under the version folder, and the
            // text after the root must equal the key exactly. Example: key "app-1.0.0\\..\\x"
            // resolves to root\\x and fails the prefix test.
            string prefix="app-"+version+"\\";foreach(var item in receipt.Files){if(item.Key==null||item.Key.IndexOf('/')>=0||item.Key.IndexOf(':')>=0||!item.Key.StartsWith(prefix,StringComparison.Ordinal)||!Regex.IsMatch(item.Value??"",@"^[a-f0-9]{64}$"))throw new Exception("程序安装凭据含有无效路径。");string full=Path.GetFullPath(Path.Combine(root,item.Key));string directory=Path.GetFullPath(Path.Combine(root,"app-"+version)).TrimEnd('\\')+"\\";if(!full.StartsWith(directory,StringComparison.OrdinalIgnoreCase)||!string.Equals(full.Substring(Path.GetFullPath(root).TrimEnd('\\').Length+1),item.Key,StringComparison.Ordinal))throw new Exception("程序安装凭据超出版本目录。");Plain(full);}
            // RemoveFiles indexes these two entries directly, so both must be present.
            if(!receipt.Files.ContainsKey(prefix+"Galsalia.exe")||!receipt.Files.ContainsKey(prefix+"Uninstall.exe"))throw new Exception("程序安装凭据缺少必要文件。");}
        /// <summary>
        /// Parent, root and receipt all pass the ACL checks before reading. Files over 2 MiB are
        /// rejected before deserializing.
        /// </summary>
        internal static ProtectedInstallReceipt ReadReceipt(string root,string version){string path=ReceiptPath(root,version);AssertProtected(Path.GetDirectoryName(root));AssertProtected(root);AssertProtected(path);if(new FileInfo(path).Length>2097152)throw new Exception("程序安装凭据过大。");ProtectedInstallReceipt receipt=new JavaScriptSerializer().Deserialize<ProtectedInstallReceipt>(File.ReadAllText(path,Utf8));ValidateReceipt(root,version,receipt);return receipt;}
        /// <summary>
        /// The version folder must already exist and pass AssertProtected. The JSON goes to a fresh
        /// CreateNew temp file in the root, created with FileAcl and flushed to disk. It then
        /// replaces or is moved onto the receipt, so the receipt is swapped in whole. A final check
        /// verifies the result.
        /// </summary>
        internal static void SaveReceipt(string root,string version,Dictionary<string,string> files){if(!Elevated)throw new Exception("需要 Windows 管理员授权。");AssertProtected(Path.GetDirectoryName(root));AssertProtected(root);AssertProtected(Path.Combine(root,"app-"+version));var receipt=new ProtectedInstallReceipt{Version=version,Files=files};ValidateReceipt(root,version,receipt);string path=ReceiptPath(root,version);if(File.Exists(path))AssertProtected(path);Plain(path);string temp=Path.Combine(root,".receipt-"+Guid.NewGuid().ToString("N")+".tmp");Plain(temp);byte[] bytes=Utf8.GetBytes(new JavaScriptSerializer().Serialize(receipt));using(FileStream stream=new FileStream(temp,FileMode.CreateNew,FileSystemRights.Write,FileShare.None,4096,FileOptions.None,FileAcl())){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);AssertProtected(path);}
        /// <summary>
        /// Uses the current AppRoot's map or a matching previous root's; First throws if neither
        /// matches. Versions come from the first path segment, deduplicated and sorted ordinally,
        /// so "10.0.0" precedes "9.0.0".
        /// </summary>
        internal static string[] VersionsIn(InstallationRecord record,string root){Dictionary<string,string> files=Same(root,record.AppRoot)?record.Files:record.PreviousRoots.First(x=>Same(x.Root,root)).Files;var set=new HashSet<string>(StringComparer.Ordinal);foreach(string key in files.Keys){string first=key.Split('\\')[0];if(!first.StartsWith("app-",StringComparison.Ordinal)||!ValidVersion(first.Substring(4)))throw new Exception("程序版本登记不正确。");set.Add(first.Substring(4));}return set.OrderBy(x=>x,StringComparer.Ordinal).ToArray();}
        /// <summary>
        /// Split always yields at least one element, and null becomes one empty string that fails
        /// ValidVersion, so an empty list is rejected. Duplicates are dropped after the checks.
        /// </summary>
        internal static string[] ParseVersions(string value){var values=(value??"").Split(',');if(values.Length==0||values.Length>100||values.Any(x=>!ValidVersion(x)))throw new Exception("卸载版本参数无效。");return values.Distinct(StringComparer.Ordinal).ToArray();}
        internal static ProcessStartInfo ElevationStart(string exe,string arguments){return new ProcessStartInfo(exe,arguments){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=Path.GetDirectoryName(exe)};}
        /// <summary>
        /// The original's hash is taken first. With copy set, the exe is copied into a new temp
        /// folder without overwrite, and the copy must hash the same before it runs.
        /// </summary>
        internal static void RunElevated(string exe,string arguments,bool copy){Plain(exe);string temporaryDirectory=null;string target=exe;string identity=Hash(exe);try{if(copy){temporaryDirectory=Path.Combine(Path.GetTempPath(),"Galsalia-Admin-"+Guid.NewGuid().ToString("N"));Plain(temporaryDirectory);Directory.CreateDirectory(temporaryDirectory);target=Path.Combine(temporaryDirectory,Path.GetFileName(exe));File.Copy(exe,target,false);if(Hash(target)!=identity)throw new Exception("授权组件校验失败。");}
            // Waits for exit and turns nonzero codes into messages, with 12 and 13 given their own
            // text. Native error 1223 becomes OperationCanceledException, and other launch errors
            // are rethrown. Cleanup deletes the copy only if its hash still matches, removes the
            // folder only if it is empty, and swallows its own errors.
            try{using(Process process=Process.Start(ElevationStart(target,arguments))){if(process==null)throw new Exception("Windows 未启动安装授权。");process.WaitForExit();if(process.ExitCode!=0)throw new Exception(process.ExitCode==12?"程序目录的保护状态不符合要求，请更换位置或联系支持。":process.ExitCode==13?"程序文件仍被占用或已修改，请退出 Galsalia 后重试。":"程序文件操作未完成，请重试或更换安装位置。客户资料已保留。");}}catch(Win32Exception exception){if(exception.NativeErrorCode==1223)throw new OperationCanceledException("已取消 Windows 授权，可重试或返回更改安装位置。");throw;}}finally{if(temporaryDirectory!=null){try{if(File.Exists(target)&&Hash(target)==identity)File.Delete(target);if(!Directory.EnumerateFileSystemEntries(temporaryDirectory).Any())Directory.Delete(temporaryDirectory,false);}catch{}}}}
        internal static List<string> RemoveVersion(string root,string version){if(!Elevated)throw new Exception("需要 Windows 管理员授权。");return RemoveFiles(root,version,ReadReceipt(root,version));}
        internal static List<string> RemoveFiles(string root,string version,ProtectedInstallReceipt receipt){
            ValidateFileMap(root,version,receipt);
            var failures=new List<string>();string prefix="app-"+version+"\\";
            string application=Path.Combine(root,prefix+"Galsalia.exe");string uninstaller=Path.Combine(root,prefix+"Uninstall.exe");
            // If either executable is present with a changed hash, the run stops before anything
            // is deleted.
            foreach(string name in new[]{prefix+"Galsalia.exe",prefix+"Uninstall.exe"}){string path=Path.Combine(root,name);if(File.Exists(path)&&Hash(path)!=receipt.Files[name])throw new IOException("程序文件已修改，已保留卸载入口。");}
            // The main executable goes first, so an error here stops the run before any other
            // listed file is touched.
            if(File.Exists(application))File.Delete(application);
            foreach(KeyValuePair<string,string> expected in receipt.Files){
                // The two executables are handled separately, and missing files are skipped.
                string path=Path.Combine(root,expected.Key);if(Same(path,application)||Same(path,uninstaller)||!File.Exists(path))continue;
                // A hash mismatch or an IO or access error leaves the file in place and adds it to
                // failures instead of stopping.
                try{if(Hash(path)==expected.Value)File.Delete(path);else failures.Add(path);}catch(IOException){failures.Add(path);}catch(UnauthorizedAccessException){failures.Add(path);}
            }
            if(File.Exists(application))throw new IOException("程序仍在使用，请退出后重试。");
            // The uninstaller is removed only after the main executable is confirmed gone.
            if(File.Exists(uninstaller))File.Delete(uninstaller);
            string receiptPath=Path.Combine(root,".galsalia-install-"+version+".json");Plain(receiptPath);if(File.Exists(receiptPath))File.Delete(receiptPath);
            // Takes each listed file's folder, deepest (longest path) first, and walks upward
            // while still inside the root, removing empty folders. This can include the root
            // itself. Example: "app-1.0.0\\bin\\a.dll" removes bin, then app-1.0.0, then the root
            // if each is empty.
            var directories=receipt.Files.Keys.Select(x=>Path.GetDirectoryName(Path.Combine(root,x))).Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(x=>x.Length);foreach(string directory in directories){string value=directory;while(value!=null&&(Same(value,root)||value.StartsWith(root.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase))){Plain(value);if(Directory.Exists(value)&&!Directory.EnumerateFileSystemEntries(value).Any())Directory.Delete(value,false);value=Path.GetDirectoryName(value);}}return failures;
        }
    }
    internal static class RuntimeSupport {
        /// <summary>
        /// Clears the legacy path-handling and long-path-blocking AppContext switches.
        /// </summary>
        internal static void EnableModernPaths() { System.AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false); System.AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false); }
    }
}
