/*
 * Checks the launcher's release check, the storing and loading of page updates, the staging of
 * launcher updates and the --apply-windows replacement, against the Releases fixture that the
 * whole class shares. In-process tests call Program directly. The others copy Host.exe to
 * home/Gambit.exe and run it under mono, so the launcher runs as installed from that path, and
 * they read host.log to see the next start and its arguments. Signature files come from
 * Support.Sig and are checked with the tests' key, which Fresh puts in Program.key.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class ReleaseTests:IClassFixture<Releases> {
  readonly Releases releases;
  public ReleaseTests(Releases releases) { this.releases=releases; }

  /// <summary>
  /// The page is kept as bytes so that tests can compare exact file contents.
  /// </summary>
  static readonly byte[] Page=Encoding.UTF8.GetBytes("<!DOCTYPE html><title>Gambit</title><p>v2</p>");

  static string CheckRelease() {
    Program.Main(new[]{"--check-release"});
    // Main reports through Environment.ExitCode, so the code is read and then reset to 0 for the
    // next call and for the test runner.
    int code=Environment.ExitCode; Environment.ExitCode=0;
    // The log is read from the working folder, which Fresh set to the temporary root.
    return File.ReadAllText("release-test.log")+" exit "+code;
  }

  [Fact]
  public void CheckReleasePassesOnlyForAVerifiedReleaseOfThisBuild() {
    Support.Fresh();
    releases.Publish("latest","Gambit",Program.Build,Page);
    // A verified release of this build passes and logs its number. One build higher logs that
    // number but fails.
    Assert.Equal("signature check 10007 exit 0",CheckRelease());
    releases.Publish("latest","Gambit",Program.Build+1,Page);
    Assert.Equal("signature check 10008 exit 1",CheckRelease());
    // The signature file names this build, but the signature covers 0 in place of the page's hash,
    // so verification fails and -1 is logged.
    releases.Publish("latest","Gambit",Program.Build,Page,Program.Build+"\n"+Support.Sign("Gambit:10007:0"));
    Assert.Equal("signature check -1 exit 1",CheckRelease());
    // A malformed latest.sig counts as no update (0).
    releases.Publish("latest","Gambit",Program.Build,Page,"10007");
    Assert.Equal("signature check 0 exit 1",CheckRelease());
    // When the origin has no server behind it, the check also logs -1.
    Environment.SetEnvironmentVariable("GAMBIT_ORIGIN","http://127.0.0.1:1/");
    Assert.Equal("signature check -1 exit 1",CheckRelease());
  }

  [Fact]
  public void PageUpdateIsStoredThenLoadedAtTheNextStart() {
    string home=Support.Fresh();
    releases.Publish("latest","Gambit",10008,Page);
    // CheckRelease(false) returns the newer version and stores the page and its signature under
    // Updates. The next start then loads that page, copies it to app/Gambit.html and sets current.
    Assert.Equal(10008,Program.CheckRelease(false));
    Assert.Equal(Page,File.ReadAllBytes(Path.Combine(home,"Updates","Gambit-10008.html")));
    Assert.True(File.Exists(Path.Combine(home,"Updates","Gambit-10008.sig")));
    string text=null;
    Support.RunWindow(async (w,core)=>{ text=await core.ExecuteScriptAsync("document.querySelector('p').textContent"); return true; });
    Assert.Equal("\"v2\"",text);
    Assert.Equal(Page,File.ReadAllBytes(Path.Combine(home,"app","Gambit.html")));
    Assert.Equal(10008,Support.Field("current").GetValue(null));
  }

  /// <summary>Makes home/Gambit.exe the test host, so that the launcher runs as installed.</summary>
  static string Install() {
    string home=Support.Fresh();
    Directory.CreateDirectory(Path.Combine(home,"Updates"));
    // With the host in place, a launcher started as home/Gambit.exe sees its own path as the
    // installed one.
    File.Copy(Support.HostExe,Path.Combine(home,"Gambit.exe"));
    return home;
  }

  /// <summary>
  /// signed may differ from v, which makes a stage whose signature names another version than its
  /// file name.
  /// </summary>
  static void Stage(string home,int v,byte[] content,int signed) {
    string path=Path.Combine(home,"Updates","Launcher-"+v+".exe");
    File.WriteAllBytes(path,content);
    File.WriteAllText(path+".sig",Support.Sig("GambitWindows",signed,content));
  }

  [Fact]
  public void InstalledStartPrefersTheHighestVerifiedPageAndCopiesTheSideFolderOne() {
    // source.txt points to a side folder holding a valid page 10010. Updates holds 10011, whose
    // signature covers Page and not "unsigned", so it fails, and 10009, which is valid but older.
    // The expected winner is 10010, which is also copied into Updates.
    string home=Install(), side=Support.TempDir(), updates=Path.Combine(home,"Updates");
    File.WriteAllText(Path.Combine(home,"source.txt"),side);
    File.WriteAllBytes(Path.Combine(side,"Gambit.html"),Page);
    File.WriteAllText(Path.Combine(side,"Gambit.sig"),Support.Sig("Gambit",10010,Page));
    File.WriteAllText(Path.Combine(updates,"Gambit-10011.html"),"unsigned");
    File.WriteAllText(Path.Combine(updates,"Gambit-10011.sig"),Support.Sig("Gambit",10011,Page));
    File.WriteAllText(Path.Combine(updates,"Gambit-10009.html"),"older");
    File.WriteAllText(Path.Combine(updates,"Gambit-10009.sig"),Support.Sig("Gambit",10009,Encoding.UTF8.GetBytes("older")));
    // The working folder is home, so host.log and any later start of the host are written there.
    Assert.Equal(0,Support.Mono(Path.Combine(home,"Gambit.exe"),"",home));
    Assert.Equal(Page,File.ReadAllBytes(Path.Combine(home,"app","Gambit.html")));
    Assert.Equal(Page,File.ReadAllBytes(Path.Combine(updates,"Gambit-10010.html")));
    Assert.True(File.Exists(Path.Combine(updates,"Gambit-10010.sig")));
  }

  [Fact]
  public void LauncherUpdateIsStagedAnnouncedAndStartedOnExit() {
    string home=Install();
    byte[] launcher=File.ReadAllBytes(Support.HostExe);
    releases.Publish("windows","Windows",10008,launcher);
    // Here the host closes the update announcement window instead of the game window.
    Assert.Equal(0,Support.Mono(Path.Combine(home,"Gambit.exe"),"",home,"Gambit • Mise à jour automatique à la fermeture"));
    string staged=Path.Combine(home,"Updates","Launcher-10008.exe");
    Assert.Equal(launcher,File.ReadAllBytes(staged));
    Assert.True(File.Exists(staged+".sig"));
    // On exit, the launcher starts the host again with --apply-windows, and the last argument is
    // the hash of the staged bytes.
    Support.WaitFor(()=>File.ReadAllText(Path.Combine(home,"host.log")).Contains("--apply-windows "));
    Assert.EndsWith(" "+Support.Hash(launcher),File.ReadAllLines(Path.Combine(home,"host.log")).Last());
  }

  [Fact]
  public void PendingLauncherIsFoundAtStartAndOlderOnesDeleted() {
    string home=Install();
    byte[] launcher=File.ReadAllBytes(Support.HostExe);
    Stage(home,10006,launcher,10006);
    Stage(home,10007,launcher,10007);
    Stage(home,10008,launcher,10008);
    Assert.Equal(0,Support.Mono(Path.Combine(home,"Gambit.exe"),"",home));
    // Only the highest stage and its signature are left.
    Assert.Equal(new[]{"Launcher-10008.exe","Launcher-10008.exe.sig"},Directory.GetFiles(Path.Combine(home,"Updates"),"Launcher-*").Select(Path.GetFileName).OrderBy(n=>n));
    Support.WaitFor(()=>File.ReadAllText(Path.Combine(home,"host.log")).Contains("--apply-windows "));
  }

  [Fact]
  public void ApplyWindowsReplacesGambitExeOnlyFromItsVerifiedStage() {
    string home=Install(), exe=Path.Combine(home,"Gambit.exe"), stage=Path.Combine(home,"Updates","Launcher-10007.exe");
    byte[] launcher=File.ReadAllBytes(Support.HostExe), old=Encoding.UTF8.GetBytes("old launcher");
    File.WriteAllBytes(exe,old);
    string args="--apply-windows "+int.MaxValue+" ";
    Stage(home,10007,launcher,10007);
    // Without a hash argument, the run exits with 2.
    Assert.Equal(2,Support.Mono(stage,"--apply-windows "+int.MaxValue,home));
    // With the hash of the staged bytes instead of the current Gambit.exe's bytes, the run exits
    // with 5.
    Assert.Equal(5,Support.Mono(stage,args+Support.Hash(launcher),home));
    File.Copy(stage,Path.Combine(home,"Other.exe"));
    // The same bytes run from outside their stage path exit with 2.
    Assert.Equal(2,Support.Mono(Path.Combine(home,"Other.exe"),args+Support.Hash(old),home));
    // The stage is re-signed for 10008 under the 10007 name, so it exits with 2 and Gambit.exe
    // keeps its old bytes.
    Stage(home,10007,launcher,10008);
    Assert.Equal(2,Support.Mono(stage,args+Support.Hash(old),home));
    Assert.Equal(old,File.ReadAllBytes(exe));
    Stage(home,10007,launcher,10007);
    // Only the right stage, run from its own path and given the current Gambit.exe's hash,
    // replaces Gambit.exe.
    Assert.Equal(0,Support.Mono(stage,args+Support.Hash(old),home));
    Assert.Equal(launcher,File.ReadAllBytes(exe));
  }
}
