namespace SolvoTor.Desktop;

/// <summary>
/// Fixed white dialog centred on the screen. ResizeAndRecenter keeps its centre when a view
/// changes its height, and BlockClose keeps it open while an update runs.
/// </summary>
internal class UpdateDialogBase : Form
{
    private bool _closeBlocked;

    public UpdateDialogBase(string title, Icon appIcon)
    {
        Text = title;
        Icon = appIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
    }

    /// <summary>
    /// Sets the client size. Once the dialog is on screen it is moved so its centre stays put;
    /// before that, StartPosition centres it when shown.
    /// </summary>
    protected void ResizeAndRecenter(Size clientSize)
    {
        if (!Visible)
        {
            ClientSize = clientSize;
            return;
        }
        var center = new Point(Left + Width / 2, Top + Height / 2);
        ClientSize = clientSize;
        Location = new Point(center.X - Width / 2, center.Y - Height / 2);
    }

    /// <summary>While blocked, every close (title bar X and Alt+F4 included) is cancelled.</summary>
    protected void BlockClose(bool blocked) => _closeBlocked = blocked;

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (_closeBlocked)
            e.Cancel = true;
        base.OnFormClosing(e);
    }
}
