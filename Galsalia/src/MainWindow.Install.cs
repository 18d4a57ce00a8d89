/*
 * Runs the window's long flows: linking this computer to an online account, installing the desktop
 * app with an optional product, and the update checks run at startup. Each flow disables the
 * primary button, rebuilds the page through Page, Card and Actions, runs blocking calls on
 * Task.Run and updates the UI after each await. Results pass between flows through shared fields
 * such as busy, state, desktopSession and accountLinkCancellation.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace CalraDex {
 internal sealed partial class MainWindow:Form{
 async Task ConnectAccount(){
  // Cancelling the earlier source makes an older link attempt stop polling, so only the newest
  // attempt can save a session.
  if(accountLinkCancellation!=null)accountLinkCancellation.Cancel();
  accountLinkCancellation=new System.Threading.CancellationTokenSource();
  System.Threading.CancellationToken cancel=accountLinkCancellation.Token;
  primary.Enabled=false;
  try{var verifier=DesktopAccount.Verifier();DesktopLink link=await Task.Run(()=>DesktopAccount.Start(verifier));
   // The link is accepted only as https on galsalia.ai at /account with an eight-character
   // uppercase hex code; anything else aborts before a browser opens or a code is shown.
   Uri verify=new Uri(link.verificationUrl);if(verify.Scheme!="https"||verify.Host!="galsalia.ai"||verify.AbsolutePath!="/account"||!System.Text.RegularExpressions.Regex.IsMatch(link.userCode??"","^[A-F0-9]{8}$"))throw new Exception("账号连接地址不正确。");
   Page("CONNECT YOUR ACCOUNT","在官网确认这台电脑。","完成邮箱登录后，核对连接码，再点击“连接这台电脑”。此请求10分钟内有效。",false,0);accountPage=true;
   Card("连接码",link.userCode);Card("正在等待官网确认","请在刚打开的浏览器页面中操作。你可以继续使用终端；不会读取业务资料或助手会话。");
   Actions("再次打开确认页  →",(_,__)=>Open(link.verificationUrl),"取消连接",(_,__)=>KeepSignedOut(),"",false);
   // The wait is capped at 600 seconds: expiresIn 900 gives ten minutes, while 120 gives two.
   Open(link.verificationUrl);DateTime deadline=DateTime.UtcNow.AddSeconds(Math.Min(600,link.expiresIn));
   while(DateTime.UtcNow<deadline){await Task.Delay(3000,cancel);DesktopGrant grant=await Task.Run(()=>DesktopAccount.Status(link.requestId,link.pollingSecret));cancel.ThrowIfCancellationRequested();
    // Any status other than pending ends the wait, and a missing token is treated as a failure.
    if(grant.status!="pending"){if(string.IsNullOrEmpty(grant.token))throw new Exception("连接未完成，请重试。");
     DesktopProfile profile=await Task.Run(()=>DesktopAccount.Profile(grant.token));cancel.ThrowIfCancellationRequested();desktopSession=new DesktopSession{token=grant.token,expiresAt=grant.expiresAt,user=profile.user};DesktopAccount.Save(desktopSession);desktopAccountOffline=false;UpdateAccountFooter();return;}}
   // Reached only when the deadline passes while the request is still pending.
   throw new Exception("连接请求已过期，请重新发起。");}
  catch(OperationCanceledException){}
  catch(Exception ex){if(!IsDisposed)MessageBox.Show(this,ex.Message,"Galsalia",MessageBoxButtons.OK,MessageBoxIcon.Information);}finally{if(!IsDisposed&&primary!=null&&!primary.IsDisposed)primary.Enabled=true;}}async void RunAutomaticSkillUpdate(){await TryAutomaticSkillUpdate();}async void AutomaticInstall(){await InstallNow();}
 /// <summary>
 /// Returns at once while another install runs or the button is disabled. The inputs are copied
 /// first, and the assessment is passed on only when a product is deployed and it requires consent.
 /// </summary>
 async Task InstallNow(){if(busy||!primary.Enabled)return;bool product=deployProduct.Checked;SkillAssessment approved=product&&assessment.RequiresConsent?assessment:null;LocalState old=state;string selected=workspace;Detection detected=detection;
  busy=true;Page("INSTALLING","正在为你准备工作入口。","安装完成后，桌面、开始菜单和系统应用列表都能找到 Galsalia。",true,1);progressLabel=LabelOf("正在校验安装文件…",11,Brand.Teal,true);content.Controls.Add(progressLabel);content.Controls.Add(new ProgressBar{Style=ProgressBarStyle.Marquee,Width=U(700),Height=U(8),Margin=new Padding(0,0,0,U(22))});Showcase();Actions("正在安装…",null,"",null,"请稍等，资料保存完成后即可开始",false);primary.Enabled=false;
  try{List<string> warnings=new List<string>();string deploymentError=null;
   // Progress text is posted to the UI thread and skipped once the label is gone. A product
   // failure is caught here, so the desktop result and its warnings still reach Complete.
   await Task.Run(()=>{Action<string>progress=message=>{if(IsHandleCreated)BeginInvoke((Action)(()=>{if(progressLabel!=null&&!progressLabel.IsDisposed)progressLabel.Text=message;}));};warnings=Engine.InstallDesktop(progress);if(product){try{state=Engine.Install(selected,detected,old,approved,progress);}catch(Exception ex){deploymentError=ex.Message;}}});
   busy=false;Complete(product&&deploymentError==null,deploymentError,warnings);NotifyInstalled();}
  catch(Exception ex){busy=false;Page("INSTALLATION","这一步尚未完成。",ex.Message,true,1);if(WindowsIntegration.Installed())Card("Galsalia 程序已保存",Engine.AppDir+"\r\n可从系统已安装的应用中找到卸载入口。");Actions("返回检查  →",(_,__)=>ShowProductPage(),"关闭",(_,__)=>Close(),"",false);}}
 async void CheckApplicationUpdate() { await CheckUpdates(true); }
 /// <summary>
 /// Each step is awaited in turn: account restore, then an update check only when automatic
 /// downloads are on, then skill and product updates.
 /// </summary>
 async void PrepareApplicationUpdates() {
  await RestoreDesktopAccount();
  if (ApplicationUpdates.AutomaticDownloads) { await CheckUpdates(false); }
  await TryAutomaticSkillUpdate();
  await CheckOnlineProducts(); }
 /// <summary>
 /// Any failure is ignored and the badge is left as it was.
 /// </summary>
 async Task RefreshProductUpdateIndicator(){try{await Task.Run(()=>OnlineProducts.Refresh(false));productUpdatesAvailable=await Task.Run(()=>OnlineProducts.UpdatesAvailable()>0);if(!IsDisposed)SetUpdateBadge();}catch{}}
}}
