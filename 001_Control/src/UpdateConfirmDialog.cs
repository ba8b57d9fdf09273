using System;
using System.Drawing;
using System.Windows.Forms;

namespace ShallowSeaControl {
 internal sealed class UpdateConfirmDialog:Form{
 /// <summary>
 /// Modal prompt that shows the installed and offered versions. OK means download and install;
 /// Cancel keeps the current version.
 /// </summary>
 internal UpdateConfirmDialog(Version installedVersion,AvailableUpdate update){
 Text="浅海鱼群 · 发现新版本"; AutoScaleMode=AutoScaleMode.None;
 // No auto-scaling and pixel-unit fonts keep the fixed pixel layout below the same at any DPI.
 FormBorderStyle=FormBorderStyle.FixedDialog; StartPosition=FormStartPosition.CenterParent; MaximizeBox=false; MinimizeBox=false; ShowInTaskbar=false; ClientSize=new Size(460,340); BackColor=Color.White; ForeColor=Color.FromArgb(31,49,59); Font=new Font("Microsoft YaHei UI",13.5f,FontStyle.Regular,GraphicsUnit.Pixel);
 Controls.Add(new Label{Text="发现新版本，是否现在更新？",AutoSize=false,Location=new Point(24,20),Size=new Size(412,32),Font=new Font(Font.FontFamily,20,FontStyle.Bold,GraphicsUnit.Pixel)});
 // ToString(3) shows major.minor.build. It throws if either version defines fewer than three
 // components.
 Controls.Add(new Label{Name="versions",Text="当前版本："+installedVersion.ToString(3)+"    新版本："+update.Version.ToString(3),Location=new Point(26,58),Size=new Size(410,26),ForeColor=Color.FromArgb(100,116,125)});
 // The multiline TextBox breaks lines only on CRLF. Collapsing CRLF to LF first stops the second
 // Replace from producing "\r\r\n".
 Controls.Add(new TextBox{Name="releaseNotes",Text=(update.Notes??"").Replace("\r\n","\n").Replace("\n","\r\n"),Location=new Point(24,92),Size=new Size(412,190),Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BackColor=Color.FromArgb(245,248,249),BorderStyle=BorderStyle.FixedSingle,TabStop=false});
 var download=new Button{Name="downloadUpdate",Text="下载并安装",DialogResult=DialogResult.OK,Location=new Point(224,294),Size=new Size(116,30),FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(26,118,142),ForeColor=Color.White,Cursor=Cursors.Hand,TabIndex=0}; download.FlatAppearance.BorderColor=Color.FromArgb(26,118,142);
 var cancel=new Button{Name="keepVersion",Text="暂不更新",DialogResult=DialogResult.Cancel,Location=new Point(350,294),Size=new Size(86,30),FlatStyle=FlatStyle.Flat,BackColor=Color.White,Cursor=Cursors.Hand,TabIndex=1}; cancel.FlatAppearance.BorderColor=Color.FromArgb(218,227,231);
 // Enter downloads and Esc keeps the current version.
 Controls.Add(download); Controls.Add(cancel); AcceptButton=download; CancelButton=cancel;
 }
}
}
