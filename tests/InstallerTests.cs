/*
 * Runs the installer's private Main in this process and answers each message box in turn, so the
 * order of answers decides which path Main takes: install, update, uninstall or cancel. Afterwards
 * the tests check the files in the home folder that Support.Fresh chose, the desktop shortcut
 * under XDG_DESKTOP_DIR and the shortcut Main leaves in the working folder. Each test starts from
 * Fresh, so the environment, the working folder and Program's fields are reset before the
 * installer runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class InstallerTests {
  /// <summary>
  /// Both shortcuts are expected under this name, on the desktop and in the working folder.
  /// </summary>
  const string Shortcut="Gambit — Échecs.lnk";

  /// <summary>Runs the installer's Main, answering its boxes in order; returns their texts.</summary>
  static string[] Install(params DialogResult[] answers) {
    // Boxes must exist before Main runs, because its timer on this thread answers the modal boxes
    // that Main shows. Disposing it stops the timer, so later tests get no stray answers.
    using(Boxes boxes=new Boxes(answers)) {
      typeof(Installer).GetMethod("Main",BindingFlags.NonPublic|BindingFlags.Static).Invoke(null,null);
      return boxes.Texts.ToArray();
    }
  }

  [Fact]
  public void FreshInstallWritesTheFilesAndShortcutsThenOpensGambit() {
    string home=Support.Fresh();
    string[] texts=Install(DialogResult.OK,DialogResult.Yes);
    Assert.StartsWith("Installer Gambit pour votre compte Windows ?",texts[0]);
    Assert.Equal("Installation terminée. Ouvrir Gambit ?",texts[1]);
    Assert.Equal(File.ReadAllBytes(Support.Launcher),File.ReadAllBytes(Path.Combine(home,"Gambit.exe")));
    Assert.Equal(AppDomain.CurrentDomain.BaseDirectory,File.ReadAllText(Path.Combine(home,"source.txt")));
    Assert.True(File.Exists(Path.Combine(home,"WebView2-LICENSE.txt")));
    Assert.True(File.Exists(Path.Combine(home,"Gambit.ico")));
    Assert.Contains(Path.Combine(home,"Gambit.exe"),File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR"),Shortcut)));
    // Mono has no Programs folder: that shortcut is in the working folder, where Main opened it.
    Assert.True(File.Exists(Shortcut));
    // The Gambit.exe this run started keeps running after Install returns, so the finally kills it
    // by its path even when the wait for app/Gambit.html fails.
    try { Support.WaitFor(()=>File.Exists(Path.Combine(home,"app","Gambit.html"))); }
    finally { Process.Start("pkill","-f \""+Path.Combine(home,"Gambit.exe")+"\"").WaitForExit(); }
  }

  [Fact]
  public void UpdateWritesTheFilesAndShortcutsAgain() {
    string home=Support.Fresh();
    Directory.CreateDirectory(home);
    File.WriteAllText(Path.Combine(home,"Gambit.html"),"old");
    // An existing home folder makes the first box the update question: Yes updates, and No
    // declines to open Gambit.
    Assert.StartsWith("Gambit est déjà installé.",Install(DialogResult.Yes,DialogResult.No)[0]);
    Assert.Equal(5,Directory.GetFiles(home).Length);
    Assert.True(File.Exists(Path.Combine(Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR"),Shortcut)));
    Assert.True(File.Exists(Shortcut));
  }

  [Fact]
  public void UninstallRemovesShortcutsAndAppButKeepsTheLicence() {
    string home=Support.Fresh();
    Install(DialogResult.OK,DialogResult.No);
    // This second run works on an installed home: No at the first box, OK to confirm the removal,
    // and OK for the closing notice.
    string[] texts=Install(DialogResult.No,DialogResult.OK,DialogResult.OK);
    Assert.Equal("Retirer Gambit et ses deux raccourcis ?",texts[1]);
    Assert.StartsWith("Raccourcis et application retirés.",texts[2]);
    Assert.Equal(new[]{Path.Combine(home,"WebView2-LICENSE.txt")},Directory.GetFiles(home));
    Assert.False(File.Exists(Path.Combine(Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR"),Shortcut)));
    Assert.False(File.Exists(Shortcut));
  }

  [Fact]
  public void CancelAtAnyBoxChangesNothing() {
    string home=Support.Fresh();
    // Cancel at the first box ends the run after one box, and on a fresh home no folder is
    // created.
    Assert.Single(Install(DialogResult.Cancel));
    Assert.False(Directory.Exists(home));
    Install(DialogResult.OK,DialogResult.No);
    Assert.Single(Install(DialogResult.Cancel));
    // On an installed home, No followed by Cancel stops at the removal question, so the four
    // installed files and the working-folder shortcut stay.
    Assert.Equal(2,Install(DialogResult.No,DialogResult.Cancel).Length);
    Assert.Equal(4,Directory.GetFiles(home).Length);
    Assert.True(File.Exists(Shortcut));
  }

  [Fact]
  public void FailureEndsInOneErrorBox() {
    string home=Support.Fresh();
    // A plain file at the home path makes the install fail, and the test expects exactly one error
    // box after the first box, naming that path.
    File.WriteAllText(home,"a file where the folder should be");
    string[] texts=Install(DialogResult.OK);
    Assert.Equal(2,texts.Length);
    Assert.Contains(home,texts[1]);
  }
}
