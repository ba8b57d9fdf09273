/*
 * Paints a fixed 1200×750 scene with GDI+. PaintShell fills a dark backing, cover-fits the ocean
 * image over it and darkens it with a translucent wash. It then layers a rounded glass panel with
 * a shadow, gradients, edges, gloss, a wave curve and a horizon line, and finishes with the
 * aquarium frame and the bubbles. PaintGlassCard and PaintFooter are separate entry points. Layers
 * are drawn in order, so each later fill or stroke covers what came before it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ShallowSeaControl {
    internal static class AquariumPanelPaint {
        /// <summary>
        /// Other code in the assembly can read this. PaintAquarium cover-fits the fallback image
        /// into exactly this rectangle, which lies inside the water fill at 29,73,839,500.
        /// </summary>
        internal static readonly Rectangle PreviewBounds = new Rectangle(39, 79, 824, 491);

        internal static void PaintShell(Graphics g, Image ocean, Image fallback) {
            RectangleF all = new RectangleF(0, 0, 1200, 750);
            // The whole canvas gets an opaque colour before the ocean image, so any area the image
            // leaves uncovered shows this backing instead of earlier pixels.
            using (SolidBrush backing = new SolidBrush(Color.FromArgb(6, 23, 40))) { g.FillRectangle(backing, all); }
            SunsetPaint.DrawImageCoverRound(g, ocean, all, 0);
            // An alpha of 146 out of 255 (about 57%) tints and darkens the ocean image so the
            // panel stands out against it.
            using (SolidBrush wash = new SolidBrush(Color.FromArgb(146, 6, 39, 67))) { g.FillRectangle(wash, all); }

            RectangleF panel = new RectangleF(9, 8, 1182, 725);
            // The shadow is offset 1 px right and 8 px down from the panel. It is 2 px narrower
            // and 4 px shorter, so it shows mostly below the panel.
            using (SolidBrush drop = new SolidBrush(Color.FromArgb(144, 0, 9, 26))) SunsetPaint.FillRound(g, drop, new RectangleF(10, 16, 1180, 721), 38);
            using (LinearGradientBrush glass = new LinearGradientBrush(panel, Color.FromArgb(224, 12, 70, 113), Color.FromArgb(238, 6, 23, 40), 90)) SunsetPaint.FillRound(g, glass, panel, 38);
            // The crown sits 8 px in from the panel's left and 7 px down from its top. Its radius
            // is 32 instead of 38, so its corners follow the outer curve.
            using (LinearGradientBrush crown = new LinearGradientBrush(new RectangleF(17, 15, 1166, 707), Color.FromArgb(105, 92, 189, 222), Color.FromArgb(23, 6, 39, 67), 90)) SunsetPaint.FillRound(g, crown, new RectangleF(17, 15, 1166, 707), 32);
            using (Pen edge = new Pen(Color.FromArgb(193, 192, 243, 255), 1.5f)) SunsetPaint.StrokeRound(g, edge, panel, 38);
            using (Pen inner = new Pen(Color.FromArgb(119, 84, 208, 247), 1.4f)) SunsetPaint.StrokeRound(g, inner, new RectangleF(17, 15, 1166, 707), 32);
            // The arc starts at 185° and sweeps 102°, tracing the top-left corner. The line then
            // carries the highlight along the top edge.
            using (Pen gloss = new Pen(Color.FromArgb(228, 238, 255, 255), 2.5f)) { g.DrawArc(gloss, 19, 17, 55, 55, 185, 102); g.DrawLine(gloss, 77, 13, 1146, 13); }
            using (Pen wave = new Pen(Color.FromArgb(123, 134, 232, 255), 1.5f)) g.DrawBeziers(wave, new PointF[] { new PointF(286, 16), new PointF(388, 44), new PointF(501, 20), new PointF(643, 34), new PointF(773, 46), new PointF(909, 20), new PointF(1056, 21) });
            using (Pen horizon = new Pen(Color.FromArgb(142, 114, 226, 255), 2f)) g.DrawLine(horizon, 42, 719, 1158, 719);

            // The aquarium and bubbles are painted last, so they sit above every shell layer.
            PaintAquarium(g, fallback);
            PaintBubbles(g);
        }

        private static void PaintAquarium(Graphics g, Image fallback) {
            using (SolidBrush drop = new SolidBrush(Color.FromArgb(102, 0, 9, 25))) SunsetPaint.FillRound(g, drop, new RectangleF(20, 72, 857, 512), 42);
            using (LinearGradientBrush wall = new LinearGradientBrush(new RectangleF(20, 64, 857, 518), Color.FromArgb(210, 165, 245, 255), Color.FromArgb(158, 14, 154, 204), 90)) SunsetPaint.FillRound(g, wall, new RectangleF(20, 64, 857, 518), 42);
            using (SolidBrush water = new SolidBrush(Color.FromArgb(231, 5, 60, 82))) SunsetPaint.FillRound(g, water, new RectangleF(29, 73, 839, 500), 33);
            // The image uses radius 29, smaller than the water's 33, so it stays inside the
            // rounded water fill.
            SunsetPaint.DrawImageCoverRound(g, fallback, new RectangleF(PreviewBounds.X, PreviewBounds.Y, PreviewBounds.Width, PreviewBounds.Height), 29);
            using (Pen opening = new Pen(Color.FromArgb(240, 209, 251, 255), 2.2f)) SunsetPaint.StrokeRound(g, opening, new RectangleF(25, 68, 848, 509), 38);
            using (Pen scene = new Pen(Color.FromArgb(173, 39, 183, 220), 2.5f)) SunsetPaint.StrokeRound(g, scene, new RectangleF(34, 76, 829, 494), 31);
            using (Pen shine = new Pen(Color.FromArgb(200, 239, 255, 255), 2f)) { g.DrawArc(shine, 22, 66, 73, 81, 178, 92); g.DrawArc(shine, 793, 497, 76, 76, 0, 85); g.DrawLine(shine, 70, 70, 831, 70); }
        }

        /// <summary>
        /// When gelShell is null, or its aspect ratio is not close enough to the card's, the vector
        /// glass card is drawn instead.
        /// </summary>
        internal static void PaintGlassCard(Graphics g, RectangleF rect, Image gelShell = null) {
            using (SolidBrush drop = new SolidBrush(Color.FromArgb(132, 0, 9, 29))) SunsetPaint.FillRound(g, drop, new RectangleF(rect.X + 1f, rect.Y + 5f, rect.Width, rect.Height), 29);
            // The image is used only if its aspect ratio is within 0.3 of the card's. Checking
            // rect.Height > 0 avoids a division by zero. For example, a 300×200 card (1.5) and a
            // 400×300 image (1.333) differ by 0.167, so the image is used.
            if (gelShell != null && rect.Height > 0 && Math.Abs((rect.Width / rect.Height) - ((float)gelShell.Width / gelShell.Height)) < 0.3f) {
                float rectAspect = rect.Width / rect.Height, image = (float)gelShell.Width / gelShell.Height; RectangleF crop;
                // The centre of the image is cropped to the card's aspect. In the 300×200 and
                // 400×300 example, 1.5 is not below 1.333, so the else branch runs: h = 400/1.5 ≈
                // 266.7, cropped from y ≈ 16.7.
                if (rectAspect < image) { float w = gelShell.Height * rectAspect; crop = new RectangleF((gelShell.Width - w) / 2, 0, w, gelShell.Height); }
                else { float h = gelShell.Width / rectAspect; crop = new RectangleF(0, (gelShell.Height - h) / 2, gelShell.Width, h); }
                g.DrawImage(gelShell, rect, crop, GraphicsUnit.Pixel);
                // Returning skips the vector layers. The drop shadow drawn above still shows
                // beneath the image.
                return;
            }
            using (LinearGradientBrush shell = new LinearGradientBrush(rect, Color.FromArgb(218, 13, 65, 105), Color.FromArgb(236, 6, 31, 56), 90)) SunsetPaint.FillRound(g, shell, rect, 29);
            using (LinearGradientBrush light = new LinearGradientBrush(rect, Color.FromArgb(59, 138, 232, 255), Color.FromArgb(0, 16, 99, 155), 90)) SunsetPaint.FillRound(g, light, new RectangleF(rect.X + 5f, rect.Y + 4f, rect.Width - 10f, rect.Height - 8f), 25);
            using (Pen edge = new Pen(Color.FromArgb(199, 151, 233, 255), 1.6f)) SunsetPaint.StrokeRound(g, edge, rect, 29);
            using (Pen inner = new Pen(Color.FromArgb(93, 224, 255, 255), 1.4f)) SunsetPaint.StrokeRound(g, inner, new RectangleF(rect.X + 6f, rect.Y + 5f, rect.Width - 12f, rect.Height - 10f), 25);
            using (Pen gloss = new Pen(Color.FromArgb(223, 238, 255, 255), 3.1f)) g.DrawArc(gloss, rect.X + 8f, rect.Y + 7f, 38f, 38f, 185f, 76f);
            using (Pen lower = new Pen(Color.FromArgb(113, 158, 242, 255), 1.5f)) g.DrawArc(lower, rect.Right - 77f, rect.Bottom - 41f, 69f, 32f, 4f, 76f);
        }

        internal static void PaintFooter(Graphics g) {
            using (LinearGradientBrush rail = new LinearGradientBrush(new RectangleF(18, 594, 1165, 126), Color.FromArgb(177, 9, 59, 98), Color.FromArgb(231, 6, 23, 40), 90)) SunsetPaint.FillRound(g, rail, new RectangleF(18, 594, 1165, 126), 26);
            using (Pen gloss = new Pen(Color.FromArgb(190, 132, 227, 255), 1.5f)) g.DrawLine(gloss, 30, 596, 1171, 596);
            using (Pen line = new Pen(Color.FromArgb(98, 101, 206, 250), 1.5f)) g.DrawLine(line, 50, 716, 1152, 716);
        }

        private static void PaintBubbles(Graphics g) {
            RectangleF[] sizes = { new RectangleF(3, 476, 14, 14), new RectangleF(12, 661, 30, 30), new RectangleF(51, 683, 13, 13), new RectangleF(1162, 649, 15, 15), new RectangleF(1180, 163, 12, 12) };
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(22, 194, 244, 255)), highlight = new SolidBrush(Color.FromArgb(210, 248, 255, 255))) using (Pen ring = new Pen(Color.FromArgb(132, 230, 255, 255), 1.2f)) foreach (var r in sizes) {
                // Math.Max keeps each highlight at least 2 px. For a 14 px bubble, 14 × 0.13 =
                // 1.82, so 2 is used.
                g.FillEllipse(fill, r); g.DrawEllipse(ring, r); g.FillEllipse(highlight, r.X + r.Width * .25f, r.Y + r.Height * .18f, Math.Max(2, r.Width * .13f), Math.Max(2, r.Height * .13f));
            }
        }
    }
}
