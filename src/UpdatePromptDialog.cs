/*
 * A modal update prompt that moves through three views inside one form: a prompt with version
 * chips and release notes, a download/verify progress view, and an error view with retry. The
 * constructor builds all three panels up front and shows only the prompt; BeginProgress,
 * SetProgress, SetError and AllowPreviewClose then toggle visibility, rewrite the shared header
 * labels and badge, and rebuild the footer buttons. The _busy flag ties these together:
 * RequestInstall sets it before raising InstallRequested, and CloseWith ignores close requests
 * while it is set, except in preview mode. Window height is recomputed for each view from fixed
 * view heights or from the measured prompt height.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SolvoTor.Desktop;

/// <summary>
/// Prompt elegante mostrado quando existe uma nova versão do Gestorial.
/// </summary>
internal sealed class UpdatePromptDialog : UpdateDialogBase
{
    private readonly string _currentVersion;
    private readonly string _newVersion;
    private readonly string _notes;
    private readonly string _summary;
    /// <summary>
    /// Stored but not read anywhere in this class.
    /// </summary>
    private readonly string _sha256;

    private readonly Panel _header;
    private readonly Panel _body;
    private readonly Panel _footer;
    /// <summary>
    /// The three view panels share the Fill slot of _body, and exactly one of them is visible at a
    /// time.
    /// </summary>
    private readonly Panel _promptView;
    private readonly Panel _progressView;
    private readonly Panel _errorView;
    private readonly Label _headerTitle;
    private readonly Label _headerSubtitle;
    private readonly IconBadge _headerBadge;
    private readonly Label _progressStage;
    private readonly Label _percentLabel;
    private readonly UpdateProgressBar _progressBar;
    private readonly UpdatePhaseStrip _phaseStrip;
    private readonly Label _errorLabel;
    /// <summary>
    /// These four buttons are not readonly because ClearFooter disposes them and the footer
    /// builders recreate them when the view changes.
    /// </summary>
    private SmoothButton _laterButton;
    private SmoothButton _installButton;
    private SmoothButton _errorCloseButton;
    private SmoothButton _retryButton;
    /// <summary>
    /// Set by RequestInstall and BeginProgress and cleared by SetError, CloseForInstall and
    /// AllowPreviewClose; while true, RequestInstall does nothing and CloseWith refuses to close
    /// unless _previewMode is set.
    /// </summary>
    private bool _busy;
    private bool _previewMode;
    /// <summary>
    /// Phase last passed to SetProgress, reused by the two-argument overload so callers can update
    /// text and percent without restating the phase.
    /// </summary>
    private UpdatePhase _phase;

    /// <summary>Disparado uma única vez quando o usuário confirma a atualização.</summary>
    public event EventHandler? InstallRequested;

    public UpdatePromptDialog(
        string currentVersion,
        string newVersion,
        string notes,
        Icon appIcon,
        string? summary = null,
        string? sha256 = null)
        : base("Atualização do SolvoTor", appIcon)
    {
        _currentVersion = currentVersion;
        _newVersion = newVersion;
        _notes = notes ?? "";
        _summary = summary ?? "";
        _sha256 = sha256 ?? "";
        ClientSize = new Size(600, 420);

        _header = UpdateDialogChrome.CreateHeader(
            this,
            "Atualização disponível",
            "Uma nova versão do SolvoTor está pronta para instalar.",
            UpdateGlyph.Refresh);
        // Header parts are found by position, so CreateHeader must add the title label before the
        // subtitle and include an IconBadge; otherwise First throws.
        _headerTitle = _header.Controls.OfType<Label>().First();
        _headerSubtitle = _header.Controls.OfType<Label>().Skip(1).First();
        _headerBadge = _header.Controls.OfType<IconBadge>().First();

        _body = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        _footer = new Panel { Dock = DockStyle.Bottom, Size = new Size(600, 72), BackColor = Color.FromArgb(250, 252, 250) };
        _promptView = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        _progressView = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Visible = false };
        _errorView = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Visible = false };

        BuildPromptView();
        BuildProgressView(out _progressStage, out _percentLabel, out _progressBar, out _phaseStrip);
        BuildErrorView(out _errorLabel);
        _body.Controls.Add(_promptView);
        _body.Controls.Add(_progressView);
        _body.Controls.Add(_errorView);

        BuildPromptFooter();
        // Fill is added first and the header last because docking runs from the last control
        // added, so the header takes the top, the footer the bottom, and the body gets whatever
        // space remains.
        Controls.Add(_body);
        Controls.Add(_footer);
        Controls.Add(_header);
        AcceptButton = _installButton;
        CancelButton = _laterButton;

        // BuildPromptView stores its measured height in Tag; for example, three one-line notes
        // give Tag 284 and a client height of 88 + 284 + 72 = 444.
        int promptHeight = (int)(_promptView.Tag ?? 260);
        ResizeAndRecenter(new Size(600, 88 + promptHeight + 72));
    }

    /// <summary>Substitui rodapé/conteúdo pelo estado de download preservando posição/titlebar.</summary>
    public void BeginProgress()
    {
        // Set before anything else so that SetProgress calls arriving later do not re-enter this
        // method.
        _busy = true;
        BlockClose(true);
        _phase = UpdatePhase.Download;
        SuspendLayout();
        _headerTitle.Text = "Atualizando o SolvoTor";
        _headerSubtitle.Text = "Baixando e verificando a versão " + _newVersion;
        _headerBadge.Glyph = UpdateGlyph.Refresh;
        _headerBadge.BadgeColor = UpdateDialogChrome.Success;
        _headerBadge.GlyphColor = UpdateDialogChrome.Brand;
        _headerBadge.Invalidate();
        // Changing visibility alone keeps the prompt and error panels alive; only the footer
        // buttons are ever disposed.
        _promptView.Visible = _errorView.Visible = false;
        _progressView.Visible = true;
        _footer.Visible = false;
        _progressStage.Text = "Preparando o download...";
        _percentLabel.Text = "0%";
        _progressBar.Value = 0;
        _progressBar.Indeterminate = false;
        _phaseStrip.Phase = UpdatePhase.Download;
        ResizeAndRecenter(new Size(600, 278));
        ResumeLayout(true);
    }

    /// <summary>
    /// SetProgress can run without a prior BeginProgress, because it switches views itself when
    /// _busy is false. RequestInstall has already set _busy, so an InstallRequested handler has to
    /// call BeginProgress to leave the prompt view.
    /// </summary>
    public void SetProgress(int? percent, string stage)
        => SetProgress(percent, stage, _phase);

    public void SetProgress(int? percent, string stage, UpdatePhase phase)
    {
        if (!_busy)
            BeginProgress();
        _phase = phase;
        _progressStage.Text = stage;
        // A null percent makes the bar indeterminate and shows "..." without touching Value, so
        // the last known value stays underneath; 150 is clamped to 100 and -5 to 0.
        _percentLabel.Text = percent.HasValue ? percent.Value + "%" : "...";
        _progressBar.Indeterminate = !percent.HasValue;
        if (percent.HasValue)
            _progressBar.Value = Math.Clamp(percent.Value, 0, 100);
        _progressBar.Phase = phase;
        _phaseStrip.Phase = phase;
    }

    public void SetError(string message)
    {
        // Clearing _busy lets the retry button pass RequestInstall's guard and raise
        // InstallRequested again.
        _busy = false;
        BlockClose(false);
        SuspendLayout();
        _headerTitle.Text = "Não foi possível atualizar";
        _headerSubtitle.Text = "Confira sua conexão e tente novamente.";
        _headerBadge.Glyph = UpdateGlyph.Info;
        _headerBadge.BadgeColor = Color.FromArgb(252, 236, 233);
        _headerBadge.GlyphColor = UpdateDialogChrome.Error;
        _headerBadge.Invalidate();
        // message must not be null. Text longer than 170 characters is cut to its first 170 so it
        // fits the fixed 58-pixel error label.
        _errorLabel.Text = message.Length > 170 ? message[..170] : message;
        _promptView.Visible = _progressView.Visible = false;
        _errorView.Visible = true;
        // The prompt buttons are disposed and replaced, so the AcceptButton and CancelButton
        // reassignments below must follow BuildErrorFooter.
        ClearFooter();
        BuildErrorFooter();
        _footer.Visible = true;
        AcceptButton = _retryButton;
        CancelButton = _errorCloseButton;
        ResizeAndRecenter(new Size(600, 290));
        ResumeLayout(true);
    }

    public void CloseForInstall()
    {
        _busy = false;
        BlockClose(false);
        // Setting DialogResult to Yes lets the caller distinguish this close from the Cancel
        // produced by every other close path in this class.
        DialogResult = DialogResult.Yes;
        Close();
    }

    internal void StartPreviewProgress()
    {
        // With preview mode on, CloseWith accepts closing even though BeginProgress has set _busy.
        _previewMode = true;
        BeginProgress();
    }

    internal void AllowPreviewClose()
    {
        _previewMode = true;
        _busy = false;
        BlockClose(false);
        _headerSubtitle.Text = "Prévia concluída. Nenhuma instalação foi executada.";
        _progressStage.Text = "Estado de demonstração concluído";
        _percentLabel.Text = "100%";
        _progressBar.Indeterminate = false;
        _progressBar.Value = 100;
        ClearFooter();
        // The whole footer is replaced by a single button that serves as both Accept and Cancel,
        // and its click bypasses the busy guard because _busy was just cleared.
        var close = UpdateDialogChrome.CreateButton("Fechar prévia", false, new Size(120, 40), DialogResult.Cancel);
        close.Location = new Point(456, 16);
        close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        close.Click += (_, _) => CloseWith(DialogResult.Cancel);
        _footer.Controls.Add(close);
        _footer.Visible = true;
        CancelButton = close;
        AcceptButton = close;
        ResizeAndRecenter(new Size(600, 376));
    }

    private void BuildPromptView()
    {
        // Larguras dos chips de versão: medidas uma vez, reutilizadas no layout.
        int fromWidth = MeasureChipWidth("Atual", _currentVersion);
        int toWidth = MeasureChipWidth("Nova versão", _newVersion);
        const int versionY = 16;
        var fromChip = BuildVersionChip("Atual", _currentVersion, new Point(24, versionY), fromWidth, false);
        // The arrow sits 8 pixels after the first chip and is 24 wide, so with another 8 pixels of
        // gap the second chip starts 40 pixels after the first.
        var arrow = UpdateDialogChrome.CreateBadge(new Point(24 + fromWidth + 8, versionY + 8), 24,
            UpdateGlyph.Arrow, Color.White, UpdateDialogChrome.Brand);
        int toX = 24 + fromWidth + 40;
        var toChip = BuildVersionChip("Nova versão", _newVersion, new Point(toX, versionY), toWidth, true);
        _promptView.Controls.Add(fromChip);
        _promptView.Controls.Add(arrow);
        _promptView.Controls.Add(toChip);

        int summaryX = toX + toWidth + 12;
        // The summary is shown only when it would get at least 60 pixels (576 - 516). With two
        // 128-pixel chips, toX is 192, summaryX is 332 and the label is 244 wide.
        if (!string.IsNullOrWhiteSpace(_summary) && summaryX < 516)
        {
            var summary = new Label
            {
                Text = _summary,
                Location = new Point(summaryX, versionY + 2),
                Size = new Size(576 - summaryX, 40),
                Font = new Font("Segoe UI", 8.7f),
                ForeColor = UpdateDialogChrome.TextSoft,
                BackColor = Color.White,
                AutoEllipsis = true,
            };
            _promptView.Controls.Add(summary);
        }

        // Cabeçalho "O que há de novo?".
        const int headY = 72;
        var headBadge = new IconBadge
        {
            Location = new Point(24, headY),
            Size = new Size(20, 20),
            Glyph = UpdateGlyph.Document,
            BadgeColor = Color.White,
            GlyphColor = UpdateDialogChrome.Brand,
        };
        var headTitle = new Label
        {
            Text = "O que há de novo?",
            Location = new Point(52, headY + 1),
            Size = new Size(400, 20),
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            ForeColor = UpdateDialogChrome.TextStrong,
            BackColor = Color.White,
        };
        _promptView.Controls.Add(headBadge);
        _promptView.Controls.Add(headTitle);

        // Bloco de notas rolável com medição real de cada item (WordWrap ligado).
        var notes = ParseNotes(_notes);
        if (notes.Count == 0)
            notes.Add("Melhorias e correções do aplicativo.");
        // Five notes at most are laid out; any extra are counted in a trailing "+ N melhorias"
        // line.
        int shown = Math.Min(5, notes.Count);
        var heights = notes.Take(shown).Select(n => MeasureNoteHeight(n, 468)).ToList();
        bool hiddenMore = notes.Count > 5;
        // Each visible note adds its measured height, each gap between notes adds 8, and the
        // overflow line adds 28 (8 gap plus 20 height). Three notes of 20 pixels give 60 + 16 =
        // 76.
        int total = heights.Sum() + Math.Max(0, shown - 1) * 8 + (hiddenMore ? 28 : 0);
        // Height is clamped to the range 34 to 248; scrolling is enabled only when the content
        // exceeds 248.
        int panelHeight = Math.Min(248, Math.Max(34, total));
        // The card adds 20 pixels above and 16 below the notes panel, so 76 becomes 112.
        int notesBox = 20 + panelHeight + 16;

        int boxY = headY + 24;
        var notesCard = UpdateDialogChrome.CreateSurface(
            new Point(24, boxY), new Size(552, notesBox), UpdateDialogChrome.Box, null, 12);
        var notesPanel = new Panel
        {
            Location = new Point(16, 10),
            Size = new Size(520, panelHeight),
            BackColor = UpdateDialogChrome.Box,
            AutoScroll = total > 248,
        };
        int noteY = 0;
        for (int i = 0; i < shown; i++)
        {
            int noteHeight = heights[i];
            var tickIcon = new IconBadge
            {
                Location = new Point(0, noteY + Math.Max(0, (noteHeight - 18) / 2)),
                Size = new Size(18, 18),
                Glyph = UpdateGlyph.Check,
                BadgeColor = UpdateDialogChrome.Brand,
                GlyphColor = Color.White,
            };
            var noteLabel = new Label
            {
                Text = notes[i],
                Location = new Point(28, noteY),
                Size = new Size(474, noteHeight),
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = Color.FromArgb(65, 83, 73),
                BackColor = Color.Transparent,
                UseMnemonic = false,
            };
            notesPanel.Controls.Add(tickIcon);
            notesPanel.Controls.Add(noteLabel);
            // The gap is added after the last note only when the overflow line follows, which
            // matches the gap count used for total.
            noteY += noteHeight + (i < shown - 1 || hiddenMore ? 8 : 0);
        }
        if (hiddenMore)
        {
            notesPanel.Controls.Add(new Label
            {
                Text = "+ " + (notes.Count - 5) + " melhorias",
                Location = new Point(28, noteY),
                Size = new Size(480, 20),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = UpdateDialogChrome.Brand,
                BackColor = Color.Transparent,
            });
        }
        notesCard.Controls.Add(notesPanel);
        _promptView.Controls.Add(notesCard);

        // Faixa "O que acontece em seguida".
        int noticeY = boxY + notesBox + 12;
        var notice = UpdateDialogChrome.CreateSurface(new Point(24, noticeY), new Size(552, 48),
            UpdateDialogChrome.Notice, Color.FromArgb(220, 236, 226), 10);
        notice.Controls.Add(UpdateDialogChrome.CreateBadge(new Point(12, 13), 22,
            UpdateGlyph.Info, Color.FromArgb(220, 239, 228), UpdateDialogChrome.Brand));
        notice.Controls.Add(new Label
        {
            Text = "A atualização é rápida e não removerá seus dados.",
            Location = new Point(44, 7),
            Size = new Size(494, 17),
            Font = new Font("Segoe UI", 9f),
            ForeColor = Color.FromArgb(57, 89, 72),
            BackColor = Color.Transparent,
        });
        notice.Controls.Add(new Label
        {
            Text = "O app será reiniciado automaticamente ao concluir.",
            Location = new Point(44, 25),
            Size = new Size(494, 16),
            Font = new Font("Segoe UI", 8.7f),
            ForeColor = UpdateDialogChrome.TextSoft,
            BackColor = Color.Transparent,
        });
        _promptView.Controls.Add(notice);

        int natural = noticeY + 48 + 16;
        _promptView.Size = new Size(600, natural);
        // Stored in Tag for the constructor, which reads it back with 260 as a fallback when
        // computing the window height.
        _promptView.Tag = natural;
    }

    private void BuildPromptFooter()
    {
        _laterButton = UpdateDialogChrome.CreateButton("Agora não", false, new Size(120, 40), DialogResult.Cancel);
        // DialogResult.None keeps a click from closing the modal form automatically; the click
        // only calls RequestInstall, so the dialog stays open for progress.
        _installButton = UpdateDialogChrome.CreateButton("Atualizar agora", true, new Size(164, 40),
            DialogResult.None, UpdateGlyph.Download);
        _laterButton.Location = new Point(280, 16);
        _laterButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _installButton.Location = new Point(412, 16);
        _installButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // The Cancel button is routed through CloseWith so its busy check also applies here.
        _laterButton.Click += (_, _) => CloseWith(DialogResult.Cancel);
        _installButton.Click += (_, _) => RequestInstall();
        _footer.Controls.Add(_laterButton);
        _footer.Controls.Add(_installButton);

        // Docked to the top of the footer as a one-pixel divider line; ClearFooter removes it
        // along with the buttons, and BuildErrorFooter adds a new one.
        var footerTop = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UpdateDialogChrome.Line };
        _footer.Controls.Add(footerTop);
    }

    private void BuildProgressView(out Label stage, out Label percent, out UpdateProgressBar bar, out UpdatePhaseStrip phases)
    {
        stage = new Label
        {
            Text = "Preparando download...",
            Location = new Point(24, 28),
            Size = new Size(452, 24),
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = UpdateDialogChrome.TextStrong,
            BackColor = Color.White,
            AutoEllipsis = true,
        };
        percent = new Label
        {
            Text = "0%",
            Location = new Point(500, 23),
            Size = new Size(76, 32),
            Font = new Font("Segoe UI", 20f, FontStyle.Bold),
            ForeColor = UpdateDialogChrome.Brand,
            BackColor = Color.White,
            TextAlign = ContentAlignment.MiddleRight,
        };
        bar = new UpdateProgressBar
        {
            Location = new Point(24, 64),
            Size = new Size(552, 12),
            BackColor = Color.White,
        };
        phases = new UpdatePhaseStrip
        {
            Location = new Point(24, 94),
            Size = new Size(552, 54),
            BackColor = Color.White,
        };
        var note = new Label
        {
            Text = "Mantenha esta janela aberta. O SolvoTor reiniciará após a instalação.",
            Location = new Point(24, 158),
            Size = new Size(552, 20),
            Font = new Font("Segoe UI", 8.7f),
            ForeColor = UpdateDialogChrome.TextSoft,
            BackColor = Color.White,
        };
        _progressView.Controls.Add(stage);
        _progressView.Controls.Add(percent);
        _progressView.Controls.Add(bar);
        _progressView.Controls.Add(phases);
        _progressView.Controls.Add(note);
        // The fixed 190-pixel height is not read anywhere in this class; BeginProgress sizes the
        // window to 278 on its own.
        _progressView.Size = new Size(600, 190);
    }

    private void BuildErrorView(out Label error)
    {
        var card = UpdateDialogChrome.CreateSurface(new Point(24, 24), new Size(552, 82),
            Color.FromArgb(255, 248, 247), Color.FromArgb(240, 216, 213), 10);
        error = new Label
        {
            Text = "",
            Location = new Point(16, 12),
            Size = new Size(520, 58),
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = UpdateDialogChrome.Error,
            BackColor = Color.Transparent,
            UseMnemonic = false,
        };
        card.Controls.Add(error);
        _errorView.Controls.Add(card);
        _errorView.Size = new Size(600, 130);
    }

    private void BuildErrorFooter()
    {
        _errorCloseButton = UpdateDialogChrome.CreateButton("Fechar", false, new Size(100, 40), DialogResult.Cancel);
        // Retry also uses DialogResult.None, so a click raises InstallRequested again instead of
        // closing the dialog.
        _retryButton = UpdateDialogChrome.CreateButton("Tentar novamente", true, new Size(164, 40), DialogResult.None);
        _errorCloseButton.Location = new Point(300, 16);
        _errorCloseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _retryButton.Location = new Point(412, 16);
        _retryButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _errorCloseButton.Click += (_, _) => CloseWith(DialogResult.Cancel);
        _retryButton.Click += (_, _) => RequestInstall();
        _footer.Controls.Add(_errorCloseButton);
        _footer.Controls.Add(_retryButton);
        _footer.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UpdateDialogChrome.Line });
    }

    private RoundedSurface BuildVersionChip(string label, string version, Point location, int width, bool highlight)
    {
        // The highlighted chip, used for the new version, gets the success fill, a green border
        // and brand-colored text; the current version uses neutral box colors.
        var surface = highlight ? UpdateDialogChrome.Success : UpdateDialogChrome.Box;
        var border = highlight ? Color.FromArgb(205, 230, 217) : UpdateDialogChrome.Line;
        var chip = UpdateDialogChrome.CreateSurface(location, new Size(width, 40), surface, border, 8);
        var labelColor = highlight ? UpdateDialogChrome.Brand : UpdateDialogChrome.TextSoft;
        var valueColor = highlight ? UpdateDialogChrome.BrandDark : UpdateDialogChrome.TextStrong;
        // Both labels are inset 10 pixels on each side, which is why MeasureChipWidth adds 28 to
        // the measured text width.
        chip.Controls.Add(new Label
        {
            Text = label.ToUpperInvariant(),
            Location = new Point(10, 5),
            Size = new Size(width - 20, 11),
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            ForeColor = labelColor,
            BackColor = Color.Transparent,
        });
        chip.Controls.Add(new Label
        {
            Text = "v" + version,
            Location = new Point(10, 18),
            Size = new Size(width - 20, 18),
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            ForeColor = valueColor,
            BackColor = Color.Transparent,
            AutoEllipsis = true,
        });
        return chip;
    }

    private static int MeasureChipWidth(string label, string version)
    {
        using var valueFont = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        // Measured with the same font, prefix and padding rules as the value label so the chip
        // width fits the rendered "v" + version text.
        int valueWidth = TextRenderer.MeasureText("v" + version, valueFont, Size.Empty,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
        return Math.Max(128, valueWidth + 28);
    }

    private static int MeasureNoteHeight(string text, int width)
    {
        using var font = new Font("Segoe UI", 9.5f);
        // An unbounded height with WordBreak makes the measurement return the wrapped height at
        // the given width.
        var proposed = new Size(width, int.MaxValue);
        var textSize = TextRenderer.MeasureText(
            text,
            font,
            proposed,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        // Heights are at least 20, so an empty or very short note still takes one row; 2 pixels of
        // slack are added to avoid clipping.
        return Math.Max(20, textSize.Height + 2);
    }

    private static List<string> ParseNotes(string notes) =>
        notes
            .Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => Regex.Replace(line.Trim(), @"^(?:(?:[-*•✓✔])\s*|(?:\d+[.)])\s*)+", "").Trim())
            .Where(line => line.Length > 0)
            .ToList();

    private void RequestInstall()
    {
        // Repeated clicks or Enter presses raise the event only once until SetError or another
        // reset clears _busy.
        if (_busy)
            return;
        _busy = true;
        InstallRequested?.Invoke(this, EventArgs.Empty);
    }

    private void CloseWith(DialogResult result)
    {
        // Close requests are ignored during a real install so the window can't disappear
        // mid-update; preview mode skips this check.
        if (_busy && !_previewMode)
            return;
        BlockClose(false);
        DialogResult = result;
        Close();
    }

    private void ClearFooter()
    {
        // The collection is copied to an array first, because removing controls while enumerating
        // the live collection would change it during iteration. Each removed control is disposed,
        // which frees the previous button handlers.
        foreach (Control control in _footer.Controls.Cast<Control>().ToArray())
        {
            _footer.Controls.Remove(control);
            control.Dispose();
        }
    }
}
