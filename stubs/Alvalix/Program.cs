// Stand-in for the installed companion program (Alvalix.exe, Alvalix-Update.exe, Alvalix-Menue.exe,
// Alvalix-Uninstall.exe), which is not part of this repository. It appends the arguments it was
// started with, as one line, to a .log file beside itself, and exits.
using System;
using System.IO;
using System.Reflection;

static class Companion
{
    static void Main(string[] args)
    {
        File.AppendAllText(Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".log"), string.Join(" ", args) + Environment.NewLine);
    }
}
