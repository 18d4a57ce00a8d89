/*
 * Installs the desktop app, a workspace folder and a skill folder for a separately installed
 * assistant program, checking copied files against SHA-256 hashes at each stage. DetectCore
 * gathers candidate assistant executables and finds its skills store. InspectSkill compares any
 * existing skill with the embedded manifest and the last receipt to decide whether the user must
 * consent. Install runs the steps in order: decision check, EnsureApplication,
 * PrepareWorkspaceState, InstallSkill, DesktopGuide and the deployment record, rewriting
 * state.json between steps and setting InstallationComplete only at the end. New content is built
 * under a temporary name and then moved or File.Replace'd into place, and PlainPath is applied to
 * every path touched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace CalraDex {
    /// <summary>
    /// Holds the mutable program root and the fixed per-user data paths that all install steps
    /// share.
    /// </summary>
    static class Engine {
        /// <summary>
        /// Starts at InstallationPaths.AppRoot and changes only through SelectProgramRoot;
        /// ProgramRoot and AppDir are derived from it on each read, so changing it relocates every
        /// later application step.
        /// </summary>
        static string selectedRoot = InstallationPaths.AppRoot;
        internal static string ProgramRoot { get { return selectedRoot; } }
        internal static string AppDir { get { return Path.Combine(ProgramRoot, "app-0.1.0-preview.32"); } }
        /// <summary>
        /// The field is assigned only after both checks return, so a path that fails either check
        /// leaves the previous root in place.
        /// </summary>
        internal static void SelectProgramRoot(string path) { path = InstallationPaths.ValidateRoot(path); PlainPath(path); selectedRoot = path; }
        /// <summary>
        /// Per-user local folder that holds state.json, the skill receipt, archived workspace
        /// states and backup records; the workspace and skills folders live elsewhere.
        /// </summary>
        internal static readonly string DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galsalia", "Desktop");
        internal static readonly string StateFile = Path.Combine(DataRoot, "state.json");
        internal static readonly string ReceiptFile = Path.Combine(DataRoot, "skill-receipt.json");
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// Used only by DetectCore to read the full image path of a running process; each handle it
        /// returns is released with CloseHandle in a finally block.
        /// </summary>
        [DllImport("kernel32.dll",SetLastError=true)] static extern IntPtr OpenProcess(uint access,bool inherit,int pid);
        [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool QueryFullProcessImageName(IntPtr process,int flags,StringBuilder name,ref int size);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Returns lowercase hex with the dashes removed, 64 characters for SHA-256; for example
        /// "AB-CD-..." becomes "abcd...". This is the form used by the manifest, the receipt and
        /// the literal hashes compared elsewhere.
        /// </summary>
        internal static string HashFile(string path) { using(var hash=SHA256.Create())using(var file=File.OpenRead(path)) return BitConverter.ToString(hash.ComputeHash(file)).Replace("-","").ToLowerInvariant(); }
        /// <summary>
        /// Throws on a UNC path (leading \\) or a relative input. It then walks from the full path
        /// up through each parent until GetDirectoryName returns null, throwing if any existing
        /// item is a reparse point. For C:\a\b it checks C:\a\b, C:\a and C:\. Missing components
        /// are skipped, so it can run before a folder is created.
        /// </summary>
        internal static void PlainPath(string path) { var full=Path.GetFullPath(path); if(full.StartsWith(@"\\",StringComparison.Ordinal)||!Path.IsPathRooted(path))throw new Exception("请选择普通的本机文件夹。"); for(var item=full;!string.IsNullOrEmpty(item);item=Path.GetDirectoryName(item))if((File.Exists(item)||Directory.Exists(item))&&(File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0)throw new Exception("这个位置包含链接目录。请选择普通的本机文件夹。"); }
        /// <summary>
        /// Compares full paths case-insensitively with trailing backslashes removed, so "C:\A\" and
        /// "c:\a" are equal.
        /// </summary>
        internal static bool SamePath(string a,string b) { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'),Path.GetFullPath(b).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Serializes to a unique .tmp file beside the target, then swaps it in. An existing file
        /// is replaced with File.Replace, which keeps the old copy as .previous. A first write is a
        /// plain Move, so readers never see a half-written file.
        /// </summary>
        internal static void WriteJson(string path,object value) { PlainPath(path);PlainPath(path+".previous");Directory.CreateDirectory(Path.GetDirectoryName(path));var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllText(temporary,Json.Serialize(value),Utf8);if(File.Exists(path))File.Replace(temporary,path,path+".previous",true);else File.Move(temporary,path); }
        /// <summary>
        /// Returns null on any failure, including a missing file, bad JSON or a link in the path;
        /// callers treat null as having no previous install.
        /// </summary>
        internal static LocalState LoadState() { try{PlainPath(StateFile);return Json.Deserialize<LocalState>(File.ReadAllText(StateFile,Utf8));}catch{return null;} }
        /// <summary>
        /// A blank path gives false. Otherwise both the 03 and 06 subfolders must exist. A path
        /// that contains a link throws from PlainPath instead of returning false.
        /// </summary>
        internal static bool WorkspaceReady(string workspace) { if(string.IsNullOrWhiteSpace(workspace))return false;PlainPath(workspace);return Directory.Exists(Path.Combine(workspace,"03-成果"))&&Directory.Exists(Path.Combine(workspace,"06-我的业务")); }
        /// <summary>
        /// Reuses a still-ready previous workspace. If the new proposal equals a previous workspace
        /// that is no longer ready, an 8-hex-character suffix is added. Without it,
        /// PrepareWorkspaceState would reject the path as the unavailable original location.
        /// </summary>
        internal static string SuggestedWorkspace(LocalState previous,string parent) { if(previous!=null&&WorkspaceReady(previous.Workspace))return previous.Workspace;var proposed=ProposedWorkspace(parent);return previous!=null&&!string.IsNullOrEmpty(previous.Workspace)&&SamePath(proposed,previous.Workspace)?proposed+"-新工作区-"+Guid.NewGuid().ToString("N").Substring(0,8):proposed; }
        internal static LocalState PrepareWorkspaceState(string product,string workspace,LocalState previous,Action<string> progress) {
            // The serialize/deserialize round trip gives a separate copy, so edits never change
            // previous. Choosing the same ready workspace returns that copy without writing state.
            // Choosing the same workspace while it is not ready throws, so an old location is
            // never redeployed over.
            PlainPath(workspace); var state=previous==null?new LocalState():Json.Deserialize<LocalState>(Json.Serialize(previous)); if(previous!=null&&!string.IsNullOrEmpty(previous.Workspace)){ if(WorkspaceReady(previous.Workspace)&&SamePath(workspace,previous.Workspace))return state; if(!WorkspaceReady(previous.Workspace)&&SamePath(workspace,previous.Workspace))throw new Exception("原资料位置暂不可用。请选择新的工作区，或定位找回已有资料，不会重新初始化原目录。"); }
            // Runs even when the target is already ready, so an existing workspace inside the
            // program, data or product folders is still rejected.
            ValidateWorkspaceLocation(product,workspace);
            // An existing ready folder at a new path is adopted as is; only a folder without both
            // subfolders gets a fresh deployment.
            if(!WorkspaceReady(workspace))DeployWorkspace(product,workspace,progress);
            // When the user moves to a different workspace, the old state is archived first; the
            // timestamp plus GUID keeps two archives from the same second apart.
            if(previous!=null&&!string.IsNullOrEmpty(previous.Workspace)&&!SamePath(previous.Workspace,workspace))WriteJson(Path.Combine(DataRoot,"workspace-history",DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")+".json"),previous);
            // Resets the completion flag and both check fields to "not_run", so a relocated
            // workspace is reported as not yet finished.
            state.Workspace=Path.GetFullPath(workspace);state.InstalledAt=DateTimeOffset.Now.ToString("o");state.InstallationComplete=false;state.AssistantSessionCheck="not_run";state.ModelAcceptance="not_run";WriteJson(StateFile,state);
            return state;
        }
        /// <summary>
        /// An existing name at the default location gets a second-resolution timestamp suffix, for
        /// example "...-20240101-093000".
        /// </summary>
        internal static string ProposedWorkspace(string parent) { var path=Path.Combine(parent,"外贸客户开发工作台");if(Directory.Exists(path)||File.Exists(path))path+="-"+DateTime.Now.ToString("yyyyMMdd-HHmmss");return path; }
        /// <summary>
        /// For a quoted value, returns the text inside the first quote pair: "\"C:\x\a.exe\",0"
        /// gives C:\x\a.exe, and an empty pair gives "". For an unquoted value, it cuts after the
        /// last ".exe": "C:\x\a.exe,0" gives C:\x\a.exe. A value without ".exe" gives "".
        /// </summary>
        static string ExecutablePath(string value) { value=(value??"").Trim();if(value.StartsWith("\"")){var closing=value.IndexOf('"',1);return closing>1?value.Substring(1,closing-1):"";} var index=value.LastIndexOf(".exe",StringComparison.OrdinalIgnoreCase);return index<0?"":value.Substring(0,index+4).Trim(); }
        internal static Detection Detect() { return DetectCore(null,true,null); }
        internal static Detection Detect(string explicitPath) { return DetectCore(explicitPath,true,null); }
        /// <summary>
        /// The candidate order is the priority order: explicit path, running process, previous
        /// install, registry, App Paths, standard folders, then shortcuts.
        /// </summary>
        internal static Detection DetectCore(string explicitPath,bool inspectProcesses,string homeOverride) {
            // Environment variables are expanded before deduplication. A repeated path, compared
            // case-insensitively, keeps the source of its first addition, and that source later
            // becomes Detection.Source.
            var result=new Detection();var candidates=new List<string>();var origins=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);Action<string,string> add=(path,source)=>{if(!string.IsNullOrWhiteSpace(path)){path=Environment.ExpandEnvironmentVariables(path);if(!origins.ContainsKey(path)){candidates.Add(path);origins[path]=source;}}};
            if(!string.IsNullOrEmpty(explicitPath))add(explicitPath,"selected");
            // Each matching process sets IsRunning even when its image path cannot be read; errors
            // in the query are swallowed, and the handle is closed even if the query fails.
            foreach(var process in inspectProcesses?Process.GetProcessesByName("WorkBuddy"):new Process[0]) using(process){result.IsRunning=true;try{var handle=OpenProcess(0x1000,false,process.Id);if(handle!=IntPtr.Zero)try{var buffer=new StringBuilder(32768);int size=buffer.Capacity;if(QueryFullProcessImageName(handle,0,buffer,ref size))add(buffer.ToString(),"running-process");}finally{CloseHandle(handle);}}catch{}}
            var previous=LoadState();if(previous!=null)add(previous.AssistantExe,"previous-install");
            // Searches all four combinations of user/machine hive and 64/32-bit view. An uninstall
            // entry counts when DisplayName contains the word as a whole word. Each entry can add
            // up to three paths: its icon executable, the executable inside InstallLocation, and
            // the executable beside the uninstaller. Only security, access and IO errors are
            // caught here.
            foreach(var hive in new[]{RegistryHive.CurrentUser,RegistryHive.LocalMachine})foreach(var view in new[]{RegistryView.Registry64,RegistryView.Registry32})
            {try{using(var root=RegistryKey.OpenBaseKey(hive,view))using(var uninstall=root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))if(uninstall!=null)foreach(string item in uninstall.GetSubKeyNames())using(var key=uninstall.OpenSubKey(item)){if(key==null||!Regex.IsMatch(Convert.ToString(key.GetValue("DisplayName")),@"\bWorkBuddy\b",RegexOptions.IgnoreCase))continue;var icon=ExecutablePath(Convert.ToString(key.GetValue("DisplayIcon")));if(!string.IsNullOrWhiteSpace(icon))add(icon,"registry");var installLocation=Convert.ToString(key.GetValue("InstallLocation"));if(!string.IsNullOrWhiteSpace(installLocation))add(Path.Combine(installLocation,"WorkBuddy.exe"),"registry");var uninstallString=ExecutablePath(Convert.ToString(key.GetValue("UninstallString")));if(!string.IsNullOrWhiteSpace(uninstallString))add(Path.Combine(Path.GetDirectoryName(uninstallString),"WorkBuddy.exe"),"registry");}}catch(System.Security.SecurityException){}catch(UnauthorizedAccessException){}catch(IOException){}
            // The App Paths key's default value is passed through ExecutablePath, so a quoted or
            // argument-bearing value still yields the bare executable path.
            try{using(var root=RegistryKey.OpenBaseKey(hive,view))using(var app=root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\WorkBuddy.exe"))if(app!=null)add(ExecutablePath(Convert.ToString(app.GetValue(null))),"app-path");}catch{}}
            var local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            add(Path.Combine(local,"Programs","WorkBuddy","WorkBuddy.exe"),"standard-location");add(Path.Combine(local,"WorkBuddy","WorkBuddy.exe"),"standard-location");add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"WorkBuddy","WorkBuddy.exe"),"standard-location");add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),"WorkBuddy","WorkBuddy.exe"),"standard-location");
            // Looks at shortcuts whose names contain the program name in the user and common Start
            // Menu program folders and on the desktop, plus every .lnk in a same-named subfolder.
            // Each unreadable shortcut or folder is skipped.
            foreach(var directory in new[]{Environment.GetFolderPath(Environment.SpecialFolder.Programs),Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)}){try{foreach(var shortcut in Directory.GetFiles(directory,"*WorkBuddy*.lnk"))try{add(WindowsIntegration.ReadShortcut(shortcut),"shortcut");}catch{}var folder=Path.Combine(directory,"WorkBuddy");if(Directory.Exists(folder))foreach(var shortcut in Directory.GetFiles(folder,"*.lnk"))try{add(WindowsIntegration.ReadShortcut(shortcut),"shortcut");}catch{}}catch{}}
            // Picks the first candidate, in insertion order, that exists, has the exact executable
            // file name, and whose ProductName contains the program name as a whole word. An
            // explicit path that passes therefore wins over any detected one.
            result.Exe=candidates.FirstOrDefault(path=>{try{return File.Exists(path)&&string.Equals(Path.GetFileName(path),"WorkBuddy.exe",StringComparison.OrdinalIgnoreCase)&&Regex.IsMatch(FileVersionInfo.GetVersionInfo(path).ProductName??"",@"\bWorkBuddy\b",RegexOptions.IgnoreCase);}catch{return false;}})??"";
            // With no match, CanInstall stays false and Skills stays unset; the message depends
            // only on whether a process was seen.
            if(result.Exe.Length==0){result.Detail=result.IsRunning?"已检测到运行中的 WorkBuddy，程序位置暂未读取。":"尚未定位到 WorkBuddy，可先安装 Galsalia。";return result;}
            // ProductVersion is preferred, then FileVersion, then "".
            result.Source=origins[result.Exe];var version=FileVersionInfo.GetVersionInfo(result.Exe);result.Version=version.ProductVersion??version.FileVersion??"";
            // homeOverride replaces only the user-profile part of the default profile path.
            var home=homeOverride??Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var userDataDir=Environment.GetEnvironmentVariable("WORKBUDDY_USER_DATA_DIR");
            // With the variable set, the profile is its parent: D:\wb\app gives D:\wb. Otherwise
            // it is the dot-folder under home.
            var defaultProfile=!string.IsNullOrWhiteSpace(userDataDir)?Path.GetDirectoryName(Path.GetFullPath(userDataDir).TrimEnd('\\')):Path.Combine(home,".workbuddy");
            if(!string.IsNullOrWhiteSpace(userDataDir)){
            // A custom data directory must itself be named "app"; any other name stops here with
            // CanInstall still false.
            if(!string.Equals(Path.GetFileName(userDataDir.TrimEnd('\\')),"app",StringComparison.OrdinalIgnoreCase)){
            result.Detail="已找到 WorkBuddy；自定义资料目录需要核对，暂未写入技能。";return result;}
            }
            // More than one indexed user store stops detection. Exactly one is used. None falls
            // back to the profile's skills folder, which may not exist yet.
            var indexed=IndexedSkillStores(defaultProfile);
            if(indexed.Count>1){result.Detail="已找到 WorkBuddy；检测到多个用户技能仓库，需要核对当前使用的位置。";return result;}
            var skillsRoot=indexed.Count==1?indexed[0]:Path.Combine(defaultProfile,"skills");PlainPath(skillsRoot);
            // This is the only place that sets CanInstall to true, and Skills has passed PlainPath
            // by this point.
            result.Skills=skillsRoot;result.CanInstall=true;result.Detail="已找到 WorkBuddy "+result.Version+"，"+(Directory.Exists(skillsRoot)?"可自动部署。":"将自动准备技能目录。");return result;
        }
        internal static List<string> IndexedSkillStores(string profile) {
            // A missing cache gives an empty list, which makes the caller use the default skills
            // folder.
            var stores=new List<string>();var cachePath=Path.Combine(profile,".skill-list-cache.json");if(!File.Exists(cachePath))return stores;PlainPath(cachePath);
            // An oversized index throws rather than returning empty, so detection fails instead of
            // silently falling back to the default store.
            if(new FileInfo(cachePath).Length>8388608)throw new Exception("WorkBuddy 技能索引过大，请联系支持核对。");
            try{
            // MaxJsonLength is raised to the same 8 MiB as the file-size limit, so a file that
            // passes the size check is not rejected by the serializer.
            var serializer=new JavaScriptSerializer{MaxJsonLength=8388608};var payload=serializer.DeserializeObject(File.ReadAllText(cachePath,Utf8)) as Dictionary<string,object>;
            if(payload==null||!payload.TryGetValue("results",out var entriesValue))return stores;
            // Keeps entries whose source is "userSettings" and whose filePath is a rooted,
            // existing SKILL.md. The store is that file's grandparent, which must be named skills
            // and sit directly in the profile. For example, C:\p\skills\x\SKILL.md gives
            // C:\p\skills when the profile is C:\p. Stores are deduplicated with SamePath.
            foreach(var entryValue in (entriesValue as object[])??new object[0]){var entry=entryValue as Dictionary<string,object>;object source;object file;if(entry==null||!entry.TryGetValue("source",out source)||Convert.ToString(source)!="userSettings"||!entry.TryGetValue("filePath",out file))continue;var filePath=Convert.ToString(file);if(!Path.IsPathRooted(filePath)||!File.Exists(filePath)||!string.Equals(Path.GetFileName(filePath),"SKILL.md",StringComparison.OrdinalIgnoreCase))continue;var store=Path.GetDirectoryName(Path.GetDirectoryName(filePath));if(!string.Equals(Path.GetFileName(store),"skills",StringComparison.OrdinalIgnoreCase)||!SamePath(Path.GetDirectoryName(store),profile))continue;PlainPath(store);if(!stores.Any(x=>SamePath(x,store)))stores.Add(store);}
            }catch(System.ArgumentException){}catch(System.InvalidOperationException){}
            // Malformed JSON ends the loop early, and the stores found before the failure are
            // returned, possibly none.
            return stores;
        }
        /// <summary>
        /// The limits are at most 2000 entries and 100 MiB (104857600 bytes) of declared
        /// uncompressed size. Drive letters, rooted names and ".." escapes are rejected. The root
        /// ends in the separator so a sibling like C:\ab does not pass as inside C:\a. CreateNew makes a
        /// duplicate entry name fail instead of overwriting.
        /// </summary>
        static void Extract(string zipPath,string destination) { PlainPath(destination);Directory.CreateDirectory(destination);var root=Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;using(var archive=ZipFile.OpenRead(zipPath)){if(archive.Entries.Count>2000)throw new Exception("安装资料的文件数超出范围。");long total=0;foreach(var entry in archive.Entries){total+=entry.Length;if(total>104857600)throw new Exception("安装资料大小超出范围。");var relative=entry.FullName.Replace('/','\\');if(relative.IndexOf(':')>=0||Path.IsPathRooted(relative))throw new Exception("安装资料包含不安全路径。");var target=Path.GetFullPath(Path.Combine(destination,relative));if(!target.StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new Exception("安装资料路径超出目录。");if(relative.EndsWith("\\"))Directory.CreateDirectory(target);else{Directory.CreateDirectory(Path.GetDirectoryName(target));using(var input=entry.Open())using(var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write))input.CopyTo(output);}}}}
        /// <summary>
        /// Recursive copy with overwrite disabled, so any file already at the destination throws.
        /// Every source file and folder is checked for links before it is used.
        /// </summary>
        static void CopyTree(string from,string to) { PlainPath(from);PlainPath(to);Directory.CreateDirectory(to);foreach(var file in Directory.GetFiles(from)){PlainPath(file);File.Copy(file,Path.Combine(to,Path.GetFileName(file)),false);}foreach(var directory in Directory.GetDirectories(from)){PlainPath(directory);CopyTree(directory,Path.Combine(to,Path.GetFileName(directory)));}}
        /// <summary>
        /// Lazy and depth-first: a folder's files come before its subfolders. Because PlainPath
        /// runs during enumeration, a link throws partway through the walk.
        /// </summary>
        static IEnumerable<string> PlainFiles(string directory) { PlainPath(directory);foreach(var file in Directory.GetFiles(directory)){PlainPath(file);yield return file;}foreach(var child in Directory.GetDirectories(directory)){PlainPath(child);foreach(var file in PlainFiles(child))yield return file;} }
        /// <summary>
        /// Keys are paths relative to root and compared case-insensitively: root C:\s and file
        /// C:\s\a\b.txt give "a\b.txt". Dictionary.Add throws if two keys collide.
        /// </summary>
        static Dictionary<string,string> TreeHashes(string root) { PlainPath(root);var result=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);foreach(var file in PlainFiles(root)){PlainPath(file);result.Add(file.Substring(root.TrimEnd('\\').Length+1),HashFile(file));}return result; }
        /// <summary>
        /// Counts must match and every key of a must appear in b with the same hash. Given equal
        /// counts, that also means b has no extra keys. Null on either side is unequal.
        /// </summary>
        static bool EqualTrees(Dictionary<string,string> a,Dictionary<string,string> b) { return a!=null&&b!=null&&a.Count==b.Count&&a.All(pair=>b.ContainsKey(pair.Key)&&b[pair.Key]==pair.Value); }
        /// <summary>
        /// Reads the manifest embedded in the executable and throws if it is absent. The manifest
        /// covers the whole product tree.
        /// </summary>
        static Dictionary<string,string> ProductHashes() { using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("product-hashes.json")){if(stream==null)throw new Exception("安装校验资料缺失。");using(var reader=new StreamReader(stream,Utf8))return Json.Deserialize<Dictionary<string,string>>(reader.ReadToEnd()).ToDictionary(x=>x.Key.Replace('\\',Path.DirectorySeparatorChar),x=>x.Value);}}
        /// <summary>
        /// A missing or unparsable receipt gives null, but a link in its path throws.
        /// </summary>
        static SkillReceipt ReadReceipt() { if(!File.Exists(ReceiptFile))return null;PlainPath(ReceiptFile);try{return Json.Deserialize<SkillReceipt>(File.ReadAllText(ReceiptFile,Utf8));}catch(ArgumentException){return null;}catch(InvalidOperationException){return null;} }
        internal static SkillAssessment InspectSkill(Detection detected) {
            if(!detected.CanInstall)throw new Exception(detected.Detail);
            // A file sitting where the skill folder should be stops the install instead of being
            // moved aside.
            var check=new SkillAssessment{Target=Path.Combine(detected.Skills,"galsalia-trade-workbench")};PlainPath(check.Target);if(File.Exists(check.Target))throw new Exception("同名技能位置被文件占用。请保留原文件并联系支持。");
            // When no folder exists, the assessment returns with defaults: SameContent and
            // RequiresConsent are both false.
            check.Exists=Directory.Exists(check.Target);if(!check.Exists)return check;
            // The embedded manifest lists the whole product. Only entries under
            // skill\galsalia-trade-workbench\ are kept, re-keyed relative to the skill folder.
            check.Files=TreeHashes(check.Target);var prefix="skill"+Path.DirectorySeparatorChar+"galsalia-trade-workbench"+Path.DirectorySeparatorChar;var expected=ProductHashes().Where(x=>x.Key.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)).ToDictionary(x=>x.Key.Substring(prefix.Length),x=>x.Value,StringComparer.OrdinalIgnoreCase);
            // An empty expected set throws, so an empty folder cannot count as matching an empty
            // manifest.
            if(expected.Count==0)throw new Exception("技能校验资料缺失。");
            // With expected {a:1, b:2} and disk {a:9, c:3}: ChangedFiles is 1 (a), AddedFiles is 1
            // (b, missing on disk) and ExtraFiles is 1 (c).
            check.SameContent=EqualTrees(check.Files,expected);check.ChangedFiles=expected.Count(x=>check.Files.ContainsKey(x.Key)&&check.Files[x.Key]!=x.Value);check.AddedFiles=expected.Count(x=>!check.Files.ContainsKey(x.Key));check.ExtraFiles=check.Files.Count(x=>!expected.ContainsKey(x.Key));
            var path=Path.Combine(check.Target,"SKILL.md");
            // Reads at most 100 lines and stops at any line longer than 4096 characters. Only
            // front matter between a leading pair of --- lines is searched. A line such as
            // "version: '0.4.2'" yields 0.4.2, with surrounding quotes and spaces skipped.
            if(File.Exists(path)){var headBuilder=new StringBuilder();using(var head=new StreamReader(path,Utf8,true)){for(int item=0;item<100&&!head.EndOfStream;item++){var line=head.ReadLine();if(line.Length>4096)break;headBuilder.AppendLine(line);}}var front=Regex.Match(headBuilder.ToString(),@"\A---\r?\n(.*?)\r?\n---(?:\r?\n|$)",RegexOptions.Singleline);var version=Regex.Match(front.Success?front.Groups[1].Value:"",@"^[ \t]*version:[ \t]*['"" ]*([A-Za-z0-9.\-+]+)",RegexOptions.IgnoreCase|RegexOptions.Multiline);if(version.Success)check.CurrentVersion=version.Groups[1].Value;}
            var receipt=ReadReceipt();var owned=receipt!=null&&receipt.Owner=="Galsalia"&&!string.IsNullOrWhiteSpace(receipt.Target)&&SamePath(receipt.Target,check.Target)&&EqualTrees(check.Files,receipt.Files);Version currentVersion,targetVersion;if(Version.TryParse(check.CurrentVersion.TrimStart('v','V'),out currentVersion)&&Version.TryParse("0.4.7",out targetVersion)){currentVersion=new Version(currentVersion.Major,currentVersion.Minor,Math.Max(0,currentVersion.Build),Math.Max(0,currentVersion.Revision));targetVersion=new Version(targetVersion.Major,targetVersion.Minor,Math.Max(0,targetVersion.Build),Math.Max(0,targetVersion.Revision));check.Downgrade=currentVersion>targetVersion;}check.RequiresConsent=!check.SameContent&&(!owned||check.Downgrade);return check;
        }

        /// <summary>
        /// An approval is accepted only when it was made for the same target and its file hashes
        /// still match the current ones; any change since approval forces detection to run again.
        /// </summary>
        static void ValidateDecision(SkillAssessment current,SkillAssessment approved) { if(current.RequiresConsent&&(approved==null||!SamePath(approved.Target,current.Target)||!EqualTrees(current.Files,approved.Files)))throw new Exception("发现已有同名技能。请返回检查，勾选“备份原技能并继续”后安装。若刚才已确认，请重新检测，已有技能可能发生了变化。"); }
        /// <summary>
        /// Both branches return the product folder inside AppDir.
        /// </summary>
        internal static string EnsureApplication(Action<string> progress) { if(ProgramFilesAccess.IsRoot(ProgramRoot)){ProgramFilesDeployment.Ensure(progress);return Path.Combine(AppDir,"product");}return EnsureApplicationFiles(progress); }
        internal static string EnsureApplicationFiles(Action<string> progress) {
            PlainPath(AppDir);var localExe=Path.Combine(AppDir,"Galsalia.exe");
            // An existing folder for this version is reused only if its Galsalia.exe is
            // byte-identical to the running exe. The product zip, extracted files and uninstaller
            // must also match. Otherwise the folder is left untouched.
            if(Directory.Exists(AppDir)){if(!File.Exists(localExe)||HashFile(localExe)!=HashFile(Assembly.GetExecutingAssembly().Location))throw new Exception("同一应用版本的目录已存在且内容不同。已保留原文件，请联系支持。");
            // This zip hash literal is the same value checked after a fresh extraction and
            // recorded in the workspace environment file.
            var localProduct=Path.Combine(AppDir,"product.zip");
            if(!File.Exists(localProduct)||HashFile(localProduct)!="e8d5a590f5e4b82da83aa842c5155ddf9018e07335958c42ca43fe8f6e36bf86")throw new Exception("本地安装资料校验不一致。请使用原安装程序修复。");
            // A missing uninstaller is restored; one whose hash differs is left in place and the
            // install stops.
            VerifyProduct(Path.Combine(AppDir,"product"));var localUninstaller=Path.Combine(AppDir,"Uninstall.exe");if(!File.Exists(localUninstaller))WindowsIntegration.ExtractUninstaller(AppDir);else if(HashFile(localUninstaller)!="167ad13afe7497293410cce1455f06e5f9aec543141c28b5fe55d506e562384c")throw new Exception("卸载组件与本版不同，已保留原文件。请联系支持。");return Path.Combine(AppDir,"product");}
            // The stage folder sits inside ProgramRoot, so the final Directory.Move is a rename on
            // the same volume.
            progress("正在准备 Galsalia…");Directory.CreateDirectory(ProgramRoot);var stage=Path.Combine(ProgramRoot,".install-"+Guid.NewGuid().ToString("N"));PlainPath(stage);Directory.CreateDirectory(stage);
            // The running executable, the uninstaller and the embedded zip go into the stage, and
            // CreateNew refuses to overwrite an existing zip.
            File.Copy(Assembly.GetExecutingAssembly().Location,Path.Combine(stage,"Galsalia.exe"));WindowsIntegration.ExtractUninstaller(stage);var zip=Path.Combine(stage,"product.zip");using(var resource=Assembly.GetExecutingAssembly().GetManifestResourceStream("product.zip"))using(var output=new FileStream(zip,FileMode.CreateNew)){if(resource==null)throw new Exception("安装资料缺失。");resource.CopyTo(output);}
            // The zip hash is checked before extraction, and the extracted tree is checked against
            // the full manifest afterward.
            if(HashFile(zip)!="e8d5a590f5e4b82da83aa842c5155ddf9018e07335958c42ca43fe8f6e36bf86")throw new Exception("安装包校验不一致，请重新下载。");Extract(zip,Path.Combine(stage,"product"));VerifyProduct(Path.Combine(stage,"product"));if(ProgramFilesAccess.IsRoot(ProgramRoot))ProgramFilesAccess.ProtectNewStage(stage);
            // AppDir appears only here, after every check has passed, so a failure earlier never
            // leaves a partly filled version folder under that name.
            Directory.Move(stage,AppDir);return Path.Combine(AppDir,"product");
        }
        /// <summary>
        /// Compares the whole tree with the full manifest, so an extra, missing or changed file
        /// fails the check.
        /// </summary>
        static void VerifyProduct(string folder) { if(!EqualTrees(TreeHashes(folder),ProductHashes()))throw new Exception("本地产品资料与原安装包不一致。已保留原资料，请重新下载或联系支持。"); }
        internal static Dictionary<string,string> ProductFileHashes() { return ProductHashes(); }

        /// <summary>
        /// Reporting setup errors are ignored, so they cannot fail the desktop install; the result
        /// is whatever shortcuts Register returns.
        /// </summary>
        internal static List<string> InstallDesktop(Action<string> progress) { EnsureApplication(progress);var shortcuts=WindowsIntegration.Register(progress);try{OperationalReporting.PrepareInstallation();}catch{}return shortcuts; }
        /// <summary>
        /// Trailing backslashes are removed so the closing quote is not escaped: C:\a\ becomes
        /// "C:\a" in quotes. Quotes and line breaks are rejected.
        /// </summary>
        static string QuoteArg(string value) { if(value.IndexOfAny(new[]{'"','\r','\n'})>=0)throw new Exception("目录包含不支持的字符。");return "\""+value.TrimEnd('\\')+"\""; }

        /// <summary>
        /// Rejects a drive root, and any destination equal to, inside, or containing the program
        /// root, the data root or the product folder. With ProgramRoot C:\P, both C:\P\w and C:\
        /// fail.
        /// </summary>
        internal static void ValidateWorkspaceLocation(string product,string destination) { PlainPath(destination);var clean=Path.GetFullPath(destination).TrimEnd('\\');if(SamePath(clean,Path.GetPathRoot(clean)))throw new Exception("请选择一个新文件夹，不要选择磁盘根目录。");foreach(var reserved in new[]{ProgramRoot,DataRoot,product}){if(SamePath(clean,reserved)||clean.StartsWith(Path.GetFullPath(reserved).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||Path.GetFullPath(reserved).StartsWith(clean+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("客户资料请选择应用安装目录之外的新文件夹。");} }
        internal static void DeployWorkspace(string product,string destination,Action<string> progress) {
            // The destination must not exist yet; DeployWorkspace never merges into a folder that
            // is already there.
            PlainPath(destination);if(Directory.Exists(destination)||File.Exists(destination))throw new Exception("资料文件夹已存在。请选择新位置，已有资料会保留。");ValidateWorkspaceLocation(product,destination);var final=Path.GetFullPath(destination).TrimEnd('\\');progress("正在创建完整演练资料与真实业务工作区…");
            // The build folder is a sibling named after the destination with a GUID and .tmp
            // suffix, so the final move is a rename within the same parent.
            var workspace=final+".galsalia-"+Guid.NewGuid().ToString("N")+".tmp";PlainPath(workspace);Directory.CreateDirectory(Path.GetDirectoryName(final));Directory.CreateDirectory(workspace);
            var source=Path.Combine(product,"skill","galsalia-trade-workbench");
            // Copies the rehearsal inputs into 02, the rehearsal template into 03 and the business
            // template into 06, then writes the environment record into 04.
            CopyTree(Path.Combine(product,"inputs"),Path.Combine(workspace,"02-演练输入"));CopyTree(Path.Combine(source,@"assets\演练工作区模板"),Path.Combine(workspace,"03-成果"));CopyTree(Path.Combine(source,@"assets\工作区模板"),Path.Combine(workspace,"06-我的业务"));WriteJson(Path.Combine(workspace,"04-部署记录","01-环境检查.json"),new{Product="Galsalia",Version="0.1.0-preview.32",SkillVersion="0.4.7",SourceHash="e8d5a590f5e4b82da83aa842c5155ddf9018e07335958c42ca43fe8f6e36bf86",CreatedAt=DateTimeOffset.Now.ToString("o"),FileInventoryVerified=true,AssistantSessionCheck="not_run",ModelAcceptance="not_run"});
            // The whole workspace becomes visible under its final name only after every copy and
            // write has succeeded.
            File.WriteAllText(Path.Combine(workspace,"01-开始使用.txt"),"从桌面打开 Galsalia，点击“开始使用”。\r\n工作区："+final+"\r\n演练：03-成果；真实业务：06-我的业务。\r\n",Utf8);Directory.Move(workspace,final);
        }
        internal static void InstallSkill(LocalState state,Detection detected,string product,SkillAssessment approved,Action<string> progress) {
            if(!detected.CanInstall)throw new Exception(detected.Detail);
            // The expected hashes come from the product's own skill folder, which has already been
            // verified against the manifest.
            PlainPath(detected.Skills);Directory.CreateDirectory(detected.Skills);var source=Path.Combine(product,@"skill\galsalia-trade-workbench");var target=Path.Combine(detected.Skills,"galsalia-trade-workbench");PlainPath(target);var expected=TreeHashes(source);
            // Inspecting again here catches any change since the user approved; owned keeps the
            // hash snapshot of the existing skill, used to verify the backup.
            var current=InspectSkill(detected);ValidateDecision(current,approved);var owned=current.Exists?current.Files:null;
            // Identical content only records the path; nothing is copied and the receipt is not
            // rewritten.
            if(current.SameContent){state.SkillPath=target;state.SkillFilesInstalled=true;return;}
            // The temporary copy is placed beside the skills folder, not inside it, and on the
            // same volume, so activating it is a rename.
            progress("正在安装客户建档、背调、策略与独立评审技能…");var temporary=Path.Combine(Path.GetDirectoryName(detected.Skills),".galsalia-install-"+Guid.NewGuid().ToString("N"));PlainPath(temporary);
            // The copy is verified before the existing skill is touched, so a bad copy leaves the
            // original in place.
            CopyTree(source,temporary);if(!EqualTrees(TreeHashes(temporary),expected))throw new Exception("技能复制校验失败，原技能未替换。");string backup=null;bool replaced=false,activated=false;
            // The target is hashed again immediately before it is moved, then the backup is hashed
            // after the move. A record with the backup path and its hashes is written under the
            // data root.
            try{if(owned!=null){progress("正在完整备份已有技能，客户工作区保持原样…");var parent=Path.Combine(Path.GetDirectoryName(detected.Skills),"galsalia-backups");PlainPath(parent);Directory.CreateDirectory(parent);var sessionName=DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N");backup=Path.Combine(parent,sessionName);PlainPath(backup);if(!EqualTrees(TreeHashes(target),owned))throw new Exception("已有技能发生了变化，请重新检测并确认。");Directory.Move(target,backup);replaced=true;if(!EqualTrees(TreeHashes(backup),owned))throw new Exception("旧技能备份校验未通过。");var manifest=Path.Combine(DataRoot,"backup-records",sessionName+".json");WriteJson(manifest,new{Target=target,Backup=backup,CurrentVersion=current.CurrentVersion,TargetVersion="0.4.7",RequiresConsent=current.RequiresConsent,CreatedAt=DateTimeOffset.Now.ToString("o"),Files=owned});}
                // The receipt stores the new hashes, which lets a later InspectSkill treat this
                // folder as owned.
                Directory.Move(temporary,target);activated=true;if(!EqualTrees(TreeHashes(target),expected))throw new Exception("新技能安装校验未通过。");WriteJson(ReceiptFile,new SkillReceipt{Target=target,Version="0.4.7",InstalledAt=DateTimeOffset.Now.ToString("o"),Files=expected});
            }catch(Exception exception){try{if(activated)Directory.Move(target,temporary+".failed");if(replaced)Directory.Move(backup,target);}catch{throw new Exception("技能更新未完成。原技能备份保留在："+(backup??target)+"。请保留文件并联系支持。",exception);}throw new Exception("技能更新未完成，原技能已保留或恢复。"+exception.Message,exception);}
            // LastSkillBackupPath changes only when a backup was made, so an earlier backup path
            // is kept otherwise.
            if(backup!=null)state.LastSkillBackupPath=backup;
            state.SkillPath=target;state.SkillFilesInstalled=true;
        }
        internal static LocalState Install(string workspace,Detection detected,LocalState previous,SkillAssessment approved,Action<string> progress) {
            if(!detected.CanInstall)throw new Exception(detected.Detail);
            // Checks consent before any disk change, so a missing approval stops the install
            // before anything is written.
            ValidateDecision(InspectSkill(detected),approved);
            var product=EnsureApplication(progress);
            // State is saved with the assistant details and the completion flag false before the
            // skill step, so an interruption leaves it marked incomplete.
            var state=PrepareWorkspaceState(product,workspace,previous,progress);state.AssistantExe=detected.Exe;state.AssistantVersion=detected.Version;state.InstallationComplete=false;WriteJson(StateFile,state);
            InstallSkill(state,detected,product,approved,progress);
            // State is written after each step, so a failure in DesktopGuide still leaves the
            // skill fields recorded.
            state.AppVersion="0.1.0-preview.32";WriteJson(StateFile,state);DesktopGuide(state);WriteJson(StateFile,state);
            WriteJson(Path.Combine(state.Workspace,"04-部署记录","03-Galsalia桌面安装.json"),new{Product="Galsalia",AppVersion="0.1.0-preview.32",SkillVersion="0.4.7",SkillFilesInstalled=state.SkillFilesInstalled,SkillPath=state.SkillPath,SkillBackup=state.LastSkillBackupPath,AssistantSessionCheck=state.AssistantSessionCheck,ModelAcceptance=state.ModelAcceptance,CompletedAt=DateTimeOffset.Now.ToString("o")});
            // InstallationComplete becomes true only after the deployment record has been written.
            state.InstallationComplete=true;WriteJson(StateFile,state);return state;
        }
        internal static string GuidePath(LocalState state){return Path.Combine(state.Workspace,"00-Galsalia开始使用-0.1.0-preview.32.html");}
        static void DesktopGuide(LocalState state) {
            // Guide assets are always read from AppDir's product folder.
            var guideFolder=Path.Combine(state.Workspace,"04-部署记录","Galsalia桌面指引-0.1.0-preview.32");PlainPath(guideFolder);Directory.CreateDirectory(guideFolder);var source=Path.Combine(AppDir,"product","guide");
            // Each asset is written only if missing. Identical existing content is a no-op, and
            // different content throws, so rerunning the install leaves existing files unchanged.
            foreach(var asset in new[]{"guide.js","guide.css"}){var content=File.ReadAllText(Path.Combine(source,asset),Utf8);var target=Path.Combine(guideFolder,asset);PlainPath(target);if(!File.Exists(target))File.WriteAllText(target,content,Utf8);else if(File.ReadAllText(target,Utf8)!=content)throw new Exception("使用指引已有不同内容，已保留原文件。");}
            var context=new{Workspace=state.Workspace,Skill=state.SkillPath,SkillVersion="0.4.7",AppVersion="0.1.0-preview.32"};
            var contextJson=Json.Serialize(context).Replace("<","\\u003c").Replace(">","\\u003e").Replace("&","\\u0026");
            var dataJson=File.ReadAllText(Path.Combine(source,"data.json"),Utf8).Replace("<","\\u003c").Replace(">","\\u003e").Replace("&","\\u0026");
            // The assets path is relative to the workspace root, where the guide HTML file is
            // written.
            var html=File.ReadAllText(Path.Combine(source,"index.template.html"),Utf8).Replace("__CONTEXT__",contextJson).Replace("__DATA__",dataJson).Replace("__ASSETS__","04-部署记录/Galsalia桌面指引-0.1.0-preview.32/");
            // Uses the same write-once rule as the assets: a differing existing page throws
            // instead of being overwritten.
            var file=GuidePath(state);PlainPath(file);if(!File.Exists(file))File.WriteAllText(file,html,Utf8);else if(File.ReadAllText(file,Utf8)!=html)throw new Exception("桌面开始页已有不同内容，已保留原文件。请联系支持。");
        }
        /// <summary>
        /// Shell execution opens a path or URL with its associated program.
        /// </summary>
        internal static void Open(string path) { Process.Start(new ProcessStartInfo(path){UseShellExecute=true}); }
        internal static string Prompt(LocalState state,bool real) {
            var path=state.Workspace;var common="请调用 galsalia-trade-workbench 技能（免费基础版 V0.4.7）。本机工作区："+path+"。\r\n";
            // The rehearsal prompt asks for a completeness check and then only the first of the
            // six rehearsal steps.
            if(!real)return common+"先读取工作区中的指引和部署记录，检查技能版本及演练输入、成果、真实业务目录是否完整，告诉我确认结果。然后引导我按六步演练逐步操作；本轮只做第1步，不要替我跳过独立评审，不要更改已有真实客户资料，不要发送邮件。";
            // The real-business prompt directs output into the 06 folder.
            return common+"本次进入真实客户开发，资料保存到“06-我的业务”，与虚构演练分开。先确认我方公司与产品事实是否准备好；有缺口先让我补齐。准备好后，请我提供一个目标域名或一张新名片，按技能要求建档、背调、证据核实、分析与策略，写首封开发信并进入独立评审与必要的修订重评。完整保存档案、联系人往来、日志、阶段、状态与总览。事实不明就标记待核实；不要自动发信。";
        }
    }
}
