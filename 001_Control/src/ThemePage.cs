using System;
using System.IO;
using System.Windows.Forms;

namespace ShallowSeaControl
{
sealed class ThemePage : Panel
{
    public ThemePage(LivelyBridge bridge)
    {
        BackColor = ControlPanelStyle.Background;
        Controls.Add(ControlPanelStyle.Label("主题", 0, 0, 500, 43, 23f, true, ControlPanelStyle.Text));
        Controls.Add(ControlPanelStyle.Label("为桌面选择喜欢的海洋场景", 2, 43, 680, 28, 10f, false, ControlPanelStyle.Muted));

        Panel heroCard = ControlPanelStyle.Card(0, 88, 340, 460);
        Controls.Add(heroCard);
        string thumbnailPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "thumbnail.png");
        if (File.Exists(thumbnailPath)) {
            heroCard.Controls.Add(new PictureBox {
                Left = 13, Top = 13, Width = 312, Height = 229,
                Image = ControlPanelStyle.LoadImage(thumbnailPath), SizeMode = PictureBoxSizeMode.Zoom
            });
        }
        heroCard.Controls.Add(ControlPanelStyle.Label("浅海鱼群", 17, 262, 255, 37, 17f, true, ControlPanelStyle.Text));
        heroCard.Controls.Add(ControlPanelStyle.Label("免费 · 已解锁", 17, 305, 260, 29, 10f, true, ControlPanelStyle.Sea));
        heroCard.Controls.Add(ControlPanelStyle.Label("实时天气、游鱼、珊瑚与柔和海浪", 17, 343, 300, 26, 9f, false, ControlPanelStyle.Muted));
        Button use = ControlPanelStyle.Button("使用此主题", 17, 391, 304, 45, true);
        use.Click += delegate {
            BridgeResult result = bridge.ActivateWallpaper();
            MessageBox.Show(this, result.Message, "浅海鱼群",
                MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        };
        heroCard.Controls.Add(use);

        Panel storeCard = ControlPanelStyle.Card(358, 88, 351, 460);
        Controls.Add(storeCard);
        storeCard.Controls.Add(ControlPanelStyle.Label("更多主题", 22, 24, 305, 38, 17f, true, ControlPanelStyle.Text));
        storeCard.Controls.Add(ControlPanelStyle.Label("主题商店尚无已上架内容。", 22, 74, 304, 33, 10f, false, ControlPanelStyle.Muted));
        storeCard.Controls.Add(ControlPanelStyle.Label("已购买的主题将显示在这里。", 22, 117, 304, 32, 10f, false, ControlPanelStyle.Muted));
        Panel divider = new Panel {
            Left = 22, Top = 190, Width = 303, Height = 1,
            BackColor = System.Drawing.Color.FromArgb(216, 232, 235)
        };
        storeCard.Controls.Add(divider);
        storeCard.Controls.Add(ControlPanelStyle.Label("当前可使用免费主题的全部功能。", 22, 215, 305, 51, 10f, false, ControlPanelStyle.Sea));
    }
}
}
