/*
 * A fixed-size painted control that shows one of four feature slides. SetSlide picks the slide,
 * sets the accessible name from its title and body, and invalidates the control. OnPaint then
 * draws, in order, a rounded mint panel, a faint large glyph, a numbered label, the title, the
 * body, three flow cards joined by arrows, and a footer line. LayoutScale multiplies every pixel
 * measure and font size used in painting.
 */
using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace CalraDex{
sealed class FeatureShowcase:Control{
/// <summary>
/// Only SetSlide assigns Slide, which keeps it usable as an index into the four-entry arrays.
/// </summary>
internal int Slide{get; private set;}
/// <summary>
/// Only OnPaint reads this, and setting it does not invalidate, so a new scale shows at the next
/// repaint.
/// </summary>
internal float LayoutScale=1f;
readonly string[] titles=new[]{
"一个域名，开启完整建档。",
"把专业经验，变成开发策略。",
"一封开发信，写好也评好。",
"记录每次推进，下次继续。"
};
readonly string[] bodies=new[]{
"核实客户主体、整理公开资料，把事实、来源和待核事项保存到位。",
"结合我方产品与客户事实，分析匹配、客户阶段和下一步切入点。",
"Writer 起草，独立 Critic 评分，按扣分修订并复评，交出待你确认的稿件。",
"客户档案、联系人往来、日志与状态保持衔接，后续工作有据可查。"
};
readonly string[][] flows=new []{
new[]{"域名 / 名片","核实与背调","客户档案"},
new[]{"公司事实","客户分析","开发策略"},
new[]{"Writer 初稿","独立评审","修订与确认"},
new[]{"档案与往来","日志与状态","下一次接续"}
};
readonly string[] names=new[]{"博以广知","纳以融通","图以成事","是以求真"};
readonly string[] behaviors=new[]{"追问来源，核对条件，保持学习。","先理解使用者，再设计应用。","交出可用成果，把下一步接上。","说明已知与未知，用事实修正。"};
/// <summary>
/// Every per-slide array above holds exactly four entries, indexed by Slide; adding a slide means
/// growing all of them and the modulus in SetSlide.
/// </summary>
internal FeatureShowcase(){DoubleBuffered=true;BackColor=Brand.Mint;Size=new Size(700,270);AccessibleRole=AccessibleRole.Graphic;SetSlide(0);}
/// <summary>
/// Adding 4 before the modulus maps -1 to 3 and 4 to 0, so one step past either end wraps around.
/// </summary>
internal void SetSlide(int value){Slide=(value+4)%4;AccessibleName=titles[Slide]+bodies[Slide];Invalidate();}
protected override void OnPaint(PaintEventArgs e){
base.OnPaint(e);var g=e.Graphics;g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
// mx scales a design pixel value and truncates it: at scale 1.5, mx(24) gives a pad of 36 and w =
// Width - 72.
float s=LayoutScale;Func<int,int> mx=n=>(int)(n*s);int pad=mx(24),w=Width-pad*2;
// The panel is inset by 1 and shrunk by 3 so the outline pen stays inside the client area.
using(var path=Brand.Round(new RectangleF(1,1,Width-3,Height-3),mx(12))){
using(var b=new SolidBrush(Brand.Mint))g.FillPath(b,path);using(var p=new Pen(Brand.Line))g.DrawPath(p,path);
}
using(var big=new Font("Microsoft YaHei UI",149.33333f*s,FontStyle.Bold,GraphicsUnit.Pixel))
using(var b=new SolidBrush(Color.FromArgb(16,Brand.Teal)))g.DrawString(new[]{"博","纳","图","是"}[Slide],big,b,new PointF(Width-mx(175),-mx(13)));
using(var label=new Font(Font.FontFamily,12f*s,FontStyle.Bold,GraphicsUnit.Pixel))
TextRenderer.DrawText(g,"免费基础能力  /  "+(Slide+1).ToString("00"),label,new Rectangle(pad,mx(21),w,mx(23)),Brand.Teal,TextFormatFlags.SingleLine);
using(var title=new Font(Font.FontFamily,22.666666f*s,FontStyle.Bold,GraphicsUnit.Pixel))
TextRenderer.DrawText(g,titles[Slide],title,new Rectangle(pad,mx(55),w,mx(35)),Brand.Ink,TextFormatFlags.WordBreak);
using(var body=new Font(Font.FontFamily,13.333333f*s,FontStyle.Regular,GraphicsUnit.Pixel))
TextRenderer.DrawText(g,bodies[Slide],body,new Rectangle(pad,mx(97),w,mx(53)),Brand.Muted,TextFormatFlags.WordBreak);

// Three cards share w minus two gaps: at scale 1 and width 700, w = 652 and cardW = (652 - 38) / 3
// = 204.
int gap=mx(19),cardW=(w-gap*2)/3,y=mx(160),cardH=mx(40);
for(int i=0;i<3;i++){
 var card=new Rectangle(pad+i*(cardW+gap),y,cardW,cardH);
 using(var path=Brand.Round(card,mx(7))){
  // Only the third card is teal with white text, which marks the last step of the flow.
  using(var b=new SolidBrush(i==2?Brand.Teal:Color.White))g.FillPath(b,path);
 }
 using(var f=new Font(Font.FontFamily,13.333333f*s,FontStyle.Bold,GraphicsUnit.Pixel))
  TextRenderer.DrawText(g,flows[Slide][i],f,card,i==2?Color.White:Brand.Ink,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine);
 // Arrows fill the gap to the right of the first two cards only.
 if(i<2)TextRenderer.DrawText(g,"→",Font,new Rectangle(card.Right,y,gap,cardH),Brand.Teal,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
}
using(var small=new Font(Font.FontFamily,12f*s,FontStyle.Regular,GraphicsUnit.Pixel))
TextRenderer.DrawText(g,names[Slide]+" · "+behaviors[Slide],small,new Rectangle(pad,mx(220),w,mx(26)),Brand.Teal,TextFormatFlags.WordBreak);
}
}
}
