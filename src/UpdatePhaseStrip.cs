/*
 * Draws a three-step indicator for Baixar, Verificar and Instalar. Each step is drawn done,
 * current or pending by comparing its index with the integer value of Phase. Done is a filled
 * circle with a check, current is a bold outline with a turning arc, and pending is a thin grey
 * outline. A timer turns the arc and repaints only while the control is visible and Windows UI
 * effects are on. Setting Phase or changing visibility re-checks that condition.
 */
using System.Drawing.Drawing2D;

namespace SolvoTor.Desktop;

internal sealed class UpdatePhaseStrip : Control
{
    /// <summary>
    /// Each 45 ms tick adds 22°, so one turn takes about 16.4 ticks, near 0.74 s.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 45 };
    private float _angle;
    private UpdatePhase _phase = UpdatePhase.Download;

    public UpdatePhaseStrip()
    {
        // ResizeRedraw is needed because every step position is a fraction of the width.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Color.White;
        // The modulo keeps the angle within 0 to 360.
        _timer.Tick += (_, _) => { _angle = (_angle + 22f) % 360f; Invalidate(); };
    }

    public UpdatePhase Phase
    {
        get => _phase;
        set
        {
            _phase = value;
            RefreshTimer();
            Invalidate();
        }
    }

    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); RefreshTimer(); }

    private void RefreshTimer()
    {
        // With effects off, the timer stops and OnPaint also skips the arc, so the current step is
        // a still outline.
        if (Visible && SystemInformation.UIEffectsEnabled) _timer.Start(); else _timer.Stop();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        UpdateDialogChrome.Quality(e.Graphics);
        e.Graphics.Clear(Parent?.BackColor ?? Color.White);
        // These are the step centres; for a width of 600 they are 102, 300 and 498.
        var xs = new[] { Width * 0.17f, Width * 0.50f, Width * 0.83f };
        var y = UpdateDialogChrome.Scale(this, 13f);
        var radius = UpdateDialogChrome.Scale(this, 10f);
        using var line = new Pen(UpdateDialogChrome.Line, UpdateDialogChrome.Scale(this, 2f));
        // Each connector stops one radius short of the centres, so it meets the circle edges
        // without crossing them.
        e.Graphics.DrawLine(line, xs[0] + radius, y, xs[1] - radius, y);
        e.Graphics.DrawLine(line, xs[1] + radius, y, xs[2] - radius, y);
        for (var i = 0; i < 3; i++)
        {
            // The states are -1 for done, 0 for current and 1 for pending. If (int)_phase is 1,
            // step 0 is done, step 1 is current and step 2 is pending. A value of 3 or more marks
            // all three steps done.
            var state = i < (int)_phase ? -1 : i == (int)_phase ? 0 : 1;
            var rect = new RectangleF(xs[i] - radius, y - radius, radius * 2f, radius * 2f);
            using var path = UpdateDialogChrome.Rounded(rect, radius);
            if (state < 0)
            {
                using var fill = new SolidBrush(UpdateDialogChrome.Brand);
                e.Graphics.FillPath(fill, path);
                // The check is inset by 45% of the radius on every side.
                UpdateDialogChrome.DrawGlyph(e.Graphics, UpdateGlyph.Check, RectangleF.Inflate(rect, -radius * .45f, -radius * .45f), Color.White, 2f);
            }
            else
            {
                using var pen = new Pen(state == 0 ? UpdateDialogChrome.Brand : Color.FromArgb(190, 202, 195), UpdateDialogChrome.Scale(this, state == 0 ? 2f : 1.5f));
                e.Graphics.DrawPath(pen, path);
                if (state == 0 && SystemInformation.UIEffectsEnabled)
                {
                    using var active = new Pen(UpdateDialogChrome.Brand, UpdateDialogChrome.Scale(this, 2.2f))
                    {
                        StartCap = LineCap.Round,
                        EndCap = LineCap.Round
                    };
                    e.Graphics.DrawArc(active, rect, _angle, 90f);
                }
            }

            var label = i switch { 0 => "Baixar", 1 => "Verificar", _ => "Instalar" };
            var color = state <= 0 ? UpdateDialogChrome.TextStrong : UpdateDialogChrome.TextSoft;
            using var font = new Font("Segoe UI", 8.7f, state == 0 ? FontStyle.Bold : FontStyle.Regular);
            // The label box is 104 px wide and centred on the step (x − 52), 5 px below the
            // circle.
            TextRenderer.DrawText(e.Graphics, label, font, new Rectangle((int)(xs[i] - 52), (int)(y + radius + 5), 104, 18), color, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
