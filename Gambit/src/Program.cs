/*
 * Installs the bundled game page and WebView2 loader under a per-user home folder, then opens the
 * game window and runs an exit step after it closes. Page updates and launcher updates are fetched
 * over HTTPS, checked against an embedded RSA key, and stored as a payload with a two-line
 * signature file (version, then Base64 signature). Game() picks the highest verified page at
 * startup and raises the page version floor. CheckWindows stages a verified launcher and records
 * its version in ready. OnExit then starts that staged launcher with --apply-windows, and it swaps
 * Gambit.exe once this process has exited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

static class Program {
  /// <summary>
  /// Launcher build number; a staged launcher must run from the Launcher-&lt;Build&gt;.exe path, so
  /// its file name and its Build value have to match.
  /// </summary>
  public const int Build = 10007;
  const string Origin = "https://releases.example/storage/v1/object/public/gambit-releases/";
  [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
  [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  static extern IntPtr LoadLibrary(string path);

  public static bool smoke;
  public static string home;
  public static string page;
  /// <summary>
  /// Highest verified staged launcher version, 0 when none; set by RestorePending and CheckWindows,
  /// read by OnExit and WindowsReady.
  /// </summary>
  static int ready;

  /// <summary>
  /// Valid only after Main has set home.
  /// </summary>
  public static string PathIn(string name) { return Path.Combine(home, name); }

  public static byte[] Embedded(string name) {
    using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
    using(MemoryStream m=new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
  }

  /// <summary>
  /// Uppercase hex with no dashes (64 characters); file contents are compared by these strings,
  /// including the one passed on the command line to ApplyWindows.
  /// </summary>
  static string hash(byte[] data) {
    using(SHA256 h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(data)).Replace("-","");
  }

  /// <summary>
  /// Skips the write when the contents already match, and writes to a uniquely named temporary file
  /// first so the target is only ever replaced whole.
  /// </summary>
  static void InstallAsset(string file,byte[] content) {
    if(File.Exists(file)&&hash(File.ReadAllBytes(file))==hash(content)) return;
    string temp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
    File.WriteAllBytes(temp,content);
    if(File.Exists(file)) File.Replace(temp,file,null); else File.Move(temp,file);
  }

  /// <summary>
  /// Redirects are refused, so only the fixed origin can answer; cap limits the size both through
  /// the declared length and while streaming, since a missing length (-1) passes the first check.
  /// </summary>
  static byte[] FetchRelease(string path,int cap) {
    HttpWebRequest r=(HttpWebRequest)WebRequest.Create((Environment.GetEnvironmentVariable("GAMBIT_ORIGIN")??Origin)+path);
    r.Timeout=30000; r.ReadWriteTimeout=30000; r.AllowAutoRedirect=false;
    using(HttpWebResponse response=(HttpWebResponse)r.GetResponse())
    using(MemoryStream m=new MemoryStream()) {
      if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength>cap) throw new IOException();
      using(Stream stream=response.GetResponseStream()) {
        byte[] b=new byte[32768];
        int n;
        while((n=stream.Read(b,0,b.Length))>0) {
          if(m.Length+n>cap) throw new IOException();
          m.Write(b,0,n);
        }
        return m.ToArray();
      }
    }
  }

  public static int CheckRelease(bool test) {
    try {
      // The query value changes only once an hour, so checks within that span request the same
      // URL.
      byte[] sig=FetchRelease("latest.sig?check="+(DateTime.UtcNow.Ticks/TimeSpan.TicksPerHour),2048);
      string[] p=Encoding.ASCII.GetString(sig).Trim().Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries);
      int v;
      // Returns 0 for no update; older versions are refused, and the current version is accepted
      // only in test mode.
      if(p.Length!=2||!int.TryParse(p[0],out v)||v<current||(!test&&v==current)) return 0;

      byte[] content=FetchRelease(v+"/Gambit.bin",40000000);
      using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()) {
        rsa.PersistKeyInCsp=false;
        rsa.FromXmlString(key);
        // Page signatures cover "Gambit:" plus version plus hash, so a launcher signature, which
        // covers "GambitWindows:", never verifies here.
        byte[] message=Encoding.UTF8.GetBytes("Gambit:"+v+":"+hash(content));
        if(!rsa.VerifyData(message,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(p[1]))) return -1;
      }
      if(!test) {
        string updates=PathIn("Updates"); Directory.CreateDirectory(updates);
        string final=Path.Combine(updates,"Gambit-"+v);
        InstallAsset(final+".html",content);
        InstallAsset(final+".sig",sig);
      }
      return v;
    } catch {
      return -1;
    }
  }

  static string Exe { get { return PathIn("Gambit.exe"); } }
  /// <summary>
  /// True only when running as home\Gambit.exe; launcher staging and swapping happen only then.
  /// </summary>
  static bool Installed { get { return string.Equals(Application.ExecutablePath,Exe,StringComparison.OrdinalIgnoreCase); } }
  static string Stage(int v) { return PathIn(Path.Combine("Updates","Launcher-"+v+".exe")); }

  static bool ValidLauncher(byte[] data,int version,string sig) {
    using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()) {
      rsa.PersistKeyInCsp=false;
      rsa.FromXmlString(key);
      byte[] message=Encoding.UTF8.GetBytes("GambitWindows:"+version+":"+hash(data));
      return rsa.VerifyData(message,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(sig));
    }
  }

  static bool VerifiedFile(string path,int version) {
    if(!File.Exists(path)||new FileInfo(path).Length>40000000) return false;
    string[] p=File.ReadAllLines(path+".sig");
    return p.Length==2 && p[0]==version.ToString() && ValidLauncher(File.ReadAllBytes(path),version,p[1]);
  }

  static void RestorePending() {
    if(!Installed) return;
    try {
      string updates=PathIn("Updates");
      Directory.CreateDirectory(updates);
      foreach(string path in Directory.GetFiles(updates,"Launcher-*.exe")) {
        try {
          int version;
          // For "Launcher-10008.exe", Substring(9) yields "10008", and the path must equal
          // Stage(10008), which rejects names such as "Launcher-010008.exe".
          if(!int.TryParse(Path.GetFileNameWithoutExtension(path).Substring(9),out version)||path!=Stage(version)) continue;
          // Staged launchers no newer than this build are deleted together with their signatures.
          if(version<=Build) { File.Delete(path); File.Delete(path+".sig"); continue; }
          if(version>ready && VerifiedFile(path,version)) ready=version;
        } catch {}
      }
    } catch {}
  }

  public static int CheckWindows() {
    // An uninstalled copy only checks for page updates.
    if(!Installed) return CheckRelease(false);
    try {
      byte[] sig=FetchRelease("windows.sig?check="+DateTime.UtcNow.Ticks,2048);
      string[] p=Encoding.ASCII.GetString(sig).Trim().Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries);
      int v;
      if(p.Length!=2||!int.TryParse(p[0],out v)||v<Build) return -1;
      // No newer launcher is published, or it is already staged; returns ready, which is 0 when
      // nothing is staged.
      if(v==Build||v<=ready) return ready;

      byte[] content=FetchRelease(v+"/Windows.bin",40000000);
      if(!ValidLauncher(content,v,p[1])) return -1;
      Directory.CreateDirectory(PathIn("Updates"));
      InstallAsset(Stage(v),content);
      InstallAsset(Stage(v)+".sig",sig);
      Interlocked.Exchange(ref ready,v);
      return v;
    } catch {
      // On any failure, reports an already staged launcher if there is one, otherwise falls back
      // to the page check.
      return ready>Build?ready:CheckRelease(false);
    }
  }

  public static bool WindowsReady { get { return ready>Build; } }

  static void OnExit() {
    int v=ready;
    if(!Installed||v<=Build) return;
    try {
      string source=Stage(v);
      // The file is held open with read-only sharing, so it cannot be rewritten or deleted between
      // verifying it and starting it.
      using(FileStream hold=File.Open(source,FileMode.Open,FileAccess.Read,FileShare.Read)) {
        if(!VerifiedFile(source,v)) return;
        // Passes this process id, so the child can wait for this process to exit, and the hash of
        // Gambit.exe, so the child replaces only that exact file.
        string args="--apply-windows "+Process.GetCurrentProcess().Id+" "+hash(File.ReadAllBytes(Exe));
        Process.Start(new ProcessStartInfo(source,args){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=home});
      }
    } catch {}
  }

  // Runs from the staged launcher, never from the EXE being replaced.
  // It rechecks the signature before replacing Gambit.exe.
  static int ApplyWindows(string[] args) {
    try {
      int parent;
      // Exit codes: 0 replaced, 1 unexpected error, 2 bad arguments, location or signature, 3
      // parent still running, 4 copy mismatch, 5 Gambit.exe changed, 6 retries used up.
      if(args.Length!=3||!int.TryParse(args[1],out parent)||parent<=0) return 2;
      // Running from Stage(Build) ties the staged file name to this build, so the signature
      // checked next covers the running code.
      if(!string.Equals(Application.ExecutablePath,Stage(Build),StringComparison.OrdinalIgnoreCase)) return 2;
      if(!VerifiedFile(Stage(Build),Build)) return 2;
      try {
        // Waits up to 60 seconds; ArgumentException means the parent has already exited.
        using(Process p=Process.GetProcessById(parent)) if(!p.WaitForExit(60000)) return 3;
      } catch(ArgumentException) {}

      string temp=PathIn("Gambit-"+Guid.NewGuid().ToString("N")+".tmp");
      try {
        File.Copy(Stage(Build),temp);
        if(hash(File.ReadAllBytes(temp))!=hash(File.ReadAllBytes(Stage(Build)))) return 4;
        // Up to 30 attempts 300 ms apart while Gambit.exe is still locked; before each attempt the
        // target is checked again against the hash the parent sent.
        for(int i=0;i<30;i++) {
          if(!File.Exists(Exe)||hash(File.ReadAllBytes(Exe))!=args[2]) return 5;
          try { File.Replace(temp,Exe,null); return 0; }
          catch(IOException) { }
          catch(UnauthorizedAccessException) { }
          Thread.Sleep(300);
        }
        return 6;
      } finally {
        // The temporary copy is removed whatever the outcome; after a successful File.Replace it
        // no longer exists.
        if(File.Exists(temp)) File.Delete(temp);
      }
    } catch {
      return 1;
    }
  }

  /// <summary>
  /// Starts from the embedded page and replaces it with any newer page whose signature verifies;
  /// smoke runs always use the embedded page.
  /// </summary>
  static byte[] Game() {
    byte[] content=Embedded("game");
    if(smoke) return content;
    try {
      string updates=PathIn("Updates"); Directory.CreateDirectory(updates);
      int version=Build;
      List<string> signatures=new List<string>(Directory.GetFiles(updates,"*.sig"));
      string source=PathIn("source.txt");
      string candidate=AppDomain.CurrentDomain.BaseDirectory;
      // When running from the home folder, source.txt names another folder to search for
      // Gambit.sig.
      if(File.Exists(source)&&string.Equals(Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar),home,StringComparison.OrdinalIgnoreCase))
        candidate=File.ReadAllText(source).Trim();
      // Only rooted paths on fixed local drives are searched; network (UNC) paths and removable
      // drives are skipped.
      if(Path.IsPathRooted(candidate)&&!candidate.StartsWith("\\\\")&&new DriveInfo(Path.GetPathRoot(candidate)).DriveType==DriveType.Fixed) {
        string sideSig=Path.Combine(candidate,"Gambit.sig");
        if(File.Exists(sideSig)) signatures.Add(sideSig);
      }
      foreach(string sig in signatures) {
        try {
          string[] p=File.ReadAllLines(sig);
          int v=int.Parse(p[0]);
          if(v<=version) continue;
          string final=Path.ChangeExtension(sig,"html");
          // A Launcher-*.exe.sig maps to a nonexistent .exe.html file, so this read throws and
          // that entry is skipped.
          if(new FileInfo(final).Length>40000000) continue;
          byte[] data=File.ReadAllBytes(final);
          using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()) {
            rsa.PersistKeyInCsp=false;
            rsa.FromXmlString(key);
            if(!rsa.VerifyData(Encoding.UTF8.GetBytes("Gambit:"+v+":"+hash(data)),CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(p[1])))
              continue;
          }
          // Raising current makes later CheckRelease calls ignore pages that are not newer than
          // the one already loaded.
          version=v; current=v; content=data;
          string target=Path.Combine(updates,"Gambit-"+v);
          // A verified page found outside Updates is copied in with a normalized two-line
          // signature, so later starts find it without the side folder.
          if(!string.Equals(final,target+".html",StringComparison.OrdinalIgnoreCase)) {
            InstallAsset(target+".html",data);
            InstallAsset(target+".sig",Encoding.ASCII.GetBytes(p[0]+"\n"+p[1]));
          }
        } catch {}
      }
    } catch {}
    return content;
  }

  [STAThread]
  public static void Main(string[] args) {
    ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
    if(args.Length==1 && args[0]=="--check-release"){
      int v=CheckRelease(true);
      File.WriteAllText("release-test.log","signature check "+v);
      // The check passes only when the published version equals this build.
      Environment.ExitCode=v==Build?0:1;
      return;
    }
    smoke = args.Length==1 && args[0]=="--smoke";
    // Smoke runs use an appTest folder under the working directory instead of the per-user data
    // folder.
    home = smoke ? Path.Combine(Environment.CurrentDirectory,"appTest") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GambitChess");
    try {
      // The apply step runs before anything is installed and returns without opening a window.
      if(args.Length>0 && args[0]=="--apply-windows") { Environment.ExitCode=ApplyWindows(args); return; }
      RestorePending();
      SetProcessDPIAware();
      Application.EnableVisualStyles();
      Directory.CreateDirectory(PathIn("app")); page=PathIn("app\\Gambit.html");
      InstallAsset(page,Game());
      string loader=PathIn("WebView2Loader.dll");
      InstallAsset(loader,Embedded("loader"));
      // The native loader is loaded from the installed copy before any WebView2 type is touched.
      IntPtr native=LoadLibrary(loader);
      if(native==IntPtr.Zero) throw new Exception("Le chargeur WebView2 est indisponible.");
      // The WebView2 managed assemblies are loaded from embedded resources; any other name is left
      // to default resolution.
      AppDomain.CurrentDomain.AssemblyResolve += delegate(object s, ResolveEventArgs e){
        string n = new AssemblyName(e.Name).Name;
        return n=="Microsoft.Web.WebView2.Core" || n=="Microsoft.Web.WebView2.WinForms" ? Assembly.Load(Embedded(n)) : null;
      };
      // Windows may resolve referenced assemblies while Application.Run starts,
      // so keep its JIT boundary below the resolver installation.
      Run();
    } catch(Exception e) { Fail(e); }
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  static void Run() {
    Application.Run(new GameWindow());
    // Runs only after the window closes, so a staged launcher replaces Gambit.exe only once the
    // game has ended.
    OnExit();
  }

  public static void Fail(Exception e){
    // Smoke runs write the exception to a log and set a failing exit code instead of showing a
    // dialog.
    if(smoke){ File.WriteAllText("native-test.log",e.ToString()); Environment.ExitCode=1; return; }
    MessageBox.Show("Démarrage impossible. Vérifie que le runtime Microsoft Edge WebView2 est installé.\n"+e.Message,"Gambit");
  }
  /// <summary>
  /// Public RSA key in XML form, used by every page and launcher signature check.
  /// </summary>
  static string key="<RSAKeyValue><Modulus>zZI1vD5ORK0KFesc58Tu1c41yyENbEEsQICtrHlTs07dO8gS95oP1ulybkfV7JOX4+NGPYR11HTzM9jPi6Jcy89+JaQalKOayBzLqWYhJTWkNu4mahfv9/adZ3vpImaOyZitpqDQPm1QSzHhu0JVTX5TEvChxncKYtKjLkM2B4PE020zJuBzLxCRp67v+7ZuJR4V0LTd+kqtDWotAx3uKyN8dkN2R3Kid5T7jKTktbU73fwbWbMrF44Z1ODwNzspm2P7MTrJksVvBrZBTHlxq5jzbZQf54qUjenuUmtOqtL5MWgtY6VWeDMflUQoI3TMmyRMy0BdzwgkPGxcIPZtXEjjG8Vcgcboa5chQMiwlDyHL3vCCmSZnLiti92vfEQFEuKuppDLOdsQk43NthI4O4PrS7IOVSS22+vR/AnXklvAO/xY8IiZaRxOVeOQDjS/+Fq7tbFgaTQVruPoh2S00MwWcwZQKNCvIyCfTfnIxG+n/g1wKzKL3aZlZSs4o5DB</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
  /// <summary>
  /// Version floor for page updates; starts equal to Build and is raised by Game().
  /// </summary>
  static int current=Build;
}
