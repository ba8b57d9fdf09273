/*
 * Paints the deep-sea panel's scene in layers on a fixed 1200x750 design surface. Nothing here
 * scales these coordinates. PaintBackground lays a dark base, the reef image through SunsetPaint,
 * gradient veils, an opaque footer and a divider. PaintHero draws the shadowed title lines, a
 * spaced caption and a right-aligned status with an indicator dot. PaintCoralMark draws a small
 * coral icon at any origin. The background covers the whole surface, so it must be painted before
 * the hero or the coral mark, or it will cover them.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace ShallowSeaControl
{
    internal static class DeepSeaPanelScene
    {
        private static readonly Color White = Color.FromArgb(242, 251, 255);
        private static readonly Color Cyan = Color.FromArgb(185, 239, 255);

        internal static void PaintBackground(Graphics graphics, Image reef)
        {
            // The dark fill sits under the image, so any part the image leaves uncovered is still
            // painted.
            RectangleF scene = new RectangleF(0, 0, 1200, 750);
            using (SolidBrush sky = new SolidBrush(Color.FromArgb(3, 23, 42)))
                graphics.FillRectangle(sky, scene);
            SunsetPaint.DrawImageCoverRound(graphics, reef, scene, 0);

            // A 90-degree gradient runs top to bottom, from alpha 160 at y 0 to transparent at y
            // 112. This darkens the strip behind the top area.
            using (LinearGradientBrush topVeil = new LinearGradientBrush(
                new RectangleF(0, 0, 1200, 112),
                Color.FromArgb(160, 1, 17, 32),
                Color.FromArgb(0, 1, 17, 32),
                90))
                graphics.FillRectangle(topVeil, 0, 0, 1200, 112);

            // A 0-degree gradient runs left to right, shading the region behind the hero text and
            // fading out at x 660.
            using (LinearGradientBrush characterGlow = new LinearGradientBrush(
                new RectangleF(0, 52, 660, 310),
                Color.FromArgb(80, 0, 15, 31),
                Color.FromArgb(0, 0, 15, 31),
                0f))
                graphics.FillRectangle(characterGlow, 0, 52, 660, 310);

            // This veil reaches alpha 238 at y 400, exactly where the solid footer of the same
            // colour and alpha begins, so the two meet without a visible edge.
            using (LinearGradientBrush footerFade = new LinearGradientBrush(
                new RectangleF(0, 290, 1200, 110),
                Color.FromArgb(0, 3, 20, 37),
                Color.FromArgb(238, 3, 20, 37),
                90))
                graphics.FillRectangle(footerFade, 0, 290, 1200, 110);

            using (SolidBrush footer = new SolidBrush(Color.FromArgb(238, 3, 20, 37)))
                graphics.FillRectangle(footer, 0, 400, 1200, 350);

            // A faint one-pixel divider sits at y 365 with 16-pixel side margins.
            using (Pen rule = new Pen(Color.FromArgb(64, 125, 217, 244), 1))
                graphics.DrawLine(rule, 16, 365, 1184, 365);
        }

        internal static void PaintHero(Graphics graphics, string status)
        {
            // Each title line is drawn twice: first in the translucent shadow brush 2 pixels right
            // and down, then in the foreground brush on top.
            using (Font fallbackSerif = new Font("SimSun", 36, FontStyle.Bold, GraphicsUnit.Point))
            using (SolidBrush heroShadow = new SolidBrush(Color.FromArgb(115, 0, 8, 22)))
            using (SolidBrush heroForeground = new SolidBrush(White))
            {
                graphics.DrawString("让桌面，", fallbackSerif, heroShadow, 52, 154);
                graphics.DrawString("潜入这片海。", fallbackSerif, heroShadow, 52, 207);
                graphics.DrawString("让桌面，", fallbackSerif, heroForeground, 50, 152);
                graphics.DrawString("潜入这片海。", fallbackSerif, heroForeground, 50, 205);
            }

            using (Font label = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Regular, GraphicsUnit.Point))
            using (SolidBrush labelBrush = new SolidBrush(Cyan))
                graphics.DrawString("I N T E R A C T I V E   W A L L P A P E R", label, labelBrush, 56, 280);

            // A null, empty or whitespace-only status is replaced by the default text.
            string displayStatus = string.IsNullOrWhiteSpace(status) ? "浅海壁纸" : status;
            float pillWidth;
            // The measured text width is padded by 8 pixels and capped at 300.
            using (Font statusFont = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Regular, GraphicsUnit.Point))
                pillWidth = Math.Min(300, graphics.MeasureString(displayStatus, statusFont).Width + 8);
            float rightEdge = 1167;
            // The pill is right-aligned to x 1167. For example, a measured width of 120 gives
            // pillWidth 128 and pillX 1039.
            float pillX = rightEdge - pillWidth;
            using (SolidBrush dotHalo = new SolidBrush(Color.FromArgb(35, 169, 255, 237)))
            using (SolidBrush dot = new SolidBrush(Color.FromArgb(169, 255, 237)))
            {
                // The 18-pixel halo and the 6-pixel dot share the centre (pillX - 11, 324), so the
                // dot sits in the middle of its halo, left of the text.
                graphics.FillEllipse(dotHalo, pillX - 20, 315, 18, 18);
                graphics.FillEllipse(dot, pillX - 14, 321, 6, 6);
                // The status text is drawn first in a dark translucent colour offset 1 pixel right
                // and down, as a shadow under the white copy.
                SunsetPaint.DrawText(graphics, displayStatus, pillX + 1, 304, pillWidth, 38, 10.5f, false,
                    Color.FromArgb(145, 0, 8, 22), StringAlignment.Near, StringAlignment.Center);
                SunsetPaint.DrawText(graphics, displayStatus, pillX, 303, pillWidth, 38, 10.5f, false, White,
                    StringAlignment.Near, StringAlignment.Center);
            }
        }

        internal static void PaintCoralMark(Graphics graphics, float x, float y)
        {
            // Each array is one polyline inside a 32x32 box at the origin: a vertical trunk and
            // side branches. Two branches share the point (23, 15) so they join.
            PointF[][] branches =
            {
                new[] { new PointF(x + 16, y + 31), new PointF(x + 16, y + 10) },
                new[] { new PointF(x + 16, y + 22), new PointF(x + 10, y + 19), new PointF(x + 6, y + 12) },
                new[] { new PointF(x + 16, y + 17), new PointF(x + 23, y + 15), new PointF(x + 26, y + 9) },
                new[] { new PointF(x + 8, y + 16), new PointF(x + 3, y + 10) },
                new[] { new PointF(x + 23, y + 15), new PointF(x + 30, y + 11) }
            };
            // A 6-pixel shadow pen is wider than the 3.8-pixel coral pen, so a dark rim shows
            // around each stroke. The gradient brush runs top to bottom across the 32x32 box.
            using (Pen underwaterShadow = new Pen(Color.FromArgb(108, 55, 61), 6))
            using (LinearGradientBrush coralBrush = new LinearGradientBrush(
                new RectangleF(x, y, 32, 32),
                Color.FromArgb(255, 192, 146),
                Color.FromArgb(237, 117, 92),
                90))
            using (Pen coral = new Pen(coralBrush, 3.8f))
            {
                // Round caps and joins keep the ends of the thick strokes rounded rather than
                // square.
                underwaterShadow.StartCap = underwaterShadow.EndCap = LineCap.Round;
                underwaterShadow.LineJoin = LineJoin.Round;
                coral.StartCap = coral.EndCap = LineCap.Round;
                coral.LineJoin = LineJoin.Round;
                // Every shadow is drawn before any coral stroke, so no branch's shadow can cover a
                // branch drawn earlier.
                foreach (PointF[] branch in branches)
                    graphics.DrawLines(underwaterShadow, branch);
                foreach (PointF[] branch in branches)
                    graphics.DrawLines(coral, branch);
            }
        }
    }
}
