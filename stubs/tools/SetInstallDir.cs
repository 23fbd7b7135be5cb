// Stand-in for what the Windows installer does to the registry: writes the string value
// InstallDir = <args[0]> under HKCU\Software\SolvoTor. Under Mono this lands in
// ~/.mono/registry/CurrentUser/software/solvotor/values.xml; other values are kept.
// Compiled and run by stubs/setup.sh.
using System;
using Microsoft.Win32;

static class SetInstallDir
{
    static int Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: SetInstallDir.exe <folder>"); return 2; }
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\SolvoTor"))
            key.SetValue("InstallDir", args[0], RegistryValueKind.String);
        Console.WriteLine(@"HKCU\Software\SolvoTor InstallDir = " + args[0]);
        return 0;
    }
}
