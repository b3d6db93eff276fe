using System;
using System.Runtime.InteropServices;

namespace ChiliLauncher {
  // Windows calls: dark title bar via DWM, reading a key, the foreground window, a console.
  public static class Win32 {
    // The dark title bar's caption colour, in COLORREF byte order (0x00BBGGRR).
    const int DwmWindowCaptionColor = 35, CaptionColour = 0x00050C3C;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();
    [DllImport("kernel32.dll")]
    public static extern bool AttachConsole(int processId);

    /// <summary>
    /// Each attribute's result is ignored, so one this Windows build rejects leaves the others
    /// applied.
    /// </summary>
    public static void DarkTitleBar(IntPtr hwnd) {
      // A missing dwmapi.dll throws on first call; the catch keeps the window usable, just
      // undecorated.
      try {
        int on = 1;
        DwmSetWindowAttribute(hwnd, 20, ref on, 4);   // DWMWA_USE_IMMERSIVE_DARK_MODE
        int caption = CaptionColour;
        DwmSetWindowAttribute(hwnd, DwmWindowCaptionColor, ref caption, 4);
        int textCaption = 0x00C8E8F6;
        DwmSetWindowAttribute(hwnd, 36, ref textCaption, 4);   // DWMWA_TEXT_COLOR
        int border = 0x0003050A;
        DwmSetWindowAttribute(hwnd, 34, ref border, 4);   // DWMWA_BORDER_COLOR
      } catch { }
    }

    public static bool ShiftHeld() {
      // Only the high bit, meaning down at this moment, is tested; the low bit is ignored.
      return (GetAsyncKeyState(0x10) & 0x8000) != 0;   // VK_SHIFT, key down
    }
  }
}
