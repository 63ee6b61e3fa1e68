// Test host: copied to home/Gambit.exe or to a staged launcher's path, it runs the built launcher's
// Main as that file, with the tests' public key, and closes the window whose title holds
// GAMBIT_TEST_TITLE. Each start is logged with its arguments in host.log in the working folder.
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

static class Host {
  [STAThread]
  static void Main(string[] args) {
    File.AppendAllText("host.log",string.Join(" ",args)+"\n");
    Type program=Assembly.LoadFrom(Environment.GetEnvironmentVariable("GAMBIT_TEST_LAUNCHER")).GetType("Program");
    program.GetField("key",BindingFlags.NonPublic|BindingFlags.Static).SetValue(null,Environment.GetEnvironmentVariable("GAMBIT_TEST_KEY"));
    Timer timer=new Timer{Interval=300};
    timer.Tick+=delegate{foreach(Form f in Application.OpenForms) if(f.Text.Contains(Environment.GetEnvironmentVariable("GAMBIT_TEST_TITLE"))){f.Close();return;}};
    timer.Start();
    program.GetMethod("Main").Invoke(null,new object[]{args});
    // A release check still running would keep Mono from exiting.
    Environment.Exit(Environment.ExitCode);
  }
}
