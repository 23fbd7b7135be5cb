/*
 * Exercises the desktop update flow against the Latest manifest, with the setup program kept in
 * the manifest's folder. An update is offered only when InstallDir is the app's own folder and the
 * manifest passes every rule. After the download passes its SHA-256 check, the installer runs with
 * /S, which it records in Installed, and ExitCalls goes up. A hash failure shows the error view
 * and allows a retry. Preview runs use UpdatePreviewRunner modes to show the dialogs without a
 * real download.
 */
using System.Reflection;
using System.Text.Json;
using Xunit;
using static SolvoTor.Desktop.Tests.Ui;

namespace SolvoTor.Desktop.Tests;

public class UpdateTests
{
    /// <summary>
    /// Setting InstallDir to the executable's folder is what makes the app count as installed,
    /// which the update offer requires.
    /// </summary>
    private static readonly string AppDir = Path.GetDirectoryName(Application.ExecutablePath)!;
    private static readonly string Installer = Path.Combine(Path.GetDirectoryName(Latest)!, "SolvoTor-Setup.exe");

    [Fact]
    public void NewerVersionIsDownloadedVerifiedAndInstalled()
    {
        // Installed is deleted so that its presence later proves this run's installer ran.
        File.Delete(Installed);
        Setting("InstallDir", AppDir);
        using var ui = Start();
        var prompt = ui.Dialog<UpdatePromptDialog>();
        Assert.Equal("v9.0.0", ui.Do(() => Find(prompt, "v9.0.0").Text));
        var exits = ExitCalls;
        ui.Do(() => ((Button)Find(prompt, "Atualizar agora")).PerformClick());
        ui.Until(() => ExitCalls > exits && File.Exists(Installed));
        // The installer must have been started with the silent switch /S and nothing else.
        Assert.Equal("/S", File.ReadAllText(Installed).Trim());
    }

    [Fact]
    public void InstallerFailingItsHashShowsTheErrorAndRetryDownloadsAgain()
    {
        var original = File.ReadAllBytes(Installer);
        File.Delete(Installed);
        Setting("InstallDir", AppDir);
        try
        {
            // One extra zero byte changes the file, so its SHA-256 no longer matches the manifest.
            File.WriteAllBytes(Installer, original.Concat(new byte[] { 0 }).ToArray());
            using var ui = Start();
            var prompt = ui.Dialog<UpdatePromptDialog>();
            ui.Do(() => ((Button)Find(prompt, "Atualizar agora")).PerformClick());
            ui.Until(() => Field<Panel>(prompt, "_errorView").Visible);
            Assert.Equal("A verificacao de integridade falhou. A instalacao foi cancelada.", ui.Do(() => Field<Label>(prompt, "_errorLabel").Text));
            // The rejected download must not be left in the temp folder under its versioned name.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "SolvoTor-Setup-9.0.0.exe")));
            // The version stays unrecorded after the failure, so a later check may offer it again.
            Assert.Null(ui.Do(() => Field<string?>(ui.Main, "_lastPromptedUpdateVersion")));
            File.WriteAllBytes(Installer, original);
            var exits = ExitCalls;
            ui.Do(() => ((Button)Find(prompt, "Tentar novamente")).PerformClick());
            ui.Until(() => ExitCalls > exits && File.Exists(Installed));
            Assert.Equal("/S", File.ReadAllText(Installed).Trim());
        }
        finally
        {
            File.WriteAllBytes(Installer, original);
        }
    }

    /// <summary>
    /// Each row breaks one rule while the others hold: the app is outside InstallDir, the version
    /// is older (1.1.0) or equal (1.2.0) to the running one, the URL's host is another one, the
    /// path is another one, or the hash has 63 characters instead of 64.
    /// </summary>
    [Theory]
    [InlineData(false, "9.0.0", "https://portal.example/app/solvotor/SolvoTor-Setup.exe", 64)]
    [InlineData(true, "1.1.0", "https://portal.example/app/solvotor/SolvoTor-Setup.exe", 64)]
    [InlineData(true, "1.2.0", "https://portal.example/app/solvotor/SolvoTor-Setup.exe", 64)]
    [InlineData(true, "9.0.0", "https://example.org/app/solvotor/SolvoTor-Setup.exe", 64)]
    [InlineData(true, "9.0.0", "https://portal.example/app/outro/SolvoTor-Setup.exe", 64)]
    [InlineData(true, "9.0.0", "https://portal.example/app/solvotor/SolvoTor-Setup.exe", 63)]
    public void UpdateCheckOffersNothingOutsideItsRules(bool inInstallDir, string version, string url, int hashLength)
    {
        var original = File.ReadAllText(Latest);
        try
        {
            File.WriteAllText(Latest, JsonSerializer.Serialize(new { version, url, sha256 = new string('a', hashLength), notes = "- nota", summary = "resumo" }));
            Setting("InstallDir", inInstallDir ? AppDir : Repo);
            using var ui = Start();
            // Waits for the check started at launch to finish, so the manual call below does not
            // overlap it.
            ui.Until(() => !Field<bool>(ui.Main, "_updateCheckInProgress"));
            var check = ui.Do(() => (Task)Call(ui.Main, "CheckForDesktopUpdateAsync")!);
            Assert.True(check.Wait(20000));
            Assert.Empty(ui.Do(() => Application.OpenForms.OfType<UpdatePromptDialog>().ToArray()));
        }
        finally
        {
            File.WriteAllText(Latest, original);
        }
    }

    [Theory]
    [InlineData(true, "Atualização concluída")]
    [InlineData(false, "Instalação concluída")]
    public void CompletionDialogFollowsTheFirstPanelLoad(bool updated, string title)
    {
        Setting("InstallDir", null);
        // The two flags passed to Start choose between the update and install completion dialogs.
        // After Fechar, the status shows the connected text.
        using var ui = Start(updated, !updated);
        var dialog = ui.Dialog<UpdateCompleteDialog>();
        Assert.Equal(title, ui.Do(() => Find(dialog, title).Text));
        ui.Do(() => ((Button)Find(dialog, "Fechar")).PerformClick());
        ui.Until(() => ui.Status == "Conectado ao SolvoTor");
    }

    [Fact]
    public void PreviewPromptRunsTheSimulatedProgressToItsClose()
    {
        using var ui = new Ui(() => new UpdatePreviewRunner("prompt"));
        var prompt = ui.Dialog<UpdatePromptDialog>();
        Assert.Equal("v1.1.0", ui.Do(() => Find(prompt, "v1.1.0").Text));
        ui.Do(() => ((Button)Find(prompt, "Atualizar agora")).PerformClick());
        // The simulated progress reaches the Install phase, and then the close button for the
        // preview appears.
        ui.Until(() => Field<UpdatePhaseStrip>(prompt, "_phaseStrip").Phase == UpdatePhase.Install);
        ui.Until(() => All(prompt).Any(c => c.Text == "Fechar prévia"));
        ui.Do(() => ((Button)Find(prompt, "Fechar prévia")).PerformClick());
        ui.Until(() => !prompt.Visible);
    }

    [Theory]
    [InlineData("progress", "_progressView")]
    [InlineData("error", "_errorView")]
    public void PreviewModesOpenTheirViews(string mode, string view)
    {
        using var ui = new Ui(() => new UpdatePreviewRunner(mode));
        var prompt = ui.Dialog<UpdatePromptDialog>();
        Assert.True(ui.Do(() => Field<Panel>(prompt, view).Visible));
    }

    [Fact]
    public void PreviewCompleteShowsOnlyTheFinishedDialog()
    {
        using var ui = new Ui(() => new UpdatePreviewRunner("complete"));
        var dialog = ui.Dialog<UpdateCompleteDialog>();
        ui.Do(() => ((Button)Find(dialog, "Fechar")).PerformClick());
        ui.Until(() => ui.Form.IsDisposed);
    }

    [Fact]
    public void ClosingIsBlockedWhileBusyButNotInThePreview()
    {
        using var ui = new Ui(() => new Form());
        UpdatePromptDialog Show(Action<UpdatePromptDialog> begin)
        {
            // The dialog is shown modally through Post, and the test waits until it is visible
            // before changing its state.
            var prompt = ui.Do(() => new UpdatePromptDialog("1.0.0", "1.1.0", "", SystemIcons.Application));
            ui.Post(() => prompt.ShowDialog());
            ui.Until(() => prompt.Visible);
            ui.Do(() => begin(prompt));
            return prompt;
        }
        var busy = Show(prompt => prompt.BeginProgress());
        // While progress runs, neither CloseWith nor Close hides the dialog. Once SetError has put
        // it in the error state, Close works.
        ui.Do(() => { Call(busy, "CloseWith", DialogResult.Cancel); busy.Close(); });
        Assert.True(ui.Do(() => busy.Visible));
        ui.Do(() => { busy.SetError("falha"); busy.Close(); });
        ui.Until(() => !busy.Visible);
        var preview = Show(prompt => prompt.StartPreviewProgress());
        // In preview mode, CloseWith closes the dialog even though progress is running.
        ui.Do(() => Call(preview, "CloseWith", DialogResult.Cancel));
        ui.Until(() => !preview.Visible);
    }

    [Fact]
    public void NotesLoseTheirMarkersAreCountedAndErrorsAreCut()
    {
        using var ui = new Ui(() => new Form());
        // ParseNotes strips the "-", "*", "1.", "2)", "•" and "✓" markers, accepts CRLF, and drops
        // blank and marker-only lines, which leaves seven notes.
        var notes = (List<string>)typeof(UpdatePromptDialog).GetMethod("ParseNotes", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, new object[] { "- um\n* dois\r\n1. três\n2) quatro\n• ✓ cinco\n\n  -  \nseis\nsete" });
        Assert.Equal(new[] { "um", "dois", "três", "quatro", "cinco", "seis", "sete" }, notes);
        ui.Do(() =>
        {
            using var many = new UpdatePromptDialog("1.0.0", "1.1.0", string.Join("\n", notes), SystemIcons.Application);
            // Seven notes produce "+ 2 melhorias" for those not listed.
            Assert.Contains(All(many), c => c.Text == "+ 2 melhorias");
            using var empty = new UpdatePromptDialog("1.0.0", "1.1.0", "- \n*", SystemIcons.Application);
            // When every line is only a marker, the fallback sentence is shown.
            Assert.Contains(All(empty), c => c.Text == "Melhorias e correções do aplicativo.");
            empty.SetError(new string('e', 200));
            // A 200-character error ends up 170 characters long in the label.
            Assert.Equal(170, Field<Label>(empty, "_errorLabel").Text.Length);
        });
    }
}
