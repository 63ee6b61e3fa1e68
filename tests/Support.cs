/*
 * Shared test helpers. Fresh resets the environment and Program's static fields for each test.
 * Mono runs the launcher or the host as a child process. RunWindow runs the launcher's Main on
 * this thread and drives its window from a WinForms timer. Boxes answers message boxes, and
 * Releases serves release files over HTTP. One RSA key pair, made once per run, signs everything:
 * its public half reaches the in-process launcher through Program.key and child processes through
 * GAMBIT_TEST_KEY. Parallel runs are off because tests share environment variables, the working
 * folder and Program's statics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization=true)]

static class Support {
  public static readonly string Launcher=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Gambit.exe");
  public static readonly string HostExe=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Host.exe");
  /// <summary>
  /// A new 2048-bit key is made each run, so nothing signed in one run verifies in another.
  /// </summary>
  static readonly RSACryptoServiceProvider rsa=new RSACryptoServiceProvider(2048);
  static readonly string PublicKey=rsa.ToXmlString(false);

  /// <summary>
  /// The GUID name gives every call a new, empty folder.
  /// </summary>
  public static string TempDir() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),"gambit-"+Guid.NewGuid().ToString("N"))).FullName; }

  // A new data folder, desktop and working folder, no release server, the tests' key; returns home.
  public static string Fresh() {
    string root=TempDir();
    Environment.SetEnvironmentVariable("XDG_DATA_HOME",root);
    Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR",Directory.CreateDirectory(Path.Combine(root,"Desktop")).FullName);
    // Port 1 on loopback is the origin, so no release check reaches a server until Publish points
    // GAMBIT_ORIGIN at one.
    Environment.SetEnvironmentVariable("GAMBIT_ORIGIN","http://127.0.0.1:1/");
    Environment.CurrentDirectory=root;
    // current and ready are reset, so state from an earlier start in this process does not carry
    // over.
    Field("current").SetValue(null,Program.Build); Field("ready").SetValue(null,0); Field("key").SetValue(null,PublicKey);
    // Program.home is set directly as well as returned, but the GambitChess folder itself is not
    // created.
    return Program.home=Path.Combine(root,"GambitChess");
  }

  public static FieldInfo Field(string name) { return typeof(Program).GetField(name,BindingFlags.NonPublic|BindingFlags.Static); }
  /// <summary>
  /// The hash is written as uppercase hex without dashes.
  /// </summary>
  public static string Hash(byte[] data) { return BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-",""); }
  public static string Sign(string message) { return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(message),CryptoConfig.MapNameToOID("SHA256"))); }
  /// <summary>
  /// The file holds the version on its first line and the Base64 signature of kind:v:hash on its
  /// second.
  /// </summary>
  public static string Sig(string kind,int v,byte[] content) { return v+"\n"+Sign(kind+":"+v+":"+Hash(content)); }

  // Runs exe under mono with the test host's settings: it closes the window whose title holds title.
  public static int Mono(string exe,string args,string dir,string title="Échecs",string unset=null) {
    // UseShellExecute is false so that EnvironmentVariables apply. args is appended as it is, so a
    // caller may pass several arguments in one string.
    ProcessStartInfo info=new ProcessStartInfo("mono","\""+exe+"\" "+args){UseShellExecute=false,WorkingDirectory=dir};
    info.EnvironmentVariables["GAMBIT_TEST_LAUNCHER"]=Launcher;
    info.EnvironmentVariables["GAMBIT_TEST_KEY"]=PublicKey;
    info.EnvironmentVariables["GAMBIT_TEST_TITLE"]=title;
    // unset removes a variable the child would otherwise inherit from this process, such as
    // GAMBIT_WEBVIEW.
    if(unset!=null) info.EnvironmentVariables.Remove(unset);
    using(Process p=Process.Start(info)) { Assert.True(p.WaitForExit(120000)); return p.ExitCode; }
  }

  public static void WaitFor(Func<bool> condition) {
    // Up to 300 tries, 200 ms apart (about a minute), then one last check that fails the test.
    for(int i=0;i<300&&!condition();i++) Thread.Sleep(200);
    Assert.True(condition());
  }

  // Runs the launcher's Main here; once the page has loaded, step runs on the UI thread until it returns true.
  public static void RunWindow(Func<GameWindow,CoreWebView2,Task<bool>> step) {
    // busy stops overlapping ticks while an await is pending, because the async Tick handler
    // returns at its first await and the timer keeps firing.
    bool busy=false; Exception error=null; DateTime end=DateTime.Now.AddSeconds(60);
    using(System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=200}) {
      timer.Tick+=async delegate{
        GameWindow w=Application.OpenForms.OfType<GameWindow>().FirstOrDefault();
        if(busy||w==null) return;
        busy=true;
        try {
          CoreWebView2 core=((WebView2)w.Controls[0]).CoreWebView2;
          // The window closes on time-out, or once a page has loaded (location.href is not "null")
          // and step returns true. A step that returns false runs again on the next tick.
          if(DateTime.Now>end||core!=null&&await core.ExecuteScriptAsync("location.href")!="null"&&await step(w,core)) w.Close();
        } catch(Exception e) { error=e; w.Close(); }
        busy=false;
      };
      timer.Start();
      // Main runs its message loop until the window closes, and the timer ticks on this same
      // thread meanwhile.
      Program.Main(new string[0]);
    }
    Assert.True(DateTime.Now<=end,"time-out");
    if(error!=null) throw error;
  }
}

// Answers the message boxes of this thread in order, and keeps their texts.
sealed class Boxes:IDisposable {
  public readonly List<string> Texts=new List<string>();
  readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=200};

  public Boxes(params DialogResult[] answers) {
    Queue<DialogResult> queue=new Queue<DialogResult>(answers);
    timer.Tick+=delegate{
      // The list is copied because answering a box closes it, which changes OpenForms during the
      // loop.
      foreach(Form f in Application.OpenForms.Cast<Form>().ToList()) {
        // Only the message box form has a msgbox_text field, which is how boxes are told apart
        // from other forms.
        FieldInfo text=f.GetType().GetField("msgbox_text",BindingFlags.NonPublic|BindingFlags.Instance);
        // Boxes already answered or not yet shown are skipped, so each box is recorded once.
        if(text==null||!f.Visible||f.DialogResult!=DialogResult.None) continue;
        Texts.Add((string)text.GetValue(f));
        // Once the answers run out, every further box gets Cancel.
        f.DialogResult=queue.Count>0?queue.Dequeue():DialogResult.Cancel;
      }
    };
    timer.Start();
  }

  public void Dispose() { timer.Dispose(); }
}

// The release server: Python's own file server on Root.
public sealed class Releases:IDisposable {
  public readonly string Root=Support.TempDir();
  readonly Process server;
  readonly int port;

  public Releases() {
    // Port 0 lets the system pick a free port, which is released at once so the server can bind
    // it.
    TcpListener free=new TcpListener(IPAddress.Loopback,0); free.Start();
    port=((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
    // Standard error is redirected and read asynchronously, so the server's request log cannot
    // fill the pipe and stall it.
    server=Process.Start(new ProcessStartInfo("python3","-m http.server --bind 127.0.0.1 "+port+" --directory \""+Root+"\""){UseShellExecute=false,RedirectStandardError=true});
    server.BeginErrorReadLine();
    // The constructor waits until the port accepts connections, so the first Publish finds the
    // server running.
    Support.WaitFor(delegate{try{new TcpClient("127.0.0.1",port).Close();return true;}catch{return false;}});
  }

  // Publishes content as version v under kind.sig ("latest" or "windows") and v/name.bin.
  public void Publish(string kind,string name,int v,byte[] content,string sig=null) {
    Directory.CreateDirectory(Path.Combine(Root,v.ToString()));
    File.WriteAllBytes(Path.Combine(Root,v+"/"+name+".bin"),content);
    // The default signature covers the content under Gambit for "latest" and GambitWindows
    // otherwise; sig replaces it to make bad signature files.
    File.WriteAllText(Path.Combine(Root,kind+".sig"),sig??Support.Sig(kind=="latest"?"Gambit":"GambitWindows",v,content));
    // Publish points GAMBIT_ORIGIN at this server, and the next Fresh points it away again.
    Environment.SetEnvironmentVariable("GAMBIT_ORIGIN","http://127.0.0.1:"+port+"/");
  }

  public void Dispose() { server.Kill(); }
}
