// Stand-in for the real SolvoTor Windows installer (SolvoTor-Setup.exe). Compiled by stubs/setup.sh
// with mcs and served at https://portal.example/app/solvotor/SolvoTor-Setup.exe.
// It appends its arguments (one line, space-joined) to the file named by SOLVOTOR_INSTALLER_RECORD
// (default: <temp>/solvotor-installer-args.txt) and exits 0.
using System;
using System.IO;

static class Installer
{
    static int Main(string[] args)
    {
        var record = Environment.GetEnvironmentVariable("SOLVOTOR_INSTALLER_RECORD");
        if (string.IsNullOrEmpty(record))
            record = Path.Combine(Path.GetTempPath(), "solvotor-installer-args.txt");
        File.AppendAllText(record, string.Join(" ", args) + Environment.NewLine);
        return 0;
    }
}
