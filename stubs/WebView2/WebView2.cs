// Stand-in for the WebView2 runtime (the Edge engine, which exists only on Windows): the members of
// Microsoft.Web.WebView2.Core and .WinForms that GameWindow calls. It hands the page to jsdom through
// page.js in the folder that the environment variable GAMBIT_WEBVIEW names.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2:Control {
    public Color DefaultBackgroundColor { get; set; }
    public Core.CoreWebView2 CoreWebView2 { get; private set; }
    /// <summary>
    /// The environment argument is ignored in this stub, unlike WebView2, which creates the control
    /// from that environment.
    /// </summary>
    public Task EnsureCoreWebView2Async(Core.CoreWebView2Environment environment=null) {
      if(CoreWebView2==null) CoreWebView2=new Core.CoreWebView2(this);
      return Task.FromResult(0);
    }
    protected override void Dispose(bool disposing) {
      if(CoreWebView2!=null) CoreWebView2.Close();
      base.Dispose(disposing);
    }
  }
}

namespace Microsoft.Web.WebView2.Core {
  public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

  public class CoreWebView2Environment {
    /// <summary>
    /// Both folder arguments are ignored in this stub, unlike WebView2, which uses them as the
    /// browser executable folder and the user data folder.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder=null,string userDataFolder=null) {
      return Task.FromResult(new CoreWebView2Environment());
    }
  }

  /// <summary>
  /// These settings are only stored in this stub and change nothing, unlike WebView2, which applies
  /// them to the page.
  /// </summary>
  public class CoreWebView2Settings {
    public bool AreDefaultContextMenusEnabled { get; set; }
    public bool AreDevToolsEnabled { get; set; }
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
  }

  public class CoreWebView2NavigationStartingEventArgs:EventArgs { public string Uri { get; set; } public bool Cancel { get; set; } }
  public class CoreWebView2NavigationCompletedEventArgs:EventArgs { public bool IsSuccess { get; set; } }
  public class CoreWebView2NewWindowRequestedEventArgs:EventArgs { public string Uri { get; set; } public bool Handled { get; set; } }
  public class CoreWebView2WebMessageReceivedEventArgs:EventArgs { public string Source { get; set; } public string WebMessageAsJson { get; set; } }

  public class CoreWebView2 {
    readonly Control owner;
    readonly Process node;
    readonly StreamWriter input;
    readonly Queue<TaskCompletionSource<string>> replies=new Queue<TaskCompletionSource<string>>();
    readonly List<string> scripts=new List<string>();
    readonly JavaScriptSerializer json=new JavaScriptSerializer();
    string host, folder;

    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

    internal CoreWebView2(Control owner) {
      this.owner=owner;
      string script=Path.Combine(Environment.GetEnvironmentVariable("GAMBIT_WEBVIEW"),"page.js");
      node=Process.Start(new ProcessStartInfo("node","\""+script+"\""){UseShellExecute=false,RedirectStandardInput=true,RedirectStandardOutput=true,StandardOutputEncoding=Encoding.UTF8});
      input=new StreamWriter(node.StandardInput.BaseStream,new UTF8Encoding(false)){AutoFlush=true};
      node.OutputDataReceived+=delegate(object s,DataReceivedEventArgs e){if(e.Data!=null) Receive(json.Deserialize<Dictionary<string,object>>(e.Data));};
      node.BeginOutputReadLine();
    }

    internal void Close() { try { input.Close(); } catch {} }

    // Replies come back in the order of the commands; the page's own messages come between them.
    void Receive(Dictionary<string,object> line) {
      if(line.ContainsKey("message")) {
        CoreWebView2WebMessageReceivedEventArgs e=new CoreWebView2WebMessageReceivedEventArgs{Source=(string)line["source"],WebMessageAsJson=(string)line["message"]};
        Post(delegate{if(WebMessageReceived!=null) WebMessageReceived(this,e);});
      } else if(line.ContainsKey("open")) {
        CoreWebView2NewWindowRequestedEventArgs e=new CoreWebView2NewWindowRequestedEventArgs{Uri=(string)line["open"]};
        Post(delegate{if(NewWindowRequested!=null) NewWindowRequested(this,e);});
      } else {
        TaskCompletionSource<string> reply;
        lock(replies) reply=replies.Dequeue();
        reply.SetResult((string)line["reply"]);
      }
    }

    // Events are raised on the window's UI thread, as WebView2 does.
    void Post(Action action) { if(!owner.IsDisposed) owner.BeginInvoke(action); }

    Task<string> Send(object command) {
      TaskCompletionSource<string> reply=new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
      lock(replies) { replies.Enqueue(reply); input.WriteLine(json.Serialize(command)); }
      return reply.Task;
    }

    /// <summary>
    /// The access kind is ignored in this stub, unlike WebView2, which uses it to control whether
    /// other origins can reach the mapped host.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(string hostName,string folderPath,CoreWebView2HostResourceAccessKind accessKind) { host=hostName; folder=folderPath; }

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
      scripts.Add(javaScript);
      return Task.FromResult(scripts.Count.ToString());
    }

    // https://HOST/X loads X from the mapped folder; any other address, or no such file, fails.
    public void Navigate(string uri) {
      CoreWebView2NavigationStartingEventArgs starting=new CoreWebView2NavigationStartingEventArgs{Uri=uri};
      if(NavigationStarting!=null) NavigationStarting(this,starting);
      if(starting.Cancel) return;
      Uri u=new Uri(uri);
      string file=u.Scheme=="https"&&u.Host==host?Path.Combine(folder,Uri.UnescapeDataString(u.AbsolutePath.TrimStart('/'))):null;
      Task<string> loaded=file!=null&&File.Exists(file)?Send(new{file,url=uri,scripts}):Task.FromResult<string>(null);
      loaded.ContinueWith(t=>Post(delegate{if(NavigationCompleted!=null) NavigationCompleted(this,new CoreWebView2NavigationCompletedEventArgs{IsSuccess=t.Result!=null});}));
    }

    public Task<string> ExecuteScriptAsync(string javaScript) { return Send(new{code=javaScript}); }
  }
}
