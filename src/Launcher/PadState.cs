/*
 * Holds one controller reading, with its buttons packed into a ushort whose flags PadButtons
 * defines.
 */
using System;
namespace ChiliLauncher {
  public enum PadKind { Xbox, PlayStation }

  // One reading of one controller.
  public struct PadState {
    public bool Connected;
    public PadKind Kind;
    public int Index;
    public ushort Buttons;
    public byte LT, RT;
    public short LX, LY, RX, RY;
    public ushort Pid;
  }

  public static class PadButtons {
    /// <summary>
    /// Each flag is a distinct bit, so combine flags with | and test a button with (Buttons &amp;
    /// flag) != 0.
    /// </summary>
    public const ushort PadUp = 1 << 0, PadDown = 1 << 1, PadLeft = 1 << 2,
      PadRight = 1 << 3, PadStart = 1 << 4, PadBack = 1 << 5, PadLS = 1 << 6,
      PadRS = 1 << 7, PadLB = 1 << 8, PadRB = 1 << 9, PadA = 1 << 12,
      PadB = 1 << 13, PadX = 1 << 14, PadY = 1 << 15;
  }
}
