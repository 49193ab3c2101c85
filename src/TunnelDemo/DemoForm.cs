/*
 * Runs a fullscreen, borderless sequence of ball animations, with each part scheduled by a
 * stopwatch. A 16 ms timer calls Timer_Tick, which measures the elapsed time and moves to the next
 * stage when a fixed threshold passes. It then updates the balls for the current stage and
 * invalidates the form so OnPaint redraws the frame. Every stage shares one list of Ball objects,
 * and TransitionTo reshapes that list as each stage begins, so each stage's update code relies on
 * the layout its transition left behind. Pressing Escape, or reaching the end of the final stage,
 * exits the application.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TunnelDemo
{
    public class DemoForm : Form
    {
        /// <summary>
        /// Seconds since the stopwatch started, read fresh on every access, so it stays 0 until
        /// DemoForm_Load starts the stopwatch and can differ slightly between two reads in the same
        /// tick.
        /// </summary>
        private float time
        {
            get
            {
                return (float)stopwatch.Elapsed.TotalSeconds;
            }
        }

        /// <summary>
        /// Screen centre, computed once in DemoForm_Load from the client size; all ring, grid and
        /// spiral layouts are placed relative to it.
        /// </summary>
        private float centerX;
        private float centerY;
        /// <summary>
        /// Floor line for the bounce stage, 50 pixels above the bottom edge.
        /// </summary>
        private int groundY;

        private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
        private float lastTime = 0f;
        /// <summary>
        /// Frame time in seconds; motion code multiplies by dt / 0.016, so a nominal 16 ms frame
        /// gives a factor of 1.
        /// </summary>
        private float dt = 0.016f;
        private Random rnd = new Random();
        private System.Media.SoundPlayer soundPlayer;

        private List<Ball> balls = new List<Ball>();

        /// <summary>
        /// Start times in seconds: stage n+1 begins once time exceeds the nth constant, so stage 0
        /// is the tunnel, 1 the grid, 2 the bouncing, 3 the spiral, 4 the text and 5 the closing
        /// message.
        /// </summary>
        private const float T_BLINK = 18f;
        private const float T_BOUNCE = 38f;
        private const float T_SPIRAL = 55f;
        private const float T_TEXT = 68f;
        private const float T_THANKYOU = 79f;
        private const float T_END = 84f;

        private int stage = 0;

        private Color currentColor = Color.Cyan;
        private Color targetColor = Color.Magenta;
        /// <summary>
        /// Progress from 0 to 1 toward targetColor; it resets when it reaches 1 and a new random
        /// target is picked.
        /// </summary>
        private float colorLerp = 0f;

        private float spawnTimer = 0f;
        private float spawnInterval = 0.45f;
        /// <summary>
        /// Depth units removed per nominal frame while the tunnel runs.
        /// </summary>
        private float ballSpeed = 9f;
        /// <summary>
        /// Perspective constant: the draw scale is focalLength / Z, so Z = 500 draws at true size
        /// and Z = 900 at about 0.56.
        /// </summary>
        private float focalLength = 500f;
        private int ringCounter = 0;

        /// <summary>
        /// Selects one of four grid motions in stage 1, cycling every modeDuration seconds.
        /// </summary>
        private int moveMode = 0;
        private float modeSwitchTimer = 0f;
        private float modeDuration = 4f;

        /// <summary>
        /// Pixel positions sampled from rendered text, used as ball targets in stage 4.
        /// </summary>
        private List<PointF> textPoints = new List<PointF>();
        private bool textGenerated = false;
        // Time since the Thank you stage began
        private float stage5Timer = 0f;

        public DemoForm()
        {
            this.WindowState = FormWindowState.Maximized;
            this.FormBorderStyle = FormBorderStyle.None;
            this.DoubleBuffered = true;
            this.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape) Application.Exit();
            };
            this.Load += DemoForm_Load;

            // The 16 ms interval is only nominal; Timer_Tick measures the real elapsed time and
            // does not rely on this interval.
            timer.Interval = 16;
            timer.Tick += Timer_Tick;
            timer.Start();
        }

        private void DemoForm_Load(object sender, EventArgs e)
        {
            centerX = ClientSize.Width / 2f;
            centerY = ClientSize.Height / 2f;
            groundY = ClientSize.Height - 50;

            // Seeds the tunnel with eight rings at depths 300 to 1140, 120 apart, cycling through
            // the circle, square and diamond shapes; ringCounter ends at 8, so the next ring
            // continues the cycle.
            for (int i = 0; i < 8; i++)
            {
                SpawnTunnelRing(300f + i * 120f, i);
                ringCounter++;
            }
            // Raltelio-Demo-Music
            try
            {
                // The music is an embedded resource; if the stream is missing or any step throws,
                // the demo runs silently because the empty catch swallows the exception.
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                var stream = asm.GetManifestResourceStream("Demo.Music.wav");
                if (stream != null)
                {
                    soundPlayer = new System.Media.SoundPlayer(stream);
                    soundPlayer.Play();
                }
            }
            catch { }

            // The clock starts only after setup, so every stage threshold is measured from this
            // point.
            stopwatch.Start();
        }

        /// <summary>
        /// Places a 4×4 grid of offsets 160 apart and keeps only the outer 12, giving a square
        /// outline whose corners lie 240 pixels from the centre.
        /// </summary>
        private void SpawnSquareRing(float z)
        {
            float half = 160;
            float[] offsets = { -1.5f, -0.5f, 0.5f, 1.5f };
            foreach (float dx in offsets)
                foreach (float dy in offsets)
                {
                    // Skips the inner four positions, where both offsets are ±0.5.
                    if (Math.Abs(dx) < 1f && Math.Abs(dy) < 1f) continue;
                    balls.Add(new Ball
                    {
                        X = centerX + dx * half,
                        Y = centerY + dy * half,
                        Z = z,
                        Size = 28,
                        Visible = true
                    });
                }
        }

        /// <summary>
        /// Places 14 balls evenly on a circle of radius 300 around the centre.
        /// </summary>
        private void SpawnCircleRing(float z)
        {
            int count = 14;
            float r = 300;
            for (int i = 0; i < count; i++)
            {
                float angle = (float)(i * Math.PI * 2 / count);
                balls.Add(new Ball
                {
                    X = centerX + r * (float)Math.Cos(angle),
                    Y = centerY + r * (float)Math.Sin(angle),
                    Z = z,
                    Size = 28,
                    Visible = true
                });
            }
        }

        /// <summary>
        /// Divides each unit direction by its larger component, which pushes the point onto a
        /// square outline of half-side r, then squashes y by 0.6; at 45° this gives the corner (r,
        /// 0.6r), so the 12 balls outline a 600 by 360 rectangle.
        /// </summary>
        private void SpawnDiamondRing(float z)
        {
            int count = 12;
            float r = 300;
            for (int i = 0; i < count; i++)
            {
                float angle = (float)(i * Math.PI * 2 / count) + (float)(Math.PI / 4f);
                float cos = (float)Math.Cos(angle);
                float sin = (float)Math.Sin(angle);
                float n = Math.Max(Math.Abs(cos), Math.Abs(sin));
                balls.Add(new Ball
                {
                    X = centerX + cos / n * r,
                    Y = centerY + sin / n * r * 0.6f,
                    Z = z,
                    Size = 28,
                    Visible = true
                });
            }
        }

        private void SpawnTunnelRing(float z, int counter)
        {
            // Uses the ring counter modulo 3 to cycle circle, square and diamond, so consecutive
            // rings differ in shape.
            int mod = counter % 3;
            if (mod == 0) SpawnCircleRing(z);
            else if (mod == 1) SpawnSquareRing(z);
            else SpawnDiamondRing(z);
        }

        /// <summary>
        /// Draws the text in white on a black bitmap the size of the client area, then samples
        /// every 7th pixel on both axes and keeps those whose red channel is above 128; the number
        /// of points therefore depends on the screen size.
        /// </summary>
        private void GenerateTextPoints(string text)
        {
            textPoints.Clear();
            int width = ClientSize.Width;
            int height = ClientSize.Height;
            using (Bitmap bmp = new Bitmap(width, height))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Black);
                using (Font font = new Font("Arial", 46, FontStyle.Bold))
                {
                    SizeF size = g.MeasureString(text, font);
                    g.DrawString(text, font, Brushes.White, (width - size.Width) / 2, (height - size.Height) / 2);
                }
                // X is the outer loop, so points are ordered column by column from left to right.
                for (int x = 0; x < width; x += 7)
                    for (int y = 0; y < height; y += 7)
                        if (bmp.GetPixel(x, y).R > 128)
                            textPoints.Add(new PointF(x, y));
            }
        }

        /// <summary>
        /// Called once per stage from Timer_Tick; each branch prepares the shared ball list for the
        /// update code of the new stage.
        /// </summary>
        private void TransitionTo(int newStage)
        {
            stage = newStage;

            if (stage == 1)
            {
                // Drops the tunnel balls and builds a 7×7 grid, 75 pixels apart, without its
                // centre cell, giving 48 balls; HomeX and HomeY keep the resting spot that the
                // stage 1 motions offset from.
                balls.Clear();
                moveMode = 0;
                modeSwitchTimer = 0f;
                float spacing = 75;
                for (int dx = -3; dx <= 3; dx++)
                    for (int dy = -3; dy <= 3; dy++)
                    {
                        if (dx == 0 && dy == 0) continue;
                        balls.Add(new Ball
                        {
                            X = centerX + dx * spacing,
                            Y = centerY + dy * spacing,
                            HomeX = centerX + dx * spacing,
                            HomeY = centerY + dy * spacing,
                            Size = 18,
                            Visible = true,
                            Index = balls.Count
                        });
                    }
            }
            else if (stage == 2)
            {
                // Reuses the 48 grid balls, giving each one a horizontal speed in [-7, 7) and an
                // upward launch speed between 10 and 28.
                foreach (var b in balls)
                {
                    b.VX = (float)(rnd.NextDouble() * 14 - 7);
                    b.VY = (float)(-(rnd.NextDouble() * 18 + 10));
                    b.Visible = true;
                }
            }
            else if (stage == 3)
            {
                // The bounce stage leaves between 48 and 120 balls, so this tops the list up to
                // 150 near the centre, then resets every ball to size 12, including the larger
                // spawned bouncers.
                while (balls.Count < 150)
                    balls.Add(new Ball
                    {
                        X = centerX + (float)(rnd.NextDouble() * 300 - 150),
                        Y = centerY + (float)(rnd.NextDouble() * 300 - 150),
                        Size = 12,
                        Visible = true
                    });
                foreach (var b in balls)
                { b.Size = 12; b.Visible = true; }
            }
            else if (stage == 4)
            {
                if (!textGenerated)
                {
                    GenerateTextPoints("Created By\nWeldarix and Zalsaza");
                    textGenerated = true;
                }
                // Adds balls at the centre until there is one for every text point; any extra
                // balls are hidden instead of removed.
                while (balls.Count < textPoints.Count)
                    balls.Add(new Ball { X = centerX, Y = centerY, Size = 5, Visible = true });
                for (int i = 0; i < balls.Count; i++)
                {
                    if (i < textPoints.Count)
                    {
                        balls[i].TargetX = textPoints[i].X;
                        balls[i].TargetY = textPoints[i].Y;
                        balls[i].Visible = true;
                        balls[i].Size = 5;
                    }
                    else
                        balls[i].Visible = false;
                }
            }
            else if (stage == 5)
            {
                balls.Clear(); // remove balls, so only the Thank You text shows
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            float now = time;
            // Capping dt at 0.05 s means a long stall moves things at most 3.125 nominal frames'
            // worth instead of jumping.
            dt = Math.Min(now - lastTime, 0.05f);
            lastTime = now;

            if (stage < 4)
            {
                // Advances by 0.008 per nominal frame, so one fade takes about 125 frames, roughly
                // 2 seconds.
                colorLerp += 0.008f * (dt / 0.016f);
                if (colorLerp >= 1f)
                {
                    colorLerp = 0f;
                    currentColor = targetColor;
                    targetColor = Color.FromArgb(rnd.Next(50, 256), rnd.Next(50, 256), rnd.Next(50, 256));
                }
                // currentColor feeds back into the blend, so each tick closes a growing fraction
                // of the remaining gap and the colour nears the target well before colorLerp
                // reaches 1.
                currentColor = LerpColor(currentColor, targetColor, colorLerp);
            }

            // Each check requires the previous stage, so stages advance in order; after a long
            // enough stall, several checks can fire in the same tick.
            if (time > T_BLINK && stage == 0) TransitionTo(1);
            if (time > T_BOUNCE && stage == 1) TransitionTo(2);
            if (time > T_SPIRAL && stage == 2) TransitionTo(3);
            if (time > T_TEXT && stage == 3) TransitionTo(4);
            if (time > T_THANKYOU && stage == 4) TransitionTo(5);

            if (stage == 5)
            {
                // Exits about 5 seconds into stage 5, near T_END; because dt is capped this count
                // can lag the clock, and the T_END + 1 check below ends the program at 85 seconds
                // regardless.
                stage5Timer += dt;
                if (stage5Timer >= 5f)
                {
                    Application.Exit();
                    return;
                }
            }

            if (time > T_END + 1f)
            {
                Application.Exit();
                return;
            }

            if (stage == 0)
            {
                // Adds a ring at depth 900 every 0.45 s; resetting to 0 instead of subtracting the
                // interval drops any leftover time.
                spawnTimer += dt;
                if (spawnTimer >= spawnInterval)
                {
                    spawnTimer = 0f;
                    SpawnTunnelRing(900f, ringCounter++);
                }
                // Iterates backwards so RemoveAt does not skip the element that shifts into the
                // removed slot.
                for (int i = balls.Count - 1; i >= 0; i--)
                {
                    // A ring moves from depth 900 to 40 in about 96 nominal frames, roughly 1.5 s;
                    // it is removed before the projection scale grows past 12.5.
                    balls[i].Z -= ballSpeed * (dt / 0.016f);
                    if (balls[i].Z < 40f) balls.RemoveAt(i);
                }
            }
            else if (stage == 1)
            {
                modeSwitchTimer += dt;
                // Switches motion every 4 s; stage 1 lasts 20 s, so the cycle of four modes begins
                // a second time shortly before the stage ends.
                if (modeSwitchTimer >= modeDuration)
                {
                    modeSwitchTimer = 0f;
                    moveMode = (moveMode + 1) % 4;
                }
                for (int i = 0; i < balls.Count; i++)
                {
                    Ball b = balls[i];
                    // Blinking changes only visibility, so positions stay wherever the previous
                    // mode left them, for example scaled by the last pulse of mode 3.
                    if (moveMode == 0)
                        b.Visible = Math.Sin(time * 5 + i * 0.7f) > 0;
                    else if (moveMode == 1)
                    {
                        b.Visible = true;
                        b.X = b.HomeX + (float)Math.Sin(time * 3 + i * 0.4f) * 60f;
                        b.Y = b.HomeY + (float)Math.Cos(time * 2.5f + i * 0.5f) * 40f;
                    }
                    else if (moveMode == 2)
                    {
                        b.Visible = true;
                        // Rotates each home position around the centre at 0.8 rad/s while keeping
                        // its distance from the centre.
                        float angle = (float)Math.Atan2(b.HomeY - centerY, b.HomeX - centerX);
                        float distance = (float)Math.Sqrt((b.HomeX - centerX) * (b.HomeX - centerX) + (b.HomeY - centerY) * (b.HomeY - centerY));
                        float spin = angle + time * 0.8f;
                        b.X = centerX + distance * (float)Math.Cos(spin);
                        b.Y = centerY + distance * (float)Math.Sin(spin);
                    }
                    else if (moveMode == 3)
                    {
                        b.Visible = true;
                        // Scales each ball's distance from the centre between 0.5 and 1.5.
                        float pulse = 1f + 0.5f * (float)Math.Sin(time * 2);
                        b.X = centerX + (b.HomeX - centerX) * pulse;
                        b.Y = centerY + (b.HomeY - centerY) * pulse;
                    }
                }
            }
            else if (stage == 2)
            {
                float dtFactor = dt / 0.016f;
                float gravity = 0.38f * dtFactor;
                float minBounce = 9f;

                foreach (var b in balls)
                {
                    // Position is updated with the old velocity before gravity is added; both are
                    // scaled by dtFactor.
                    b.X += b.VX * dtFactor;
                    b.Y += b.VY * dtFactor;
                    b.VY += gravity;

                    // Rebounds always use a speed of at least minBounce times 0.93, about 8.37, so
                    // balls never settle; for example VY = 5 becomes 9 and then -8.37.
                    if (b.Y >= groundY)
                    {
                        b.Y = groundY;
                        float vAbs = Math.Abs(b.VY);
                        if (vAbs < minBounce) vAbs = minBounce;
                        b.VY = -vAbs * 0.93f;
                        b.VX *= 0.99f;
                        b.VX += (float)(rnd.NextDouble() - 0.5) * 0.4f;
                    }
                    // Side walls reflect the ball by forcing the sign of VX to point back into the
                    // screen.
                    if (b.X < 0) { b.X = 0; b.VX = Math.Abs(b.VX); }
                    if (b.X > ClientSize.Width) { b.X = ClientSize.Width; b.VX = -Math.Abs(b.VX); }
                }
                // About one tick in 25 launches a new ball from near the floor until there are
                // 120.
                if (balls.Count < 120 && rnd.Next(0, 25) == 0)
                    balls.Add(new Ball
                    {
                        X = rnd.Next(80, ClientSize.Width - 80),
                        Y = groundY - 10,
                        VX = (float)(rnd.NextDouble() * 10 - 5),
                        VY = -(float)(rnd.NextDouble() * 16 + minBounce),
                        Size = 25,
                        Visible = true
                    });
            }
            else if (stage == 3)
            {
                for (int i = 0; i < balls.Count; i++)
                {
                    // Each ball sits 0.28 rad further round than the previous one, and the whole
                    // spiral turns at 0.18 rad/s; the radius grows by 3.2 per index.
                    float angle = 0.28f * i + 0.18f * time;
                    float radius = 60 + i * 3.2f;
                    // Offsets each ball by 1.3 pixels per index, centred on the list; with 150
                    // balls the offsets run from -97.5 to 96.2.
                    float yOffset = i * 1.3f - balls.Count * 0.65f;
                    balls[i].X = centerX + radius * (float)Math.Cos(angle);
                    balls[i].Y = centerY + radius * (float)Math.Sin(angle) + yOffset;
                    balls[i].Visible = true;
                }
            }
            else if (stage == 4)
            {
                // Each tick moves a ball 8% of its remaining distance, without dt scaling; after
                // 28 ticks less than 10% of the gap remains, since 0.92^28 ≈ 0.097.
                for (int i = 0; i < Math.Min(balls.Count, textPoints.Count); i++)
                {
                    balls[i].X += (balls[i].TargetX - balls[i].X) * 0.08f;
                    balls[i].Y += (balls[i].TargetY - balls[i].Y) * 0.08f;
                }
            }

            // Requests a repaint; DoubleBuffered in the constructor lets OnPaint clear and redraw
            // without flicker.
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Black);

            // Draws the message four times: a translucent orange shadow offset by 7 pixels, the
            // gradient fill, and two faint white copies shifted by ±2 pixels.
            if (stage == 5)
            {
                // 3D gradient Thank You text
                string txt = "Thank you!";
                using (Font font = new Font("Comic Sans MS", 96, FontStyle.Bold))
                {
                    SizeF size = g.MeasureString(txt, font);
                    float x = (ClientSize.Width - size.Width) / 2;
                    float y = (ClientSize.Height - size.Height) / 2;
                    // Shadow
                    using (SolidBrush shadow = new SolidBrush(Color.FromArgb(130, 255, 80, 0)))
                        g.DrawString(txt, font, shadow, x + 7, y + 7);

                    // Gradient fill
                    using (LinearGradientBrush brush = new LinearGradientBrush(new PointF(x, y), new PointF(x + size.Width, y + size.Height), Color.HotPink, Color.Aqua))
                    {
                        g.DrawString(txt, font, brush, x, y);
                    }

                    // Outline 3D glow on top
                    using (SolidBrush glow = new SolidBrush(Color.FromArgb(60, 255, 255, 255)))
                    {
                        g.DrawString(txt, font, glow, x - 2, y - 2);
                        g.DrawString(txt, font, glow, x + 2, y + 2);
                    }
                }
            }
            else
            {
                if (time < 5f)
                {
                    // The title is fully opaque until 4 s, then fades linearly to 0 at 5 s; at 4.5
                    // s this gives 0.5 and an alpha of 127, with the shadow at half that alpha.
                    float fadeCountdown = (time < 4f) ? 1f : (1f - (time - 4f));
                    string text = "Ball Paradise";
                    using (Font font = new Font("Comic Sans MS", 36f, FontStyle.Bold))
                    {
                        SizeF textSize = g.MeasureString(text, font);
                        float x = (ClientSize.Width - textSize.Width) / 2f;
                        float y = (ClientSize.Height - textSize.Height) / 2f;
                        int alpha = (int)Math.Max(0, Math.Min(255, fadeCountdown * 255));
                        using (SolidBrush RaltelioTitleShadowBrush = new SolidBrush(Color.FromArgb(alpha / 2, 0, 0, 0)))
                            g.DrawString(text, font, RaltelioTitleShadowBrush, x + 3, y + 3);
                        using (SolidBrush RaltelioTitleTextBrush = new SolidBrush(Color.FromArgb(alpha, 255, 105, 180)))
                            g.DrawString(text, font, RaltelioTitleTextBrush, x, y);
                    }
                }

                // Text balls are always white; other stages use the colour animated in Timer_Tick.
                Color ballColor = (stage == 4) ? Color.White : currentColor;

                foreach (var b in balls)
                {
                    if (!b.Visible) continue;
                    float x = b.X;
                    float y = b.Y;
                    float size = b.Size;

                    // Perspective is applied only in the tunnel: at Z = 250 the scale is 2 and a
                    // 28-pixel ball draws at 56, while at Z = 900 it draws at about 15.6.
                    if (stage == 0 && b.Z > 0f)
                    {
                        float scale = focalLength / b.Z;
                        x = centerX + (b.X - centerX) * scale;
                        y = centerY + (b.Y - centerY) * scale;
                        size = b.Size * scale;
                        // Skips balls projected smaller than one pixel.
                        if (size < 1f) continue;
                    }
                    using (SolidBrush brush = new SolidBrush(ballColor))
                        g.FillEllipse(brush, x - size / 2f, y - size / 2f, size, size);
                }
            }
        }

        /// <summary>
        /// Blends each channel linearly and truncates toward zero; Color.FromArgb with three
        /// arguments returns a fully opaque colour.
        /// </summary>
        private Color LerpColor(Color a, Color b, float t)
        {
            return Color.FromArgb(
                (int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t),
                (int)(a.B + (b.B - a.B) * t));
        }

        /// <summary>
        /// Mutable per-ball state shared across stages: Z is used only in the tunnel, HomeX and
        /// HomeY in the grid, VX and VY in the bounce, and TargetX and TargetY in the text stage.
        /// </summary>
        private class Ball
        {
            public float X, Y;
            public float Z;
            public float HomeX, HomeY;
            public float VX, VY;
            public float TargetX, TargetY;
            public bool Visible = true;
            public float Size = 20;
            public int Index = 0;
        }
    }
}
