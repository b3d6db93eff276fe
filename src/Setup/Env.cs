using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace ChiliSetup {
  // Where this setup is running from, and where it is allowed to write.
  // When Home is set, every path is kept under that one folder for a test run.
  public static class Env {
    public const string Product = "Chili Con Carnage PC";
    public const string FolderName = "Chili Con Carnage PC";
    /// <summary>
    /// Ends in a backslash so a key name can be appended directly.
    /// </summary>
    public const string UninstallKeyRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

    public static string Home;   // the test folder; null outside a test run

    static string temp;

    /// <summary>
    /// Home must be set before any path or key below is read; every one of them switches on it.
    /// </summary>
    public static bool IsTest { get { return Home != null; } }

    public static string Temp {
      get {
        if (temp == null) {
          // Named after this process's id; RemoveStaleTemps and Folder.Check both rely on this
          // exact prefix-plus-id form. The folder is created on first read.
          temp = Path.Combine(Path.GetTempPath(), "ChiliConCarnagePC-Setup-" + Process.GetCurrentProcess().Id);
          Directory.CreateDirectory(temp);
        }
        return temp;
      }
    }
    public static void RemoveTemp() {
      // If Temp was never read, no folder was made and there is nothing to delete.
      if (temp == null) return;
      try { Directory.Delete(temp, true); } catch { }   // best effort
    }
    // A temp folder is named after the process that made it; one whose process is gone is removed.
    public static void RemoveStaleTemps() {
      try {
        foreach (var dir in Directory.GetDirectories(Path.GetTempPath(), "ChiliConCarnagePC-Setup-*")) {
          int owner;
          // NumberStyles.None accepts digits only, so a folder with any other suffix under this
          // prefix is never touched.
          if (!int.TryParse(Path.GetFileName(dir).Substring("ChiliConCarnagePC-Setup-".Length), NumberStyles.None, CultureInfo.InvariantCulture, out owner)) continue;
          if (owner == Process.GetCurrentProcess().Id) continue;
          bool alive;
          // GetProcessById throws when no process has that id, which counts as gone. A reused id
          // keeps the folder until that process ends.
          try { using (var p = Process.GetProcessById(owner)) alive = !p.HasExited; } catch { alive = false; }
          if (alive) continue;
          try { Directory.Delete(dir, true); } catch { }   // still locked in use, left for the next run
        }
      } catch { }
    }

    public static string LocalAppData {
      get {
        return IsTest
          ? Path.Combine(Home, "Local")
          : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      }
    }
    public static string DefaultDir {
      get { return Path.Combine(LocalAppData, "Programs", FolderName); }
    }
    public static string StartMenuPrograms {
      get {
        return IsTest
          ? Path.Combine(Home, "Roaming", "Microsoft", "Windows", "Start Menu", "Programs")
          : Environment.GetFolderPath(Environment.SpecialFolder.Programs);
      }
    }
    public static string StartMenuFolder { get { return Path.Combine(StartMenuPrograms, FolderName); } }
    public static string Desktop {
      get {
        return IsTest
          ? Path.Combine(Home, "Desktop")
          : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
      }
    }
    public static string SettingsKey {
      get { return IsTest ? @"Software\ChiliConCarnagePC\Test" : @"Software\ChiliConCarnagePC\Setup"; }
    }
    public static string UninstallKeyName { get { return IsTest ? "ChiliConCarnagePC-Test" : "ChiliConCarnagePC"; } }

    public static string DefaultLog {
      get {
        return IsTest
          ? Path.Combine(Home, "ChiliConCarnagePC-Setup.log")
          : Path.Combine(Path.GetTempPath(), "ChiliConCarnagePC-Setup.log");
      }
    }

    public static string SelfPath {
      get {
        // Under Mono the main module is the runtime itself.
        if (Type.GetType("Mono.Runtime") != null) return typeof(Env).Assembly.Location;
        try { return Process.GetCurrentProcess().MainModule.FileName; }
        catch { return typeof(Env).Assembly.Location; }   // mixed-mode or hosted edge cases
      }
    }
  }
}
