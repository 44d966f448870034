/*
 * Runs the full-screen saver on every monitor as an application context. It loads the sprite and
 * any background and reveal images once, renders per-screen copies, splits the bee count across
 * screens and opens one form per screen. An exit request from any form starts a shared shutdown:
 * every form prepares, and all are then closed on a later timer tick. When every form has reported
 * closing, the context disposes the bitmaps it created and ends its message loop.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace BrisaTra {
    internal sealed class SaverContext : ApplicationContext {
        private readonly List<ScreenSaverForm> _forms = new List<ScreenSaverForm>();
        private readonly Bitmap _sprite;
        private readonly List<Bitmap> _backgrounds = new List<Bitmap>();
        private readonly List<Bitmap> _revealImages = new List<Bitmap>();
        /// <summary>
        /// _exiting makes ExitAll run once however many forms request an exit; _cleanupDone does
        /// the same for CleanupAndExit.
        /// </summary>
        private bool _exiting;
        private bool _cleanupDone;
        private int _closedCount;
        private Timer _exitTimer;

        public SaverContext(BeeSettings settings) {
            UserPresetImages.MigrateLegacyBundledPresets();
            var screens = Screen.AllScreens;
            _sprite = SpriteLoader.LoadBeeSprite();
            Bitmap sourceImage = null;
            if (settings.DisplayMode == 1) {
                try { sourceImage = BackgroundRenderer.LoadImageCopy(settings.BackgroundImagePath); }
                catch { sourceImage = null; }
            }
            Bitmap sourceTrailImage = null;
            if (settings.TrailMode == TrailMode.ImageReveal) {
                try { sourceTrailImage = BackgroundRenderer.LoadImageCopy(settings.TrailImagePath); }
                catch { sourceTrailImage = null; }
            }
            // Both lists stay index-aligned with screens and hold null where a mode is off, so
            // entry i always belongs to screen i.
            for (int i = 0; i < screens.Length; i++) {
                if (settings.DisplayMode == 1) _backgrounds.Add(BackgroundRenderer.Render(screens[i].Bounds.Size, sourceImage, settings.BackgroundFit));
                else _backgrounds.Add(null);
                if (settings.TrailMode == TrailMode.ImageReveal && sourceTrailImage != null) _revealImages.Add(BackgroundRenderer.Render(screens[i].Bounds.Size, sourceTrailImage, settings.TrailImageFit));
                else _revealImages.Add(null);
            }
            if (sourceImage != null) sourceImage.Dispose();
            if (sourceTrailImage != null) sourceTrailImage.Dispose();
            // Divides the remaining bees by the remaining screens; 10 bees over 3 screens gives 3,
            // 3 and 4. Each screen gets at least one bee, so the total can exceed a very small
            // setting.
            int remainingBees = settings.BeeCount;
            for (int i = 0; i < screens.Length; i++) {
                int remainingScreens = screens.Length - i;
                int count = Math.Max(1, remainingBees / remainingScreens);
                remainingBees -= count;
                // Offsetting the tick count by a multiple of 7919 gives each screen's form a
                // distinct seed value.
                var form = new ScreenSaverForm(screens[i], _backgrounds[i], _revealImages[i], _sprite, settings, count, Environment.TickCount + i * 7919);
                form.ExitRequested += ExitAll;
                form.FormClosed += FormClosed;
                _forms.Add(form);
            }
            // Forms are shown only after all of them exist and are wired to the exit and close
            // handlers.
            for (int i = 0; i < _forms.Count; i++) _forms[i].Show();
        }

        private void ExitAll(object sender, EventArgs e) {
            if (_exiting) return;
            _exiting = true;
            for (int i = 0; i < _forms.Count; i++) if (!_forms[i].IsDisposed) _forms[i].PrepareForExit();
            // A 1 ms timer runs the closing on a later message-loop turn, so every form finishes
            // PrepareForExit before any form is closed, and no form is closed from inside its own
            // ExitRequested call.
            _exitTimer = new Timer();
            _exitTimer.Interval = 1;
            _exitTimer.Tick += delegate {
                _exitTimer.Stop(); _exitTimer.Dispose(); _exitTimer = null; CloseAllForms();
            };
            _exitTimer.Start();
        }

        private void CloseAllForms() {
            for (int i = 0; i < _forms.Count; i++) {
                // Disposed forms are skipped and exceptions ignored, so one failing form cannot
                // keep the others open.
                if (!_forms[i].IsDisposed) { try { _forms[i].Close(); } catch { } }
            }
        }

        private void FormClosed(object sender, FormClosedEventArgs e) {
            _closedCount++;
            // Cleanup waits until the number of closed forms reaches the number created.
            if (_closedCount >= _forms.Count) CleanupAndExit();
        }

        private void CleanupAndExit() {
            if (_cleanupDone) return;
            _cleanupDone = true;
            for (int i = 0; i < _backgrounds.Count; i++) if (_backgrounds[i] != null) _backgrounds[i].Dispose();
            for (int i = 0; i < _revealImages.Count; i++) if (_revealImages[i] != null) _revealImages[i].Dispose();
            if (_exitTimer != null) { _exitTimer.Stop(); _exitTimer.Dispose(); _exitTimer = null; }
            _sprite.Dispose();
            // Ends the message loop that was started with this context.
            ExitThread();
        }
    }
}
