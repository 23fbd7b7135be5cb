namespace SolvoTor.Desktop;

/// <summary>
/// Paints the toolbar flat in its own BackColor with light separators. Hovered buttons get a
/// translucent highlight, and the checked tab a light background behind its dark text.
/// </summary>
internal sealed class DarkToolStripRenderer : ToolStripProfessionalRenderer
{
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        using var brush = new SolidBrush(e.ToolStrip.BackColor);
        e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        // No border: the toolbar meets the content directly.
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        int x = e.Item.Width / 2;
        using var pen = new Pen(Color.FromArgb(70, 255, 255, 255));
        e.Graphics.DrawLine(pen, x, 5, x, e.Item.Height - 5);
    }

    protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
    {
        if (e.Item is not ToolStripButton button)
            return;
        var fill = button.Checked ? Color.FromArgb(236, 246, 241)
            : button.Enabled && (button.Selected || button.Pressed) ? Color.FromArgb(40, 255, 255, 255)
            : Color.Empty;
        if (fill.IsEmpty)
            return;
        UpdateDialogChrome.Quality(e.Graphics);
        using var path = UpdateDialogChrome.Rounded(new RectangleF(0.5f, 0.5f, button.Width - 1f, button.Height - 1f), 6f);
        using var brush = new SolidBrush(fill);
        e.Graphics.FillPath(brush, path);
    }
}
