/*
 * Runs the product-center side of the main form: checking online updates, installing the standard
 * skill either automatically at startup or on request, starting a task once the skill is present,
 * and rescanning the workspace folder. Disk and network work runs inside Task.Run, while control
 * updates stay on the form thread, and IsDisposed is rechecked after each await. Two flags
 * coordinate the install: skillOperation covers the whole sequence including the consent prompt,
 * and busy covers the install itself. workspaceReading keeps scans from overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CalraDex
{
    internal sealed partial class MainWindow : Form
    {
        private async void CheckProductUpdates()
        {
            // While an install or other operation is running, only the product center is redrawn
            // and no check starts.
            if (skillOperation || busy)
            {
                ProductCenter();
                return;
            }
            primary.Enabled = false;
            productMessage = "正在检查产品更新…";
            ProductCenter();
            try
            {
                productMessage=await Task.Run(delegate { return OnlineProducts.Refresh(true); });
            }
            finally
            {
                // The redraw happens even when Refresh throws, so the page does not stay on the
                // checking message.
                if (!IsDisposed) ProductCenter();
            }
        }

        private async Task ProductStartupAsync()
        {
            // Startup install is silent: it returns when automatic updates are off, and the empty
            // catch keeps any failure from reaching the user.
            if (!ProductCenterService.AutomaticSkillUpdates||busy) return;
            try
            {
                var current=await Task.Run(delegate{return ProductCenterService.Read();});
                if (!ProductCenterService.CanAutomaticallyUpdate(current)) return;
                // When ProgramFilesAccess.IsRoot accepts the program root, the install waits until
                // ProgramFilesDeployment reports its files ready.
                if(ProgramFilesAccess.IsRoot(Engine.ProgramRoot)&&!ProgramFilesDeployment.FilesReady())return;
                await InstallStandardSkill(true);
            }
            catch{}
        }

        private async Task InstallStandardSkill(bool automatic)
        {
            if (busy||skillOperation||IsDisposed)return;
            // The flag is cleared in finally, so a throwing core run cannot block later installs.
            skillOperation=true;
            try{await InstallStandardSkillCore(automatic);}
            finally{skillOperation=false;}
        }

        private async Task InstallStandardSkillCore(bool automatic)
        {
            if(busy||IsDisposed)return;
            ProductInventory current;
            // In automatic mode a failed read returns without a dialog.
            try{current=await Task.Run(delegate{return ProductCenterService.Read();});}
            catch(Exception error){if(!automatic)MessageBox.Show(this,error.Message,"Galsalia");return;}
            if(IsDisposed)return;
            // The automatic-update settings are checked again against the freshly read inventory.
            if(automatic&&
               (!ProductCenterService.AutomaticSkillUpdates||
                !ProductCenterService.CanAutomaticallyUpdate(current)))return;
            // Manual callers are sent to Setup when the assistant cannot install or the workspace
            // is not ready; automatic runs just stop.
            if(!current.Assistant.CanInstall){if(!automatic)Setup();return;}
            if(current.State==null||!Engine.WorkspaceReady(current.State.Workspace)){if(!automatic)Setup();return;}
            if(current.Assessment.RequiresConsent){
                // Consent is never assumed, so automatic runs skip any install that needs it.
                if(automatic)return;
                string prompt=current.Assessment.Downgrade?
                              "当前技能比本安装包更新。继续将完整备份，并安装本包 V0.4.7；客户资料保留。是否继续？":
                              "已有同名技能需要确认。将完整备份后安装新版，客户资料保留。是否继续？";
                if(MessageBox.Show(this,prompt,"Galsalia",
                   MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK)return;
            }
            // busy is checked again after the prompt, because the modal dialog runs a message loop
            // in which other handlers may set it.
            if(busy)return;busy=true;productMessage="正在安装技能，请稍等…";
            if(productProgress!=null&&!productProgress.IsDisposed)productProgress.Text=productMessage;
            if(footerHint!=null)footerHint.Text=productMessage;
            if(primary!=null)primary.Enabled=false;
            try{
                // The existing workspace is kept when state has one; otherwise a folder under
                // Personal named "Galsalia" is proposed.
                var target=current.State!=null&&!string.IsNullOrEmpty(current.State.Workspace)?current.State.Workspace:
                    Engine.ProposedWorkspace(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),"Galsalia"));
                // report is called from the worker thread. It posts to the form with BeginInvoke
                // only while a handle exists, and it checks disposal again inside.
                Action<string> report=delegate(string message){
                    if(IsHandleCreated&&!IsDisposed)BeginInvoke(new Action(delegate{
                        if(productProgress!=null&&!productProgress.IsDisposed)productProgress.Text=message;
                        if(footerHint!=null&&!footerHint.IsDisposed)footerHint.Text=message;
                    }));
                };
                // The assessment is passed only when consent was required; reaching this line
                // means the user accepted.
                state=await Task.Run(delegate{return Engine.Install(target,current.Assistant,current.State,current.Assessment.RequiresConsent?current.Assessment:null,report);});
                productMessage="外贸标准技能 V0.4.7 已部署。可以开始使用。";
            }
            catch(Exception error){
                productMessage="本次安装尚未完成："+error.Message;
                if(!automatic&&!IsDisposed)MessageBox.Show(this,productMessage,"Galsalia",MessageBoxButtons.OK,MessageBoxIcon.Information);
            }
            finally{
                // busy is cleared and the button re-enabled on both success and failure; the
                // product center is redrawn only while its page is shown.
                busy=false;
                if(!IsDisposed){
                    if(primary!=null&&!primary.IsDisposed)primary.Enabled=true;
                    if(productPage)ProductCenter();
                }
            }
        }

        private async Task StartTaskAsync()
        {
            // Without a ready workspace the user goes to Setup. A missing SKILL.md triggers a
            // manual install.
            state=Engine.LoadState();
            if(state==null||!Engine.WorkspaceReady(state.Workspace)){
                Setup();return;
            }
            if(state==null||!state.SkillFilesInstalled||
               !File.Exists(Path.Combine(state.SkillPath,"SKILL.md"))){
                await InstallStandardSkill(false);
            }
            // State is reloaded after the install, and the task starts only when the skill file is
            // confirmed on disk.
            state=Engine.LoadState();
            if(state!=null&&state.SkillFilesInstalled&&File.Exists(Path.Combine(state.SkillPath,"SKILL.md")))StartTask(true);
        }

        private async void SelectWorkspaceAsync()
        {
            await BeginUsing();
        }

        private async void OpenWorkspaceAsync()
        {
            await BeginUsing();
        }

        private async void ScanWorkspaceAsync()
        {
            if (workspaceReading || string.IsNullOrEmpty(workspaceRoot)) return;
            workspaceReading = true;
            // The root is captured so a scan result is dropped if the user switched roots or left
            // the page while it ran.
            string selectedRoot = workspaceRoot;
            try
            {
                var current = await Task.Run(delegate { return WorkspaceFiles.Scan(selectedRoot); });
                if (IsDisposed || !workspacePageActive || selectedRoot != workspaceRoot) return;
                workspaceSnapshot = current;
                UpdateWorkspaceSummary();
            }
            catch (Exception error)
            {
                // Scan errors are shown in the summary label instead of a dialog.
                if (workspaceSummary != null && !workspaceSummary.IsDisposed)
                    workspaceSummary.Text = "资料读取未完成：" + error.Message;
            }
            finally { workspaceReading = false; }
        }
    }
}
