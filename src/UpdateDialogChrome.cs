using System.Drawing.Drawing2D;

namespace SolvoTor.Desktop;

/// <summary>
/// Shared look of the update and printer dialogs: colours, header, badges, surfaces, buttons and
/// the line glyphs they draw.
/// </summary>
internal static class UpdateDialogChrome
{
    public static readonly Color Brand = Color.FromArgb(8, 116, 78);
    public static readonly Color BrandDark = Color.FromArgb(8, 71, 53);
    public static readonly Color Success = Color.FromArgb(232, 245, 238);
    public static readonly Color Line = Color.FromArgb(226, 234, 229);
    public static readonly Color TextStrong = Color.FromArgb(47, 69, 57);
    public static readonly Color TextSoft = Color.FromArgb(104, 122, 112);
    public static readonly Color Box = Color.FromArgb(246, 249, 247);
    public static readonly Color Notice = Color.FromArgb(240, 248, 243);
    public static readonly Color Error = Color.FromArgb(180, 45, 35);

    /// <summary>
    /// Top-docked 88 px header with a badge, then the title Label, then the subtitle Label (callers
    /// find the labels in that order), and a line along its bottom.
    /// </summary>
    public static Panel CreateHeader(Form form, string title, string subtitle, UpdateGlyph glyph)
    {
        // The labels span the form's current width and stretch with it through their anchors.
        int width = form.ClientSize.Width;
        var header = new Panel { Dock = DockStyle.Top, Size = new Size(width, 88), BackColor = Color.White };
        header.Controls.Add(CreateBadge(new Point(24, 22), 44, glyph));
        header.Controls.Add(new Label
        {
            Text = title,
            Location = new Point(84, 19),
            Size = new Size(width - 108, 28),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            ForeColor = TextStrong,
            BackColor = Color.White,
            AutoEllipsis = true,
            UseMnemonic = false,
        });
        header.Controls.Add(new Label
        {
            Text = subtitle,
            Location = new Point(84, 48),
            Size = new Size(width - 108, 20),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = TextSoft,
            BackColor = Color.White,
            AutoEllipsis = true,
            UseMnemonic = false,
        });
        header.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Line });
        return header;
    }

    /// <summary>Circular badge. Without colours it is a light green circle with a brand glyph.</summary>
    public static IconBadge CreateBadge(Point location, int size, UpdateGlyph glyph, Color? badgeColor = null, Color? glyphColor = null) =>
        new()
        {
            Location = location,
            Size = new Size(size, size),
            Glyph = glyph,
            BadgeColor = badgeColor ?? Success,
            GlyphColor = glyphColor ?? Brand,
        };

    public static RoundedSurface CreateSurface(Point location, Size size, Color fill, Color? border, int radius) =>
        new(fill, border, radius) { Location = location, Size = size };

    public static SmoothButton CreateButton(string text, bool primary, Size size, DialogResult result, UpdateGlyph? glyph = null) =>
        new(primary, glyph)
        {
            Text = text,
            Size = size,
            DialogResult = result,
            Font = new Font("Segoe UI", 9.5f, primary ? FontStyle.Bold : FontStyle.Regular),
        };

    public static void Quality(Graphics graphics)
    {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.CompositingQuality = CompositingQuality.HighQuality;
    }

    /// <summary>
    /// Scales a 96 DPI length to the control's screen. Mono has no Control.DeviceDpi, so the DPI
    /// comes from a Graphics of the control.
    /// </summary>
    public static float Scale(Control control, float value)
    {
        using var graphics = control.CreateGraphics();
        return value * graphics.DpiX / 96f;
    }

    /// <summary>
    /// Rounded rectangle. The corner diameter is capped at the shorter side, so a radius of half a
    /// square's side gives a circle.
    /// </summary>
    public static GraphicsPath Rounded(RectangleF rect, float radius)
    {
        var path = new GraphicsPath();
        var d = Math.Min(radius * 2f, Math.Min(rect.Width, rect.Height));
        if (d <= 0f)
        {
            path.AddRectangle(rect);
            return path;
        }
        path.AddArc(rect.X, rect.Y, d, d, 180f, 90f);
        path.AddArc(rect.Right - d, rect.Y, d, d, 270f, 90f);
        path.AddArc(rect.Right - d, rect.Bottom - d, d, d, 0f, 90f);
        path.AddArc(rect.X, rect.Bottom - d, d, d, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    /// <summary>Draws the glyph as round-capped lines inside rect, with points given as fractions of it.</summary>
    public static void DrawGlyph(Graphics graphics, UpdateGlyph glyph, RectangleF rect, Color color, float width)
    {
        using var pen = new Pen(color, width) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        PointF P(float x, float y) => new(rect.X + rect.Width * x, rect.Y + rect.Height * y);
        switch (glyph)
        {
            case UpdateGlyph.Refresh:
                // A clockwise arc from the lower right round to the upper right, ending in an arrowhead.
                graphics.DrawArc(pen, rect.X + rect.Width * .18f, rect.Y + rect.Height * .18f, rect.Width * .64f, rect.Height * .64f, 45f, 270f);
                graphics.DrawLines(pen, new[] { P(.5f, .27f), P(.73f, .27f), P(.73f, .05f) });
                break;
            case UpdateGlyph.Check:
                graphics.DrawLines(pen, new[] { P(.16f, .52f), P(.4f, .76f), P(.84f, .28f) });
                break;
            case UpdateGlyph.Download:
                graphics.DrawLine(pen, P(.5f, .1f), P(.5f, .66f));
                graphics.DrawLines(pen, new[] { P(.26f, .44f), P(.5f, .66f), P(.74f, .44f) });
                graphics.DrawLine(pen, P(.16f, .9f), P(.84f, .9f));
                break;
            case UpdateGlyph.Document:
                // A page with a folded top-right corner and two text lines.
                graphics.DrawPolygon(pen, new[] { P(.2f, .08f), P(.6f, .08f), P(.8f, .28f), P(.8f, .92f), P(.2f, .92f) });
                graphics.DrawLine(pen, P(.36f, .5f), P(.64f, .5f));
                graphics.DrawLine(pen, P(.36f, .7f), P(.64f, .7f));
                break;
            case UpdateGlyph.Info:
                using (var dot = new SolidBrush(color))
                    graphics.FillEllipse(dot, rect.X + rect.Width * .5f - width * .8f, rect.Y + rect.Height * .18f - width * .8f, width * 1.6f, width * 1.6f);
                graphics.DrawLine(pen, P(.5f, .42f), P(.5f, .86f));
                break;
            case UpdateGlyph.Arrow:
                graphics.DrawLine(pen, P(.12f, .5f), P(.88f, .5f));
                graphics.DrawLines(pen, new[] { P(.56f, .18f), P(.88f, .5f), P(.56f, .82f) });
                break;
            case UpdateGlyph.Close:
                graphics.DrawLine(pen, P(.2f, .2f), P(.8f, .8f));
                graphics.DrawLine(pen, P(.8f, .2f), P(.2f, .8f));
                break;
        }
    }

    /// <summary>
    /// The release before the given one: the last non-zero part of major.minor.build goes down by
    /// one, e.g. 1.2.3 → 1.2.2, 1.2.0 → 1.1.0, 2.0.0 → 1.9.0 and 1.0.0 → 0.9.0.
    /// </summary>
    public static Version PreviousReleaseVersion(Version version)
    {
        // Undefined parts (-1) count as 0.
        int major = version.Major, minor = Math.Max(0, version.Minor), build = Math.Max(0, version.Build);
        if (build > 0) return new Version(major, minor, build - 1);
        if (minor > 0) return new Version(major, minor - 1, 0);
        return major > 0 ? new Version(major - 1, 9, 0) : new Version(0, 0, 0);
    }
}

/// <summary>
/// Filled circle with a glyph. Callers Invalidate after changing its properties.
/// </summary>
internal sealed class IconBadge : Control
{
    public IconBadge()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    public UpdateGlyph Glyph { get; set; }
    public Color BadgeColor { get; set; } = UpdateDialogChrome.Success;
    public Color GlyphColor { get; set; } = UpdateDialogChrome.Brand;

    protected override void OnPaint(PaintEventArgs e)
    {
        UpdateDialogChrome.Quality(e.Graphics);
        e.Graphics.Clear(Parent?.BackColor ?? Color.White);
        var rect = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
        using (var fill = new SolidBrush(BadgeColor)) e.Graphics.FillEllipse(fill, rect);
        // The glyph takes the middle 56% of the circle, with a stroke of 1/16 of the size.
        var glyph = RectangleF.Inflate(rect, -Width * .22f, -Height * .22f);
        UpdateDialogChrome.DrawGlyph(e.Graphics, Glyph, glyph, GlyphColor, Math.Max(1.5f, Width / 16f));
    }
}

/// <summary>
/// Panel with a rounded fill and an optional border. Its BackColor is the fill, so child controls
/// with a transparent or matching background blend in; the corners show the parent's colour.
/// </summary>
internal sealed class RoundedSurface : Panel
{
    private readonly Color? _border;
    private readonly int _radius;

    public RoundedSurface(Color fill, Color? border, int radius)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = fill;
        _border = border;
        _radius = radius;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        UpdateDialogChrome.Quality(e.Graphics);
        e.Graphics.Clear(Parent?.BackColor ?? Color.White);
        using var path = UpdateDialogChrome.Rounded(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), _radius);
        using (var fill = new SolidBrush(BackColor)) e.Graphics.FillPath(fill, path);
        if (_border is { } border)
        {
            using var pen = new Pen(border);
            e.Graphics.DrawPath(pen, path);
        }
    }
}

/// <summary>
/// Flat rounded button. Primary ones are filled with Brand and white text, secondary ones are white
/// with a Line border. An optional glyph goes before the text.
/// </summary>
internal sealed class SmoothButton : Button
{
    private readonly bool _primary;
    private readonly UpdateGlyph? _glyph;
    private bool _hover;

    public SmoothButton(bool primary, UpdateGlyph? glyph)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        _primary = primary;
        _glyph = glyph;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }

    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        UpdateDialogChrome.Quality(g);
        g.Clear(Parent?.BackColor ?? Color.White);
        var fill = !Enabled ? UpdateDialogChrome.Box
            : _primary ? (_hover ? UpdateDialogChrome.BrandDark : UpdateDialogChrome.Brand)
            : _hover ? UpdateDialogChrome.Box : Color.White;
        var text = !Enabled ? UpdateDialogChrome.TextSoft : _primary ? Color.White : UpdateDialogChrome.TextStrong;
        using var path = UpdateDialogChrome.Rounded(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), 8f);
        using (var brush = new SolidBrush(fill)) g.FillPath(brush, path);
        if (!_primary || !Enabled)
        {
            using var pen = new Pen(UpdateDialogChrome.Line);
            g.DrawPath(pen, path);
        }

        // The glyph (16 px plus an 8 px gap) and the text are centred together.
        const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
        var textSize = TextRenderer.MeasureText(g, Text, Font, Size.Empty, flags);
        int glyphWidth = _glyph.HasValue ? 24 : 0;
        int x = (Width - glyphWidth - textSize.Width) / 2;
        if (_glyph is { } glyph)
            UpdateDialogChrome.DrawGlyph(g, glyph, new RectangleF(x, (Height - 16) / 2f, 16, 16), text, 2f);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(x + glyphWidth, 0, textSize.Width + 1, Height), text,
            flags | TextFormatFlags.VerticalCenter);
    }
}
