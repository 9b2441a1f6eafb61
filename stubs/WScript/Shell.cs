// Stand-in for the Windows shell's WScript.Shell COM object, which Mono cannot create (there is no
// COM). A shortcut is saved as a text file of Name=value lines instead of a .lnk.
using System.IO;

namespace WScript
{
    public class Shell
    {
        public Shortcut CreateShortcut(string path) { return new Shortcut { path = path }; }
    }

    public class Shortcut
    {
        internal string path;
        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public string Description { get; set; }
        public void Save()
        {
            File.WriteAllLines(path, new[] { "TargetPath=" + TargetPath, "Arguments=" + Arguments, "WorkingDirectory=" + WorkingDirectory, "IconLocation=" + IconLocation, "Description=" + Description });
        }
    }
}
