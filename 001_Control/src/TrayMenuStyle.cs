using System.Drawing;
using System.Windows.Forms;

namespace ShallowSeaControl
{
    internal static class TrayMenuStyle
    {
        public static void Apply(ContextMenuStrip menu)
        {
            menu.Font = new Font("Microsoft YaHei UI", 10f);
            menu.BackColor = Color.White;
            menu.ForeColor = ControlPanelStyle.Text;
            menu.ShowImageMargin = false;
            menu.Renderer = new ToolStripProfessionalRenderer(new TrayColors());
            foreach (ToolStripItem item in menu.Items)
            {
                item.ForeColor = ControlPanelStyle.Text;
                item.Padding = new Padding(6, 4, 6, 4);
            }
        }

        private sealed class TrayColors : ProfessionalColorTable
        {
            public override Color MenuItemSelected { get { return ControlPanelStyle.Background; } }
            public override Color MenuItemBorder { get { return ControlPanelStyle.Sea; } }
            public override Color MenuBorder { get { return Color.FromArgb(205, 224, 228); } }
            public override Color ToolStripDropDownBackground { get { return Color.White; } }
            public override Color SeparatorDark { get { return Color.FromArgb(216, 232, 235); } }
            public override Color SeparatorLight { get { return Color.White; } }
        }
    }
}
