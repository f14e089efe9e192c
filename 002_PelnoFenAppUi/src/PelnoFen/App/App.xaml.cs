/*
 * Starts the player: the constructor sends unhandled UI, domain and task exceptions to AppLog, and
 * OnLaunched reads the version, sets configuration and logging under a data folder, then builds
 * services, state, updater and main window in that order. ExitForUpdate closes the window and
 * forces exit after a delay.
 */
using Microsoft.UI.Xaml;
using PelnoFen.Core;
using PelnoFen.Core.Common;
using PelnoFen.Core.Portal;
using System;
using System.IO;
using System.Linq;
using System.Reflection;            // GetCustomAttributes metapodataka o verziji
using System.Threading.Tasks;

namespace PelnoFen.App {
  public partial class App : Application {
    private const bool IsDebug = false;

    public static AppServices Services { get; private set; }

    public static MainWindow Window { get; private set; }

    public static AppState State { get; private set; }

    public static AppUpdater Updater { get; private set; }

    public static Ui.Navigator Navigator { get; set; }

    public App() {
      InitializeComponent();
      UnhandledException += (_, e) => {
        AppLog.E("App", "Neuhvaćena greška u UI-ju", e.Exception);
        // Marking the exception handled keeps the app running after a UI error.
        e.Handled = true;
      };
      AppDomain.CurrentDomain.UnhandledException += (_, e) => AppLog.E("App", "Neuhvaćena greška", e.ExceptionObject as Exception);
      TaskScheduler.UnobservedTaskException += (_, e) => {
        AppLog.W("App", "Neobrađena greška zadatka", e.Exception);
        // Marks the task exception observed so it is only logged.
        e.SetObserved();
      };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args) {
      var asm = Assembly.GetExecutingAssembly();
      var ver = asm.GetName().Version;
      var versionName = ver != null ? $"{ver.Major}.{ver.Minor}.{ver.Build}" : "1.0.0";
      // Reads the "VersionCode" assembly metadata and falls back to 1 if it is missing or not an
      // integer.
      var versionCode = int.TryParse(
          asm.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "VersionCode")?.Value,
          out var code) ? code : 1;
      var device = new DeviceInfoProvider();
      AppConfig.Initialize(versionCode, versionName, IsDebug, device.SystemName);

      var cli = Environment.GetCommandLineArgs();
      // Returns the argument after the first occurrence of name, or null if the flag is absent or
      // last; "--data D:\x" gives "D:\x".
      string ArgAfter(string name) => cli.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
      var dataDir = ArgAfter("--data")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelnoFen");
      AppLog.UseFile(Path.Combine(dataDir, "logs", "app.log"));
      var apiUrl = ArgAfter("--api");
      if (apiUrl != null)
        AppConfig.OverrideServiceForTesting(apiUrl, ArgAfter("--base"));
      LibVLCSharp.Shared.Core.Initialize(null);
      // Services must exist and be started before State, Updater and MainWindow, which all take
      // it.
      Services = new AppServices(dataDir);
      Services.Start();
      State    = new AppState(Services);
      Updater  = new AppUpdater(Services, AppContext.BaseDirectory);
      Window = new MainWindow(Services);
      Window.Activate();
    }

    public static void ExitForUpdate() {
      // Whether or not closing the window ends the process, it exits with code 0 after 10 seconds.
      Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(_ => Environment.Exit(0), TaskScheduler.Default);
      Window?.DispatcherQueue.TryEnqueue(() => Window?.Close());
    }
  }

  public sealed record SubscriptionBadge(long? ExpiresAt, int? DaysLeft) {
    /// <summary>
    /// True only for 0 to 7 days left; null or negative DaysLeft gives false.
    /// </summary>
    public bool ExpiresSoon=> DaysLeft is >=0 and <=7;
  }

  public sealed record AppChrome {
    public string AppName {get;init;} = "PelnoFen";
    public Features Features {get;init;}=new();
    public bool Offline {get;init;}
    public SubscriptionBadge? Subscription {get;init;}
  }
}
