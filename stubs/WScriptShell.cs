/*
 * Stand-in for the Windows Script Host shell object (WScript.Shell), compiled into Setup only when
 * not building on Windows, where the real COM object exists. It holds only what Setup.cs calls:
 * CreateShortcut, and a shortcut whose Save writes its target, working folder and description as a
 * small plain-text file at the shortcut's path.
 */
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public class WScriptShell
{
    public Shortcut CreateShortcut(string path) { return new Shortcut { Path = path }; }

    public class Shortcut
    {
        public string Path;
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string Description { get; set; }
        public void Save() { File.WriteAllLines(Path, new[] { TargetPath, WorkingDirectory, Description }); }
    }
}
