/*
 * Modal close dialog whose result is OK to hide to the tray, Yes to exit or Cancel to keep the
 * window open; Enter chooses hide and Escape cancels. The layout is written in 96-DPI pixels and
 * scaled by hand.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ShallowSeaControl {
 internal sealed class PanelCloseDialog:Form{
 internal PanelCloseDialog(int dpi){
 Text="浅海鱼群 · 关闭选项"; AutoScaleMode=AutoScaleMode.None;
 FormBorderStyle=FormBorderStyle.FixedDialog; StartPosition=FormStartPosition.CenterParent; MaximizeBox=false; MinimizeBox=false; ShowInTaskbar=false; ClientSize=new Size(460,298); BackColor=Color.White; ForeColor=Color.FromArgb(31,49,59); Font=new Font("Microsoft YaHei UI",13.5f,FontStyle.Regular,GraphicsUnit.Pixel);
 Controls.Add(new Label{Text="关闭时，你希望怎么做？",AutoSize=false,Location=new Point(24,20),Size=new Size(412,32),Font=new Font(Font.FontFamily,20,FontStyle.Bold,GraphicsUnit.Pixel)});
 Controls.Add(new Label{Text="收起窗口后，壁纸仍会继续运行。",Location=new Point(26,58),Size=new Size(410,26),ForeColor=Color.FromArgb(100,116,125)});
 var hide=MakeChoice("minimizeToTray","缩小到任务栏\r\n保留右下角托盘图标，双击可重新打开",96,true);
 hide.DialogResult=DialogResult.OK; hide.TabIndex=0; Controls.Add(hide);
 var exit=MakeChoice("exitApplication","直接退出\r\n关闭壁纸和透明任务栏，并退出程序",174,false);
 exit.DialogResult=DialogResult.Yes; exit.TabIndex=1; Controls.Add(exit);
 var cancel=new Button{Name="cancelClose",Text="取消",DialogResult=DialogResult.Cancel,Location=new Point(350,252),Size=new Size(86,30),FlatStyle=FlatStyle.Flat,BackColor=Color.White,Cursor=Cursors.Hand,TabIndex=2}; cancel.FlatAppearance.BorderColor=Color.FromArgb(218,227,231);
 Controls.Add(cancel); AcceptButton=hide; CancelButton=cancel;
 // Automatic scaling is off, so bounds are multiplied by dpi/96; at 144 DPI the factor is 1.5 and
 // a 412-pixel button becomes 618 pixels wide.
 float scale=dpi/96f; Scale(new SizeF(scale,scale));
 // Scale leaves pixel-unit fonts unchanged, so each direct child's font is enlarged by the same
 // factor, for example from 13.5 to 20.25 pixels.
 foreach(Control child in Controls) child.Font=new Font(child.Font.FontFamily,child.Font.Size*scale,child.Font.Style,GraphicsUnit.Pixel);
 }
 /// <summary>
 /// primary selects the filled accent colours; the other choice gets the light style.
 /// </summary>
 private static Button MakeChoice(string name,string text,int top,bool primary){
 var button=new Button{Name=name,Text=text,Location=new Point(24,top),Size=new Size(412,66),FlatStyle=FlatStyle.Flat,TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(14,0,0,0),Cursor=Cursors.Hand,BackColor=primary?Color.FromArgb(26,118,142):Color.FromArgb(245,248,249),ForeColor=primary?Color.White:Color.FromArgb(31,49,59)};
 button.FlatAppearance.BorderColor=primary?Color.FromArgb(26,118,142):Color.FromArgb(218,227,231); button.FlatAppearance.MouseOverBackColor=primary?Color.FromArgb(21,99,119):Color.FromArgb(234,241,243); return button;
 }
}
}
