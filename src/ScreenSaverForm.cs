/*
 * A borderless, topmost form covers one screen and animates sprites that wait, fly in from
 * off-screen to a random landing point, then wander with pauses and random turns. If enabled,
 * wandering sprites leave a honey or image-reveal trail that builds up in an off-screen bitmap,
 * and hovering the cursor over a sprite can make it fall and later respawn. A Windows Forms timer
 * runs TimerTick about every 16 ms; it measures the elapsed time, checks the exit conditions and
 * steps each bee's state machine (Spawning, Flying, Walking, Falling, Dead, then Spawning again).
 * It draws new trail segments, then invalidates so that OnPaint draws the trail layer and the
 * rotated sprite frames with their wing overlay. In transparent overlay mode with honey trails,
 * the trail bitmap is shown through a separate HoneyLayerForm instead, and ExitRequested is raised
 * at most once, asynchronously.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Windows.Forms;

namespace BrisaTra
{
    internal sealed class ScreenSaverForm : Form
    {
        /// <summary>
        /// Drawn unscaled at the origin in opaque mode; like _revealImage and _sprite, it is passed
        /// in and the form never disposes it.
        /// </summary>
        private readonly Bitmap _background;
        private readonly Bitmap _revealImage;
        /// <summary>
        /// A horizontal strip of 69×90 frames: OnPaint takes column Frame*69 for the body, and
        /// DrawWingOverlay cuts its wing patches from the same column.
        /// </summary>
        private readonly Bitmap _sprite;
        /// <summary>
        /// Screen-sized ARGB bitmap that keeps trail strokes across frames; it stays null when
        /// TrailMode is None, and that null turns off all trail drawing and painting.
        /// </summary>
        private readonly Bitmap _trailLayer;
        private readonly List<Bee> _bees;
        private readonly Timer _timer;
        private readonly Random _random;
        private readonly BeeSettings _settings;
        private readonly int _beeCount;
        private readonly bool _transparent;
        private readonly Color _transparentColor;
        /// <summary>
        /// Maps a step index to a sprite column; with this identity table Frame equals FrameStep,
        /// and its length of 7 sets the flap cycle.
        /// </summary>
        private readonly int[] _spriteFrames;
        private readonly ImageAttributes _wingOverlayAttributes;

        private Pen _honeyOuterPen;
        private Pen _honeyPen;
        private Pen _honeyGlowPen;
        private Brush _honeyDropBrush;
        private TextureBrush _revealBrush;
        private Pen _revealPen;
        private float _trailWidthPixels;
        private DateTime _lastFrame;
        private DateTime _started;
        private Point _mouseOrigin;
        private bool _closing;
        private HoneyLayerForm _honeyLayerWindow;
        /// <summary>
        /// Set whenever a honey stroke lands in _trailLayer and cleared only after a successful
        /// Present, so a failed Present is retried on a later tick.
        /// </summary>
        private bool _honeyLayerDirty;
        private DateTime _lastHoneyLayerPresent = DateTime.MinValue;

        public event EventHandler ExitRequested;

        public ScreenSaverForm(Screen screen, Bitmap background, Bitmap revealImage, Bitmap sprite, BeeSettings settings, int beeCount, int seed)
        {
            _background = background;
            _revealImage = revealImage;
            _sprite = sprite;
            _settings = settings;
            _beeCount = beeCount;
            _transparent = settings.DisplayMode == DisplayMode.TransparentOverlay;
            _bees = new List<Bee>();
            _timer = new Timer();
            _random = new Random(seed);
            // Transparency key for overlay mode; any pixel drawn in exactly this color also
            // becomes see-through.
            _transparentColor = Color.FromArgb(255, 1, 2, 3);
            _spriteFrames = new int[] { 0, 1, 2, 3, 4, 5, 6 };
            _wingOverlayAttributes = new ImageAttributes();

            ColorMatrix wingMatrix = new ColorMatrix();
            // Matrix33 scales the alpha channel, so the wing patches are drawn at 68% of their own
            // opacity on top of the full body frame.
            wingMatrix.Matrix33 = 0.68f;
            _wingOverlayAttributes.SetColorMatrix(wingMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Location = screen.Bounds.Location;
            Size = screen.Bounds.Size;
            TopMost = true;
            ShowInTaskbar = false;
            KeyPreview = true;
            DoubleBuffered = true;

            if (_transparent)
            {
                AllowTransparency = true;
                BackColor = _transparentColor;
                TransparencyKey = _transparentColor;
            }
            else
            {
                BackColor = Color.Black;
            }

            if (_settings.TrailMode != TrailMode.None)
            {
                // Math.Max(1, ...) keeps the Bitmap constructor from getting a zero size, which it
                // rejects.
                _trailLayer = new Bitmap(Math.Max(1, Width), Math.Max(1, Height), PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(_trailLayer))
                {
                    g.CompositingMode = CompositingMode.SourceCopy;
                    // The layer starts fully transparent, so only strokes show when it is drawn
                    // over the background.
                    g.Clear(Color.Transparent);
                }

                // The level is clamped to 1..8 and shifted to a 0-based index: level 0 uses index
                // 0, level 12 uses index 7.
                _trailWidthPixels = BeeSettings.TrailWidths[BeeSettings.Clamp(_settings.TrailWidthLevel, 1, 8) - 1];
                if (_settings.TrailMode == TrailMode.Honey)
                {
                    Color honey = _settings.HoneyColor;
                    int transparency = BeeSettings.Clamp(_settings.HoneyTransparency, 0, 90);
                    // Opacity from the transparency percent, clamped to 0..90: 0 gives 255, 40
                    // gives 153, 90 gives 26.
                    int baseAlpha = Math.Max(18, (int)Math.Round(255.0 * (100 - transparency) / 100.0));
                    Color glow = BlendColor(honey, Color.White, 0.58);

                    // Three stacked strokes: a wide faint outer band, a narrower core and a thin
                    // light glow. With width 20 and baseAlpha 153, the outer pen is alpha 70 and
                    // 18.8 px, the core 153 and 14.4 px, the glow 119 and 3.6 px.
                    _honeyOuterPen = new Pen(Color.FromArgb(Math.Max(8, (int)(baseAlpha * 0.46)), honey.R, honey.G, honey.B), Math.Max(2f, _trailWidthPixels * 0.94f));
                    _honeyPen = new Pen(Color.FromArgb(baseAlpha, honey.R, honey.G, honey.B), Math.Max(2f, _trailWidthPixels * 0.72f));
                    _honeyGlowPen = new Pen(Color.FromArgb(Math.Max(10, (int)(baseAlpha * 0.78)), glow.R, glow.G, glow.B), Math.Max(1.2f, _trailWidthPixels * 0.18f));
                    // Each segment starts where the previous one ended; the round start cap fills
                    // the joint and the flat end cap avoids painting the shared point twice.
                    _honeyOuterPen.StartCap = LineCap.Round;
                    _honeyOuterPen.EndCap = LineCap.Flat;
                    _honeyPen.StartCap = LineCap.Round;
                    _honeyPen.EndCap = LineCap.Flat;
                    _honeyGlowPen.StartCap = LineCap.Round;
                    _honeyGlowPen.EndCap = LineCap.Flat;
                    _honeyDropBrush = new SolidBrush(Color.FromArgb(Math.Max(10, (int)(baseAlpha * 0.82)), honey.R, honey.G, honey.B));
                    if (_transparent)
                    {
                        // In this mode OnPaint skips the trail layer, and the honey is shown only
                        // through this separate window, which gets _trailLayer via Present.
                        _honeyLayerWindow = new HoneyLayerForm(screen.Bounds);
                        _honeyLayerDirty = true;
                    }
                }
                else if (_settings.TrailMode == TrailMode.ImageReveal && _revealImage != null)
                {
                    // The brush has no transform, so image pixels line up with form coordinates,
                    // and Clamp stops tiling beyond the image edges.
                    _revealBrush = new TextureBrush(_revealImage, WrapMode.Clamp);
                    _revealPen = new Pen(_revealBrush, Math.Max(3f, _trailWidthPixels));
                    _revealPen.StartCap = LineCap.Round;
                    _revealPen.EndCap = LineCap.Flat;
                    _revealPen.LineJoin = LineJoin.Round;
                }
            }

            // _started sets the one-second grace before mouse input can end the saver, and
            // _mouseOrigin is the baseline for exit on mouse move.
            _started = DateTime.UtcNow;
            _lastFrame = DateTime.UtcNow;
            _mouseOrigin = Control.MousePosition;

            for (int i = 0; i < _beeCount; i++)
            {
                // The index feeds CreateBee's spawn delay, so later bees appear later.
                _bees.Add(CreateBee(i));
            }

            // About 60 ticks per second; this Forms timer ticks on the UI thread, so TimerTick
            // never runs at the same time as OnPaint or the input handlers.
            _timer.Interval = 16;
            _timer.Tick += TimerTick;
            MouseDown += InputExit;
            MouseWheel += InputExit;
            KeyDown += KeyExit;
            // The layer window is shown and filled first, then BringToFront keeps this form, which
            // carries the sprites, above it. The timer starts only now, so the first large dt is
            // replaced by the 16 ms default.
            Shown += delegate
            {
                if (_honeyLayerWindow != null)
                {
                    _honeyLayerWindow.Show();
                    _honeyLayerWindow.Present(_trailLayer);
                    BringToFront();
                }
                Activate();
                _timer.Start();
            };
            FormClosed += delegate
            {
                // The timer is stopped before the pens, brushes and trail bitmap are released, so
                // no tick can draw with a disposed object.
                _timer.Stop();
                if (_honeyLayerWindow != null)
                {
                    // Close and Dispose errors are swallowed so the rest of the cleanup still
                    // runs.
                    try { _honeyLayerWindow.Close(); } catch { }
                    try { _honeyLayerWindow.Dispose(); } catch { }
                    _honeyLayerWindow = null;
                }
                _wingOverlayAttributes.Dispose();
                if (_honeyOuterPen != null) _honeyOuterPen.Dispose();
                if (_honeyPen != null) _honeyPen.Dispose();
                if (_honeyGlowPen != null) _honeyGlowPen.Dispose();
                if (_honeyDropBrush != null) _honeyDropBrush.Dispose();
                if (_revealPen != null) _revealPen.Dispose();
                if (_revealBrush != null) _revealBrush.Dispose();
                if (_trailLayer != null) _trailLayer.Dispose();
            };
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Setting _closing makes any later RequestExit a no-op, and hiding the layer window
            // removes the honey trail from view at once.
            _closing = true;
            _timer.Stop();
            if (_honeyLayerWindow != null)
            {
                try { _honeyLayerWindow.Hide(); } catch { }
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Stops the animation and blocks RequestExit without closing or hiding anything.
        /// </summary>
        public void PrepareForExit()
        {
            _closing = true;
            _timer.Stop();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (_transparent)
            {
                // In overlay mode the whole client area is filled with the key color, so
                // everything but sprites and trail stays see-through.
                e.Graphics.Clear(_transparentColor);
                return;
            }
            if (_background != null)
            {
                e.Graphics.DrawImageUnscaled(_background, 0, 0);
            }
            else
            {
                e.Graphics.Clear(Color.Black);
            }
        }

        private Bee CreateBee(int index)
        {
            Bee bee = new Bee();
            // The level is a 1-based index into SizePercents. A 100% size gives a base of 0.4, and
            // the random factor 0.86..1.14 then gives scales from 0.344 to 0.456.
            double baseScale = 0.4 * (BeeSettings.SizePercents[_settings.SizeLevel - 1] / 100.0);
            bee.Scale = baseScale * (0.86 + _random.NextDouble() * 0.28);
            bee.WalkSpeed = BeeSettings.SpeedPixels[_settings.SpeedLevel - 1] * (0.86 + _random.NextDouble() * 0.28);
            // Flight is 3.4 to 4.5 times the walk speed level, with a floor of 220 px/s.
            bee.FlySpeed = Math.Max(220.0, BeeSettings.SpeedPixels[_settings.SpeedLevel - 1] * (3.4 + _random.NextDouble() * 1.10));
            bee.FrameStep = _random.Next(_spriteFrames.Length);
            bee.Frame = _spriteFrames[bee.FrameStep];
            bee.WingPhase = _random.NextDouble() * Math.PI * 2.0;
            bee.FrameClock = _random.NextDouble() * 0.05;
            bee.State = BeeMotionState.Spawning;
            // Random 0.2..3.0 s plus 0.07 s per index, so bee 10 waits at least 0.9 s before
            // flying in.
            bee.SpawnClock = 0.20 + _random.NextDouble() * 2.80 + index * 0.07;
            // KillBeeUnderMouse ignores a bee while this is positive, so a bee cannot be killed
            // just as it appears.
            bee.HoverGraceClock = 0.6;
            PositionBeeOutsideAndChooseLanding(bee);
            return bee;
        }

        private void PositionBeeOutsideAndChooseLanding(Bee b)
        {
            // 69×90 is the sprite frame size, scaled to this bee; the spawn point lies at least
            // 120 px beyond one randomly chosen edge, so the bee starts off-screen.
            double spriteW = 69.0 * b.Scale;
            double spriteH = 90.0 * b.Scale;
            double spawnDistance = Math.Max(120.0, Math.Max(spriteW, spriteH) * 1.8);

            // 0 is left, 1 right, 2 top, 3 bottom; the coordinate along the edge is random across
            // the screen.
            int edge = _random.Next(4);
            if (edge == 0)
            {
                b.X = -spawnDistance;
                b.Y = RandomBetween(0, Math.Max(1, Height));
            }
            else if (edge == 1)
            {
                b.X = Width + spawnDistance;
                b.Y = RandomBetween(0, Math.Max(1, Height));
            }
            else if (edge == 2)
            {
                b.X = RandomBetween(0, Math.Max(1, Width));
                b.Y = -spawnDistance;
            }
            else
            {
                b.X = RandomBetween(0, Math.Max(1, Width));
                b.Y = Height + spawnDistance;
            }

            // The landing inset is 70% of the sprite size with a 55 px floor, capped at a quarter
            // of the screen. With a 1920 px width and a 31 px sprite, safeX is 55, so TargetX
            // falls in [55, 1865).
            double safeX = Math.Min(Math.Max(55.0, spriteW * 0.70), Math.Max(55.0, Width * 0.25));
            double safeY = Math.Min(Math.Max(55.0, spriteH * 0.70), Math.Max(55.0, Height * 0.25));
            double minX = safeX;
            // Adding 1 keeps the range non-empty when the form is too small for the inset.
            double maxX = Math.Max(minX + 1.0, Width - safeX);
            double minY = safeY;
            double maxY = Math.Max(minY + 1.0, Height - safeY);
            b.TargetX = RandomBetween(minX, maxX);
            b.TargetY = RandomBetween(minY, maxY);
            // The heading points straight at the landing spot, and the velocity matches it at full
            // FlySpeed.
            b.Angle = Math.Atan2(b.TargetY - b.Y, b.TargetX - b.X);
            b.TargetAngle = b.Angle;
            b.VX = Math.Cos(b.Angle) * b.FlySpeed;
            b.VY = Math.Sin(b.Angle) * b.FlySpeed;
            b.Stationary = false;
            b.StationaryClock = RandomBetween(2.0, 8.0);
            b.SmallTurnClock = RandomBetween(0.12, 0.55);
            b.LargeTurnClock = RandomBetween(1.0, 3.8);
        }

        private double RandomBetween(double min, double max)
        {
            // An empty or inverted range returns min and draws no random number; otherwise the
            // result lies in [min, max).
            if (max <= min) return min;
            return min + _random.NextDouble() * (max - min);
        }

        private double RandomSigned(double minMagnitude, double maxMagnitude)
        {
            double value = RandomBetween(minMagnitude, maxMagnitude);
            // A magnitude is drawn first, then a coin flip sets the sign; for example (2°, 12°)
            // gives a turn in ±[2°, 12°).
            return _random.Next(2) == 0 ? value : -value;
        }

        private static double NormalizeAngle(double a)
        {
            while (a > Math.PI) a -= Math.PI * 2.0;
            while (a < -Math.PI) a += Math.PI * 2.0;
            return a;
        }

        private static double ClampDouble(double v, double lo, double hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        private void AdvanceFlap(Bee b, double dt, double secondsPerFrame)
        {
            b.FrameClock += dt;
            // A long dt can advance several frames in one call: dt 0.1 at 0.04 s per frame gives
            // two steps and leaves 0.02 s on the clock.
            while (b.FrameClock >= secondsPerFrame)
            {
                b.FrameClock -= secondsPerFrame;
                b.FrameStep = (b.FrameStep + 1) % _spriteFrames.Length;
                b.Frame = _spriteFrames[b.FrameStep];
            }
        }

        private void BeginFlyingIn(Bee b)
        {
            b.State = BeeMotionState.Flying;
            // Clearing TrailReady makes the first walking segment start fresh rather than joining
            // a stale trail point.
            b.TrailReady = false;
            b.HoverGraceClock = 0.35;
            b.FrameClock = 0.0;
            b.Stationary = false;
        }

        private void BeginCrawling(Bee b)
        {
            b.State = BeeMotionState.Walking;
            b.TrailReady = false;
            // The crawl heading continues the direction of the final flight velocity, and
            // TargetAngle equals it, so there is no turn at first.
            b.Angle = Math.Atan2(b.VY, b.VX);
            b.TargetAngle = b.Angle;
            b.Stationary = false;
            b.StationaryClock = RandomBetween(2.0, 9.0);
            b.SmallTurnClock = RandomBetween(0.12, 0.55);
            b.LargeTurnClock = RandomBetween(0.8, 3.5);
            b.HoverGraceClock = 0.2;
            b.FrameClock = 0.0;
        }

        private void BeginDeath(Bee b)
        {
            // Only Flying and Walking bees can start falling, so repeated calls while falling do
            // nothing.
            if (b.State == BeeMotionState.Falling || b.State == BeeMotionState.Dead || b.State == BeeMotionState.Spawning)
            {
                return;
            }
            b.State = BeeMotionState.Falling;
            b.TrailReady = false;
            b.Stationary = false;
            // The spin starts at the same rotation OnPaint uses for a live bee (heading in degrees
            // plus 90), so the sprite does not jump.
            b.SpinDegrees = b.Angle * 180.0 / Math.PI + 90.0;
            b.SpinVelocity = RandomSigned(720.0, 1500.0);
            b.VX *= 0.30;
            // Screen y grows downward, so a negative VY is a short upward hop before Gravity pulls
            // the bee down.
            b.VY = -RandomBetween(45.0, 150.0);
            b.Gravity = RandomBetween(760.0, 1250.0);
            b.FrameClock = 0.0;
        }

        private void RespawnBee(Bee b)
        {
            // The same Bee object is reused with a new edge, target, delay and wing phase.
            b.State = BeeMotionState.Spawning;
            b.TrailReady = false;
            b.SpawnClock = RandomBetween(0.35, 2.5);
            b.HoverGraceClock = 0.8;
            b.FrameStep = _random.Next(_spriteFrames.Length);
            b.Frame = _spriteFrames[b.FrameStep];
            b.FrameClock = 0.0;
            b.WingPhase = _random.NextDouble() * Math.PI * 2.0;
            PositionBeeOutsideAndChooseLanding(b);
        }

        private void UpdateFlying(Bee b, double dt)
        {
            double dx = b.TargetX - b.X;
            double dy = b.TargetY - b.Y;
            double distance = Math.Sqrt(dx * dx + dy * dy);
            double arriveDistance = Math.Max(9.0, 14.0 * b.Scale);
            // The arrival check comes before the move, so a bee snaps onto its target and starts
            // walking on the tick after it comes within max(9, 14*scale) px.
            if (distance <= arriveDistance)
            {
                b.X = b.TargetX;
                b.Y = b.TargetY;
                BeginCrawling(b);
                return;
            }

            b.Angle = Math.Atan2(dy, dx);
            // Capping the step at the remaining distance keeps the bee from overshooting the
            // target.
            double step = Math.Min(distance, b.FlySpeed * dt);
            b.VX = Math.Cos(b.Angle) * b.FlySpeed;
            b.VY = Math.Sin(b.Angle) * b.FlySpeed;
            b.X += Math.Cos(b.Angle) * step;
            b.Y += Math.Sin(b.Angle) * step;
            AdvanceFlap(b, dt, 0.040);
            b.WingPhase += dt * Math.PI * 2.0 * 5.5;
        }

        private void UpdateCrawler(Bee b, double dt, double timeSeconds)
        {
            b.StationaryClock -= dt;
            // Moving and paused phases alternate: pauses last 0.45–2.1 s and moving phases 2–10 s.
            if (b.StationaryClock <= 0.0)
            {
                b.Stationary = !b.Stationary;
                if (b.Stationary)
                {
                    b.StationaryClock = RandomBetween(0.45, 2.1);
                    // Frame 0 is shown while paused; DrawWingOverlay also skips paused walkers.
                    b.Frame = 0;
                    b.FrameClock = 0.0;
                }
                else
                {
                    b.StationaryClock = RandomBetween(2.0, 10.0);
                    b.FrameStep = _random.Next(_spriteFrames.Length);
                }
            }
            if (b.Stationary) return;

            double spriteW = 69.0 * b.Scale;
            double spriteH = 90.0 * b.Scale;
            // Without trails a bee turns back 45 px or more from the edges. With trails the margin
            // is only 8 px or 20% of the sprite, so trails can reach nearer the border.
            double marginX = _settings.TrailMode == TrailMode.None ? Math.Max(45.0, spriteW * 0.65) : Math.Max(8.0, spriteW * 0.20);
            double marginY = _settings.TrailMode == TrailMode.None ? Math.Max(45.0, spriteH * 0.65) : Math.Max(8.0, spriteH * 0.20);
            bool nearEdge = b.X < marginX || b.X > Width - marginX || b.Y < marginY || b.Y > Height - marginY;
            if (nearEdge)
            {
                double centerX = Width * 0.5;
                double centerY = Height * 0.5;
                // Near an edge the target points at the screen center, and both turn timers are
                // reset so random turns cannot override the return.
                b.TargetAngle = Math.Atan2(centerY - b.Y, centerX - b.X);
                b.SmallTurnClock = RandomBetween(0.2, 0.55);
                b.LargeTurnClock = RandomBetween(0.65, 1.4);
            }
            else
            {
                b.SmallTurnClock -= dt;
                b.LargeTurnClock -= dt;
                if (b.SmallTurnClock <= 0.0)
                {
                    // Small turns of ±2–12° come often, and larger ones of ±25–150° come every
                    // 1.1–4.2 s.
                    b.TargetAngle = NormalizeAngle(b.TargetAngle + RandomSigned(2.0 * Math.PI / 180.0, 12.0 * Math.PI / 180.0));
                    b.SmallTurnClock = RandomBetween(0.12, 0.5);
                }
                if (b.LargeTurnClock <= 0.0)
                {
                    b.TargetAngle = NormalizeAngle(b.TargetAngle + RandomSigned(25.0 * Math.PI / 180.0, 150.0 * Math.PI / 180.0));
                    b.LargeTurnClock = RandomBetween(1.1, 4.2);
                }
            }

            // Normalizing picks the shorter turn: a target of 170° and a heading of -170° give
            // +20°, not -340°.
            double diff = NormalizeAngle(b.TargetAngle - b.Angle);
            // Turning is limited to 2.35 rad/s, about 0.038 rad per 16 ms tick.
            double maxTurn = 2.35 * dt;
            diff = ClampDouble(diff, -maxTurn, maxTurn);
            b.Angle = NormalizeAngle(b.Angle + diff);
            // Do not move walk speed with actual heading changes. The sprite
            // rotation already gives the natural turning look. Keep a very
            // small heading wiggle here instead.
            double headingWiggle = Math.Sin(timeSeconds * 4.0 + b.FrameStep * 0.77) * (2.3 * Math.PI / 180.0);
            // The wiggle bends only the velocity; OnPaint rotates the sprite by Angle alone.
            double visualHeading = b.Angle + headingWiggle;
            b.VX = Math.Cos(visualHeading) * b.WalkSpeed;
            b.VY = Math.Sin(visualHeading) * b.WalkSpeed;
            b.X += b.VX * dt;
            b.Y += b.VY * dt;
            // The position may drift up to one sprite size past the screen but no further.
            if (b.X < -spriteW) b.X = -spriteW;
            if (b.X > Width + spriteW) b.X = Width + spriteW;
            if (b.Y < -spriteH) b.Y = -spriteH;
            if (b.Y > Height + spriteH) b.Y = Height + spriteH;
            AdvanceFlap(b, dt, 0.040);
            b.WingPhase += dt * Math.PI * 2.0 * 3.6;
        }

        private void DepositTrail(Graphics g, Bee b, double oldX, double oldY)
        {
            if (g == null || _trailLayer == null || _settings.TrailMode == TrailMode.None) return;
            // Only moving walkers leave trails; flying, falling and paused bees draw nothing.
            if (b.State != BeeMotionState.Walking || b.Stationary) return;

            double dx = b.X - oldX;
            double dy = b.Y - oldY;
            double distance = Math.Sqrt(dx * dx + dy * dy);
            // Moves under 0.25 px are ignored, which also avoids dividing by a near-zero distance
            // below.
            if (distance < 0.25) return;

            double ux = dx / distance;
            double uy = dy / distance;
            // Each stroke ends a fixed lag behind the bee along its direction of travel: scale 0.4
            // and width 20 give max(7, 9.6) + min(16, 2.4) = 12 px.
            double lag = Math.Max(7.0, 24.0 * b.Scale) + Math.Min(16.0, _trailWidthPixels * 0.12);
            double newX = b.X - ux * lag;
            double newY = b.Y - uy * lag;
            if (!b.TrailReady)
            {
                // The first point of a new trail is set the same lag behind the old position, so
                // the first stroke has the same offset.
                b.TrailX = oldX - ux * lag;
                b.TrailY = oldY - uy * lag;
                b.TrailReady = true;
            }

            double segX = newX - b.TrailX;
            double segY = newY - b.TrailY;
            double segLength = Math.Sqrt(segX * segX + segY * segY);
            // Segments under 0.35 px are skipped without moving TrailX/TrailY, so small steps add
            // up until the segment is long enough to draw.
            if (segLength < 0.35) return;

            if (_settings.TrailMode == TrailMode.Honey)
            {
                DrawHoneyTrail(g, (float)b.TrailX, (float)b.TrailY, (float)newX, (float)newY);
            }
            else if (_settings.TrailMode == TrailMode.ImageReveal && _revealPen != null && _revealBrush != null)
            {
                RevealImageTrail(g, (float)b.TrailX, (float)b.TrailY, (float)newX, (float)newY);
            }

            b.TrailX = newX;
            b.TrailY = newY;
        }

        private void DrawHoneyTrail(Graphics g, float x1, float y1, float x2, float y2)
        {
            if (_honeyOuterPen == null || _honeyPen == null || _honeyGlowPen == null) return;
            g.DrawLine(_honeyOuterPen, x1, y1, x2, y2);
            g.DrawLine(_honeyPen, x1, y1, x2, y2);

            float offset = Math.Min(5.0f, _trailWidthPixels * 0.12f);
            // The glow line is shifted up and left by up to 5 px, so it sits off-center on the
            // honey band.
            g.DrawLine(_honeyGlowPen, x1 - offset, y1 - offset, x2 - offset, y2 - offset);
            _honeyLayerDirty = true;

            // Each segment has a 7.5% chance of a droplet near its end; the size is 18–40% of the
            // width with a 4 px floor, offset by up to 42% of the width on each axis.
            if (_honeyDropBrush != null && _random.NextDouble() < 0.075)
            {
                float size = Math.Max(4.0f, _trailWidthPixels * (0.18f + (float)_random.NextDouble() * 0.22f));
                float dotX = (float)RandomSigned(0.0, _trailWidthPixels * 0.42);
                float dotY = (float)RandomSigned(0.0, _trailWidthPixels * 0.42);
                g.FillEllipse(_honeyDropBrush, x2 + dotX - size / 2.0f, y2 + dotY - size / 2.0f, size, size);
            }
        }

        private void RefreshHoneyLayerIfNeeded()
        {
            if (_honeyLayerWindow == null || _trailLayer == null || !_honeyLayerDirty) return;
            DateTime now = DateTime.UtcNow;
            // Do not present the layer every render frame. This is fast
            // enough to look responsive while keeping CPU usage low.
            if ((now - _lastHoneyLayerPresent).TotalMilliseconds < 30.0) return;
            try
            {
                _honeyLayerWindow.Present(_trailLayer);
                _honeyLayerDirty = false;
                _lastHoneyLayerPresent = now;
            }
            catch
            {
            }
        }

        private void RevealImageTrail(Graphics g, float x1, float y1, float x2, float y2)
        {
            // Line and end dot share one texture brush, so they show image pixels at their own
            // screen positions; the dot rounds the joint with the next segment.
            g.DrawLine(_revealPen, x1, y1, x2, y2);
            float dot = Math.Max(4.0f, _trailWidthPixels * 0.34f);
            g.FillEllipse(_revealBrush, x2 - dot / 2.0f, y2 - dot / 2.0f, dot, dot);
        }

        private void UpdateDying(Bee b, double dt)
        {
            b.SpinDegrees += b.SpinVelocity * dt;
            b.VY += b.Gravity * dt;
            b.X += b.VX * dt;
            b.Y += b.VY * dt;
            AdvanceFlap(b, dt, 0.055);
            b.WingPhase += dt * Math.PI * 2.0 * 4.2;
            double spriteH = 90.0 * b.Scale;
            // Nothing stops the sideways drift, but gravity always pulls down, so the bee counts
            // as dead once it is 1.6 sprite heights below the screen, then waits 1–3.5 s before
            // respawning.
            if (b.Y > Height + spriteH * 1.6)
            {
                b.State = BeeMotionState.Dead;
                b.DeadClock = RandomBetween(1.0, 3.5);
            }
        }

        private static Color BlendColor(Color a, Color b, double amount)
        {
            if (amount < 0.0) amount = 0.0;
            if (amount > 1.0) amount = 1.0;
            // Each channel is a linear mix: a (230,160,20) honey color at 0.58 toward white gives
            // (244,215,156). The result is opaque whatever the input alpha.
            int r = (int)Math.Round(a.R + (b.R - a.R) * amount);
            int g = (int)Math.Round(a.G + (b.G - a.G) * amount);
            int bl = (int)Math.Round(a.B + (b.B - a.B) * amount);
            return Color.FromArgb(BeeSettings.Clamp(r, 0, 255), BeeSettings.Clamp(g, 0, 255), BeeSettings.Clamp(bl, 0, 255));
        }

        private bool MouseButtonIsDown()
        {
            // The high bit of GetAsyncKeyState means the button is down now, whichever window
            // receives the click.
            return (NativeMethods.GetAsyncKeyState(NativeMethods.VK_LBUTTON) & 0x8000) != 0
                || (NativeMethods.GetAsyncKeyState(NativeMethods.VK_RBUTTON) & 0x8000) != 0
                || (NativeMethods.GetAsyncKeyState(NativeMethods.VK_MBUTTON) & 0x8000) != 0;
        }

        private void KillBeeUnderMouse()
        {
            if (!_settings.KillOnHover) return;
            Point p = PointToClient(Control.MousePosition);
            // A cursor outside this form's client area is ignored.
            if (p.X < 0 || p.Y < 0 || p.X >= Width || p.Y >= Height) return;

            for (int i = 0; i < _bees.Count; i++)
            {
                Bee b = _bees[i];
                if (b.HoverGraceClock > 0.0) continue;
                if (b.State != BeeMotionState.Flying && b.State != BeeMotionState.Walking) continue;
                // The hit test is an ellipse around the bee's center, with radii 58% of the sprite
                // size and floors of 16 and 18 px; at scale 0.4 the radii are 16 and about 20.9.
                double hitW = Math.Max(16.0, 69.0 * b.Scale * 0.58);
                double hitH = Math.Max(18.0, 90.0 * b.Scale * 0.58);
                double dx = (p.X - b.X) / hitW;
                double dy = (p.Y - b.Y) / hitH;
                if (dx * dx + dy * dy <= 1.0)
                {
                    // At most one bee dies per tick, the first in list order.
                    BeginDeath(b);
                    return;
                }
            }
        }

        private void TimerTick(object sender, EventArgs e)
        {
            DateTime now = DateTime.UtcNow;
            double dt = (now - _lastFrame).TotalSeconds;
            // A dt that is zero or negative, or over 200 ms after a stall or a clock jump, is
            // replaced by 16 ms so bees do not jump across the screen.
            if (dt <= 0.0 || dt > 0.200) dt = 0.016;
            _lastFrame = now;

            if ((now - _started).TotalSeconds > 1.0 && _settings.ExitOnMouseMove)
            {
                Point p = Control.MousePosition;
                int dx = p.X - _mouseOrigin.X;
                int dy = p.Y - _mouseOrigin.Y;
                // After the one-second grace, moving the cursor 8 px or more from where it was at
                // construction ends the saver; the squared distance is compared with 64.
                if (dx * dx + dy * dy >= 64)
                {
                    RequestExit();
                    return;
                }
            }

            if ((now - _started).TotalSeconds > 1.0 && MouseButtonIsDown())
            {
                RequestExit();
                return;
            }

            // The time of day only sets the wiggle phase, so the jump back at midnight just shifts
            // the wiggle.
            double timeSeconds = now.TimeOfDay.TotalSeconds;
            Graphics trailGraphics = null;
            if (_trailLayer != null)
            {
                // One Graphics for the whole tick is shared by every walker's DepositTrail and
                // released in the finally block, even if an update throws.
                trailGraphics = Graphics.FromImage(_trailLayer);
                trailGraphics.SmoothingMode = SmoothingMode.AntiAlias;
                trailGraphics.CompositingQuality = CompositingQuality.HighSpeed;
                trailGraphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            }

            try
            {
                for (int i = 0; i < _bees.Count; i++)
                {
                    Bee b = _bees[i];
                    if (b.HoverGraceClock > 0.0) b.HoverGraceClock -= dt;

                    if (b.State == BeeMotionState.Spawning)
                    {
                        b.SpawnClock -= dt;
                        if (b.SpawnClock <= 0.0)
                        {
                            BeginFlyingIn(b);
                        }
                    }
                    else if (b.State == BeeMotionState.Flying)
                    {
                        UpdateFlying(b, dt);
                    }
                    else if (b.State == BeeMotionState.Walking)
                    {
                        double oldX = b.X;
                        double oldY = b.Y;
                        UpdateCrawler(b, dt, timeSeconds);
                        DepositTrail(trailGraphics, b, oldX, oldY);
                    }
                    else if (b.State == BeeMotionState.Falling)
                    {
                        UpdateDying(b, dt);
                    }
                    else if (b.State == BeeMotionState.Dead)
                    {
                        b.DeadClock -= dt;
                        if (b.DeadClock <= 0.0)
                        {
                            RespawnBee(b);
                        }
                    }
                }
            }
            finally
            {
                if (trailGraphics != null) trailGraphics.Dispose();
            }

            // These run after all positions are updated: the honey window gets the new strokes,
            // the hit test uses current positions, and Invalidate asks for one repaint.
            RefreshHoneyLayerIfNeeded();
            KillBeeUnderMouse();
            Invalidate();
        }

        private void DrawWingOverlay(Graphics g, Bee b, int frame)
        {
            // Paused walkers show only the plain body frame.
            if (b.State == BeeMotionState.Walking && b.Stationary)
            {
                return;
            }

            // The wing height pulses with abs(cos) of the wing phase.
            float wingSpread = 0.28f + 0.72f * (float)Math.Abs(Math.Cos(b.WingPhase));
            // Tilt the two halves outward in opposite directions so the wings
            // look like they open away from each other.
            float tilt = (float)(Math.Sin(b.WingPhase) * 15.0);
            // The patches are 31×50 px starting 28 px down the frame, from the left and right
            // sides of the same 69 px column.
            int sourceX = frame * 69;
            Rectangle leftFrame = new Rectangle(sourceX, 28, 31, 50);
            Rectangle rightFrame = new Rectangle(sourceX + 38, 28, 31, 50);
            // Sprite-space destination rectangles for the two wing patches.
            Rectangle leftDest = new Rectangle(-35, -17, 31, 50);
            Rectangle rightDest = new Rectangle(3, -17, 31, 50);

            // Left wing: pivot near its inner edge, spin left (counter-clockwise).
            GraphicsState leftState = g.Save();
            // Translate, rotate, scale, translate back: the patch pivots about (-5, -6) in sprite
            // space, near the body's center line.
            g.TranslateTransform(-5f, -6f);
            g.RotateTransform(-tilt);
            g.ScaleTransform(1f, wingSpread);
            g.TranslateTransform(5f, 6f);
            g.DrawImage(_sprite, leftDest, leftFrame.X, leftFrame.Y, leftFrame.Width, leftFrame.Height, GraphicsUnit.Pixel, _wingOverlayAttributes);
            g.Restore(leftState);

            // Right wing: pivot near its inner edge, spin right (clockwise).
            GraphicsState rightState = g.Save();
            g.TranslateTransform(5f, -6f);
            g.RotateTransform(tilt);
            g.ScaleTransform(1f, wingSpread);
            g.TranslateTransform(-5f, 6f);
            g.DrawImage(_sprite, rightDest, rightFrame.X, rightFrame.Y, rightFrame.Width, rightFrame.Height, GraphicsUnit.Pixel, _wingOverlayAttributes);
            g.Restore(rightState);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.CompositingQuality = CompositingQuality.HighSpeed;
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

            // The trail bitmap is drawn here unless the honey window is already showing it, which
            // happens only in transparent honey mode.
            if (_trailLayer != null && (_honeyLayerWindow == null || _settings.TrailMode != TrailMode.Honey || !_transparent))
            {
                e.Graphics.DrawImageUnscaled(_trailLayer, 0, 0);
            }

            for (int i = 0; i < _bees.Count; i++)
            {
                Bee b = _bees[i];
                // Spawning and dead bees are off-screen or waiting, so they are not drawn.
                if (b.State == BeeMotionState.Spawning || b.State == BeeMotionState.Dead) continue;

                int spriteW = 69;
                int spriteH = 90;
                Rectangle src = new Rectangle(b.Frame * spriteW, 0, spriteW, spriteH);
                GraphicsState state = e.Graphics.Save();
                // Transforms apply in reverse order of the calls: the frame is scaled, then
                // rotated about the bee's center, then moved to its position.
                e.Graphics.TranslateTransform((float)b.X, (float)b.Y);
                float rotationDegrees;
                if (b.State == BeeMotionState.Falling)
                    rotationDegrees = (float)b.SpinDegrees;
                else
                    rotationDegrees = (float)(b.Angle * 180.0 / Math.PI + 90.0);

                e.Graphics.RotateTransform(rotationDegrees);
                e.Graphics.ScaleTransform((float)b.Scale, (float)b.Scale);
                // The offset of (-35, -45) puts the center of the 69×90 frame at the bee's
                // position.
                e.Graphics.DrawImage(_sprite, new Rectangle(-35, -45, spriteW, spriteH), src, GraphicsUnit.Pixel);
                DrawWingOverlay(e.Graphics, b, b.Frame);
                e.Graphics.Restore(state);
            }
        }

        private void InputExit(object sender, MouseEventArgs e)
        {
            RequestExit();
        }

        private void KeyExit(object sender, KeyEventArgs e)
        {
            RequestExit();
        }

        private void RequestExit()
        {
            // Only the first call acts; input events that arrive during shutdown do nothing.
            if (_closing) return;
            _closing = true;
            _timer.Stop();
            if (IsHandleCreated && !IsDisposed)
            {
                // BeginInvoke needs a live handle and raises the event after the current handler
                // returns, so subscribers can close the form without re-entering it.
                BeginInvoke((MethodInvoker)delegate
                {
                    if (ExitRequested != null) ExitRequested(this, EventArgs.Empty);
                });
            }
        }

    }
}
