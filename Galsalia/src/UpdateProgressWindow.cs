/*
 * Shows a fixed dialog that applies an update on a background task and then closes itself, leaving
 * the executable to relaunch in LaunchPath. While the update runs, the window refuses to close.
 * After a failure, LaunchPath falls back to the executable in the Windows integration record.
 * StartAndMonitor starts a given executable and polls the update journal. If the journal keeps its
 * awaiting-start status, it recovers the previous entry.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace CalraDex {
 internal sealed class UpdateProgressWindow:Form {
  internal string LaunchPath; bool working;
  internal UpdateProgressWindow(string manifest) {
   Text="更新 Galsalia · 0.1.0-preview.32"; ClientSize=new Size(580,245);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;StartPosition=FormStartPosition.CenterScreen;BackColor=Brand.Canvas;ForeColor=Brand.Ink;Font=new Font("Microsoft YaHei UI",10F);
   try{Icon=Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);}catch{}
   Controls.Add(new Label{Text="正在更新 Galsalia。",Font=new Font(Font.FontFamily,23F,FontStyle.Bold),Location=new Point(36,42),Size=new Size(510,48)});
   Controls.Add(new Label{Text="保留原安装位置和客户资料，即将重新打开。",ForeColor=Brand.Muted,Location=new Point(38,110),Size=new Size(500,30)});
   Controls.Add(new ProgressBar{Style=ProgressBarStyle.Marquee,Location=new Point(38,173),Size=new Size(500,6)});
   working=true; LaunchPath="";
   // Blocks closing until the finally block in the Shown handler clears working, which is why the
   // Close call there succeeds.
   FormClosing+=delegate(object s,FormClosingEventArgs e){ if(working)e.Cancel=true;};
   // Apply runs off the UI thread. LaunchPath ends as Apply's result, as the recorded executable
   // after a failure, or empty when no record exists.
   Shown+=async delegate{ try{ LaunchPath=await Task.Run(()=>ApplicationUpdates.Apply(manifest));}catch(Exception ex){ MessageBox.Show(this,"本次更新未完成，原版本和客户资料已保留。\r\n"+ex.Message,"Galsalia",MessageBoxButtons.OK,MessageBoxIcon.Information);var record=WindowsIntegration.ReadRecord();LaunchPath=record==null?"":record.Executable;}finally{working=false;Close();}};
  }
  /// <summary>
  /// A missing or unreadable journal counts as not pending, which StartAndMonitor treats as a
  /// successful start.
  /// </summary>
  static bool Pending() { try { UpdateTransaction t=new JavaScriptSerializer().Deserialize<UpdateTransaction>(File.ReadAllText(ApplicationUpdates.Journal,Engine.Utf8)); return t.Status=="awaiting-start"; } catch { return false; } }
  internal static void StartAndMonitor(string executable) {
   if(String.IsNullOrEmpty(executable))return;
   try{using(var p=Process.Start(new ProcessStartInfo(executable,"--app"){UseShellExecute=false})){
    // Polls every 200 ms for up to 150 rounds, about 30 seconds. Returns as soon as the status
    // clears and stops waiting early if the process exits.
    for(int i=0;i<150;i++){Thread.Sleep(200); if(!Pending())return; if(p.HasExited)break;}
    // A process that is still running gets a close request, then a kill after 3 seconds unless the
    // status cleared in the meantime.
    if(!Pending())return; if(!p.HasExited){ p.CloseMainWindow(); if(!p.WaitForExit(3000)){ if(!Pending())return; p.Kill(); p.WaitForExit(3000); } }
    // After recovery, the recorded entry is started again before the user is told.
    ApplicationUpdates.RecoverFailedStart(); var record=WindowsIntegration.ReadRecord(); if(record!=null)Process.Start(new ProcessStartInfo(record.Executable,"--app"){UseShellExecute=false}); MessageBox.Show("新版启动未完成，已恢复原版本入口。客户资料不受影响。","Galsalia");}}
   catch(Exception ex){ if(Pending()){ try{ApplicationUpdates.RecoverFailedStart(); var record=WindowsIntegration.ReadRecord(); if(record!=null)Process.Start(new ProcessStartInfo(record.Executable,"--app"){UseShellExecute=false});}catch{}} MessageBox.Show("请从桌面重新打开 Galsalia。\r\n"+ex.Message,"Galsalia"); }
  }
 }
}
