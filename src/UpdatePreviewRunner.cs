/*
 * Shows the update dialogs as a local demo, with no download, chosen by a mode string. The host
 * form stays invisible. After it is first shown, it displays either the completion dialog for the
 * running assembly's version ("complete") or the prompt comparing the previous and current
 * versions. For the prompt, "progress" starts the simulated progress at once, "error" shows an
 * error, and pressing Install starts it in every mode. A timer fakes the percentages and phases,
 * and closing the prompt closes this form.
 */
using System.Reflection;

namespace SolvoTor.Desktop;

internal sealed class UpdatePreviewRunner : Form
{
    private readonly string _mode;
    private System.Windows.Forms.Timer? _timer;
    private UpdatePromptDialog? _prompt;
    private int _percent;
    private bool _finishing;

    public UpdatePreviewRunner(string mode)
    {
        _mode = mode;
        ShowInTaskbar = false;
        // The form is transparent, minimized and kept out of the taskbar, so it never appears; it
        // exists only so that Shown fires.
        Opacity = 0;
        WindowState = FormWindowState.Minimized;
        // BeginInvoke runs RunPreview after the Shown handler returns, so the modal dialogs don't
        // run inside that event.
        Shown += (_, _) => BeginInvoke((Action)RunPreview);
    }

    private void RunPreview()
    {
        Hide();
        Icon? icon = SystemIcons.Application;
        // This falls back to 1.0.0 when the assembly has no version; ToString(3) gives
        // major.minor.build.
        var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
        var previous = UpdateDialogChrome.PreviousReleaseVersion(current);
        if (_mode == "complete")
        {
            using var dialog = new UpdateCompleteDialog(current.ToString(3), true, icon);
            dialog.ShowDialog();
            Close();
            return;
        }

        _prompt = new UpdatePromptDialog(
            previous.ToString(3),
            current.ToString(3),
            "Correção nos modais de avisos." + Environment.NewLine + "Melhorias no progresso e na apresentação das versões.",
            icon,
            "Interface e fluxo de atualização do desktop",
            "0123456789abcdef0123456789abcdef");
        _prompt.InstallRequested += (_, _) => StartProgress();
        if (_mode == "progress") StartProgress();
        if (_mode == "error") _prompt.SetError("Não foi possível baixar a atualização. Esta é apenas uma prévia local.");
        _prompt.FormClosed += (_, _) => Close();
        _prompt.ShowDialog();
    }

    private void StartProgress()
    {
        _prompt?.StartPreviewProgress();
        _percent = 0;
        _finishing = false;
        // Disposing the old timer means a second Install request restarts from 0 instead of
        // running two timers at once.
        _timer?.Dispose();
        _timer = new System.Windows.Forms.Timer { Interval = 120 };
        _timer.Tick += (_, _) =>
        {
            if (_percent < 100)
            {
                // At +3 per 120 ms tick, 3–69 are Download, 72–87 are Verify and 90–99 are
                // Install. The Min caps the 34th tick at 100 (Install), about 4.1 s in.
                _percent = Math.Min(100, _percent + 3);
                var phase = _percent < 72 ? UpdatePhase.Download : _percent < 88 ? UpdatePhase.Verify : UpdatePhase.Install;
                var text = phase switch
                {
                    UpdatePhase.Download => $"Baixando instalador ({_percent}% concluído)...",
                    UpdatePhase.Verify => "Verificando a integridade do instalador...",
                    _ => "Preparando a reinicialização...",
                };
                _prompt?.SetProgress(_percent, text, phase);
            }
            else if (!_finishing)
            {
                // Once at 100, the next tick shows the final message and slows the timer to 850
                // ms, so that text stays up before the following tick allows closing.
                _finishing = true;
                _prompt?.SetProgress(null, "Prévia concluída. Nenhum arquivo foi baixado ou instalado.", UpdatePhase.Install);
                _timer!.Interval = 850;
            }
            else
            {
                _timer?.Stop();
                _prompt?.AllowPreviewClose();
            }
        };
        _timer.Start();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer?.Dispose();
        base.Dispose(disposing);
    }
}
