/*
 * Draws a hand-painted progress bar. Value sets a target from 0 to 100, and a 16 ms timer eases
 * the shown fill toward it. The timer also moves a white sheen across the bar and pauses between
 * passes; in Indeterminate mode, a block 30% of the width slides across instead. With Windows UI
 * effects off, the fill jumps straight to the target, the block stays centred and no sheen is
 * drawn. RefreshTimer decides whether the timer runs and is called from the setters, on visibility
 * changes and from Animate.
 */
using System.Drawing.Drawing2D;

namespace SolvoTor.Desktop;

internal sealed class UpdateProgressBar : Control
{
    /// <summary>
    /// 16 ms gives roughly 60 frames per second.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 16 };
    private float _displayed;
    private float _target;
    private float _offset;
    private int _pauseTicks;
    private bool _indeterminate;
    private UpdatePhase _phase = UpdatePhase.Download;

    public UpdateProgressBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Color.White;
        _timer.Tick += Animate;
    }

    public bool Indeterminate
    {
        get => _indeterminate;
        set
        {
            _indeterminate = value;
            RefreshTimer();
            Invalidate();
        }
    }

    public int Value
    {
        get => (int)Math.Round(_target);
        set
        {
            // Out-of-range input is clamped: 120 becomes 100 and −5 becomes 0.
            _target = Math.Clamp(value, 0, 100);
            if (!SystemInformation.UIEffectsEnabled)
            {
                // RefreshTimer never starts the timer with effects off, so the fill must be set
                // here or it would never move.
                _displayed = _target;
            }

            RefreshTimer();
            Invalidate();
        }
    }

    public UpdatePhase Phase
    {
        get => _phase;
        set
        {
            _phase = value;
            Invalidate();
        }
    }

    private void Animate(object? sender, EventArgs e)
    {
        if (!_indeterminate)
        {
            var delta = _target - _displayed;
            // Each tick closes 18% of the remaining gap and snaps within 0.2. Going from 0 to 50
            // gives 9, then 16.38, and so on, reaching the target in about 28 ticks, near 0.45 s.
            if (Math.Abs(delta) < 0.2f)
            {
                _displayed = _target;
            }
            else
            {
                _displayed += delta * 0.18f;
            }
        }

        if (_pauseTicks > 0)
        {
            _pauseTicks--;
        }
        else
        {
            // The indeterminate block moves 7 px per tick; the sheen moves 4 px.
            _offset += _indeterminate ? 7f : 4f;
        }

        // Once the 90 px sheen, or the indeterminate block 30% of the width wide, has fully passed
        // the right edge, it restarts off the left side and pauses 38 ticks, about 0.6 s.
        if (_offset > Width + (_indeterminate ? Width * 0.30f : 90))
        {
            _offset = -90;
            _pauseTicks = 38;
        }

        Invalidate();
        // Once the fill has settled and a pause has begun, this re-checks whether the timer should
        // keep running.
        if (!_indeterminate && Math.Abs(_target - _displayed) < 0.2f && _pauseTicks > 0)
        {
            RefreshTimer();
        }
    }

    private void RefreshTimer()
    {
        // The timer runs while indeterminate, while the fill is still easing, or while the sheen
        // offset is left of the right edge; effects must be on and the control visible.
        var shouldRun = Visible && SystemInformation.UIEffectsEnabled
            && (_indeterminate || Math.Abs(_target - _displayed) >= 0.2f || _offset < Width);
        if (shouldRun && !_timer.Enabled)
        {
            _timer.Start();
        }
        else if (!shouldRun && _timer.Enabled)
        {
            _timer.Stop();
        }
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        RefreshTimer();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        UpdateDialogChrome.Quality(e.Graphics);
        e.Graphics.Clear(Parent?.BackColor ?? Color.White);
        var rounded = UpdateDialogChrome.Scale(this, 6f);
        // The half-pixel inset keeps antialiased edges inside the control, and Max keeps the size
        // positive when the control is tiny.
        var rect = new RectangleF(0.5f, 0.5f, Math.Max(1f, Width - 1f), Math.Max(1f, Height - 1f));
        using var track = UpdateDialogChrome.Rounded(rect, rounded);
        using (var b = new SolidBrush(Color.FromArgb(231, 237, 233))) e.Graphics.FillPath(b, track);
        var width = _indeterminate ? Width * 0.30f : Width * _displayed / 100f;
        if (_indeterminate && !SystemInformation.UIEffectsEnabled) width = Width * 0.30f;
        if (width <= 0.5f) return;
        // When indeterminate with effects on, x is offset mod (Width + width) − width. With Width
        // 400 and a block 120 wide, offset 0 gives −120, fully off the left, and offset 260 gives
        // 140. Without effects the block is centred at (400 − 120) / 2 = 140.
        var x = _indeterminate ? SystemInformation.UIEffectsEnabled ? _offset % (Width + width) - width : (Width - width) / 2f : 0f;
        var fill = new RectangleF(x, rect.Top, Math.Max(width, UpdateDialogChrome.Scale(this, 1f)), rect.Height);
        var state = e.Graphics.Save();
        // Clipping to the track hides any part of the block or sheen outside the bar; Restore
        // below removes the clip.
        e.Graphics.SetClip(rect);
        using (var path = UpdateDialogChrome.Rounded(fill, rounded))
        using (var b = new LinearGradientBrush(fill, UpdateDialogChrome.Brand, Color.FromArgb(20, 150, 104), LinearGradientMode.Horizontal))
            e.Graphics.FillPath(b, path);
        if (SystemInformation.UIEffectsEnabled && !_indeterminate && _pauseTicks <= 0)
        {
            // The sheen is a 90 px band ending at _offset, drawn only when determinate and not
            // during a pause.
            var sheen = new RectangleF(_offset - 90, rect.Top, 90, rect.Height);
            using var sheenBrush = new LinearGradientBrush(sheen, Color.FromArgb(0, 255, 255, 255), Color.FromArgb(70, 255, 255, 255), LinearGradientMode.Horizontal);
            // The alpha runs 0 → 68 → 0, so the band is brightest in its middle and fades at both
            // edges.
            sheenBrush.InterpolationColors = new ColorBlend { Colors = [Color.FromArgb(0, 255, 255, 255), Color.FromArgb(68, 255, 255, 255), Color.FromArgb(0, 255, 255, 255)], Positions = [0f, .5f, 1f] };
            e.Graphics.FillRectangle(sheenBrush, sheen);
        }
        e.Graphics.Restore(state);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
        }

        base.Dispose(disposing);
    }
}
