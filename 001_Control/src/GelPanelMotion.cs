using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ShallowSeaControl
{
    // Time-based motion for the painted panel: a short jelly squash on the
    // control that was touched, a slow sheen over the cards and drifting light.
    internal sealed class GelPanelMotion
    {
        /// <summary>
        /// A pulse starts at 1 and loses 0.08 per Advance, so it lasts about 13 ticks (after 12
        /// steps 0.04 is left; the next step removes it).
        /// </summary>
        private const float PulseStep = 0.08f;
        private readonly Dictionary<string, float> pulses = new Dictionary<string, float>();
        private float phase;

        /// <summary>
        /// In high-contrast mode all motion is off, and Pulse ignores new requests.
        /// </summary>
        internal bool Enabled { get { return !SystemInformation.HighContrast; } }
        internal bool HasActivePulse { get { return pulses.Count > 0; } }

        internal void Advance()
        {
            // Phase wraps within [0, 1). At 0.02 per tick, one full ambient cycle takes 50 ticks.
            phase = (phase + 0.02f) % 1f;
            // The keys are copied first because entries are updated or removed during the loop.
            List<string> keys = new List<string>(pulses.Keys);
            foreach (string key in keys)
            {
                float left = pulses[key] - PulseStep;
                if (left <= 0f) pulses.Remove(key); else pulses[key] = left;
            }
        }

        internal void Pulse(string key)
        {
            if (Enabled && key != null) pulses[key] = 1f;
        }

        /// <summary>
        /// Changes g's transform in place, so the caller must save and restore around it. Width
        /// grows as height shrinks by the same factor about the rect centre. (1 - left) runs 0..1,
        /// so the sine covers three half-turns, damped by left, peaking near 6% × strength.
        /// </summary>
        internal void ApplyJelly(Graphics g, RectangleF rect, string key, float strength)
        {
            float left;
            if (key == null || !pulses.TryGetValue(key, out left)) return;
            float wobble = (float)Math.Sin((1f - left) * Math.PI * 3) * left * 0.06f * strength;
            float cx = rect.X + rect.Width / 2f, cy = rect.Y + rect.Height / 2f;
            g.TranslateTransform(cx, cy);
            g.ScaleTransform(1f + wobble, 1f - wobble);
            g.TranslateTransform(-cx, -cy);
        }

        internal void PaintAmbient(Graphics g)
        {
            if (!Enabled) return;
            for (int i = 0; i < 3; i++)
            {
                double angle = (phase + i / 3.0) * Math.PI * 2;
                float x = 600f + (float)Math.Cos(angle) * (420f - i * 90f);
                float y = 360f + (float)Math.Sin(angle * 2) * (120f + i * 40f);
                RectangleF glow = new RectangleF(x - 160f, y - 110f, 320f, 220f);
                using (GraphicsPath path = new GraphicsPath())
                {
                    path.AddEllipse(glow);
                    using (PathGradientBrush brush = new PathGradientBrush(path))
                    {
                        brush.CenterColor = Color.FromArgb(26, 150, 232, 255);
                        brush.SurroundColors = new[] { Color.FromArgb(0, 150, 232, 255) };
                        g.FillPath(brush, path);
                    }
                }
            }
        }

        internal void PaintCardSheen(Graphics g, RectangleF rect, int index)
        {
            if (!Enabled || rect.Width <= 0f || rect.Height <= 0f) return;
            // Travel lies in [0, 1.5), and index × 0.23 staggers the cards. The band's left edge
            // runs from 0.4 widths left of the card to about 1.4 widths in, so at travel 0 the
            // 0.35-wide band is fully off the card.
            float travel = (phase * 1.5f + index * 0.23f) % 1.5f;
            float x = rect.X - rect.Width * 0.4f + (rect.Width * 1.8f) * (travel / 1.5f);
            RectangleF band = new RectangleF(x, rect.Y, rect.Width * 0.35f, rect.Height);
            // Saved so the rounded-card clip set below is removed again by Restore.
            GraphicsState state = g.Save();
            using (GraphicsPath clip = SunsetPaint.RoundPath(rect, 14f)) g.SetClip(clip, CombineMode.Intersect);
            using (LinearGradientBrush sheen = new LinearGradientBrush(band, Color.FromArgb(0, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 20f))
            {
                ColorBlend blend = new ColorBlend();
                blend.Colors = new[] { Color.FromArgb(0, 255, 255, 255), Color.FromArgb(34, 226, 250, 255), Color.FromArgb(0, 255, 255, 255) };
                blend.Positions = new[] { 0f, 0.5f, 1f };
                sheen.InterpolationColors = blend;
                g.FillRectangle(sheen, band);
            }
            g.Restore(state);
        }
    }
}
