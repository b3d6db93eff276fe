using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ChiliSetup {
  // The setup's log: every line is kept for this run and appended to the log file once one is open.
  public static class Log {
    static readonly object gate = new object();
    static readonly StringBuilder run = new StringBuilder();   // everything logged this run
    static string file;
    public static string File { get { return file; } }

    public static int Errors;
    public static bool Off;

    public static void Open(string path, string header) {
      // Lines logged before this reach the file only through ThisRun, never in it.
      file = path;
      Line("==== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + header);
    }

    public static void Line(string text) {
      string stamped = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + text;
      // The lock keeps lines from different threads whole and in order in both the buffer and the
      // file.
      lock (gate) {
        // Kept in memory even when Off or no file is set, so ThisRun always holds the whole run.
        run.Append(stamped).Append("\r\n");
        if (file == null || Off) return;
        try {
          var folder = Path.GetDirectoryName(file);
          if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
          // UTF8Encoding(false) writes no byte order mark, even when the file is created here.
          System.IO.File.AppendAllText(file, stamped + "\r\n", new UTF8Encoding(false));
        } catch {
          // The record is a courtesy; a read-only folder must not fail the setup.
        }
      }
    }

    public static void Error(string text) {
      Errors++;
      Line("error: " + text);
    }

    // Everything logged this run.
    public static string ThisRun { get { lock (gate) return run.ToString(); } }
  }
}
