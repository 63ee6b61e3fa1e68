/*
 * Installs or updates a per-user copy of the game by copying three embedded resources into a local
 * app-data folder and pointing two shortcuts at the extracted executable. Main picks the path: if
 * the executable or an HTML file already sits in that folder, the user chooses update, uninstall
 * or quit; otherwise they confirm a fresh install. Update and fresh install both run Install,
 * which overwrites the files and re-saves the shortcuts. Any exception ends in a single error box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

internal class Installer
{
    /// <summary>
    /// Install creates the shortcut under this file name, and Main deletes and launches it by the
    /// same name, so all three must match.
    /// </summary>
    private static string name = "Gambit — Échecs.lnk";

    private static void Extract(string resource, string target)
    {
        // A missing resource name yields a null stream, and the resulting exception reaches Main's
        // error box. File.Create truncates an existing file, so an update fully replaces the old
        // contents.
        using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
        using (FileStream destination = File.Create(target))
            source.CopyTo(destination);
    }

    public static void Install(string dir, string desktop, string menu)
    {
        Directory.CreateDirectory(dir);
        string exe = Path.Combine(dir, "Gambit.exe");
        string icon = Path.Combine(dir, "Gambit.ico");
        // Records the folder the installer itself was run from.
        File.WriteAllText(Path.Combine(dir, "source.txt"), AppDomain.CurrentDomain.BaseDirectory);
        Extract("app", exe);
        Extract("license", Path.Combine(dir, "WebView2-LICENSE.txt"));
        Extract("icon", icon);
        // Late-bound COM: CreateShortcut opens or creates the .lnk in memory, and nothing is
        // written until Save.
        // The stand-in compiled in off Windows is found by name first.
        dynamic shell = Activator.CreateInstance(Type.GetType("WScript.Shell") ?? Type.GetTypeFromProgID("WScript.Shell"));
        foreach (string folder in new string[] { desktop, menu })
        {
            dynamic shortcut = shell.CreateShortcut(Path.Combine(folder, name));
            shortcut.TargetPath = exe;
            shortcut.Arguments = "";
            // ",0" selects the first icon in the .ico file.
            shortcut.IconLocation = icon + ",0";
            shortcut.WorkingDirectory = dir;
            shortcut.Description = "Gambit • Échecs";
            shortcut.Save();
        }
    }

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GambitChess");
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string menu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        string exe = Path.Combine(dir, "Gambit.exe");
        try
        {
            // Either file counts as an existing install.
            if (File.Exists(exe) || File.Exists(Path.Combine(dir, "Gambit.html")))
            {
                DialogResult choice = MessageBox.Show("Gambit est déjà installé.\n\nOui   •   Mettre à jour\nNon   •   Désinstaller\nAnnuler   •   Quitter", "Gambit", MessageBoxButtons.YesNoCancel);
                if (choice == DialogResult.Cancel) return;
                if (choice == DialogResult.No)
                {
                    if (MessageBox.Show("Retirer Gambit et ses deux raccourcis ?", "Gambit", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
                    File.Delete(Path.Combine(desktop, name));
                    File.Delete(Path.Combine(menu, name));
                    File.Delete(exe);
                    File.Delete(Path.Combine(dir, "source.txt"));
                    File.Delete(Path.Combine(dir, "Gambit.ico"));
                    // The folder is removed only when empty, so any file not deleted above, such
                    // as the licence, keeps it.
                    if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
                    MessageBox.Show("Raccourcis et application retirés. Les sauvegardes et les données locales sont conservées.", "Gambit");
                    return;
                }
            }
            else if (MessageBox.Show("Installer Gambit pour votre compte Windows ?\n\nLes mises à jour du jeu et du lanceur seront téléchargées automatiquement, vérifiées et appliquées à la fermeture. Deux raccourcis seront créés sur le Bureau et dans le menu Démarrer. Relancez cet installateur pour désinstaller le jeu.\n\n" + dir, "Gambit • Installation", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            // Reached on Yes (update) or on a confirmed fresh install.
            Install(dir, desktop, menu);
            if (MessageBox.Show("Installation terminée. Ouvrir Gambit ?", "Gambit", MessageBoxButtons.YesNo) == DialogResult.Yes)
                Process.Start(Path.Combine(menu, name));
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "Gambit", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
