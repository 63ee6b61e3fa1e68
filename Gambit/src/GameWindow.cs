/*
 * Hosts the game's bundled pages in a WebView2 control inside a window that starts hidden in smoke
 * mode and maximized otherwise. Setup waits for the Shown event, then creates the browser
 * environment, locks down its settings and maps the local host, navigation, popup and message
 * events. It navigates to the start page and then polls for updates in the background until one is
 * found or the window is disposed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
internal class GameWindow:Form{
 private WebView2 browser;
 [DllImport("user32.dll")] static extern bool FlashWindow(IntPtr hwnd,bool invert);
 public GameWindow(){
  Text="Gambit • Échecs";BackColor=Color.FromArgb(13,13,15);Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);StartPosition=FormStartPosition.CenterScreen;Size=new Size(1340,890);MinimumSize=new Size(510,570);if(Program.smoke){Opacity=0;ShowInTaskbar=false;}else WindowState=FormWindowState.Maximized;
  // Initialization waits for Shown because it is async; any exception is reported and closes the
  // window.
  browser=new WebView2{Dock=DockStyle.Fill,DefaultBackgroundColor=BackColor};Controls.Add(browser);Shown+=async delegate{try{await Begin();}catch(Exception e){Program.Fail(e);Close();}};
 }
 private async Task Begin(){
  CoreWebView2Environment env=await CoreWebView2Environment.CreateAsync(null,Program.PathIn("WebData"));
  await browser.EnsureCoreWebView2Async(env);CoreWebView2 core=browser.CoreWebView2;
  core.Settings.AreDefaultContextMenusEnabled=false;core.Settings.AreDevToolsEnabled=false;core.Settings.IsPasswordAutosaveEnabled=false;core.Settings.IsGeneralAutofillEnabled=false;core.Settings.IsStatusBarEnabled=false;
  core.SetVirtualHostNameToFolderMapping("gambit.local",Program.PathIn("app"),CoreWebView2HostResourceAccessKind.Deny);
  // Only the mapped host and its blob URLs may load, so a navigation to any other https address is
  // cancelled.
  core.NavigationStarting+=delegate(object s,CoreWebView2NavigationStartingEventArgs e){if(!e.Uri.StartsWith("https://gambit.local/")&&!e.Uri.StartsWith("blob:https://gambit.local/"))e.Cancel=true;};
  // Handled is always set, so the control never opens a popup itself; only https links reach the
  // confirmation box.
  core.NewWindowRequested+=delegate(object s,CoreWebView2NewWindowRequestedEventArgs e){e.Handled=true;Uri u;if(Uri.TryCreate(e.Uri,UriKind.Absolute,out u)&&u.Scheme=="https"&&MessageBox.Show("Ouvrir "+u.Host+" dans ton navigateur ?","Gambit",MessageBoxButtons.YesNo)==DialogResult.Yes)Process.Start(u.AbsoluteUri);};
  core.WebMessageReceived+=delegate(object s,CoreWebView2WebMessageReceivedEventArgs e){
   // The JSON must be exactly the string invite, and the flash happens only while the window lacks
   // focus.
   if(e.Source.StartsWith("https://gambit.local/")&&e.WebMessageAsJson=="\"invite\""&&!ContainsFocus)FlashWindow(Handle,true);
  };
  if(Program.smoke)core.NavigationCompleted+=async delegate(object s,CoreWebView2NavigationCompletedEventArgs e){
   // ExecuteScriptAsync returns JSON, so the count arrives as the text 32; anything else sets exit
   // code 1.
   try{string acceptance=await core.ExecuteScriptAsync("(()=>{document.querySelector('#offlineBtn').click();return document.querySelectorAll('#mini img').length})()");File.WriteAllText("native-test.log","offline pieces "+acceptance);if(acceptance!="32")Environment.ExitCode=1;}catch(Exception ex){Program.Fail(ex);}
   Close();
  };
  await core.AddScriptToExecuteOnDocumentCreatedAsync("window.gambitLauncher="+Program.Build);
  core.Navigate("https://gambit.local/Gambit.html");
  // A positive result updates the title and stops polling, a negative result retries after 15
  // minutes, and zero retries after 60 minutes.
  if(!Program.smoke)
  while(!IsDisposed){int result=await Task.Run(delegate{return Program.CheckWindows();});if(IsDisposed)return;if(result>0){Text=Program.WindowsReady?"Gambit • Mise à jour automatique à la fermeture":"Gambit • Mise à jour prête au prochain démarrage";return;}await Task.Delay(TimeSpan.FromMinutes(result<0?15:60));}
 }
}
