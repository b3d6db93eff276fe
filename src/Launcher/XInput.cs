/*
 * Reads and vibrates Xbox controllers through XInput, choosing the DLL once on first use. Get
 * tries xinput1_4 and falls back to xinput9_1_0 when that DLL is missing, and the choice stays in
 * library for every later call. Read keeps to the slot that last answered. When that slot stops
 * answering or none is known, it polls slots 0 to 3 at most every two seconds. Make copies the raw
 * XInput state into a PadState.
 */
using System;
using System.Runtime.InteropServices;

namespace ChiliLauncher {
  // Xbox controllers through XInput: xinput1_4 where it exists, xinput9_1_0 otherwise.
  public static class XInput {
    struct Gamepad {
      public ushort Buttons;
      public byte LeftTrigger;
      public byte RightTrigger;
      public short LX;
      public short LY;
      public short RX;
      public short RY;
    }

    struct State {
      public uint Packet;
      public Gamepad Pad;
    }

    struct Vibration {
      public ushort Left;
      public ushort Right;
    }

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    static extern uint Get14(uint index, out State state);
    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
    static extern uint Get910(uint index, out State state);
    [DllImport("xinput1_4.dll", EntryPoint = "XInputSetState")]
    static extern uint Set14(uint index, ref Vibration vibration);
    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputSetState")]
    static extern uint Set910(uint index, ref Vibration vibration);

    static int library;      // 0 not tried yet, 1 xinput1_4, 2 xinput9_1_0, -1 none
    /// <summary>
    /// The time of Read's next poll of all four slots; Rescan sets it to 0.
    /// </summary>
    static double nextScan;
    static int slot = -1;    // the controller last read, or -1

    public static bool Vibrate(int index, double strength) {
      if (index < 0 || index > 3) return false;
      // Strength is clamped to 0..1 and scaled to the motor range, and both motors get the same
      // speed. For example, 0.5 gives 32767.5, which Math.Round's default round-half-to-even makes
      // 32768.
      var motor = (ushort)Math.Round(Math.Max(0, Math.Min(1, strength)) * 65535);
      var vibration = new Vibration { Left = motor, Right = motor };
      try {
        // Forces the DLL choice before the first vibration.
        if (library == 0) { State unused; Get(0, out unused); }
        if (library == 1) return Set14((uint)index, ref vibration) == 0;
        if (library == 2) return Set910((uint)index, ref vibration) == 0;
      } catch { }
      return false;
    }

    static bool Get(uint index, out State state) {
      state = default(State);
      try {
        if (library == 0) {
          try {
            // The result of this probe is ignored; only whether the call throws decides the
            // library.
            Get14(0, out state);
            library = 1;
          } catch (DllNotFoundException) {
            try {
              Get910(0, out state);
              library = 2;
            } catch {
              library = -1;
            }
          } catch (EntryPointNotFoundException) {
            library = -1;
          }
        }
        // XInput returns 0 when a controller is connected at that index.
        if (library == 1) return Get14(index, out state) == 0;
        if (library == 2) return Get910(index, out state) == 0;
      } catch {
        // Any later exception disables XInput for the rest of the process.
        library = -1;
      }
      return false;
    }

    // The connected controller, looking for one every two seconds when none is.
    public static PadState Read(double now) {
      State state;
      if (slot >= 0) {
        if (Get((uint)slot, out state)) return Make(slot, state);
        slot = -1;
        // Clearing the slot and setting nextScan to now makes the poll below run in this same
        // call.
        nextScan = now;
      }
      if (now >= nextScan) {
        nextScan = now + 2;
        for (int i = 0; i < 4; i++)
          if (Get((uint)i, out state)) { slot = i; return Make(i, state); }
      }
      return default(PadState);
    }

    public static void Rescan() {
      nextScan = 0;
    }

    public static bool Connected(int index) {
      State state;
      return Get((uint)index, out state);
    }

    static PadState Make(int index, State s) {
      return new PadState {
        Connected = true, Kind = PadKind.Xbox, Index = index, Buttons = s.Pad.Buttons,
        LT = s.Pad.LeftTrigger, RT = s.Pad.RightTrigger,
        LX = s.Pad.LX, LY = s.Pad.LY, RX = s.Pad.RX, RY = s.Pad.RY
      };
    }
  }
}
