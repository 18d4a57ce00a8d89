/*
 * Lists files under a workspace root, previews text files, keeps one reminder JSON file per root,
 * and queues file-system change events. Scan walks the tree depth-first with an explicit stack and
 * stops at fixed count and depth caps. It labels each file with a customer, first from folder
 * names in Customer and then from the longest matching CustomerInbox entry. Scan and Preview check
 * paths through Inside. ReadReminders and SaveReminders apply the same validation to the file
 * chosen by ReminderPath. WorkspaceMonitor gathers watcher events into a bounded queue that Drain
 * empties.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace CalraDex
{
    /// <summary>
    /// One scanned file; Relative is the path after the root, and Kind is the lower-cased extension
    /// including its dot.
    /// </summary>
    public sealed class WorkspaceFile
    {
        public string Path="";
        public string Relative="";
        public string Customer="";
        public string Kind="";
        public DateTime Modified;
        public long Bytes;
    }

    /// <summary>
    /// Skipped counts entries that threw or were reparse points; Limited marks that a cap ended the
    /// scan early.
    /// </summary>
    public sealed class WorkspaceSnapshot
    {
        public List<WorkspaceFile> Files=new List<WorkspaceFile>();
        public int Skipped;
        public bool Limited;
    }

    public sealed class WorkspaceReminder
    {
        public string Id="";
        public string Customer="";
        public string Due="";
        public string Title="";
        public bool Done;
        public string Updated="";
    }

    public sealed class WorkspaceChange
    {
        public DateTime At;
        public string Kind="";
        public string Relative="";
    }

    internal static class WorkspaceFiles
    {
        /// <summary>
        /// Thread-static out targets for TryParse calls whose parsed values are discarded, so
        /// validations on different threads do not share them.
        /// </summary>
        [ThreadStatic] static Guid ignoredGuid;
        [ThreadStatic] static DateTime ignoredDate;

        internal static string Inside(string root,string relative)
        {
            Engine.PlainPath(root);
            if(String.IsNullOrWhiteSpace(relative)||Path.IsPathRooted(relative))throw new Exception("文件位置不在当前工作区。");
            var full=Path.GetFullPath(Path.Combine(root,relative));
            // The resolved path must start with the full root plus a separator, ignoring case.
            // Example: root C:\w with relative ..\x resolves to C:\x, which lacks the C:\w\ prefix
            // and throws. A relative path that resolves to the root itself also fails, because the
            // separator is required.
            if(!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("文件位置不在当前工作区。");
            Engine.PlainPath(full);
            return full;
        }

        internal static string Customer(string relative)
        {
            var parts=relative.Split(new[]{'\\','/'});
            // The loop stops two segments short, so a marker folder only counts when a folder and
            // at least one more segment follow it. Example: 02-客户/A/x.md gives A, while 02-客户/x.md
            // falls back to the fixed default label.
            for(var i=0;i<parts.Length-2;i++)
                if(parts[i]=="02-客户"||parts[i]=="客户"||parts[i].Equals("customers",StringComparison.OrdinalIgnoreCase))return parts[i+1];
            return "公共资料";
        }

        internal static WorkspaceSnapshot Scan(string root)
        {
            Engine.PlainPath(root);
            var result=new WorkspaceSnapshot();
            if(!Directory.Exists(root))return result;
            // Each entry pairs a directory path with its depth below the root.
            var stack=new Stack<Tuple<string,int>>();
            stack.Push(Tuple.Create(Path.GetFullPath(root),0));
            int seen=0;
            // The walk stops after 8000 files or 12000 popped directories; anything still on the
            // stack sets Limited afterwards.
            while(stack.Count>0&&result.Files.Count<8000&&seen<12000)
            {
                var item=stack.Pop();seen++;
                // Directories deeper than 16 levels are counted as a limit and not read.
                if(item.Item2>16){result.Limited=true;continue;}
                string[] entries;
                try{Engine.PlainPath(item.Item1);entries=Directory.GetFileSystemEntries(item.Item1);}
                catch{result.Skipped++;continue;}
                foreach(var entry in entries)
                {
                    if(result.Files.Count>=8000){result.Limited=true;break;}
                    try{
                        var attr=File.GetAttributes(entry);
                        // Reparse points are counted as skipped and never descended into or
                        // listed.
                        if((attr&FileAttributes.ReparsePoint)!=0){result.Skipped++;continue;}
                        if((attr&FileAttributes.Directory)!=0)
                        {
                            var name=Path.GetFileName(entry);
                            if(name==".git"||name==".galsalia"||name=="node_modules"||name==".cache")continue;
                            stack.Push(Tuple.Create(entry,item.Item2+1));
                        }
                        else
                        {
                            // The relative path starts one character past the root's full path.
                            // Inside then rechecks it, and any throw lands in the catch as a skip.
                            var rel=entry.Substring(Path.GetFullPath(root).TrimEnd('\\').Length+1);
                            Inside(root,rel);
                            var fi=new FileInfo(entry);
                            result.Files.Add(new WorkspaceFile{
                                Path=entry,Relative=rel,Customer=Customer(rel),Kind=fi.Extension.ToLowerInvariant(),
                                Modified=fi.LastWriteTime,Bytes=fi.Length
                            });
                        }
                    }catch{result.Skipped++;}
                }
            }
            if(stack.Count>0)result.Limited=true;
            try{
                // Longest relative paths come first, so a file in a nested customer folder takes
                // the innermost owner. A match overrides the name from Customer. A failed lookup
                // counts as one skip and keeps those names.
                var customers=CustomerInbox.Customers(root).OrderByDescending(c=>c.Relative.Length).ToArray();
                foreach(var file in result.Files)
                {
                    var owner=customers.FirstOrDefault(c=>file.Relative.StartsWith(c.Relative+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase));
                    if(owner!=null)file.Customer=owner.Name;
                }
            }catch{ result.Skipped++; }
            // Newest first, with ties ordered by relative path.
            result.Files=result.Files.OrderByDescending(x=>x.Modified).ThenBy(x=>x.Relative).ToList();
            return result;
        }

        internal static string Preview(string root,string relative)
        {
            var p=Inside(root,relative);
            var ext=Path.GetExtension(p).ToLowerInvariant();
            if(!new[]{".md",".txt",".csv",".json",".log",".yaml",".yml",".xml"}.Contains(ext))
                return "此文件可在原应用中查看。\r\n\r\n点击下方“打开文件”或“所在位置”。";
            // The sharing flags let the preview read a file that another process has open for
            // writing or deleting.
            using(var fs=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete))
            {
                // At most 131072 bytes (128 KB) are read, looping because Read may return fewer
                // bytes than requested.
                int len=(int)Math.Min(131072,fs.Length);
                var bytes=new byte[len];int got=0;int n;
                while(got<len&&(n=fs.Read(bytes,got,len-got))>0)got+=n;
                string text;
                // A byte order mark selects UTF-16 little- or big-endian. Otherwise the text is
                // decoded as UTF-8 with any leading BOM stripped.
                if(got>=2&&bytes[0]==0xff&&bytes[1]==0xfe)text=Encoding.Unicode.GetString(bytes,2,got-2);
                else if(got>=2&&bytes[0]==0xfe&&bytes[1]==0xff)text=Encoding.BigEndianUnicode.GetString(bytes,2,got-2);
                else text=new UTF8Encoding(false).GetString(bytes,0,got).TrimStart('\uFEFF');
                // The note is appended only when the file is longer than the bytes read.
                return text+(fs.Length>len?"\r\n\r\n（仅预览前128KB，完整内容请打开原文件）":"");
            }
        }

        internal static bool CanOpen(string path)
        {
            // This extension set is wider than Preview's and includes office documents and images.
            return new[]{".md",".txt",".csv",".json",".pdf",".doc",".docx",".xls",".xlsx",".ppt",".pptx",".png",".jpg",".jpeg",".gif",".webp"}.Contains(Path.GetExtension(path).ToLowerInvariant());
        }

        internal static string ReminderPath(string root)
        {
            Engine.PlainPath(root);
            string id;
            using(var sha=SHA256.Create())
                id=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd('\\').ToUpperInvariant()))).Replace("-","").ToLowerInvariant();
            return Path.Combine(Engine.DataRoot,"workspace-reminders",id+".json");
        }

        internal static List<WorkspaceReminder> ReadReminders(string root)
        {
            var p=ReminderPath(root);Engine.PlainPath(p);
            if(!File.Exists(p))return new List<WorkspaceReminder>();
            // Files over 1 MB are refused before parsing.
            if(new FileInfo(p).Length>1024*1024)throw new Exception("跟进记录较大，请联系支持，原文件已保留。");
            var list=Engine.Json.Deserialize<List<WorkspaceReminder>>(File.ReadAllText(p,Engine.Utf8));
            // A single invalid entry rejects the whole list. Due must match yyyy-MM-dd exactly.
            // Unlike the save path, Customer length is not checked here.
            if(list==null||list.Count>2000||list.Any(x=>x==null||x.Customer==null||String.IsNullOrWhiteSpace(x.Title)||x.Title.Length>160||!Guid.TryParse(x.Id,out ignoredGuid)||!DateTime.TryParseExact(x.Due,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out ignoredDate)))throw new Exception("跟进记录格式需要检查，原文件已保留。");
            return list;
        }

        internal static void SaveReminders(string root,List<WorkspaceReminder> items)
        {
            // Same rules as reading, plus a 240-character Customer limit; everything is checked
            // before anything is written.
            if(items==null||items.Count>2000||items.Any(x=>x==null||!Guid.TryParse(x.Id,out ignoredGuid)||String.IsNullOrWhiteSpace(x.Title)||x.Title.Length>160||x.Customer==null||x.Customer.Length>240||!DateTime.TryParseExact(x.Due,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out ignoredDate)))throw new Exception("请检查跟进事项和日期。");
            Engine.WriteJson(ReminderPath(root),items);
        }
    }

    internal sealed class WorkspaceMonitor:IDisposable
    {
        readonly FileSystemWatcher watcher;
        /// <summary>
        /// Watcher events arrive on other threads, so Add and Drain touch the queue and Dirty only
        /// under this lock.
        /// </summary>
        readonly object gate=new object();
        readonly Queue<WorkspaceChange> queue=new Queue<WorkspaceChange>();
        internal readonly string Root;
        internal DateTime LastEvent;
        internal bool Dirty;
        internal WorkspaceMonitor(string root)
        {
            Engine.PlainPath(root);
            // The trailing backslash is removed so Add can compare paths against Root plus a
            // separator.
            Root=Path.GetFullPath(root).TrimEnd('\\');
            watcher=new FileSystemWatcher(Root){IncludeSubdirectories=true,NotifyFilter=NotifyFilters.FileName|NotifyFilters.DirectoryName|NotifyFilters.Size|NotifyFilters.LastWrite};
            watcher.Created+=(s,e)=>Add("新增",e.FullPath);
            watcher.Changed+=(s,e)=>Add("更新",e.FullPath);
            watcher.Deleted+=(s,e)=>Add("移除",e.FullPath);
            watcher.Renamed+=(s,e)=>Add("重命名",e.FullPath);
            // On a watcher error, one entry for the root itself is queued to signal that a full
            // refresh is needed.
            watcher.Error+=(s,e)=>Add("待刷新",Root);
            watcher.EnableRaisingEvents=true;
        }
        void Add(string kind,string path)
        {
            try{
                // Paths outside Root are dropped; Root itself passes so the error entry is kept.
                if(!path.StartsWith(Root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)&&path!=Root)return;
                lock(gate)
                {
                    LastEvent=DateTime.Now;Dirty=true;
                    // Keeps at most 200 changes by discarding the oldest first.
                    if(queue.Count>=200)queue.Dequeue();
                    // The root entry gets a fixed message in place of a relative path.
                    queue.Enqueue(new WorkspaceChange{At=DateTime.Now,Kind=kind,Relative=path==Root?"目录变化较多，请刷新":path.Substring(Root.Length+1)});
                }
            }catch{}
        }
        internal List<WorkspaceChange> Drain()
        {
            // Returns changes in arrival order and clears Dirty; LastEvent keeps its value.
            lock(gate){var list=queue.ToList();queue.Clear();Dirty=false;return list;}
        }
        /// <summary>
        /// Events are switched off before the watcher is disposed.
        /// </summary>
        public void Dispose(){watcher.EnableRaisingEvents=false;watcher.Dispose();}
    }
}
