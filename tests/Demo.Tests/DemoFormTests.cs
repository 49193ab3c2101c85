/*
 * These tests build a DemoForm full screen, as Program does, and drive it by reflection. They
 * enter stages by calling TransitionTo in order, advance time by invoking Timer_Tick, and read or
 * overwrite private fields to check ball counts, positions, speeds and visibility. Painting is
 * checked by calling OnPaint into an off-screen bitmap and sampling its pixels. The two tests that
 * need a real message loop each run it on their own STA thread through InOwnMessageLoop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using TunnelDemo;
using Xunit;

namespace Demo.Tests
{
    // DemoForm keeps its state private, so the tests reach it by reflection on a form made
    // the way Program makes it. Stages are entered and advanced as the timer does.
    public class DemoFormTests
    {
        /// <summary>
        /// Without BindingFlags.Static, GetField and GetMethod here find instance members only,
        /// whether public or private.
        /// </summary>
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        [Fact]
        public void Escape_EndsTheShow_AndOtherKeysDoNot()
        {
            // Counts idle events seen once the form is open. The first idle event sends Space and
            // the second sends Escape.
            int idleCount = 0;
            bool openAfterOtherKey = false;
            EventHandler onIdle = (s, e) =>
            {
                // Idle events that come before the form is listed in OpenForms are skipped, so the
                // count starts with the form on screen.
                var form = Application.OpenForms.OfType<DemoForm>().FirstOrDefault();
                if (form == null) return;
                idleCount++;
                if (idleCount == 1)
                    Call(form, "OnKeyDown", new KeyEventArgs(Keys.Space));
                else if (idleCount == 2)
                {
                    // This can only run if a second idle event arrives, which means the loop was
                    // still going after Space.
                    openAfterOtherKey = true;
                    Call(form, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                }
            };
            InOwnMessageLoop(() =>
            {
                Application.Idle += onIdle;
                try
                {
                    // Running the entry point with no arguments runs Main as a normal start would.
                    // It returns only when the loop ends, so if Escape failed to end the show, the
                    // 30-second join would fail.
                    typeof(DemoForm).Assembly.EntryPoint.Invoke(null, null);
                }
                finally
                {
                    Application.Idle -= onIdle;
                }
            });
            // Main returning already shows that Escape ended the show. This shows that Space did
            // not.
            Assert.True(openAfterOtherKey);
        }

        [Fact]
        public void Load_BuildsThePlayerFromTheEmbeddedMusic()
        {
            // Show raises Load, so the player must exist once ShowForm returns.
            using (var form = ShowForm())
                Assert.NotNull(Get(form, "soundPlayer"));
        }

        [Fact]
        public void Tunnel_StartsWithEightRings_ThatComeNearerAndArePainted()
        {
            using (var form = ShowForm())
            {
                var balls = Balls(form);
                // 102 balls come from rings 0, 3 and 6 with 14 balls each (42) and the other five
                // rings with 12 each (60).
                Assert.Equal(102, balls.Count);
                float centerY = GetFloat(form, "centerY");
                // How far circle, square and diamond rings reach above and below the centre.
                float[] reach = { 292.5f, 240f, 180f };
                // Ring shapes repeat every three rings, so ring % 3 picks both the expected count
                // and the reach.
                for (int ring = 0; ring < 8; ring++)
                {
                    // Rings are expected at depths 300, 420 and so on up to 1140, matched by exact
                    // float equality.
                    var inRing = balls.Where(b => GetFloat(b, "Z") == 300f + ring * 120f).ToList();
                    Assert.Equal(ring % 3 == 0 ? 14 : 12, inRing.Count);
                    Assert.InRange(inRing.Max(b => Math.Abs(GetFloat(b, "Y") - centerY)), reach[ring % 3] - 1, reach[ring % 3] + 1);
                }

                var near = balls[0];
                // A ball moved to depth 45 is expected to be gone after one tick.
                Set(near, "Z", 45f);
                // The depths are taken before the tick so that each remaining ball can be checked
                // to have come nearer.
                var depths = balls.Skip(1).ToDictionary(b => b, b => GetFloat(b, "Z"));
                Tick(form);
                Assert.DoesNotContain(near, Balls(form));
                Assert.Equal(101, Balls(form).Count);
                Assert.All(depths, d => Assert.True(GetFloat(d.Key, "Z") < d.Value));

                int ballColor = ((Color)Get(form, "currentColor")).ToArgb();
                using (var bitmap = Paint(form))
                {
                    Assert.True(HasPixel(bitmap, c => c.ToArgb() == ballColor));
                    // These are the RGB values of the standard HotPink colour.
                    Assert.True(HasPixel(bitmap, c => c.R == 255 && c.G == 105 && c.B == 180));
                }
            }
        }

        [Fact]
        public void Grid_HasFortyEightBalls_AndEachMoveChangesThem()
        {
            using (var form = ShowForm())
            {
                // Enter calls TransitionTo(1) only. The tunnel test instead uses the form as Load
                // leaves it.
                Enter(form, 1);
                var balls = Balls(form);
                float centerX = GetFloat(form, "centerX");
                float centerY = GetFloat(form, "centerY");
                Assert.Equal(Enumerable.Range(0, 48), balls.Select(b => (int)Get(b, "Index")));
                // Dividing home offsets by 75 turns them into cell numbers. For example, a home
                // 150 right of and 225 above the centre maps to (2, -3). There are 48 distinct
                // whole, non-zero cells within ±3: a 7 by 7 grid without its centre.
                var cells = balls.Select(b => new PointF((GetFloat(b, "HomeX") - centerX) / 75f, (GetFloat(b, "HomeY") - centerY) / 75f)).ToList();
                Assert.Equal(48, cells.Distinct().Count());
                Assert.All(cells, c => Assert.True(Math.Abs(c.X) <= 3 && Math.Abs(c.Y) <= 3 && c.X % 1 == 0 && c.Y % 1 == 0 && !c.IsEmpty));

                // Blink: some balls hide, none moves.
                Tick(form);
                Assert.Contains(balls, b => (bool)Get(b, "Visible"));
                Assert.Contains(balls, b => !(bool)Get(b, "Visible"));
                // Exact equality means blinking may change only Visible, never X or Y.
                Assert.All(balls, b => Assert.True(GetFloat(b, "X") == GetFloat(b, "HomeX") && GetFloat(b, "Y") == GetFloat(b, "HomeY")));

                // Wobble: all show, each within 60 by 40 of its home.
                NextMove(form);
                Assert.All(balls, b => Assert.True((bool)Get(b, "Visible")));
                Assert.All(balls, b => Assert.True(Math.Abs(GetFloat(b, "X") - GetFloat(b, "HomeX")) <= 60 && Math.Abs(GetFloat(b, "Y") - GetFloat(b, "HomeY")) <= 40));
                Assert.Contains(balls, b => GetFloat(b, "X") != GetFloat(b, "HomeX"));

                // Spin: each keeps its distance from the centre but leaves its home.
                NextMove(form);
                // Each ball's distance from the centre may differ from its home distance by at
                // most half a pixel.
                Assert.All(balls, b => Assert.InRange(Distance(b, "X", "Y", centerX, centerY) - Distance(b, "HomeX", "HomeY", centerX, centerY), -0.5, 0.5));
                Assert.Contains(balls, b => Math.Abs(GetFloat(b, "X") - GetFloat(b, "HomeX")) > 0.5);

                // Pulse: every offset from the centre is scaled by one factor.
                NextMove(form);
                var corner = balls[0];
                // The common factor is read from ball 0's x offset. Every ball must then fit it on
                // both axes within 0.01.
                float pulse = (GetFloat(corner, "X") - centerX) / (GetFloat(corner, "HomeX") - centerX);
                Assert.InRange(pulse, 0.5f, 1.5f);
                Assert.All(balls, b => Assert.True(Math.Abs(GetFloat(b, "X") - centerX - (GetFloat(b, "HomeX") - centerX) * pulse) < 0.01 && Math.Abs(GetFloat(b, "Y") - centerY - (GetFloat(b, "HomeY") - centerY) * pulse) < 0.01));
            }
        }

        [Fact]
        public void Bounce_BallsFallBack_AndReboundFromFloorAndWalls()
        {
            using (var form = ShowForm())
            {
                Enter(form, 2);
                var balls = Balls(form);
                // Negative VY means every ball starts moving up the screen.
                Assert.All(balls, b => Assert.True(GetFloat(b, "VY") < 0));
                int groundY = (int)Get(form, "groundY");
                var first = balls[0];
                // The loop ticks up to 300 times until the first ball turns to fall. After each
                // tick, no ball may be below groundY.
                for (int i = 0; i < 300 && GetFloat(first, "VY") <= 0; i++)
                {
                    Tick(form);
                    Assert.All(Balls(form), b => Assert.True(GetFloat(b, "Y") <= groundY));
                }
                Assert.True(GetFloat(first, "VY") > 0);

                int width = form.ClientSize.Width;
                var left = balls[1];
                var right = balls[2];
                // Each ball is placed one pixel from the floor or a wall, moving at 20 toward it.
                // After one tick each must sit exactly on the edge, with its speed reversed.
                Set(first, "Y", groundY - 1f);
                Set(first, "VY", 20f);
                Set(left, "X", 1f);
                Set(left, "VX", -20f);
                Set(right, "X", width - 1f);
                Set(right, "VX", 20f);
                Tick(form);
                Assert.Equal(groundY, GetFloat(first, "Y"));
                Assert.True(GetFloat(first, "VY") < 0);
                Assert.Equal(0f, GetFloat(left, "X"));
                Assert.True(GetFloat(left, "VX") > 0);
                Assert.Equal(width, GetFloat(right, "X"));
                Assert.True(GetFloat(right, "VX") < 0);
            }
        }

        [Fact]
        public void Spiral_SetsOneHundredFiftyBallsOnTheSpiral()
        {
            using (var form = ShowForm())
            {
                Enter(form, 3);
                // One tick is needed after entering the spiral before the positions are set.
                Tick(form);
                var balls = Balls(form);
                Assert.Equal(150, balls.Count);
                float centerX = GetFloat(form, "centerX");
                float centerY = GetFloat(form, "centerY");
                for (int i = 0; i < balls.Count; i++)
                {
                    // Ring centres are spread over 195 pixels around centerY. Ball 0 is at offset
                    // -97.5 with radius 60, and ball 149 at offset 96.2 with radius 536.8.
                    float yOffset = i * 1.3f - 150 * 0.65f;
                    Assert.InRange(Distance(balls[i], "X", "Y", centerX, centerY + yOffset), 60 + i * 3.2f - 0.1, 60 + i * 3.2f + 0.1);
                }
            }
        }

        [Fact]
        public void Credits_BallsTakeTheTextPoints_AndSparesHide()
        {
            using (var form = ShowForm())
            {
                Enter(form, 4);
                // The text points are expected to lie within 100 pixels above or below the centre.
                var points = ((IEnumerable)Get(form, "textPoints")).Cast<PointF>().ToList();
                float centerY = GetFloat(form, "centerY");
                Assert.True(points.Count > 100);
                Assert.All(points, p => Assert.InRange(p.Y, centerY - 100, centerY + 100));

                var balls = Balls(form);
                // A hundred ticks are expected to bring ball i within one pixel of point i.
                for (int i = 0; i < 100; i++)
                    Tick(form);
                for (int i = 0; i < points.Count; i++)
                {
                    Assert.InRange(GetFloat(balls[i], "X"), points[i].X - 1, points[i].X + 1);
                    Assert.InRange(GetFloat(balls[i], "Y"), points[i].Y - 1, points[i].Y + 1);
                }

                var ballType = typeof(DemoForm).GetNestedType("Ball", BindingFlags.NonPublic);
                // The spare ball is made through its non-public constructor and added after the
                // balls listed above. Entering stage 4 again must hide it and leave the first
                // points.Count balls shown.
                var spare = Activator.CreateInstance(ballType, true);
                ((IList)Get(form, "balls")).Add(spare);
                Call(form, "TransitionTo", 4);
                Assert.False((bool)Get(spare, "Visible"));
                Assert.All(balls.Take(points.Count), b => Assert.True((bool)Get(b, "Visible")));
            }
        }

        [Fact]
        public void ThankYou_IsPaintedAlone_AndTheShowEndsFiveSecondsLater()
        {
            InOwnMessageLoop(() =>
            {
                using (var form = ShowForm())
                {
                    Enter(form, 5);
                    Assert.Empty(Balls(form));
                    using (var bitmap = Paint(form))
                    {
                        // One pixel check looks for a strong red with lower green, and the other
                        // for low red with high green and blue.
                        Assert.True(HasPixel(bitmap, c => c.R > 200 && c.G < 160));
                        Assert.True(HasPixel(bitmap, c => c.R < 100 && c.G > 200 && c.B > 200));
                    }
                    var clock = Stopwatch.StartNew();
                    // The form is already shown, and Run returns only once the stage ends the
                    // show. The 4.9-second lower bound allows a little timing slack below five
                    // seconds.
                    Application.Run(form);
                    Assert.InRange(clock.Elapsed.TotalSeconds, 4.9, 15);
                }
            });
        }

        // Under Mono a message loop that Application.Exit ended leaves a quit message behind
        // on its thread, which would end the next loop there at once.
        private static void InOwnMessageLoop(Action body)
        {
            // The exception is captured on the loop thread and rethrown here with its original
            // stack, so xUnit reports it on the test thread.
            ExceptionDispatchInfo failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    body();
                }
                catch (Exception e)
                {
                    failure = ExceptionDispatchInfo.Capture(e);
                }
            }) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment, the same one [STAThread] gives
            // Main.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(30)), "The message loop did not end.");
            if (failure != null) failure.Throw();
        }

        private static DemoForm ShowForm()
        {
            // Load takes the centre and floor from these bounds, so the positions match a real
            // start.
            var form = new DemoForm { Bounds = Screen.PrimaryScreen.Bounds };
            form.Show();
            return form;
        }

        private static void Enter(DemoForm form, int stage)
        {
            // Stages are entered one after another from 1, as the show passes through them.
            for (int i = 1; i <= stage; i++)
                Call(form, "TransitionTo", i);
        }

        private static void Tick(DemoForm form)
        {
            // The sleep gives each tick at least 20 ms of real time, as a running timer would.
            Thread.Sleep(20);
            Call(form, "Timer_Tick", form, EventArgs.Empty);
        }

        private static void NextMove(DemoForm form)
        {
            // Setting the switch timer to the full move duration makes the next tick start the
            // next move.
            Set(form, "modeSwitchTimer", GetFloat(form, "modeDuration"));
            Tick(form);
        }

        private static Bitmap Paint(DemoForm form)
        {
            // Painting into a bitmap of the client size lets the result be read back without the
            // screen.
            var bitmap = new Bitmap(form.ClientSize.Width, form.ClientSize.Height);
            using (var graphics = Graphics.FromImage(bitmap))
                Call(form, "OnPaint", new PaintEventArgs(graphics, form.ClientRectangle));
            return bitmap;
        }

        private static bool HasPixel(Bitmap bitmap, Func<Color, bool> match)
        {
            // Only every second column and row are checked, a quarter of the pixels.
            for (int x = 0; x < bitmap.Width; x += 2)
                for (int y = 0; y < bitmap.Height; y += 2)
                    if (match(bitmap.GetPixel(x, y))) return true;
            return false;
        }

        private static double Distance(object ball, string xName, string yName, float fromX, float fromY)
        {
            float dx = GetFloat(ball, xName) - fromX;
            float dy = GetFloat(ball, yName) - fromY;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static List<object> Balls(DemoForm form)
        {
            return ((IEnumerable)Get(form, "balls")).Cast<object>().ToList();
        }

        private static object Get(object target, string field)
        {
            // GetField returns null for an unknown name, so a misspelt field fails here with
            // NullReferenceException.
            return target.GetType().GetField(field, All).GetValue(target);
        }

        private static float GetFloat(object target, string field)
        {
            // An unboxing cast needs the field to be exactly float, so int fields such as groundY
            // are read through Get.
            return (float)Get(target, field);
        }

        private static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, All).SetValue(target, value);
        }

        private static object Call(DemoForm form, string method, params object[] arguments)
        {
            // Invoke wraps any exception from the method in TargetInvocationException.
            return typeof(DemoForm).GetMethod(method, All).Invoke(form, arguments);
        }
    }
}
