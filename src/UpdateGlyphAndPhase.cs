/*
 * Declares two internal enumerations: seven glyph kinds and three update phases.
 */
namespace SolvoTor.Desktop;

internal enum UpdateGlyph
{
    Refresh,
    Check,
    Download,
    Document,
    Info,
    Arrow,
    Close
}

internal enum UpdatePhase
{
    Download,
    Verify,
    Install
}
