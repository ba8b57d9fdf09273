/*
 * Draws a custom-painted control panel on a fixed 1200×750 art canvas, scaled and centred into
 * whatever size the control has, with three tabs (fish, themes, waves), a gear menu, window
 * buttons and a toast. Mouse positions are mapped back into art coordinates by ToArt and tested
 * against the same rectangles the paint methods use, so a layout change must be made in both
 * places. Edits are written straight into the shared DesktopSettings and then announced through
 * SettingsChanged or WaveSettingsChanged. Window and theme commands go out through
 * ActionRequested. A GelPanelMotion instance holds animation state under string keys such as
 * "card:0" or "slider:1", which both painting and input use. Keyboard focus is an integer id
 * shared by MoveKeyboardFocus, SetFocusTarget, PaintKeyboardFocus and OnKeyDown.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace ShallowSeaControl
{
    internal sealed class SunsetPanelView : Control
    {
        /// <summary>
        /// Five slider tracks in art coordinates. Index 0 is fish count, 1 is overall speed, and 2
        /// to 4 are the speeds of species 0 to 2. Painting, hit testing (padded 11 units sideways
        /// and 14 up and down) and the focus outline all read these same rectangles.
        /// </summary>
        static readonly RectangleF[] Sliders = new RectangleF[] {
            new RectangleF(934,132,214,7), new RectangleF(934,238,214,7),
            new RectangleF(985,356,125,7), new RectangleF(985,462,125,7), new RectangleF(985,568,125,7)
        };
        /// <summary>
        /// Enable toggles for species 0 to 2, in the same index order as the species cards and the
        /// Toggles-based hit test.
        /// </summary>
        static readonly RectangleF[] Toggles = new RectangleF[] {
            new RectangleF(1114,303,48,28), new RectangleF(1114,409,48,28), new RectangleF(1114,515,48,28)
        };
        /// <summary>
        /// Bottom-strip theme cards. The array index is the theme id sent with SelectTheme and
        /// compared with settings.WallpaperTheme.
        /// </summary>
        static readonly RectangleF[] ThemeGalleryRects = new RectangleF[] {
            new RectangleF(136,605,230,111), new RectangleF(385,605,230,111),
            new RectangleF(634,605,230,111), new RectangleF(883,605,230,111)
        };
        /// <summary>
        /// Sidebar theme cards shown on the themes tab, indexed the same way as ThemeGalleryRects.
        /// </summary>
        static readonly RectangleF[] ThemeDetailRects = new RectangleF[] {
            new RectangleF(884,68,294,115), new RectangleF(884,195,294,115),
            new RectangleF(884,322,294,115), new RectangleF(884,449,294,115)
        };
        /// <summary>
        /// Wave presets share the bottom strip (y 605) with the theme gallery. Only one of the two
        /// sets is painted and hit-tested at a time, depending on showWaves.
        /// </summary>
        static readonly RectangleF[] WavePresetRects = new RectangleF[] { new RectangleF(136,605,310,111), new RectangleF(461,605,310,111), new RectangleF(786,605,310,111) };
        /// <summary>
        /// The full width of this track maps the wave strength range 0.0 to 2.0.
        /// </summary>
        static readonly RectangleF WaveSliderTrack = new RectangleF(912,171,235,7);
        /// <summary>
        /// Indexed by preset position. Preset 2 is stored in settings as wave mode 5, not 2.
        /// </summary>
        static readonly string[] WaveTitles = new string[] { "实时天气", "微风", "狂风暴雨" };
        static readonly string[] WaveDescriptions = new string[] { "风速决定海浪", "轻柔起伏，降雨跟随天气", "巨浪与浪花" };
        static readonly string[] ThemeTitles = new string[] { "浅海 · 免费", "沉船浅海 · 免费", "深海剧场 · 免费", "玄岩珊瑚 · 付费" };
        static readonly Color Ink = Color.FromArgb(240,250,255);
        static readonly Color Coral = Color.FromArgb(169,255,237);
        static readonly Color Muted = Color.FromArgb(171,204,220);
        /// <summary>
        /// Shared settings object that this control mutates directly. Owners learn of changes only
        /// through the events below.
        /// </summary>
        readonly DesktopSettings settings;
        readonly Image deepSea, warmReef, shipwreckReef, theaterReef, basaltReef, dreamReef;
        readonly Image[] fish, themeGalleryArt, themeDetailArt;
        /// <summary>
        /// gelCard is a pre-rendered card background and shellCache a pre-rendered full-canvas
        /// backdrop. Both are built once in the constructor and blitted on every paint.
        /// </summary>
        readonly Bitmap gelCard, shellCache;
        readonly Timer toastTimer;
        readonly Timer animationTimer;
        /// <summary>
        /// Animation state keyed by strings. Jelly deformation and sheen are looked up by the same
        /// keys that Pulse is called with.
        /// </summary>
        readonly GelPanelMotion motion;
        bool showThemes;
        bool showWaves;
        bool gearOpen;
        bool clickFeedingEnabled;
        string statusText="";
        string updateStatusText = "";
        string toastText="";
        bool toastError;
        bool showKeyboardFocus;
        /// <summary>
        /// A value of -1 means none. focusedSlider and focusedToggle are derived from focusTarget
        /// only inside SetFocusTarget, so assign focusTarget through that method.
        /// </summary>
        int activeSlider=-1, focusedSlider=-1, focusedToggle=-1, focusTarget=-1;
        /// <summary>
        /// Value captured at mouse-down, so OnMouseUp can skip committing when a drag ended where
        /// it started.
        /// </summary>
        double dragStartValue;
        bool activeWaveSlider;
        double waveDragStartValue;

        internal event EventHandler<SunsetActionEventArgs> ActionRequested;
        internal event EventHandler SettingsChanged;
        internal event EventHandler<WaveSettingsEventArgs> WaveSettingsChanged;
        /// <summary>
        /// Setting either tab flag clears the other flag and closes the gear menu. ShowThemes=false
        /// therefore returns to the fish tab even from the waves tab.
        /// </summary>
        internal bool ShowThemes { get { return showThemes; } set { showThemes=value; showWaves=false; gearOpen=false; Invalidate(); } }
        internal bool ShowWaves { get { return showWaves; } set { showWaves=value; showThemes=false; gearOpen=false; Invalidate(); } }
        internal bool ShowSettingsMenu { get { return gearOpen; } set { gearOpen=value; Invalidate(); } }
        internal bool ClickFeedingEnabled { get { return clickFeedingEnabled; } set { clickFeedingEnabled=value; Invalidate(); } }
        /// <summary>
        /// Null is stored as an empty string, so paint code can use the value without a null check.
        /// </summary>
        internal string StatusText { get { return statusText; } set { statusText=value ?? ""; Invalidate(); } }
        internal string UpdateStatusText { get { return updateStatusText; } set { updateStatusText=value ?? ""; Invalidate(); } }

        internal SunsetPanelView(DesktopSettings settings) {
            this.settings=settings;
            // Double buffering with all painting done in WM_PAINT avoids flicker. Selectable
            // together with TabStop lets the control take keyboard focus for the custom Tab
            // handling.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,true);
            TabStop=true;
            AccessibleName="浅海鱼群控制面板";
            AccessibleRole=AccessibleRole.Pane;
            BackColor=Color.FromArgb(6,23,40);
            // Assets are read from the application directory. A missing file yields null, and
            // every draw site checks for null or passes the image to helpers.
            string root=AppDomain.CurrentDomain.BaseDirectory;
            deepSea=LoadImage(Path.Combine(root,"deep-sea-theater-background.png"));
            warmReef=LoadImage(Path.Combine(root,"thumbnail.png"));
            shipwreckReef=LoadImage(Path.Combine(root,"reef-shipwreck.png"));
            theaterReef=LoadImage(Path.Combine(root,"reef-theater.png"));
            basaltReef=LoadImage(Path.Combine(root,"reef-basalt.png"));
            dreamReef=LoadImage(Path.Combine(root,"reef-dream.png"));
            fish=new Image[] { LoadImage(Path.Combine(root,"fish-blue-yellow.png")), LoadImage(Path.Combine(root,"fish-black-white.png")), LoadImage(Path.Combine(root,"fish-orange-white.png")) };
            themeGalleryArt=new Image[4];
            themeDetailArt=new Image[4];
            // Each theme image is pre-scaled once into a gallery bitmap (460×222) and a detail
            // bitmap (560×202). Painting then draws these smaller copies instead of the full
            // source. The result is null when the source file is absent.
            for(int index=0; index<4; index++) { themeGalleryArt[index]=CreateCardArt(ThemeImage(index), 460, 222); themeDetailArt[index]=CreateCardArt(ThemeImage(index), 560, 202); }
            // The 306×111 bitmap holds a 294×99 card plus a 6-unit margin on every side for the
            // card's edge effects. PaintGelCard subtracts that 6 to place it back on the card
            // rectangle.
            gelCard=new Bitmap(306,111);
            using(Image shell=LoadImage(Path.Combine(root,"gel-download-shell.png")))
            using(Graphics g=Graphics.FromImage(gelCard)) { g.SmoothingMode=SmoothingMode.AntiAlias; g.InterpolationMode=InterpolationMode.HighQualityBicubic; AquariumPanelPaint.PaintGlassCard(g,new RectangleF(6,6,294,99),shell); }
            // Static backdrop rendered at the art size. OnPaint draws it unscaled after the scale
            // transform has been applied.
            shellCache=new Bitmap(1200,750);
            using(Graphics g=Graphics.FromImage(shellCache)) {
                g.SmoothingMode=SmoothingMode.AntiAlias;
                g.InterpolationMode=InterpolationMode.HighQualityBicubic;
                AquariumPanelPaint.PaintShell(g,deepSea,warmReef);
                AquariumPanelPaint.PaintFooter(g);
            }
            motion=new GelPanelMotion();
            animationTimer=new Timer(); animationTimer.Interval=100;
            // Each tick advances the motion state. The tick runs every 25 ms while a pulse is
            // active and drops back to 100 ms afterwards.
            animationTimer.Tick+=delegate { motion.Advance(); animationTimer.Interval=motion.HasActivePulse?25:100; Invalidate(); };
            // Starts ambient animation only if the control is already visible. Later visibility
            // changes are handled in OnVisibleChanged.
            if(Visible && motion.Enabled) animationTimer.Start();
            // One-shot timer that hides the toast 4.3 seconds after it is shown.
            toastTimer=new Timer(); toastTimer.Interval=4300;
            toastTimer.Tick+=delegate { toastTimer.Stop(); toastText=""; Invalidate(); };
        }
        /// <summary>
        /// Restarts the countdown for each new message. An empty or null message clears the toast
        /// without starting the timer.
        /// </summary>
        internal void ShowToast(string message,bool error) { toastText=message ?? ""; toastError=error; toastTimer.Stop(); if(toastText.Length>0) toastTimer.Start(); Invalidate(); }
        /// <summary>
        /// Copies the decoded image into a new Bitmap so the file is released when the original is
        /// disposed. Returns null for a missing path.
        /// </summary>
        static Image LoadImage(string path) {
            if(!File.Exists(path)) return null;
            using(Image image=Image.FromFile(path)) return new Bitmap(image);
        }
        /// <summary>
        /// Renders source cover-fitted into a new width×height bitmap with no corner rounding.
        /// Returns null when there is no source image.
        /// </summary>
        static Image CreateCardArt(Image source, int width, int height) {
            if(source==null) return null;
            Bitmap image=new Bitmap(width,height);
            using(Graphics g=Graphics.FromImage(image)) {
                g.InterpolationMode=InterpolationMode.HighQualityBicubic;
                SunsetPaint.DrawImageCoverRound(g,source,new RectangleF(0,0,width,height),0);
            }
            return image;
        }
        /// <summary>
        /// Starts a jelly pulse on key and switches the timer to the fast 25 ms interval. The timer
        /// only runs when motion is enabled.
        /// </summary>
        void Pulse(string key) { motion.Pulse(key); if(motion.Enabled) { animationTimer.Interval=25; animationTimer.Start(); } Invalidate(); }

        void PaintGelCard(Graphics graphics, RectangleF rect)
        {
            // Offsets by the 6-unit margin baked into gelCard. For a card at (884,68) the bitmap
            // is drawn at (878,62).
            graphics.DrawImageUnscaled(gelCard,(int)rect.X-6,(int)rect.Y-6);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Guards against this override running before the constructor has created the timer.
            if(animationTimer==null) return;
            if(Visible && motion.Enabled) animationTimer.Start();
            else animationTimer.Stop();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g=e.Graphics;
            g.SmoothingMode=SmoothingMode.AntiAlias;
            g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.PixelOffsetMode=PixelOffsetMode.HighQuality;
            using(SolidBrush background=new SolidBrush(Color.FromArgb(6,23,40))) g.FillRectangle(background,ClientRectangle);
            // Uniform scale that fits the canvas with letterboxing. Example: a 1800×900 client
            // gives scale min(1.5, 1.2) = 1.2, a 1440×900 drawing, offsetX 180 and offsetY 0.
            float scale=Math.Min(Width/1200f,Height/750f);
            float offsetX=(Width-1200*scale)/2f, offsetY=(Height-750*scale)/2f;
            // Transforms are confined between Save and Restore so nothing leaks to later painting.
            GraphicsState state=g.Save();
            g.TranslateTransform(offsetX,offsetY);
            g.ScaleTransform(scale,scale);
            // Paint order sets stacking. Later layers (gear menu, focus outline, toast) draw on
            // top of the cards and gallery.
            g.DrawImageUnscaled(shellCache,0,0);
            motion.PaintAmbient(g);
            PaintHeader(g);
            // The waves tab takes precedence over the themes tab, matching the precedence used in
            // tabIndex and in input handling.
            if(showWaves) PaintWaveSidebar(g);
            else if(showThemes) PaintThemeSidebar(g);
            else PaintFish(g);
            if(showWaves) PaintWaveGallery(g);
            else PaintThemeGallery(g);
            if(gearOpen) PaintGearMenu(g);
            PaintKeyboardFocus(g);
            if(toastText.Length>0) PaintToast(g);
            g.Restore(state);
        }
        void PaintHeader(Graphics g) {
            DeepSeaPanelScene.PaintCoralMark(g,48,25);
            SunsetPaint.DrawText(g,"浅海鱼群",95,21,230,36,18,true,Ink,StringAlignment.Near,StringAlignment.Center);
            // The waves tab is index 2, themes 1 and fish 0.
            int tabIndex=showWaves ? 2 : showThemes ? 1 : 0;
            using(SolidBrush track=new SolidBrush(Color.FromArgb(210,3,31,56))) SunsetPaint.FillRound(g,track,new RectangleF(424,23,360,37),19);
            // The pill slides in 120-unit steps from x 424. Tab 2 puts it at x 664, matching the
            // tab hit rectangles in OnMouseDown.
            RectangleF selected=new RectangleF(424+tabIndex*120,23,120,37);
            GraphicsState tabGestureState=g.Save();
            // The pill and the selected label are deformed with the same "tab:" key, so they move
            // together.
            motion.ApplyJelly(g,selected,"tab:"+tabIndex,.85f);
            using(LinearGradientBrush fill=new LinearGradientBrush(selected,Color.FromArgb(235,54,150,207),Color.FromArgb(238,18,92,157),90))
                SunsetPaint.FillRound(g,fill,selected,19);
            using(Pen border=new Pen(Color.FromArgb(218,216,250,255),1.2f)) SunsetPaint.StrokeRound(g,border,selected,19);
            g.Restore(tabGestureState);
            string[] titles=new string[] { "鱼群","主题","海浪" };
            for(int index=0; index<titles.Length; index++) {
                GraphicsState gestureState=g.Save();
                // Only the selected tab's label receives the jelly transform. The other labels
                // stay still.
                if(index==tabIndex) motion.ApplyJelly(g,selected,"tab:"+index,.85f);
                SunsetPaint.DrawText(g,titles[index],424+120f*index,23,120,37,13.5f,true,tabIndex==index ? Color.White : Muted,StringAlignment.Center,StringAlignment.Center);
                g.Restore(gestureState);
            }
            GraphicsState gearState=g.Save();
            motion.ApplyJelly(g,new RectangleF(966,18,48,47),"gear",.8f);
            DrawGear(g,976,32);
            g.Restore(gearState);
            // The divider and icons after it mark the minimize, maximize and close buttons, whose
            // hit boxes start at x 1027, 1074 and 1121 in OnMouseDown.
            using(Pen divider=new Pen(Color.FromArgb(93,192,228,244),1)) g.DrawLine(divider,1016,30,1016,55);
            using(Pen icon=new Pen(Color.FromArgb(224,225,246,255),1.6f)) {
                g.DrawLine(icon,1038,44,1053,44); g.DrawRectangle(icon,1086,38,12,12);
                g.DrawLine(icon,1138,38,1150,50); g.DrawLine(icon,1150,38,1138,50);
            }
        }
        /// <summary>
        /// The gear centre is at (x+10.5, y+10.5). Eight teeth are drawn at 45-degree steps, each
        /// running from radius 9 out to radius 11.5.
        /// </summary>
        static void DrawGear(Graphics g,float x,float y)
        {
            using(Pen pen=new Pen(Color.FromArgb(229,230,248,255),1.8f))
            {
                g.DrawEllipse(pen,x+5,y+5,11,11);
                g.DrawEllipse(pen,x+8.5f,y+8.5f,4,4);
                for(int i=0;i<8;i++)
                {
                    double angle=i*Math.PI/4;
                    g.DrawLine(pen,x+10.5f+(float)Math.Cos(angle)*9,y+10.5f+(float)Math.Sin(angle)*9,
                        x+10.5f+(float)Math.Cos(angle)*11.5f,y+10.5f+(float)Math.Sin(angle)*11.5f);
                }
            }
        }
        void PaintFish(Graphics g) {
            PaintGlobalCards(g); PaintSpeciesCards(g);
        }
        void PaintGlobalCards(Graphics g) {
            RectangleF cardOne=new RectangleF(884,68,294,99), cardTwo=new RectangleF(884,174,294,99);
            // Each card's jelly transform is saved and restored separately. The slider's own
            // transform nests inside it.
            GraphicsState state=g.Save(); motion.ApplyJelly(g,cardOne,"card:0",.45f); PaintGelCard(g,cardOne); motion.PaintCardSheen(g,cardOne,0);
            DrawFishSymbol(g,912,97); SunsetPaint.DrawText(g,"鱼的数量",963,85,144,33,13.5f,true,Ink,StringAlignment.Near,StringAlignment.Center);
            SunsetPaint.DrawText(g,settings.FishCount.ToString(),1122,85,35,33,14,true,Ink,StringAlignment.Far,StringAlignment.Center);
            // Fish count 5 to 20 maps onto 0 to 1 as (count-5)/15. A count of 11 places the thumb
            // at 0.4.
            GraphicsState ss=g.Save(); motion.ApplyJelly(g,Sliders[0],"slider:0",.9f); SunsetPaint.DrawSlider(g,Sliders[0],(settings.FishCount-5)/15f,true); g.Restore(ss);
            g.Restore(state);
            state=g.Save(); motion.ApplyJelly(g,cardTwo,"card:1",.45f); PaintGelCard(g,cardTwo); motion.PaintCardSheen(g,cardTwo,1);
            DrawSpeedWave(g,915,205); SunsetPaint.DrawText(g,"整体速度",963,191,144,33,13.5f,true,Ink,StringAlignment.Near,StringAlignment.Center);
            SunsetPaint.DrawText(g,SpeedText(settings.FishSpeed),1105,191,52,33,14,true,Ink,StringAlignment.Far,StringAlignment.Center);
            // Overall speed 0.5 to 3.0 maps as (speed-0.5)/2.5. A speed of 1.5 gives 0.4.
            ss=g.Save(); motion.ApplyJelly(g,Sliders[1],"slider:1",.9f); SunsetPaint.DrawSlider(g,Sliders[1],(float)((settings.FishSpeed-.5)/2.5),true); g.Restore(ss);
            g.Restore(state);
        }
        static void DrawFishSymbol(Graphics g,float x,float y) {
            using(SolidBrush body=new SolidBrush(Color.FromArgb(222,234,253,255))) {
                g.FillEllipse(body,x+9,y,25,15);
                g.FillPolygon(body,new PointF[]{new PointF(x+10,y+7),new PointF(x,y+1),new PointF(x+2,y+14)});
            }
            using(SolidBrush eye=new SolidBrush(Color.FromArgb(31,102,143))) g.FillEllipse(eye,x+29,y+5,2.5f,2.5f);
        }
        static void DrawSpeedWave(Graphics g,float x,float y) {
            using(Pen pen=new Pen(Color.FromArgb(221,234,253,255),1.8f))
                g.DrawLines(pen,new PointF[]{new PointF(x,y+8),new PointF(x+7,y+8),new PointF(x+11,y),
                    new PointF(x+17,y+16),new PointF(x+21,y+7),new PointF(x+30,y+7)});
        }
        void PaintSpeciesCards(Graphics g) {
            // Cards sit 106 units apart starting at y 280. This matches the generic card hit test
            // in OnMouseDown (68 + i×106), where i = 2 to 4 are these species cards.
            RectangleF[] rects=new RectangleF[] { new RectangleF(884,280,294,99),new RectangleF(884,386,294,99),new RectangleF(884,492,294,99) };
            string[] titles=new string[] { "蓝黄海鱼","黑白海鱼","橙白海鱼" };
            for(int i=0;i<3;i++) {
                GraphicsState state=g.Save(); motion.ApplyJelly(g,rects[i],"card:"+(i+2),.45f); PaintGelCard(g,rects[i]); motion.PaintCardSheen(g,rects[i],i+2);
                if(fish[i]!=null) g.DrawImage(fish[i],rects[i].X+21,rects[i].Y+18,57,31);
                SunsetPaint.DrawText(g,titles[i],rects[i].X+89,rects[i].Y+17,135,31,13.5f,true,Ink,StringAlignment.Near,StringAlignment.Center);
                GraphicsState tt=g.Save(); motion.ApplyJelly(g,Toggles[i],"toggle:"+i,1); SunsetPaint.DrawToggle(g,Toggles[i],IsEnabled(i)); g.Restore(tt);
                SunsetPaint.DrawText(g,"游动速度",rects[i].X+24,rects[i].Y+59,85,25,11.5f,false,Ink,StringAlignment.Near,StringAlignment.Center);
                // Species speed 0.5 to 2.0 maps as (speed-0.5)/1.5. The slider is drawn in its
                // disabled look when the species is off.
                GraphicsState ss=g.Save(); motion.ApplyJelly(g,Sliders[i+2],"slider:"+(i+2),.9f); SunsetPaint.DrawSlider(g,Sliders[i+2],(float)((SpeciesSpeed(i)-.5)/1.5),IsEnabled(i)); g.Restore(ss);
                SunsetPaint.DrawText(g,SpeedText(SpeciesSpeed(i)),rects[i].Right-61,rects[i].Y+59,46,25,11.5f,false,Ink,StringAlignment.Far,StringAlignment.Center);
                g.Restore(state);
            }
        }
        /// <summary>
        /// Row positions here line up with the gear-menu hit bands in OnMouseDown and the focus
        /// rectangles for ids 17, 20, 21 and 28.
        /// </summary>
        void PaintGearMenu(Graphics g) {
            RectangleF rect=new RectangleF(917,48,269,221);
            using(SolidBrush shadow=new SolidBrush(Color.FromArgb(149,0,12,29))) SunsetPaint.FillRound(g,shadow,new RectangleF(rect.X-2,rect.Y+5,rect.Width+2,rect.Height+2),16);
            using(SolidBrush fill=new SolidBrush(Color.FromArgb(251,6,29,53))) SunsetPaint.FillRound(g,fill,rect,15);
            using(Pen border=new Pen(Color.FromArgb(181,174,238,255),1.5f)) SunsetPaint.StrokeRound(g,border,rect,15);
            using(Pen reflection=new Pen(Color.FromArgb(196,236,255,255),1.8f)) g.DrawArc(reflection,rect.X+7,rect.Y+6,40,37,184,82);
            SunsetPaint.DrawText(g,"运行状态",934,55,220,24,10.5f,true,Ink,StringAlignment.Near,StringAlignment.Center);
            SunsetPaint.DrawText(g,statusText,934,79,236,23,9f,false,Muted,StringAlignment.Near,StringAlignment.Center);
            using(Pen divider=new Pen(Color.FromArgb(99,165,218,241),1)) g.DrawLine(divider,933,106,1170,106);
            SunsetPaint.DrawText(g,"启用浅海壁纸",934,111,236,32,10.5f,false,Ink,StringAlignment.Near,StringAlignment.Center);
            SunsetPaint.DrawText(g,"检查更新",934,149,236,31,10.5f,false,Ink,StringAlignment.Near,StringAlignment.Center);
            using(Pen divider=new Pen(Color.FromArgb(99,165,218,241),1)) g.DrawLine(divider,933,189,1170,189);
            SunsetPaint.DrawText(g,"任务栏透明",934,196,170,27,10.5f,false,Ink,StringAlignment.Near,StringAlignment.Center);
            // Shows the current taskbar setting only. Clicking this row raises
            // ToggleTaskbarTransparency rather than changing the setting here.
            SunsetPaint.DrawToggle(g,new RectangleF(1117,196,50,27),settings.TaskbarTransparencyEnabled);
            using(Pen divider=new Pen(Color.FromArgb(99,165,218,241),1)) g.DrawLine(divider,933,230,1170,230);
            SunsetPaint.DrawText(g,"单击投喂",934,235,170,27,10.5f,false,Ink,StringAlignment.Near,StringAlignment.Center);
            SunsetPaint.DrawToggle(g,new RectangleF(1117,235,50,27),clickFeedingEnabled);
        }
        void PaintToast(Graphics g) {
            RectangleF rect=new RectangleF(755,308,415,36);
            // The fill colour depends on the error flag set by ShowToast.
            using(SolidBrush fill=new SolidBrush(toastError ? Color.FromArgb(229,123,63,71) : Color.FromArgb(234,13,66,103))) SunsetPaint.FillRound(g,fill,rect,17);
            SunsetPaint.DrawText(g,toastText,rect.X+12,rect.Y,rect.Width-24,rect.Height,9.5f,false,Color.White,StringAlignment.Center,StringAlignment.Center);
        }
        /// <summary>
        /// Formats with one decimal and a multiplication sign, so 1 becomes "1.0×". The decimal
        /// separator follows the current culture.
        /// </summary>
        static string SpeedText(double value) { return value.ToString("0.0")+"×"; }

        void PaintThemeGallery(Graphics g)
        {
            SunsetPaint.DrawText(g,"壁纸主题",43,608,90,28,13,true,Ink,StringAlignment.Near,StringAlignment.Center);
            for(int i=0;i<ThemeGalleryRects.Length;i++) {
                GraphicsState state=g.Save(); motion.ApplyJelly(g,ThemeGalleryRects[i],"theme:"+i,.8f);
                // The highlight follows settings.WallpaperTheme, not the last card clicked.
                DrawThemeThumb(g,themeGalleryArt[i],ThemeGalleryRects[i],ThemeTitles[i],true,settings.WallpaperTheme==i);
                g.Restore(state);
            }
        }
        /// <summary>
        /// The shade alpha is 45 when selected, 77 when unlocked and 125 when locked. A selected
        /// title is narrowed by 100 units to leave room for the badge pill at the bottom right.
        /// </summary>
        static void DrawThemeThumb(Graphics g,Image art,RectangleF rect,string title,bool unlocked,bool selected)
        {
            SunsetPaint.DrawImageCoverRound(g,art,rect,14);
            using(SolidBrush shade=new SolidBrush(Color.FromArgb(selected?45:(unlocked?77:125),2,20,42))) SunsetPaint.FillRound(g,shade,rect,14);
            if(selected)
            {
                using(Pen glow=new Pen(Color.FromArgb(72,108,255,224),5)) SunsetPaint.StrokeRound(g,glow,rect,14);
                using(Pen border=new Pen(Color.FromArgb(215,226,255,255),1.7f)) SunsetPaint.StrokeRound(g,border,rect,14);
                using(SolidBrush badge=new SolidBrush(Color.FromArgb(57,120,255,229))) g.FillEllipse(badge,rect.Right-42,rect.Top+4,38,38);
                using(SolidBrush fill=new SolidBrush(Coral)) g.FillEllipse(fill,rect.Right-36,rect.Top+10,26,26);
                using(Pen check=new Pen(Color.FromArgb(12,75,76),2.4f))
                    g.DrawLines(check,new PointF[] { new PointF(rect.Right-30,rect.Top+22), new PointF(rect.Right-25,rect.Top+27), new PointF(rect.Right-17,rect.Top+18) });
            }
            else if(!unlocked)
            {
                // Centres the 20-unit-wide lock by starting it half the card width minus 9 from
                // the left edge.
                DrawLock(g,rect.Left+rect.Width/2-9,rect.Top+35);
                SunsetPaint.DrawText(g,"敬请期待",rect.Left,rect.Top+88,rect.Width,20,10.5f,false,Color.FromArgb(208,226,238),StringAlignment.Center,StringAlignment.Center);
            }
            SunsetPaint.DrawText(g,title,rect.Left+15,rect.Bottom-34,selected ? rect.Width-100 : rect.Width-30,27,11.5f,true,Color.White,StringAlignment.Near,StringAlignment.Center);
            if(selected)
            {
                RectangleF pill=new RectangleF(rect.Right-78,rect.Bottom-34,66,25);
                using(Pen pillBorder=new Pen(Coral,1)) SunsetPaint.StrokeRound(g,pillBorder,pill,13);
                SunsetPaint.DrawText(g,"使用中",pill.X,pill.Y,pill.Width,pill.Height,9,true,Color.White,StringAlignment.Center,StringAlignment.Center);
            }
        }
        /// <summary>
        /// Draws a padlock with its top-left corner at (x, y), about 20 units wide and 29 tall.
        /// </summary>
        static void DrawLock(Graphics g,float x,float y)
        {
            using(Pen wire=new Pen(Color.White,2.6f)) {
                g.DrawArc(wire,x+4,y,12,15,180,180); g.DrawLine(wire,x+4,y+8,x+4,y+12); g.DrawLine(wire,x+16,y+8,x+16,y+12);
            }
            using(SolidBrush body=new SolidBrush(Color.White)) SunsetPaint.FillRound(g,body,new RectangleF(x,y+11,20,18),3);
            using(SolidBrush dot=new SolidBrush(Color.FromArgb(15,57,84))) { g.FillEllipse(dot,x+8,y+16,4,4); g.FillRectangle(dot,x+9.3f,y+18,1.5f,5); }
        }
        void PaintThemeSidebar(Graphics g)
        {
            for(int i=0;i<ThemeDetailRects.Length;i++) {
                GraphicsState state=g.Save(); motion.ApplyJelly(g,ThemeDetailRects[i],"theme:"+i,.8f);
                DrawThemeDetail(g,themeDetailArt[i],ThemeDetailRects[i],ThemeTitles[i],true,settings.WallpaperTheme==i);
                g.Restore(state);
            }
        }
        /// <summary>
        /// Artwork is inset 7 units inside a glass card. The right-hand label switches between an
        /// in-use text and a tap-to-switch text depending on the selected flag.
        /// </summary>
        static void DrawThemeDetail(Graphics g,Image art,RectangleF rect,string name,bool unlocked,bool selected)
        {
            AquariumPanelPaint.PaintGlassCard(g,rect,null);
            RectangleF artRect=new RectangleF(rect.X+7,rect.Y+7,rect.Width-14,rect.Height-14);
            SunsetPaint.DrawImageCoverRound(g,art,artRect,23);
            using(SolidBrush shade=new SolidBrush(Color.FromArgb(64,0,28,52))) SunsetPaint.FillRound(g,shade,artRect,23);
            if(selected) using(Pen pen=new Pen(Coral,2)) SunsetPaint.StrokeRound(g,pen,artRect,23);
            SunsetPaint.DrawText(g,name,rect.X+24,rect.Bottom-48,rect.Width-115,29,13,true,Ink,StringAlignment.Near,StringAlignment.Center);
            SunsetPaint.DrawText(g,selected ? "使用中" : "点击切换",rect.Right-91,rect.Bottom-48,68,29,10,true,selected ? Coral : Color.White,StringAlignment.Center,StringAlignment.Center);
        }
        /// <summary>
        /// Indices 0 and 1 map to their own species. Any other index falls to species 2.
        /// SpeciesSpeed, SetEnabled and SetSpeciesSpeed use the same mapping.
        /// </summary>
        bool IsEnabled(int index) { return index==1?settings.Species1Enabled:(index==0?settings.Species0Enabled:settings.Species2Enabled); }
        double SpeciesSpeed(int index) { return index==1?settings.Species1Speed:(index==0?settings.Species0Speed:settings.Species2Speed); }
        /// <summary>
        /// Inverse of the OnPaint transform. With a 1800×900 client (scale 1.2, offset 180,0), the
        /// screen point (780,450) maps to art point (500,375).
        /// </summary>
        PointF ToArt(Point point)
        {
            float scale=Math.Min(Width/1200f,Height/750f);
            float x=(Width-1200*scale)/2f, y=(Height-750*scale)/2f;
            return new PointF((point.X-x)/scale,(point.Y-y)/scale);
        }
        /// <summary>
        /// Edges count as inside, so a point exactly on the boundary between two adjacent
        /// rectangles hits the one tested first.
        /// </summary>
        static bool Inside(PointF point,float x,float y,float w,float h)
        { return point.X>=x && point.X<=x+w && point.Y>=y && point.Y<=y+h; }
        /// <summary>
        /// A theme id of -1 marks actions that are not tied to a theme.
        /// </summary>
        void Request(SunsetAction action) { if(ActionRequested!=null) ActionRequested(this,new SunsetActionEventArgs(action,-1)); }
        void Request(SunsetAction action,int themeId) { if(ActionRequested!=null) ActionRequested(this,new SunsetActionEventArgs(action,themeId)); }
        /// <summary>
        /// Fires SettingsChanged after fish settings have already been written into the shared
        /// settings object.
        /// </summary>
        void CommitSettings() { if(SettingsChanged!=null) SettingsChanged(this,EventArgs.Empty); Invalidate(); }
        /// <summary>
        /// Hit tests run in a fixed priority order: window buttons, gear, open gear menu, tabs,
        /// header drag strip, then content for the current tab. Each matched branch returns, so
        /// reordering changes which target wins where regions overlap.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if(e.Button!=MouseButtons.Left) return;
            Focus();
            // Mouse use hides the dashed keyboard focus outline until the next key press or Tab.
            showKeyboardFocus=false;
            PointF p=ToArt(e.Location);
            if(Inside(p,1121,18,54,47)) { SetFocusTarget(5); Request(SunsetAction.Close); return; }
            if(Inside(p,1074,18,47,47)) { SetFocusTarget(4); Request(SunsetAction.Maximize); return; }
            if(Inside(p,1027,18,47,47)) { SetFocusTarget(3); Request(SunsetAction.Minimize); return; }
            if(Inside(p,966,18,48,47)) { SetFocusTarget(2); Pulse("gear"); gearOpen=!gearOpen; Invalidate(); return; }
            // Any left click while the menu is open closes it. A click outside its rows then falls
            // through to the normal hit tests below.
            if(gearOpen)
            {
                gearOpen=false; Invalidate();
                if(Inside(p,917,108,269,39)) { SetFocusTarget(2); Request(SunsetAction.ActivateWallpaper); return; }
                if(Inside(p,917,147,269,41)) { SetFocusTarget(2); Request(SunsetAction.CheckForUpdates); return; }
                if(Inside(p,917,189,269,42)) { SetFocusTarget(2); Request(SunsetAction.ToggleTaskbarTransparency); return; }
                if(Inside(p,917,231,269,38)) { SetFocusTarget(2); Request(SunsetAction.ToggleClickFeeding); return; }
            }
            if(Inside(p,424,23,120,37)) { SetFocusTarget(0); Pulse("tab:0"); ShowThemes=false; return; }
            if(Inside(p,544,23,120,37)) { SetFocusTarget(1); Pulse("tab:1"); ShowThemes=true; return; }
            if(Inside(p,664,23,120,37)) { SetFocusTarget(22); Pulse("tab:2"); ShowWaves=true; return; }
            // Any header click not caught by the buttons or tabs above starts a window drag.
            if(Inside(p,0,0,1200,68)) { Request(SunsetAction.DragWindow); return; }
            // The waves tab returns here whether or not something was hit, so fish controls
            // underneath cannot react.
            if(showWaves)
            {
                int waveIndex=WavePresetIndex(p);
                if(waveIndex>=0) { SetFocusTarget(23+waveIndex); SelectWavePreset(waveIndex); return; }
                if(HitsWaveSlider(p))
                {
                    SetFocusTarget(26);
                    Pulse("wave-slider");
                    activeWaveSlider=true;
                    waveDragStartValue=settings.SeaWaveStrength;
                    // Mouse capture keeps OnMouseMove and OnMouseUp arriving while the drag leaves
                    // the control.
                    Capture=true;
                    UpdateWaveSlider(p);
                }
                return;
            }
            // The sidebar and gallery cards select the same theme index, and each gets the same
            // focus id.
            if(showThemes)
            {
                for(int i=0;i<ThemeDetailRects.Length;i++) if(Inside(p,ThemeDetailRects[i].X,ThemeDetailRects[i].Y,ThemeDetailRects[i].Width,ThemeDetailRects[i].Height)) { SetFocusTarget(ThemeFocusTarget(i)); ActivateThemeCard(i); break; }
                for(int i=0;i<ThemeGalleryRects.Length;i++) if(Inside(p,ThemeGalleryRects[i].X,ThemeGalleryRects[i].Y,ThemeGalleryRects[i].Width,ThemeGalleryRects[i].Height)) { SetFocusTarget(ThemeFocusTarget(i)); ActivateThemeCard(i); break; }
                return;
            }
            // Visual pulse only. A click that lands on a card but not on a toggle or slider
            // changes no settings.
            for(int i=0;i<5;i++) if(Inside(p,884,68+i*106,294,99)) { Pulse("card:"+i); break; }
            for(int i=0;i<Toggles.Length;i++) if(Inside(p,Toggles[i].X,Toggles[i].Y,Toggles[i].Width,Toggles[i].Height))
                {
                    Pulse("toggle:"+i); SetEnabled(i,!IsEnabled(i));
                    SetFocusTarget(8+i*2);
                    CommitSettings(); return;
                }
            for(int i=0;i<Sliders.Length;i++)
            {
                // Sliders of disabled species are not draggable. Indices 2 to 4 check species 0 to
                // 2.
                if(i>=2 && !IsEnabled(i-2)) continue;
                if(Inside(p,Sliders[i].X-11,Sliders[i].Y-14,Sliders[i].Width+22,Sliders[i].Height+28))
                {
                    Pulse("slider:"+i);
                    activeSlider=i;
                    // Slider focus ids are 6 and 7, then 9, 11 and 13. Toggles use 8, 10 and 12,
                    // so Tab alternates toggle and slider within each species card.
                    SetFocusTarget(i<2 ? 6+i : 9+(i-2)*2);
                    dragStartValue=SliderValue(i);
                    Capture=true;
                    // The value jumps to the click position immediately, before any movement.
                    UpdateSlider(p);
                    return;
                }
            }
            for(int i=0;i<ThemeGalleryRects.Length;i++) if(Inside(p,ThemeGalleryRects[i].X,ThemeGalleryRects[i].Y,ThemeGalleryRects[i].Width,ThemeGalleryRects[i].Height)) { SetFocusTarget(ThemeFocusTarget(i)); ActivateThemeCard(i); return; }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            PointF p=ToArt(e.Location);
            // An active drag takes all movement and skips the cursor update.
            if(activeWaveSlider) { UpdateWaveSlider(p); return; }
            if(activeSlider>=0) { UpdateSlider(p); return; }
            // The hand cursor shows over clickable items and the move cursor over the top 51 units
            // of the header.
            Cursor=HitInteractive(p)?Cursors.Hand:(Inside(p,0,0,1200,51)?Cursors.SizeAll:Cursors.Default);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // A wave-strength drag commits with applyMode false, so the preset mode is not
            // reapplied.
            if(activeWaveSlider)
            {
                activeWaveSlider=false;
                Capture=false;
                if(Math.Abs(settings.SeaWaveStrength-waveDragStartValue)>.0001) CommitWaveSettings(false);
                return;
            }
            if(activeSlider<0) return;
            int index=activeSlider;
            activeSlider=-1; Capture=false;
            // Commits only when the value actually moved by more than 0.0001, so a click that
            // lands on the current value raises no event.
            if(Math.Abs(SliderValue(index)-dragStartValue)>.0001) CommitSettings();
        }
        /// <summary>
        /// Parallels the hit regions of OnMouseDown, for choosing the cursor. The 966-to-1175 band
        /// covers the gear and all three window buttons.
        /// </summary>
        bool HitInteractive(PointF p)
        {
            if(Inside(p,424,23,360,37)||Inside(p,966,18,209,47)) return true;
            if(gearOpen&&Inside(p,917,108,269,164)) return true;
            if(showWaves) return WavePresetIndex(p)>=0 || HitsWaveSlider(p);
            if(showThemes) {
                foreach(RectangleF r in ThemeDetailRects) if(Inside(p,r.X,r.Y,r.Width,r.Height)) return true;
                foreach(RectangleF r in ThemeGalleryRects) if(Inside(p,r.X,r.Y,r.Width,r.Height)) return true;
                return false;
            }
            for(int i=0;i<Toggles.Length;i++) { RectangleF r=Toggles[i]; if(Inside(p,r.X,r.Y,r.Width,r.Height)) return true; }
            for(int i=0;i<Sliders.Length;i++) if((i<2||IsEnabled(i-2)) && Inside(p,Sliders[i].X-11,Sliders[i].Y-14,Sliders[i].Width+22,Sliders[i].Height+28)) return true;
            foreach(RectangleF r in ThemeGalleryRects) if(Inside(p,r.X,r.Y,r.Width,r.Height)) return true;
            return false;
        }
        /// <summary>
        /// Clamps the horizontal position to 0–1 along the track. Fish count becomes 5 +
        /// round(ratio×15), overall speed 0.5 + ratio×2.5 in 0.1 steps, and species speed 0.5 +
        /// ratio×1.5 in 0.1 steps. Example: ratio 0.4 gives count 11 or speed 1.5.
        /// </summary>
        void UpdateSlider(PointF p)
        {
            if(activeSlider<0) return;
            RectangleF track=Sliders[activeSlider];
            float ratio=Math.Max(0,Math.Min(1,(p.X-track.X)/track.Width));
            if(activeSlider==0) settings.FishCount=Math.Max(5,Math.Min(20,5+(int)Math.Round(ratio*15)));
            else if(activeSlider==1) settings.FishSpeed=Math.Max(.5,Math.Min(3,Math.Round((.5+ratio*2.5)*10)/10.0));
            else SetSpeciesSpeed(activeSlider-2,Math.Max(.5,Math.Min(2,Math.Round((.5+ratio*1.5)*10)/10.0)));
            Invalidate();
        }
        double SliderValue(int index)
        {
            if(index==0) return settings.FishCount;
            if(index==1) return settings.FishSpeed;
            return SpeciesSpeed(index-2);
        }
        void SetEnabled(int index,bool enabled)
        {
            if(index==0) settings.Species0Enabled=enabled; else if(index==1) settings.Species1Enabled=enabled; else settings.Species2Enabled=enabled;
        }
        void SetSpeciesSpeed(int index,double speed)
        {
            if(index==0) settings.Species0Speed=speed; else if(index==1) settings.Species1Speed=speed; else settings.Species2Speed=speed;
        }
        /// <summary>
        /// Declares Left and Right as input keys so they reach OnKeyDown instead of being taken for
        /// dialog navigation.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            Keys key=keyData&Keys.KeyCode;
            if(key==Keys.Left || key==Keys.Right) return true;
            return base.IsInputKey(keyData);
        }
        /// <summary>
        /// Tab and Shift+Tab are consumed here to cycle the control's internal targets, so focus
        /// does not leave the control.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if((keyData&Keys.KeyCode)==Keys.Tab)
            {
                MoveKeyboardFocus((keyData&Keys.Shift)==Keys.Shift?-1:1);
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }
        /// <summary>
        /// Each mode has its own cycle of focus ids, and the cycle wraps. An id missing from the
        /// current order restarts at the first entry going forward or the last going back. For
        /// example, backward from -1 in an 11-entry list gives (0-1+11)%11 = 10.
        /// </summary>
        void MoveKeyboardFocus(int direction)
        {
            // The gear-menu rows (17, 20, 21, 28) are reachable only while the menu is open. Theme
            // ids 14, 19, 15 and 27 correspond to theme indices 0 to 3.
            int[] order=gearOpen ? new int[] { 0,1,22,2,17,20,21,28,3,4,5 } : showWaves ? new int[] { 0,1,22,2,3,4,5,26,23,24,25 } : (showThemes ? new int[] { 0,1,22,2,3,4,5,14,19,15,27 } : new int[] { 0,1,22,2,3,4,5,6,7,8,9,10,11,12,13,14,19,15,27 });
            int current=Array.IndexOf(order,focusTarget);
            if(current<0) current=direction>0?-1:0;
            current=(current+direction+order.Length)%order.Length;
            showKeyboardFocus=true;
            SetFocusTarget(order[current]);
        }
        void SetFocusTarget(int target)
        {
            focusTarget=target;
            // Translates the focus id into a slider index (6→0, 7→1, 9→2, 11→3, 13→4) or a toggle
            // index (8→0, 10→1, 12→2), or -1 for anything else.
            focusedSlider=target==6?0:(target==7?1:(target==9?2:(target==11?3:(target==13?4:-1))));
            focusedToggle=target==8?0:(target==10?1:(target==12?2:-1));
            Invalidate();
        }
        void PaintKeyboardFocus(Graphics g)
        {
            // The outline appears only while the control holds focus and keyboard navigation is in
            // use.
            if(!Focused || !showKeyboardFocus || focusTarget<0) return;
            RectangleF rect;
            switch(focusTarget)
            {
                case 0: rect=new RectangleF(424,23,120,37); break;
                case 1: rect=new RectangleF(544,23,120,37); break;
                case 22: rect=new RectangleF(664,23,120,37); break;
                case 2: rect=new RectangleF(966,18,48,47); break;
                case 3: rect=new RectangleF(1027,18,47,47); break;
                case 4: rect=new RectangleF(1074,18,47,47); break;
                case 5: rect=new RectangleF(1121,18,54,47); break;
                case 6: rect=SliderFocus(0); break;
                case 7: rect=SliderFocus(1); break;
                case 8: rect=Toggles[0]; break;
                case 9: rect=SliderFocus(2); break;
                case 10: rect=Toggles[1]; break;
                case 11: rect=SliderFocus(3); break;
                case 12: rect=Toggles[2]; break;
                case 13: rect=SliderFocus(4); break;
                case 17: rect=new RectangleF(932,110,238,36); break;
                case 20: rect=new RectangleF(932,148,238,36); break;
                case 21: rect=new RectangleF(932,192,238,34); break;
                case 28: rect=new RectangleF(932,232,238,34); break;
                // Ids 23 to 25 map directly to wave preset indices 0 to 2.
                case 23: case 24: case 25: rect=WavePresetRects[focusTarget-23]; break;
                case 26: RectangleF wt=WaveSliderTrack; rect=new RectangleF(wt.X-13,WaveSliderTrack.Y-13,WaveSliderTrack.Width+26,WaveSliderTrack.Height+26); break;
                case 14: case 15: case 19: case 27:
                {
                    int index=FocusedThemeIndex(focusTarget);
                    // The same theme id outlines the sidebar card on the themes tab and the
                    // gallery card elsewhere.
                    rect=showThemes?ThemeDetailRects[index]:ThemeGalleryRects[index];
                    break;
                }
                default: return;
            }
            // Enlarges the outline by 2 units on each side so it does not sit on the target's own
            // border.
            rect.Inflate(2,2);
            using(Pen pen=new Pen(Color.FromArgb(169,234,255),1.5f))
            {
                pen.DashStyle=DashStyle.Dash;
                SunsetPaint.StrokeRound(g,pen,rect,9);
            }
        }
        static RectangleF SliderFocus(int index)
        {
            RectangleF track=Sliders[index];
            return new RectangleF(track.X-13,track.Y-13,track.Width+26,track.Height+26);
        }
        /// <summary>
        /// Key handling runs in priority order. Escape closes the gear menu, Space on a focused
        /// toggle flips it, Enter or Space activates the focused item, and Left or Right adjusts
        /// the focused slider. Any key except Escape turns the focus outline on.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if(e.KeyCode!=Keys.Escape) showKeyboardFocus=true;
            if(e.KeyCode==Keys.Escape && gearOpen) { gearOpen=false; Invalidate(); e.Handled=true; return; }
            // Checked before the generic Enter/Space branch, so Space on a focused toggle changes
            // the setting instead of activating anything else.
            if(e.KeyCode==Keys.Space && focusedToggle>=0 && !showThemes && !showWaves)
            {
                Pulse("card:"+(focusedToggle+2));
                Pulse("toggle:"+focusedToggle);
                SetEnabled(focusedToggle,!IsEnabled(focusedToggle));
                CommitSettings(); e.Handled=true; return;
            }
            if(e.KeyCode==Keys.Return || e.KeyCode==Keys.Space)
            {
                if(focusTarget==0) { Pulse("tab:0"); ShowThemes=false; }
                else if(focusTarget==1) { Pulse("tab:1"); ShowThemes=true; }
                else if(focusTarget==22) { Pulse("tab:2"); ShowWaves=true; }
                else if(showWaves && focusTarget>=23 && focusTarget<=25) SelectWavePreset(focusTarget-23);
                else if(focusTarget==2) { Pulse("gear"); gearOpen=!gearOpen; }
                else if(focusTarget==3) Request(SunsetAction.Minimize);
                else if(focusTarget==4) Request(SunsetAction.Maximize);
                else if(focusTarget==5) Request(SunsetAction.Close);
                else if(!showWaves && FocusedThemeIndex(focusTarget)>=0) ActivateThemeCard(FocusedThemeIndex(focusTarget));
                else if(gearOpen && focusTarget==17) { gearOpen=false; SetFocusTarget(2); Request(SunsetAction.ActivateWallpaper); }
                else if(gearOpen && focusTarget==20) { gearOpen=false; SetFocusTarget(2); Request(SunsetAction.CheckForUpdates); }
                else if(gearOpen && focusTarget==21) { gearOpen=false; SetFocusTarget(2); Request(SunsetAction.ToggleTaskbarTransparency); }
                else if(gearOpen && focusTarget==28) { gearOpen=false; SetFocusTarget(2); Request(SunsetAction.ToggleClickFeeding); }
                // Enter or Space is always marked handled, even when the focused id matched none
                // of the branches.
                Invalidate(); e.Handled=true; return;
            }
            if(e.KeyCode==Keys.Left || e.KeyCode==Keys.Right)
            {
                // Wave strength moves in 0.1 steps and is clamped to 0.0–2.0. It commits
                // immediately without reapplying the preset mode.
                if(showWaves && focusTarget==26)
                {
                    Pulse("wave-slider");
                    int direction=e.KeyCode==Keys.Right ? 1 : -1;
                    double value=settings.SeaWaveStrength+direction*.1;
                    settings.SeaWaveStrength=Math.Max(0,Math.Min(2,Math.Round(value*10)/10.0));
                    CommitWaveSettings(false);
                    e.Handled=true; return;
                }
            }
            if(e.KeyCode==Keys.Left || e.KeyCode==Keys.Right)
            {
                // Fish count steps by 1 within 5 to 20, and speeds by 0.1 within their slider
                // ranges. A disabled species keeps its speed, but CommitSettings still runs.
                if(focusedSlider>=0 && !showThemes && !showWaves)
                {
                    Pulse("card:"+focusedSlider);
                    Pulse("slider:"+focusedSlider);
                    int direction=e.KeyCode==Keys.Right?1:-1;
                    if(focusedSlider==0) settings.FishCount=Math.Max(5,Math.Min(20,settings.FishCount+direction));
                    else if(focusedSlider==1) settings.FishSpeed=Math.Max(.5,Math.Min(3,Math.Round((settings.FishSpeed+direction*.1)*10)/10.0));
                    else if(IsEnabled(focusedSlider-2)) SetSpeciesSpeed(focusedSlider-2,Math.Max(.5,Math.Min(2,Math.Round((SpeciesSpeed(focusedSlider-2)+direction*.1)*10)/10.0)));
                    CommitSettings(); e.Handled=true;
                }
            }
        }
        /// <summary>
        /// Indices 0 to 3 return the four theme images in theme-id order. Any other index falls
        /// back to dreamReef.
        /// </summary>
        Image ThemeImage(int index)
        {
            switch(index)
            {
                case 0: return warmReef;
                case 1: return shipwreckReef;
                case 2: return theaterReef;
                case 3: return basaltReef;
                default: return dreamReef;
            }
        }
        /// <summary>
        /// Maps theme index 0 to 3 onto its focus id. Any index above 2 maps to 27.
        /// </summary>
        static int ThemeFocusTarget(int index)
        {
            switch(index)
            {
                case 0: return 14;
                case 1: return 19;
                case 2: return 15;
                default: return 27;
            }
        }
        /// <summary>
        /// Inverse of ThemeFocusTarget. Returns -1 for ids that are not theme cards, which callers
        /// use to reject other targets.
        /// </summary>
        static int FocusedThemeIndex(int target)
        {
            switch(target)
            {
                case 14: return 0;
                case 19: return 1;
                case 15: return 2;
                case 27: return 3;
                default: return -1;
            }
        }
        /// <summary>
        /// Out-of-range indices are ignored. This only raises the request; the selected highlight
        /// follows settings.WallpaperTheme.
        /// </summary>
        void ActivateThemeCard(int index)
        {
            if(index>=0 && index<ThemeGalleryRects.Length)
            {
                Pulse("theme:"+index);
                Request(SunsetAction.SelectTheme,index);
            }
        }
        void PaintWaveSidebar(Graphics g)
        {
            RectangleF strength=new RectangleF(884,68,294,160);
            RectangleF intensity=new RectangleF(884,239,294,144);
            RectangleF description=new RectangleF(884,394,294,196);
            AquariumPanelPaint.PaintGlassCard(g,strength,null);
            AquariumPanelPaint.PaintGlassCard(g,intensity,null);
            AquariumPanelPaint.PaintGlassCard(g,description,null);
            motion.PaintCardSheen(g,strength,0);
            motion.PaintCardSheen(g,intensity,1);
            motion.PaintCardSheen(g,description,2);

            SunsetPaint.DrawText(g,"海浪强度",909,84,150,31,14,true,Ink,StringAlignment.Near,StringAlignment.Center);
            SunsetPaint.DrawText(g,settings.SeaWaveStrength.ToString("0.0")+"×",1080,84,72,31,14,true,Coral,StringAlignment.Far,StringAlignment.Center);
            SunsetPaint.DrawText(g,"调节浪高与浪花覆盖范围",910,118,237,29,10.5f,false,Muted,StringAlignment.Near,StringAlignment.Center);
            GraphicsState sliderState=g.Save();
            motion.ApplyJelly(g,WaveSliderTrack,"wave-slider",.9f);
            // Strength 0.0 to 2.0 maps to the thumb position strength/2.
            SunsetPaint.DrawSlider(g,WaveSliderTrack,(float)(settings.SeaWaveStrength/2.0),true);
            g.Restore(sliderState);
            SunsetPaint.DrawText(g,"平静",909,189,70,24,9.5f,false,Muted,StringAlignment.Near,StringAlignment.Center);
            SunsetPaint.DrawText(g,"汹涌",1081,189,66,24,9.5f,false,Muted,StringAlignment.Far,StringAlignment.Center);

            SunsetPaint.DrawText(g,"当前海况",909,255,236,30,13,true,Ink,StringAlignment.Near,StringAlignment.Center);
            // Wave mode 5 is shown as preset 2. Any mode outside 0 to 2 after that mapping shows
            // fallback title and description text.
            int currentIndex=settings.WaveMode==5?2:settings.WaveMode;
            string currentTitle=currentIndex>=0 && currentIndex<WaveTitles.Length ? WaveTitles[currentIndex] : "保留现有天气";
            SunsetPaint.DrawText(g,currentTitle,910,289,237,36,16,true,Coral,StringAlignment.Near,StringAlignment.Center);
            SunsetPaint.DrawText(g,currentIndex<0 || currentIndex>=WaveDescriptions.Length ? "选一个预设即可切换" : WaveDescriptions[currentIndex],910,333,237,30,9.5f,false,Muted,StringAlignment.Near,StringAlignment.Center);

            SunsetPaint.DrawText(g,"天气画面",909,411,236,31,13,true,Ink,StringAlignment.Near,StringAlignment.Center);
            SunsetPaint.DrawText(g,"实时天气跟随当地风雨，",909,453,240,28,10.5f,false,Ink,StringAlignment.Near,StringAlignment.Center);
            SunsetPaint.DrawText(g,"自动调整海浪与雨丝。",909,482,240,28,10.5f,false,Ink,StringAlignment.Near,StringAlignment.Center);
            SunsetPaint.DrawText(g,"微风的降雨也跟随当地天气。",909,531,240,28,9.5f,false,Muted,StringAlignment.Near,StringAlignment.Center);
        }
        void PaintWaveGallery(Graphics g)
        {
            SunsetPaint.DrawText(g,"海况预设",43,608,90,28,13,true,Ink,StringAlignment.Near,StringAlignment.Center);
            for(int i=0;i<WavePresetRects.Length;i++) PaintWavePreset(g,i);
        }
        void PaintWavePreset(Graphics g,int index)
        {
            RectangleF rect=WavePresetRects[index];
            GraphicsState state=g.Save();
            motion.ApplyJelly(g,rect,"wave-preset:"+index,.8f);
            // Preset 2 counts as selected when settings.WaveMode is 5, the same mapping
            // SelectWavePreset writes.
            bool selected=settings.WaveMode==(index==2?5:index);
            Color top=index==1?Color.FromArgb(215,18,68,108):Color.FromArgb(220,15,58,99);
            Color bottom=Color.FromArgb(242,4,26,49);
            using(LinearGradientBrush fill=new LinearGradientBrush(rect,top,bottom,90)) SunsetPaint.FillRound(g,fill,rect,14);
            using(Pen border=new Pen(selected?Coral:Color.FromArgb(121,171,226,245),selected?2:1)) SunsetPaint.StrokeRound(g,border,rect,14);
            if(selected) using(Pen glow=new Pen(Color.FromArgb(85,129,255,227),5)) SunsetPaint.StrokeRound(g,glow,new RectangleF(rect.X+2,rect.Y+2,rect.Width-4,rect.Height-4),12);
            PaintWaveSymbol(g,rect.X+22,rect.Y+20,index);
            SunsetPaint.DrawText(g,WaveTitles[index],rect.X+77,rect.Y+13,rect.Width-99,31,13,true,selected ? Coral : Ink,StringAlignment.Near,StringAlignment.Center);
            SunsetPaint.DrawText(g,WaveDescriptions[index],rect.X+22,rect.Y+60,rect.Width-43,28,9.8f,false,Ink,StringAlignment.Near,StringAlignment.Center);
            if(selected) using(SolidBrush dot=new SolidBrush(Coral)) g.FillEllipse(dot,rect.Right-28,rect.Y+20,8,8);
            g.Restore(state);
        }
        static void PaintWaveSymbol(Graphics g,float x,float y,int index)
        {
            using(Pen pen=new Pen(Color.FromArgb(222,161,250,244),2))
            {
                pen.StartCap=LineCap.Round; pen.EndCap=LineCap.Round;
                // The breeze preset (index 1) gets a lower crest of 5 units. The others use 9.
                float crest=index==1?5:9;
                g.DrawBezier(pen,x,y+24,x+12,y+24,x+9,y+24-crest,x+24,y+22-crest);
                g.DrawBezier(pen,x+24,y+22-crest,x+35,y+20-crest,x+30,y+25,x+47,y+23);
                g.DrawLine(pen,x+8,y+32,x+37,y+32);
            }
        }
        static int WavePresetIndex(PointF point)
        {
            for(int i=0;i<WavePresetRects.Length;i++)
            {
                RectangleF rect=WavePresetRects[i];
                if(Inside(point,rect.X,rect.Y,rect.Width,rect.Height)) return i;
            }
            return -1;
        }
        /// <summary>
        /// The hit area is padded 12 units sideways and 16 up and down around the thin track.
        /// </summary>
        static bool HitsWaveSlider(PointF point)
        { return Inside(point,WaveSliderTrack.X-12,WaveSliderTrack.Y-16,WaveSliderTrack.Width+24,WaveSliderTrack.Height+32); }
        void SelectWavePreset(int index)
        {
            if(index<0 || index>=WavePresetRects.Length) return;
            Pulse("wave-preset:"+index);
            // Stores preset 2 as mode 5. Presets 0 and 1 are stored as-is.
            settings.WaveMode=index==2?5:index;
            // Passes applyMode true so listeners apply the newly chosen mode, unlike strength-only
            // changes.
            CommitWaveSettings(true);
        }
        void UpdateWaveSlider(PointF point)
        {
            float ratio=Math.Max(0,Math.Min(1,(point.X-WaveSliderTrack.X)/WaveSliderTrack.Width));
            // Gives 0.0 to 2.0 in 0.1 steps. A ratio of 0.37 becomes round(7.4)/10 = 0.7.
            settings.SeaWaveStrength=Math.Round(ratio*20)/10.0;
            Invalidate();
        }
        /// <summary>
        /// The flag says whether the wave mode should be applied as well as the strength.
        /// </summary>
        void CommitWaveSettings(bool applyMode)
        {
            if(WaveSettingsChanged!=null) WaveSettingsChanged(this,new WaveSettingsEventArgs(applyMode));
            Invalidate();
        }
        /// <summary>
        /// Releases both timers and every bitmap this control created or loaded. Images that failed
        /// to load are null and are skipped.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(disposing)
            {
                animationTimer.Dispose();
                toastTimer.Dispose();
                shellCache.Dispose();
                gelCard.Dispose();
                if(deepSea!=null) deepSea.Dispose();
                if(warmReef!=null) warmReef.Dispose();
                if(shipwreckReef!=null) shipwreckReef.Dispose();
                if(theaterReef!=null) theaterReef.Dispose();
                if(basaltReef!=null) basaltReef.Dispose();
                if(dreamReef!=null) dreamReef.Dispose();
                foreach(Image image in fish) if(image!=null) image.Dispose();
                foreach(Image image in themeGalleryArt) if(image!=null) image.Dispose();
                foreach(Image image in themeDetailArt) if(image!=null) image.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
