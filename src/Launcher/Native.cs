/*
 * Returns the calling thread's Windows thread id as an int.
 */
using System.Runtime.InteropServices;
namespace ChiliLauncher {
  public static class Native {
    [DllImport("kernel32.dll")]
    static extern uint GetCurrentThreadId();
    public static int CurrentThreadId() {
      return (int)GetCurrentThreadId();
    }
  }
}
