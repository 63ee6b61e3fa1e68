/*
 * Runs the launcher's Main in this process through Support.RunWindow, which hands the game window
 * and its CoreWebView2 to a step once a page has loaded. The tests check the title, the page
 * address, navigation filtering, new-window handling and window flashing on an invite message. The
 * smoke test instead starts the built launcher as a child process with --smoke. Several tests
 * change process-wide state (GAMBIT_WEBVIEW, PATH, file descriptor 1) and restore it in a finally
 * block, so later tests see the original.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class LauncherTests {
  [Fact]
  public void StartInstallsThePageAndLoaderThenOpensTheGameMaximized() {
    string home=Support.Fresh(), title=null, href=null;
    // The step returns true, so the window closes after this single read.
    Support.RunWindow(async (w,core)=>{ title=w.Text; href=await core.ExecuteScriptAsync("location.href"); return true; });
    Assert.Equal("Gambit • Échecs",title);
    // ExecuteScriptAsync returns its result as JSON, which is why the string is quoted.
    Assert.Equal("\"https://gambit.local/Gambit.html\"",href);
    Assert.True(File.Exists(Path.Combine(home,"app","Gambit.html")));
    Assert.True(File.Exists(Path.Combine(home,"WebView2Loader.dll")));
    // Mono reads the state back from an X server with no window manager here: ask before it is shown.
    using(GameWindow unshown=new GameWindow()) Assert.Equal(FormWindowState.Maximized,unshown.WindowState);
  }

  [Fact]
  public void SmokeRunCountsTheOfflinePiecesAndLogsAFailure() {
    string dir=Support.TempDir(), log=Path.Combine(dir,"native-test.log");
    // Exit code 0 and the log line show that the smoke run went through. With GAMBIT_WEBVIEW
    // removed from the child's environment it exits 1, and the log records an exception.
    Assert.Equal(0,Support.Mono(Support.Launcher,"--smoke",dir));
    Assert.Equal("offline pieces 32",File.ReadAllText(log));
    Assert.True(Directory.Exists(Path.Combine(dir,"appTest")));
    Assert.Equal(1,Support.Mono(Support.Launcher,"--smoke",dir,unset:"GAMBIT_WEBVIEW"));
    Assert.Contains("Exception",File.ReadAllText(log));
  }

  [Fact]
  public void FailedStartShowsTheStartupErrorBox() {
    Support.Fresh();
    string webview=Environment.GetEnvironmentVariable("GAMBIT_WEBVIEW");
    // With GAMBIT_WEBVIEW cleared for this process, the start is expected to fail into exactly one
    // box, which Boxes answers with OK.
    Environment.SetEnvironmentVariable("GAMBIT_WEBVIEW",null);
    try {
      using(Boxes boxes=new Boxes(DialogResult.OK)) {
        Support.RunWindow((w,core)=>Task.FromResult(true));
        Assert.StartsWith("Démarrage impossible.",boxes.Texts.Single());
      }
    } finally { Environment.SetEnvironmentVariable("GAMBIT_WEBVIEW",webview); }
  }

  [Fact]
  public void NavigationLeavesOnlyTheGameHostAndItsBlobs() {
    Support.Fresh();
    List<string> seen=new List<string>();
    Support.RunWindow((w,core)=>{
      // Cancel is read as it stands when this handler runs. The expectation is that only the
      // foreign host is cancelled, while the blob address under gambit.local and the game page
      // pass.
      core.NavigationStarting+=(s,e)=>seen.Add(e.Uri+" "+e.Cancel);
      core.Navigate("https://example.org/Gambit.html");
      core.Navigate("blob:https://gambit.local/1");
      core.Navigate("https://gambit.local/Gambit.html");
      return Task.FromResult(true);
    });
    Assert.Equal(new[]{"https://example.org/Gambit.html True","blob:https://gambit.local/1 False","https://gambit.local/Gambit.html False"},seen);
  }

  [Fact]
  public void NewWindowAsksThenOpensHttpsInTheBrowserAndIsAlwaysHandled() {
    Support.Fresh();
    // Mono shell-executes an address as a program on PATH: this one records that it ran.
    string bin=Support.TempDir(), opened=Path.Combine(bin,"opened"), page=Path.Combine(bin,"https:","example.org","x");
    // The script sits at bin/https:/example.org/x, so the address, read as a path under bin, names
    // this script.
    Directory.CreateDirectory(Path.GetDirectoryName(page));
    File.WriteAllText(page,"#!/bin/sh\ntouch '"+opened+"'\n");
    Process.Start("chmod","+x \""+page+"\"").WaitForExit();
    string path=Environment.GetEnvironmentVariable("PATH");
    // bin goes first on PATH so the script is found ahead of any real program; the finally
    // restores PATH.
    Environment.SetEnvironmentVariable("PATH",bin+":"+path);
    List<bool> handled=new List<bool>();
    try {
      using(Boxes boxes=new Boxes(DialogResult.Yes)) {
        Support.RunWindow(async (w,core)=>{
          core.NewWindowRequested+=(s,e)=>handled.Add(e.Handled);
          // Only the https request is expected to raise a box, which Boxes answers with Yes; the
          // mailto request raises none.
          await core.ExecuteScriptAsync("window.open('mailto:a@example.org');window.open('https://example.org/x')");
          await Task.Delay(1000);
          return true;
        });
        Assert.Equal(new[]{"Ouvrir example.org dans ton navigateur ?"},boxes.Texts);
      }
    } finally { Environment.SetEnvironmentVariable("PATH",path); }
    // Both requests must report Handled, whether they were refused or passed to the browser.
    Assert.Equal(new[]{true,true},handled);
    // The script may run after the window has closed, so the test waits for its file.
    Support.WaitFor(()=>File.Exists(opened));
  }

  /// <summary>
  /// These libc calls redirect this process's standard output into a file and back again.
  /// </summary>
  [DllImport("libc")] static extern int dup(int fd);
  [DllImport("libc")] static extern int dup2(int fd,int fd2);
  [DllImport("libc")] static extern int open(string path,int flags,int mode);

  [Fact]
  public void InviteFlashesTheWindowOnlyWhileItLacksFocus() {
    Support.Fresh();
    string log=Path.Combine(Support.TempDir(),"stdout");
    int away=-1, focused=-1;
    // The Windows API stand-in prints a line for each flash on standard output: catch it in log.
    int saved=dup(1);
    dup2(open(log,577,420),1); // O_WRONLY|O_CREAT|O_TRUNC, 0644
    try {
      Support.RunWindow(async (w,core)=>{
        // Another form takes focus, so the first invite arrives while the game window is not
        // focused.
        Form other=new Form();
        other.Show(); other.Activate();
        // 'hello' is expected to print nothing and the invite one line, which is why away must be
        // 1.
        await core.ExecuteScriptAsync("chrome.webview.postMessage('hello');chrome.webview.postMessage('invite')");
        await Task.Delay(1000);
        away=File.ReadAllLines(log).Length;
        // The window and its WebView are refocused, so the second invite must add no line and the
        // count stays at 1.
        other.Close(); w.Activate(); w.Controls[0].Focus();
        await core.ExecuteScriptAsync("chrome.webview.postMessage('invite')");
        await Task.Delay(1000);
        focused=File.ReadAllLines(log).Length;
        return true;
      });
    } finally { dup2(saved,1); }
    Assert.Equal(1,away);
    Assert.Equal(1,focused);
  }
}
