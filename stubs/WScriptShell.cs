// Stand-in for the Windows shell's COM object WScript.Shell (Mono has no COM): the shortcut members
// that Installer.Install calls. Save writes the shortcut as an executable shell script that runs
// TargetPath under mono, so that opening the shortcut starts the target.
using System.IO;
using System.Runtime.InteropServices;

namespace WScript {
  public class Shell {
    public Shortcut CreateShortcut(string path) { return new Shortcut { FullName = path }; }
  }

  public class Shortcut {
    public string FullName, TargetPath, Arguments, IconLocation, WorkingDirectory, Description;
    [DllImport("libc")] static extern int chmod(string path, int mode);

    public void Save() {
      File.WriteAllText(FullName, "#!/bin/sh\n# " + Description + "\n# icon: " + IconLocation + "\ncd \"" + WorkingDirectory + "\" && exec mono \"" + TargetPath + "\" " + Arguments + "\n");
      chmod(FullName, 493); // 0755
    }
  }
}
