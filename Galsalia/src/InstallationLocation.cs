/*
 * Tells whether a folder can serve as the program location or the customer-data location,
 * returning an empty string when it can and a message when it cannot.
 */
using System;
using System.IO;

namespace CalraDex
{
 sealed class LocationWriteException : Exception { internal readonly bool Application; internal LocationWriteException(bool application,string message):base(message){ Application=application; } }
 static class InstallationLocation
 {
  internal static string Check(string target,bool application){ return Check(target,application,null); }
  internal static string Check(string target,bool application,Action<string> probeOverride)
  {
   string label=application?"程序位置":"客户资料位置";
   try
   {
    Engine.PlainPath(target);
    if(File.Exists(target)) return label+"是一个文件，请更换文件夹。";
    string probe=Path.GetFullPath(target);
    // Climbs from the target to its nearest existing ancestor, which is where the write test
    // happens. Meeting a file, or running past the root, ends with a message.
    while(!Directory.Exists(probe))
    {
     if(File.Exists(probe)) return label+"的上层是一个文件，请更换文件夹。";
     probe=Path.GetDirectoryName(probe);
     if(string.IsNullOrEmpty(probe)) return label+"所在磁盘不可用，请更换位置。";
    }
    if(application&&probeOverride==null&&ProgramFilesAccess.IsApplicationPath(target)){ProgramFilesAccess.AssertProtected(probe); return "";}
    if(probeOverride!=null){probeOverride(probe);return "";}
    string p=Path.Combine(probe,".galsalia-write-"+Guid.NewGuid().ToString("N"));
    // Writes one byte to a uniquely named file, which is deleted even if the write fails. Access
    // and IO errors map to the messages below.
    try{using(FileStream f=new FileStream(p,FileMode.CreateNew,FileAccess.Write,FileShare.None))f.WriteByte(0);}finally{if(File.Exists(p))File.Delete(p);} 
    return "";
   }
   catch(UnauthorizedAccessException){return application?"此位置需要写入权限。可选择“免管理员安装”或更换位置。":"此位置无法写入，请选择你有权限的客户资料文件夹。";}
   catch(IOException){return label+"暂时无法写入，请检查磁盘或更换位置。";}
   catch(Exception){return label+"不可用，请选择普通的本机文件夹。";}
  }
 }
}
