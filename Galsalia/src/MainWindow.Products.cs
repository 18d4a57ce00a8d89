/*
 * Builds the product center page and its preview. A card for the managed skill takes its status
 * and button from the inventory's assessment, followed by the automatic-update switch. One card
 * follows for each product currently offered, compared with the bundled catalog. The cards sit in
 * a scrolling list and are refitted on resize.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalraDex {
    internal sealed partial class MainWindow : Form {
        /// <summary>
        /// The standard skill's card (state read from the real folders, install/update/repair through InstallManagedSkill), the
        /// automatic-update switch, and a card per offered product (bundled or from the products server) with prepare and manual.
        /// </summary>
        private void ProductCenterView(ProductInventory inventory) {
            Page("PRODUCT CENTER", "产品中心。", "查看已部署技能、获取更新，发现更多适合工作的产品。");
            productPage = true;
            productProgress = LabelOf(productMessage ?? "", 10, Brand.Teal, true);
            content.Controls.Add(productProgress);
            // The page itself does not scroll: the cards sit in their own scrolling list, which Fit sizes to the height left
            // (the same fill rule as the workspace browser).
            Panel host = new Panel { Tag = "workspace-browser", Margin = Padding.Empty };
            FlowLayoutPanel list = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            host.Controls.Add(list); content.Controls.Add(host);
            SkillAssessment check = inventory.Assessment;
            // A version such as "v0.4.2" shows as "V0.4.2"; the unversioned marker shows a generic
            // phrase instead.
            string current = check.CurrentVersion == "未标注" ? "版本未标注的技能" : "V" + check.CurrentVersion.TrimStart('v', 'V');
            // The first match wins. No installable assistant shows the detection detail; then come
            // update, then repair (with counts if the skill still exists, otherwise a note that it
            // was removed). Next comes installed, either newer and kept or matching, and otherwise
            // not installed.
            string status = !inventory.Assistant.CanInstall ? inventory.Assistant.Detail
                : inventory.UpdateAvailable ? "已安装 " + current + "，可更新到 V0.4.7。"
                : inventory.RepairNeeded ? (check.Exists ? "已安装 " + current + "，与原包不一致：修改 " + check.ChangedFiles + " 个、缺少 " + check.AddedFiles + " 个、多出 " + check.ExtraFiles + " 个文件，可修复。" : "技能曾经部署，现已不在技能目录中，可修复。")
                : check.Exists ? (check.Downgrade ? "已安装 " + current + "，比应用携带的 V0.4.7 更新，保持不变。" : "已安装 V0.4.7，与应用携带的技能一致。")
                : "尚未安装。安装后即可在 WorkBuddy 中使用客户建档、背调、策略与独立评分。";
            // The consent note appears only when an update or repair is actually on offer.
            if (check.RequiresConsent && (inventory.UpdateAvailable || inventory.RepairNeeded)) status += "\r\n已有技能有改动：安装前会请你确认，并完整备份原技能；客户资料保留。";
            if (check.Target.Length > 0) status += "\r\n位置：" + check.Target;
            FlowLayoutPanel skill = Card("外贸客户开发工作台 · 标准技能", status);
            // The label order mirrors the status. The last argument is true exactly when the label
            // is not the status check.
            BrandButton install = ButtonOf(inventory.UpdateAvailable ? "更新到 V0.4.7" : inventory.RepairNeeded ? "修复技能" : inventory.Installed ? "检查技能状态" : "安装技能", (s, e) => InstallManagedSkill(inventory, s, e), inventory.UpdateAvailable || inventory.RepairNeeded || !inventory.Installed);
            // The button is disabled while the window is busy or a skill operation is running.
            install.Enabled = !busy && !skillOperation;
            skill.Controls.Add(install);
            CheckBox automatic = new CheckBox { Text = "自动更新由 Galsalia 安装且未改动的技能", AutoSize = true, Checked = ProductCenterService.AutomaticSkillUpdates, Margin = new Padding(0, U(4), 0, U(12)) };
            // If saving the setting throws, its message goes to the footer and the box keeps its
            // new state.
            automatic.CheckedChanged += delegate { try { ProductCenterService.AutomaticSkillUpdates = automatic.Checked; } catch (Exception ex) { footerHint.Text = ex.Message; } };
            skill.Controls.Add(automatic);
            list.Controls.Add(skill);
            try {
                // Any failure while reading either catalog adds an error card after the product
                // cards already added; the skill card is unaffected.
                EcosystemProduct[] bundled = EcosystemProducts.Catalog();
                foreach (EcosystemProduct item in OnlineProducts.Current()) {
                    EcosystemProduct original = bundled.FirstOrDefault(b => b.Id == item.Id);
                    // No Url means the product ships with the app. A Url together with a bundled
                    // entry of the same id is labelled a newer version, naming the bundled one.
                    // Otherwise the product comes only from the product service.
                    string source = string.IsNullOrEmpty(item.Url) ? "随应用提供" : original != null ? "新版本（随应用提供的是 V" + original.Version + "）" : "来自产品服务";
                    FlowLayoutPanel card = Card(item.Name + " · V" + item.Version, (item.Kind == "expert" ? "专家团" : "技能") + " · " + source + "\r\n准备时先校验产品包，再把包、使用手册和部署指令保存到本机，并复制指令，在 WorkBuddy 中粘贴发送即可导入。");
                    FlowLayoutPanel row = Row();
                    row.Controls.Add(ButtonOf("准备安装", delegate { InstallProduct(item); }, true));
                    row.Controls.Add(ButtonOf("使用手册", delegate { OpenProductManual(item); }));
                    card.Controls.Add(row);
                    list.Controls.Add(card);
                }
            } catch (Exception ex) { list.Controls.Add(Card("更多产品暂时无法读取", ex.Message)); }
            // Each card is fitted to the list's client width minus the scroll bar and a small gap,
            // never narrower than U(260).
            Action fitList = delegate { int width = Math.Max(U(260), list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - U(4)); foreach (Control item in list.Controls) FitContent(item, width); };
            list.Resize += delegate { fitList(); };
            Actions("检查产品更新", delegate { CheckProductUpdates(); }, "返回工作台", delegate { Workspace(); });
            // fitList runs after Fit so the cards take the list's settled width; later size
            // changes go through the Resize handler.
            Fit(); fitList();
        }

        /// <summary>The product page: the product center in the app, the installer's check page otherwise.</summary>
        private void ShowProductPage() { if (appMode) ProductCenter(); else LegacySetup(); }

        /// <summary>Preview entry point: the product center with the skill "current", "update", "repair" or "missing".</summary>
        internal void RenderProductPreview(string name) {
            string skills = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".workbuddy", "skills");
            // "missing" gives no skill, and "update" gives version 0.4.2 with an update offered.
            // "repair" gives one changed file that needs consent, and "current" gives identical
            // content. Any other name shows an installed skill with no update or repair.
            SkillAssessment check = new SkillAssessment { Exists = name != "missing", Target = Path.Combine(skills, "galsalia-trade-workbench"), CurrentVersion = name == "update" ? "0.4.2" : "0.4.7", SameContent = name == "current", ChangedFiles = name == "repair" ? 1 : 0, RequiresConsent = name == "repair" };
            ProductCenterView(new ProductInventory { State = state, Assistant = new Detection { CanInstall = true, Skills = skills, Detail = "已找到 WorkBuddy" }, Assessment = check, Installed = check.Exists, UpdateAvailable = name == "update", RepairNeeded = name == "repair" });
        }

        private Task TryAutomaticSkillUpdate() { return ProductStartupAsync(); }

        private Task CheckOnlineProducts() { return RefreshProductUpdateIndicator(); }
    }
}
