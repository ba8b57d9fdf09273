/*
 * Holds the shared colour palette and factory methods that build absolutely positioned labels,
 * buttons and white card panels with a common font and colour scheme, plus a helper that loads an
 * image from disk. Each factory returns a new control, which the caller adds to a parent
 * container.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ShallowSeaControl
{
    internal static class ControlPanelStyle
    {
        public static readonly Color Deep = Color.FromArgb(19, 45, 62);
        public static readonly Color DeepHover = Color.FromArgb(29, 67, 84);
        public static readonly Color Sea = Color.FromArgb(24, 130, 151);
        public static readonly Color Coral = Color.FromArgb(255, 153, 119);
        public static readonly Color Background = Color.FromArgb(240, 247, 248);
        public static readonly Color Text = Color.FromArgb(25, 53, 68);
        public static readonly Color Muted = Color.FromArgb(96, 121, 132);

        /// <summary>
        /// A transparent background lets the card or form colour show through. Each call creates
        /// its own Font instance for the new label.
        /// </summary>
        public static Label Label(string text, int x, int y, int width, int height, float size, bool bold, Color color)
        {
            return new Label
            {
                Text = text,
                Left = x,
                Top = y,
                Width = width,
                Height = height,
                Font = new Font("Microsoft YaHei UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = color,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        /// <summary>
        /// Primary buttons are filled with the sea colour and use white text. Secondary buttons are
        /// white with the dark text colour.
        /// </summary>
        public static Button Button(string text, int x, int y, int width, int height, bool primary)
        {
            Button button = new Button
            {
                Text = text,
                Left = x,
                Top = y,
                Width = width,
                Height = height,
                BackColor = primary ? Sea : Color.White,
                ForeColor = primary ? Color.White : Text,
                Font = new Font("Microsoft YaHei UI", 10, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            // Primary buttons have no border, so the border colour set on the next line only shows
            // on secondary buttons.
            button.FlatAppearance.BorderSize = primary ? 0 : 1;
            button.FlatAppearance.BorderColor = Color.FromArgb(205, 224, 228);
            return button;
        }

        public static Panel Card(int x, int y, int width, int height)
        {
            return new Panel
            {
                Left = x,
                Top = y,
                Width = width,
                Height = height,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
        }

        /// <summary>
        /// The pixels are copied into a new Bitmap and the file-backed image is disposed. GDI+
        /// keeps a file locked while an image loaded from it is alive, so the copy leaves the file
        /// free to be replaced.
        /// </summary>
        public static Image LoadImage(string path)
        {
            using (Image source = Image.FromFile(path))
            {
                return new Bitmap(source);
            }
        }
    }
}
