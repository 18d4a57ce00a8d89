/*
 * Registers and removes one stdio server entry under a fixed key in an assistant's mcp.json, and
 * keeps a JSON receipt in a separate data folder that records which entry this program wrote.
 * Inspect only reads and reports a state. Prepare holds a lock file and an exclusive handle on the
 * config, backs up the old bytes, saves a "prepared" receipt, rewrites the config, then marks the
 * receipt "ready", or restores the bytes and marks it "rolled_back". Disconnect removes the entry
 * only while its hash or bound fields still match the receipt. Install-record shapes and root
 * validation follow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
namespace CalraDex {
 /// <summary>
 /// One write's record: EntryHash is the canonical hash of the entry written, PreviousEntryHash
 /// that of the entry it replaced, and State is set by Prepare and Disconnect to prepared, ready,
 /// rolled_back or disconnected.
 /// </summary>
 internal sealed class AssistantReceipt {
  public int Schema=1; public string ConfigPath=""; public string Workspace=""; public string Executable=""; public string EntryHash=""; public string PreviousEntryHash=""; public string ConnectionId=""; public string Backup=""; public string State=""; public string At="";
 }
 /// <summary>
 /// Inspect's result: State stays "unprepared" when there is no config or no entry, otherwise
 /// becomes disabled, ready, update or error; ConflictHash lets the caller approve the existing
 /// entry in Prepare.
 /// </summary>
 internal sealed class AssistantSetup { public AssistantReceipt Receipt; public string State="unprepared"; public string Message="尚未准备连接"; public string ConfigPath=""; public string ConflictHash=""; public string PreviousWorkspace=""; }
 /// <summary>
 /// Hash is the value Prepare accepts as approvedConflictHash on a later call to overwrite this
 /// foreign entry.
 /// </summary>
 internal sealed class AssistantConflict : Exception { internal readonly string Hash; internal readonly string PreviousWorkspace; internal AssistantConflict(string hash,string previousWorkspace):base("已有连接指向另一位置，请核对后再更新。"){Hash=hash;PreviousWorkspace=previousWorkspace;} }
 internal static class AssistantRegistration {
  internal const string Key="galsalia-customer-inbox";
  /// <summary>
  /// Limits serialized text to 4 MiB and nesting to 64 levels.
  /// </summary>
  static JavaScriptSerializer Json(){return new JavaScriptSerializer{MaxJsonLength=4*1024*1024,RecursionLimit=64};}
  /// <summary>
  /// Without the override variable, a fixed dot folder under the user profile is used; an override
  /// must end in a folder named "app" and its parent is returned, so D:\x\app\ gives D:\x.
  /// </summary>
  internal static string Profile(){var user=Environment.GetEnvironmentVariable("WORKBUDDY_USER_DATA_DIR");if(String.IsNullOrWhiteSpace(user))return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".workbuddy");user=Path.GetFullPath(user).TrimEnd('\\');if(!Path.GetFileName(user).Equals("app",StringComparison.OrdinalIgnoreCase))throw new Exception("WorkBuddy使用了自定义资料位置，请先核对配置位置。");return Path.GetDirectoryName(user);}
  /// <summary>
  /// IndexOf(':',2) refuses any colon after the drive letter, such as C:\a:b. The loop checks every
  /// existing ancestor, so a junction or symlink anywhere above the path is refused; ancestors that
  /// do not exist yet are skipped.
  /// </summary>
  internal static void Plain(string path){if(String.IsNullOrWhiteSpace(path)||!Path.IsPathRooted(path)||path.StartsWith(@"\\")||path.IndexOf(':',2)>=0)throw new Exception("请选择普通本机位置。");if(File.Exists(path)||Directory.Exists(path))if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new Exception("连接文件不能是链接。");for(var d=new DirectoryInfo(Path.GetFullPath(path));d!=null;d=d.Parent)if(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)!=0)throw new Exception("连接位置不能经过链接或重定向目录。");}
  /// <summary>
  /// Lowercase hex of SHA-256, always 64 characters.
  /// </summary>
  internal static string Hash(byte[] bytes){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// Sorts keys ordinally at every depth and turns lists into arrays, so equal content serializes
  /// identically whatever the key order; strings are excluded because they are also IEnumerable.
  /// </summary>
  static object Canonical(object value){var d=value as Dictionary<string,object>;if(d!=null)return d.OrderBy(p=>p.Key,StringComparer.Ordinal).ToDictionary(p=>p.Key,p=>Canonical(p.Value));var a=value as IEnumerable;if(a!=null&&!(value is string))return a.Cast<object>().Select(Canonical).ToArray();return value;}
  /// <summary>
  /// A missing entry hashes to "" rather than to a digest, so "no entry" compares equal only to
  /// another empty hash.
  /// </summary>
  internal static string EntryHash(object value){return value==null?"":Hash(Utf8.GetBytes(Json().Serialize(Canonical(value))));}
  /// <summary>
  /// With an empty id the env block is left out; Prepare hashes that form to recognise an entry for
  /// this workspace and executable that carries no id.
  /// </summary>
  internal static Dictionary<string,object> Entry(string root,string exe,string id){var e=new Dictionary<string,object>{{"type","stdio"},{"command",Path.GetFullPath(exe)},{"args",new[]{"--customer-inbox-mcp","--workspace",Path.GetFullPath(root)}},{"timeout",30000}};if(id!="")e["env"]=new Dictionary<string,object>{{"GALSALIA_CONNECTION_ID",id}};return e;}
  static string RecordPath(string data){Plain(data);return Path.Combine(data,"assistant-connection.json");}
  /// <summary>
  /// Returns null when no record exists; a record over 32768 bytes or with a schema other than 1
  /// throws and is left on disk.
  /// </summary>
  internal static AssistantReceipt Receipt(string data){var p=RecordPath(data);if(!File.Exists(p))return null;Plain(p);if(new FileInfo(p).Length>32768)throw new Exception("连接记录需要检查，原文件已保留。");var r=Json().Deserialize<AssistantReceipt>(File.ReadAllText(p,Utf8));if(r==null||r.Schema!=1)throw new Exception("连接记录需要检查，原文件已保留。");return r;}
  /// <summary>
  /// Writes a uniquely named temp file beside the target, flushes it to disk, then replaces or
  /// moves it in, so readers see either the old or the new file whole; finally removes the temp if
  /// the swap failed.
  /// </summary>
  static void Save(string path,object value){Plain(path);Directory.CreateDirectory(Path.GetDirectoryName(path));var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";var bytes=Utf8.GetBytes(Json().Serialize(value));using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}try{if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}}
  /// <summary>
  /// Files over 2 MiB, JSON that is not an object, and an mcpServers value that is not an object
  /// all end in one message; an empty file becomes a config with empty mcpServers, and a missing
  /// mcpServers is added.
  /// </summary>
  static Dictionary<string,object> ReadConfig(byte[] bytes){try{if(bytes.Length>2097152)throw new Exception();var c=bytes.Length==0?new Dictionary<string,object>():Json().Deserialize<Dictionary<string,object>>(Utf8.GetString(bytes).TrimStart('\uFEFF'));if(c==null)throw new Exception();object servers;if(!c.TryGetValue("mcpServers",out servers))c["mcpServers"]=new Dictionary<string,object>();else if(!(servers is Dictionary<string,object>))throw new Exception();return c;}catch{throw new Exception("WorkBuddy配置不是受支持的JSON格式，已保留原文件；请通过助手设置核对。");}}
  /// <summary>
  /// The cast cannot fail after ReadConfig, which guarantees mcpServers is a dictionary.
  /// </summary>
  static Dictionary<string,object> Servers(Dictionary<string,object> c){return (Dictionary<string,object>)c["mcpServers"];}
  /// <summary>
  /// Read may return fewer bytes than asked, so it loops from position 0 until the buffer is full;
  /// a stream that ends early throws.
  /// </summary>
  static byte[] ReadBytes(Stream s){if(s.Length>2097152)throw new Exception("助手配置较大，暂未更改。");var b=new byte[(int)s.Length];s.Position=0;int read=0,n;while(read<b.Length&&(n=s.Read(b,read,b.Length-read))>0)read+=n;if(read!=b.Length)throw new IOException("配置读取未完成。");return b;}
  /// <summary>
  /// Returns the item after "--workspace", e.g. args ["--customer-inbox-mcp","--workspace","D:\w"]
  /// give "D:\w"; a missing or malformed args value gives "".
  /// </summary>
  static string PriorRoot(object entry){try{var e=entry as Dictionary<string,object>;object args;if(e!=null&&e.TryGetValue("args",out args)){var items=((IEnumerable)args).Cast<object>().Select(x=>x as string).ToArray();for(var i=0;i<items.Length-1;i++)if(items[i]=="--workspace")return items[i+1]??"";}}catch{}return "";}
  /// <summary>
  /// Ownership by fields rather than by whole hash: type stdio, same command path, matching
  /// connection id and exactly the three expected args, so keys the assistant adds elsewhere do not
  /// break the match. Any exception means false.
  /// </summary>
  static bool Bound(object entry,AssistantReceipt receipt){try{var e=entry as Dictionary<string,object>;if(e==null||receipt==null)return false;object value;if(!e.TryGetValue("type",out value)||(value as string)!="stdio")return false;if(!e.TryGetValue("command",out value)||!Same(value as string,receipt.Executable))return false;object env;if(!e.TryGetValue("env",out env)||!(env is Dictionary<string,object>)||!((Dictionary<string,object>)env).TryGetValue("GALSALIA_CONNECTION_ID",out value)||(value as string)!=receipt.ConnectionId)return false;object args;if(!e.TryGetValue("args",out args))return false;return EntryHash(args)==EntryHash(new[]{"--customer-inbox-mcp","--workspace",receipt.Workspace});}catch{return false;}}
  internal static AssistantSetup Inspect(string root,string exe,string profile,string data){
   // Without a config file the result stays "unprepared" and the receipt is not read.
   var result=new AssistantSetup();try{Plain(root);Plain(profile);result.ConfigPath=Path.Combine(profile,"mcp.json");Plain(result.ConfigPath);if(!File.Exists(result.ConfigPath))return result;
    var servers=Servers(ReadConfig(File.ReadAllBytes(result.ConfigPath)));object existing;if(!servers.TryGetValue(Key,out existing))return result;
    // A disabled entry is reported before ownership is checked, whoever wrote it.
    var dict=existing as Dictionary<string,object>;if(dict!=null&&dict.ContainsKey("disabled")&&Equals(dict["disabled"],true)){result.State="disabled";result.Message="连接已停用，请在WorkBuddy中启用";return result;}
    result.Receipt=Receipt(data);result.ConflictHash=EntryHash(existing);result.PreviousWorkspace=PriorRoot(existing);
    // Ready needs every test to hold: receipt ready, same config path, entry unchanged or bound,
    // same workspace and same executable; anything else asks for an update.
    if(result.Receipt!=null&&result.Receipt.State=="ready"&&Same(result.Receipt.ConfigPath,result.ConfigPath)&&(result.Receipt.EntryHash==result.ConflictHash||Bound(existing,result.Receipt))&&Same(result.Receipt.Workspace,root)&&Same(result.Receipt.Executable,exe)){result.State="ready";result.Message="配置已准备，等待助手响应";}else{result.State="update";result.Message="需要准备或更新连接";}
   }catch(Exception ex){result.State="error";result.Message=ex.Message;}return result;
  }
  /// <summary>
  /// An empty side is never equal; otherwise full paths compare without trailing backslash and
  /// ignoring case, so C:\A\ equals c:\a.
  /// </summary>
  static bool Same(string a,string b){if(String.IsNullOrEmpty(a)||String.IsNullOrEmpty(b))return false;return String.Equals(Path.GetFullPath(a).TrimEnd('\\'),Path.GetFullPath(b).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase);}
  /// <summary>
  /// A timestamp plus a GUID names each backup folder, so two backups in one second cannot collide,
  /// and CreateNew never overwrites.
  /// </summary>
  static string Backup(string data,byte[] bytes){var backup=Path.Combine(data,"connection-backups",DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"),"mcp.json");Plain(backup);Directory.CreateDirectory(Path.GetDirectoryName(backup));using(var stream=new FileStream(backup,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}return backup;}
  internal static AssistantReceipt Prepare(string root,string exe,string profile,string data,string approvedConflictHash){
   // A drive root as workspace is refused, and the executable must report the product name
   // "Galsalia".
   Plain(root);Plain(exe);Plain(profile);Plain(data);var driveRoot=Path.GetPathRoot(root).TrimEnd('\\');if(driveRoot.Equals(Path.GetFullPath(root).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase)||!Directory.Exists(root)||!File.Exists(exe)||FileVersionInfo.GetVersionInfo(exe).ProductName!="Galsalia")throw new Exception("请先准备工作区，并从Galsalia应用中连接。");
   var path=Path.Combine(profile,"mcp.json");Plain(path);Directory.CreateDirectory(profile);Directory.CreateDirectory(data);
   var lockPath=Path.Combine(data,"assistant-connection.lock");Plain(lockPath);
   // Opening the lock with FileShare.None makes a second concurrent Prepare on this data folder
   // fail with an IOException instead of interleaving.
   using(var gate=new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
   using(var stream=new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
   // Reads through the same exclusive handle that is later written, so no other writer can change
   // the config in between.
   var before=ReadBytes(stream);var config=ReadConfig(before);var servers=Servers(config);object old;servers.TryGetValue(Key,out old);
   var receipt=Receipt(data);var oldHash=EntryHash(old);
   // Owned when the receipt names this config and the entry is unchanged, bound, or, after a
   // rollback, is still the entry the rollback put back.
   var mine=receipt!=null&&Same(receipt.ConfigPath,path)&&(receipt.EntryHash==oldHash||Bound(old,receipt)||(receipt.State=="rolled_back"&&receipt.PreviousEntryHash==oldHash));
   var previousDict=old as Dictionary<string,object>;
   if(previousDict!=null&&previousDict.ContainsKey("disabled")&&Equals(previousDict["disabled"],true))throw new Exception("这条连接已被停用，请先在WorkBuddy中确认启用。");
   // The id survives only for an owned entry with the same workspace; anything else, including a
   // value that is not a 32-digit GUID, gets a fresh id.
   var connectionId=mine&&Same(receipt.Workspace,root)?receipt.ConnectionId:Guid.NewGuid().ToString("N");Guid parsed;if(!Guid.TryParseExact(connectionId,"N",out parsed))connectionId=Guid.NewGuid().ToString("N");
   // Starts from a copy of the old entry so keys this code does not set survive, and merges env so
   // other variables are kept.
   var current=previousDict==null?new Dictionary<string,object>():new Dictionary<string,object>(previousDict);
   foreach(var pair in Entry(root,exe,connectionId)){if(pair.Key=="env"){object oldEnv;var env=current.TryGetValue("env",out oldEnv)&&oldEnv is Dictionary<string,object>?new Dictionary<string,object>((Dictionary<string,object>)oldEnv):new Dictionary<string,object>();env["GALSALIA_CONNECTION_ID"]=connectionId;current["env"]=env;}else current[pair.Key]=pair.Value;}
   var currentHash=EntryHash(current);
   // Refuses a foreign entry unless it is exactly the id-less entry for this root and executable,
   // or its hash equals the one the caller approved after an AssistantConflict.
   if(old!=null&&!mine&&oldHash!=EntryHash(Entry(root,exe,""))&&oldHash!=approvedConflictHash)throw new AssistantConflict(oldHash,PriorRoot(old));
   // Owned, unchanged and ready: returns the receipt with no backup or write.
   if(mine&&oldHash==currentHash&&receipt.State=="ready")return receipt;
   servers[Key]=current;var after=Utf8.GetBytes(Json().Serialize(config));
   // The backup and a "prepared" receipt naming it are saved before the config changes, so an
   // interrupted run still points to the original bytes.
   var backup=Backup(data,before);
   var candidate=new AssistantReceipt{ConfigPath=path,Workspace=Path.GetFullPath(root),Executable=Path.GetFullPath(exe),EntryHash=currentHash,PreviousEntryHash=oldHash,ConnectionId=connectionId,Backup=backup,State="prepared",At=DateTimeOffset.Now.ToString("o")};
   Save(RecordPath(data),candidate);
   try{
    // SetLength cuts off leftover bytes when the new JSON is shorter than the old.
    stream.Position=0;stream.Write(after,0,after.Length);stream.SetLength(after.Length);stream.Flush(true);
    candidate.State="ready";Save(RecordPath(data),candidate);return candidate;
   }catch{
    // An empty original comes back as {"mcpServers":{}}; errors in this rollback are swallowed so
    // the first exception is the one rethrown.
    try{var restore=before.Length==0?Utf8.GetBytes("{\"mcpServers\":{}}"):before;stream.Position=0;stream.Write(restore,0,restore.Length);stream.SetLength(restore.Length);stream.Flush(true);candidate.State="rolled_back";Save(RecordPath(data),candidate);}catch{}
    throw;
   }
   }
  }
  /// <summary>
  /// Returns "" when there is nothing to remove or removal succeeded, and a message when the entry
  /// is kept.
  /// </summary>
  internal static string Disconnect(string profile,string data){
   var receipt=Receipt(data);if(receipt==null||receipt.State=="disconnected")return "";var path=Path.Combine(profile,"mcp.json");Plain(path);
   if(!Same(path,receipt.ConfigPath))return "助手资料位置已改变，原连接配置已保留。";
   if(!File.Exists(path))return "";
   using(var stream=new FileStream(path,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){
    var before=ReadBytes(stream);var config=ReadConfig(before);object old;if(!Servers(config).TryGetValue(Key,out old))return "";
    // An entry changed by someone else is neither removed nor backed up.
    if(EntryHash(old)!=receipt.EntryHash&&!Bound(old,receipt))return "助手连接已被修改，已保留，请在WorkBuddy中检查。";
    var backup=Backup(data,before);Servers(config).Remove(Key);var after=Utf8.GetBytes(Json().Serialize(config));
    // The receipt turns "disconnected" only after the config write; if that write or the save
    // fails, the catch writes the original bytes back.
    try{stream.Position=0;stream.Write(after,0,after.Length);stream.SetLength(after.Length);stream.Flush(true);receipt.State="disconnected";receipt.Backup=backup;Save(RecordPath(data),receipt);}
    catch{stream.Position=0;stream.Write(before,0,before.Length);stream.SetLength(before.Length);stream.Flush(true);throw;}
   }
   return "";
  }
  /// <summary>
  /// Disconnect for the current workspace: a record that names another workspace keeps its entry,
  /// and whatever Disconnect keeps is raised as the message to show.
  /// </summary>
  internal static void Disable(string root,string exe,string profile,string data){var receipt=Receipt(data);if(receipt!=null&&receipt.State!="disconnected"&&!Same(receipt.Workspace,root))throw new Exception("助手连接指向另一工作区，已保留。");var kept=Disconnect(profile,data);if(kept!="")throw new Exception(kept);}
  /// <summary>
  /// No BOM on output, and invalid byte sequences throw, which ReadConfig turns into its
  /// unsupported-format message.
  /// </summary>
  static readonly UTF8Encoding Utf8=new UTF8Encoding(false,true);
 }

 internal sealed class InstalledLink { public string Path=""; public string Target=""; public string Sha256=""; }
 internal sealed class InstallationRecord {
  /// <summary>
  /// Owner and Schema default to fixed values; the paths and timestamps start empty.
  /// </summary>
  public int UpdateSequence=0; public string Owner="Galsalia"; public int Schema=1; public string Version=""; public string AppRoot=""; public string ActiveDirectory=""; public string Executable=""; public string Uninstaller=""; public string InstalledAt="";
  public Dictionary<string,string> Files=new Dictionary<string,string>();
  public List<InstalledLink> Shortcuts=new List<InstalledLink>();
  /// <summary>
  /// Earlier install roots, each with its own Files map.
  /// </summary>
  public List<RetiredInstallation> PreviousRoots=new List<RetiredInstallation>();
 }
 internal sealed class RetiredInstallation { public string Root=""; public Dictionary<string,string> Files=new Dictionary<string,string>(); }
 internal static class InstallationPaths {
  /// <summary>
  /// Per-machine root under Program Files, per-user root under LocalAppData\Programs, record under
  /// the data root; the Local\ mutex prefix scopes it to the current session.
  /// </summary>
  internal static readonly string AppRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Galsalia");internal const string RegistryPath=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Galsalia";internal static readonly string UserAppRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","Galsalia");internal static readonly string DataRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Galsalia","Desktop");internal static readonly string RecordFile=Path.Combine(DataRoot,"desktop-installation.json");internal const string MutexName=@"Local\CalraDex-0";
  /// <summary>
  /// Accepts only rooted local paths whose last folder has the fixed product name and that lie
  /// outside the Windows folder; D:\Apps\Galsalia\ returns D:\Apps\Galsalia.
  /// </summary>
  internal static string ValidateRoot(string value){
   if(String.IsNullOrWhiteSpace(value)||!Path.IsPathRooted(value)||value.StartsWith(@"\\"))throw new Exception("请选择普通本机文件夹。");
   var root=Path.GetFullPath(value).TrimEnd('\\');
   if(!String.Equals(Path.GetFileName(root),"Galsalia",StringComparison.OrdinalIgnoreCase))throw new Exception("程序将保存在所选位置的 Galsalia 文件夹中。");
   if(root.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\')+@"\",StringComparison.OrdinalIgnoreCase))throw new Exception("请选择系统目录之外的位置。");
   return root;
  }
 }
 /// <summary>
 /// Owner, version, schema and file map without any path fields.
 /// </summary>
 internal sealed class ProtectedInstallReceipt { public string Owner="Galsalia";public string Version="";public int Schema=1;public Dictionary<string,string> Files=new Dictionary<string,string>(); }
}
