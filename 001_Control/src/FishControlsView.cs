/*
 * Builds the fish settings page: a summary card with count and overall-speed sliders, plus one
 * card per species for species 0–2, each with a checkbox and a speed slider. Speeds are shown as
 * integer slider ticks in tenths. SaveAndApply copies the control values into the shared settings
 * object, saves it to disk, and only after a successful save asks the bridge to apply it, showing
 * the outcome in the feedback label.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ShallowSeaControl
{
    internal sealed class FishControlsView : Panel
    {
        private readonly DesktopSettings settings;
        private readonly LivelyBridge bridge;
        private readonly TrackBar fishCount;
        private readonly TrackBar fishSpeed;
        private readonly Label feedback;
        /// <summary>
        /// Both arrays are filled by AddSpecies at positions 0–2 and read back by SaveAndApply
        /// using the same positions.
        /// </summary>
        private readonly CheckBox[] speciesEnabled = new CheckBox[3];
        private readonly TrackBar[] speciesSpeed = new TrackBar[3];

        public FishControlsView(DesktopSettings settings, LivelyBridge bridge)
        {
            this.settings = settings;
            this.bridge = bridge;
            BackColor = ControlPanelStyle.Background;

            Controls.Add(ControlPanelStyle.Label("鱼群设置",
                0, 0, 440, 43, 23f, true, ControlPanelStyle.Text));
            Controls.Add(ControlPanelStyle.Label("选择鱼种，并分别调整它们的游动速度", 2, 43, 680, 28, 10f, false, ControlPanelStyle.Muted));

            Panel summary = ControlPanelStyle.Card(0, 83, 709, 130);
            Controls.Add(summary);
            summary.Controls.Add(ControlPanelStyle.Label(
                "鱼的总数量", 18, 15, 250, 29, 11f, true, ControlPanelStyle.Text));

            // The 5–20 range matches the clamp Normalize applies to FishCount.
            fishCount = Slider(5, 20, settings.FishCount, 15, 44, 298);
            summary.Controls.Add(fishCount);
            Label countValue = ControlPanelStyle.Label(
                settings.FishCount.ToString(), 318, 45, 40, 31, 11f, true, ControlPanelStyle.Sea);
            summary.Controls.Add(countValue);
            fishCount.ValueChanged += delegate { countValue.Text = fishCount.Value.ToString(); };

            summary.Controls.Add(ControlPanelStyle.Label(
                "整体速度", 382, 15, 255, 29, 11f, true, ControlPanelStyle.Text));
            // The slider counts tenths, so ticks 5–30 stand for speeds 0.5–3.0, the same range
            // Normalize allows for FishSpeed.
            fishSpeed = Slider(5, 30, ToTick(settings.FishSpeed), 380, 44, 252);
            summary.Controls.Add(fishSpeed);
            Label speedValue = ControlPanelStyle.Label(
                FormatSpeed(settings.FishSpeed), 637, 45, 60, 31, 11f, true, ControlPanelStyle.Sea);
            summary.Controls.Add(speedValue);
            fishSpeed.ValueChanged += delegate { speedValue.Text = FormatSpeed(fishSpeed.Value / 10.0); };

            summary.Controls.Add(ControlPanelStyle.Label(
                "总数量与整体速度对所有已启用鱼种生效",
                18, 92, 655, 24, 9f, false, ControlPanelStyle.Muted));

            AddSpecies(0, 230, "蓝黄海鱼", Color.FromArgb(75, 158, 198),
                settings.Species0Enabled, settings.Species0Speed);
            AddSpecies(1, 336, "黑白海鱼", Color.FromArgb(73, 86, 101),
                settings.Species1Enabled, settings.Species1Speed);
            AddSpecies(2, 442, "橙白海鱼", Color.FromArgb(227, 129, 88),
                settings.Species2Enabled, settings.Species2Speed);

            feedback = ControlPanelStyle.Label(
                "三种鱼都关闭时，画面不会显示游鱼。", 1, 559, 490, 33, 9f, false, ControlPanelStyle.Muted);
            Controls.Add(feedback);

            Button save = ControlPanelStyle.Button(
                "保存并应用", 516, 552, 193, 45, true);
            save.Click += delegate { SaveAndApply(); };
            Controls.Add(save);
        }

        /// <summary>
        /// The index must be 0–2, the size of the control arrays. The value label and the slider's
        /// enabled state follow their controls through the handlers wired below.
        /// </summary>
        private void AddSpecies(int index, int top, string name, Color color, bool enabled, double speed)
        {
            Panel card = ControlPanelStyle.Card(0, top, 709, 92);
            Controls.Add(card);
            Panel swatch = new Panel();
            swatch.Left = 18; swatch.Top = 27; swatch.Width = 23; swatch.Height = 23;
            swatch.BackColor = color;
            card.Controls.Add(swatch);

            CheckBox check = new CheckBox();
            check.Left = 53; check.Top = 23; check.Width = 218; check.Height = 32;
            check.Text = name; check.Checked = enabled;
            check.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
            check.ForeColor = ControlPanelStyle.Text;
            check.Cursor = Cursors.Hand;
            card.Controls.Add(check);
            speciesEnabled[index] = check;

            card.Controls.Add(ControlPanelStyle.Label("游动速度", 292, 11, 120, 25, 9f, false, ControlPanelStyle.Muted));
            // Ticks 5–20 stand for speeds 0.5–2.0, matching the per-species clamp in Normalize.
            // Example: a stored speed of 1.5 starts at tick 15.
            TrackBar slider = Slider(5, 20, ToTick(speed), 289, 37, 315);
            slider.Enabled = enabled;
            card.Controls.Add(slider);
            speciesSpeed[index] = slider;
            Label value = ControlPanelStyle.Label(FormatSpeed(speed), 622, 38, 60, 30, 11f, true, ControlPanelStyle.Sea);
            card.Controls.Add(value);
            slider.ValueChanged += delegate { value.Text = FormatSpeed(slider.Value / 10.0); };
            // Unchecking only disables the slider. Its value is still saved by SaveAndApply.
            check.CheckedChanged += delegate { slider.Enabled = check.Checked; };
        }

        /// <summary>
        /// Only the first three species are written. Species 3–9 keep whatever values Load produced
        /// and are saved unchanged.
        /// </summary>
        private void SaveAndApply()
        {
            settings.FishCount = fishCount.Value;
            settings.FishSpeed = fishSpeed.Value / 10.0;
            settings.Species0Enabled = speciesEnabled[0].Checked;
            settings.Species1Enabled = speciesEnabled[1].Checked;
            settings.Species2Enabled = speciesEnabled[2].Checked;
            settings.Species0Speed = speciesSpeed[0].Value / 10.0;
            settings.Species1Speed = speciesSpeed[1].Value / 10.0;
            settings.Species2Speed = speciesSpeed[2].Value / 10.0;

            // When saving fails, the bridge is not called and the error message is shown instead.
            try { settings.Save(); }
            catch (Exception exception)
            {
                feedback.ForeColor = Color.Firebrick;
                feedback.Text = "保存失败：" + exception.Message;
                return;
            }

            BridgeResult result = bridge.ApplyFishSettings(settings);
            feedback.ForeColor = result.Success ? ControlPanelStyle.Sea : Color.FromArgb(166, 95, 61);
            // A failed apply still reports that the settings were saved locally, because the save
            // above has already succeeded.
            feedback.Text = result.Success
                ? result.Message
                : "已保存到本机；" + result.Message;
        }

        /// <summary>
        /// The initial value is clamped because TrackBar throws when Value lies outside
        /// Minimum..Maximum. Value is also set after both bounds in the initializer for the same
        /// reason.
        /// </summary>
        private static TrackBar Slider(int minimum, int maximum, int value,
            int left, int top, int width)
        {
            return new TrackBar
            {
                Left = left, Top = top, Width = width, Height = 44,
                Minimum = minimum, Maximum = maximum,
                Value = Math.Max(minimum, Math.Min(maximum, value)),
                TickStyle = TickStyle.None, BackColor = Color.White
            };
        }

        /// <summary>
        /// Converts a speed to a tenths tick. Example: 1.5 gives 15. Slider then clamps the tick to
        /// its own range.
        /// </summary>
        private static int ToTick(double speed)
        {
            return (int)Math.Round(speed * 10.0);
        }

        private static string FormatSpeed(double speed)
        {
            // Uses the current culture, so the decimal separator follows the system locale.
            return speed.ToString("0.0") + "×";
        }
    }
}
