/*
 * Declares enums for setup pages, input devices and control kinds, plus integer process exit
 * codes.
 */
namespace ChiliSetup {
  public enum Page { Welcome, Disc, Folder, Options, Install, Done, Uninstall }
  public enum Device { None, Mouse, Keyboard, Pad }
  public enum HotKind { Button, Primary, Toggle, Field, Slider, Mute, Rail, Choice }

  // What Setup.exe hands back as its exit code.
  public static class Exit {
    /// <summary>
    /// Zero means success, and each nonzero value names a different cancellation or failure reason.
    /// </summary>
    public const int Done = 0, Cancelled = 1, BadArguments = 2, DiscRefused = 3,
                     FolderRefused = 4, NoSpace = 5, Damaged = 6, Running = 7,
                     WriteFailed = 8, Other = 9;
  }
}
